// Stand-in for the Windows speech platform (System.Speech), which Mono lacks: the members the
// service's TextSpeechController uses. It has no installed voices, so nothing can be spoken.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace System.Speech.Synthesis
{
    public enum SynthesizerState
    {
        Ready = 0
    }

    public class VoiceInfo
    {
        public string Name { get; internal set; }
        public CultureInfo Culture { get; internal set; }
    }

    public class InstalledVoice
    {
        public bool Enabled { get; set; }
        public VoiceInfo VoiceInfo { get; internal set; }
    }

    public class SpeakCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled)
            : base(error, cancelled, null)
        {
        }
    }

    public class SpeechSynthesizer
    {
        private readonly List<InstalledVoice> _voices = new List<InstalledVoice>();

        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        public int Rate { get; set; }

        public SynthesizerState State { get; } = SynthesizerState.Ready;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return _voices.AsReadOnly();
        }

        /// <summary>
        /// Throws, as no voice of that name is installed.
        /// </summary>
        public void SelectVoice(string name)
        {
            throw new ArgumentException("Voice not installed: " + name, nameof(name));
        }

        /// <summary>
        /// Completes at once with an error: there is no voice to speak with.
        /// </summary>
        public void SpeakAsync(string textToSpeak)
        {
            SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(new InvalidOperationException("No voice is installed."), false));
        }

        public void SpeakAsyncCancelAll()
        {
        }
    }
}
