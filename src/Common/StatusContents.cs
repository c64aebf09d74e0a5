/*
 * Plain data carriers for what the engine reports: one transcription or translation result, and
 * the status content each engine feature sends with its state. The voice input, subtitle,
 * translation and notes contents hold a status, an error message and code, and a result as a
 * TranslationItem. Cognition carries a numeric error code, a source and a text result instead.
 * MessageAssembler.EngineCognitionStatus copies the cognition fields into JSON and sends the
 * status as its number.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// One transcription or translation result, as parsed from the engine's data.
    /// </summary>
    public class TranslationItem
    {
        public string SourceLang { get; set; }
        public string SourceText { get; set; }
        /// <summary>
        /// Each JToken property sits beside a string of the same name; nothing here ties the two
        /// together, so a reader gets only what the filler set.
        /// </summary>
        public JToken SourceTextJToken { get; set; }
        public string Targetlang { get; set; }
        public string TargetText { get; set; }
        public JToken TargetTextJToken { get; set; }
        /// <summary>
        /// IsNew and IsEnd are plain flags; this class gives them no meaning of its own.
        /// </summary>
        public bool IsNew { get; set; }
        public string SentenceId { get; set; }
        public JToken SentenceIdJToken { get; set; }
        /// <summary>
        /// Dialog id of the result; clients read it under the name DislodId.
        /// </summary>
        [JsonProperty("DislodId")]
        public string DialogId { get; set; }
        public string SpeakerId { get; set; }
        public string SequenceID { get; set; }
        public bool IsEnd { get; set; }
        public string BalValue { get; set; }
        public JToken BalValueJToken { get; set; }
        public TimeSpan CurrentOffset { get; set; }
        public DateTime CurrentTime { get; set; }
    }

    public class CognitionStatusContent
    {
        public EngineCognitionStatus Status { get; set; }
        /// <summary>
        /// ErrorCode is an int here, while the other status contents carry it as a string.
        /// </summary>
        public int ErrorCode { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Intensity travels with the cognition status and is copied into its JSON.
        /// </summary>
        public int Intensity { get; set; }
        public string Result { get; set; }
    }

    public class VoiceInputStatusContent
    {
        public EngineVoiceInputStatus Status { get; set; }
        public string ErrorMsg { get; set; }
        public string ErrorCode { get; set; }
        public TranslationItem Data { get; set; }
        public int Intensity { get; set; }
    }

    public class SubtitleStatusContent
    {
        public EngineSubtitleStatus Status { get; set; }
        public string ErrorMsg { get; set; }
        public string ErrorCode { get; set; }
        public TranslationItem Data { get; set; }
        public int Intensity { get; set; }
    }

    public class TranslationStatusContent
    {
        public EngineTranslationStatus Status { get; set; }
        public string ErrorMsg { get; set; }
        public string ErrorCode { get; set; }
        public TranslationItem Data { get; set; }
        public int Intensity { get; set; }
    }

    public class NotesVTTStatusContent
    {
        public EngineNotesVTTStatus Status { get; set; }
        public string ErrorMsg { get; set; }
        public string ErrorCode { get; set; }
        public TranslationItem Data { get; set; }
    }

    /// <summary>
    /// Carries an intensity alone, with no status or result beside it.
    /// </summary>
    public class NotesStatusIntensity
    {
        public int Intensity { get; set; }
    }
}
