/*
 * Picks a text-to-speech voice and speaks text with one of two engines: the System.Speech
 * SpeechSynthesizer (SAPI) or VSIEngineController. LoadSpeakers builds the voice list from the VSI
 * engine's TTS config and restores the id saved in the tts/currentid profile entry, falling back
 * to default_speaker and then to the first voice. It activates that voice through SetSpeaker.
 * SetSpeaker records the engine and voice in _selectEngine and _currentSpeaker, and Speech, Cancel
 * and SetCallback route each call by them. The TTSCallback kept in _ttsCallback is reported to by
 * OnSpeakCompleted for SAPI, and _isSetting makes Speech refuse work while a voice switch runs.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Speech.Synthesis;
using System.Threading;

namespace Evritra.Voice.AssistantService
{
    /// <summary>
    /// 语音合成控制器
    /// </summary>
    class TextSpeechController
    {
        private static String ClassName = typeof(TextSpeechController).Name;

        private static TextSpeechController _sInstance = null;
        /// <summary>
        /// Cleared and refilled by LoadSpeakers. GetAllSpeakers returns this same list object, so
        /// callers see each rebuild.
        /// </summary>
        private List<SettingOptionItem> _speakers = new List<SettingOptionItem>();
        /// <summary>
        /// InitSAPISpeaker lists an installed voice only when its name is a key here; the value is
        /// used as that item's display text.
        /// </summary>
        private Dictionary<String, String> _sapiSpeakerNames = new Dictionary<String, String>();
        /// <summary>
        /// Created on the first InitSAPISpeaker call. Speech and Cancel dereference it on their
        /// SAPI paths, and SetSpeaker skips SAPI items while it is null.
        /// </summary>
        private SpeechSynthesizer _speechSynthesizer;
        /// <summary>
        /// Callback for the speech in progress; OnSpeakCompleted invokes it once and then clears
        /// it.
        /// </summary>
        private TTSCallback _ttsCallback;
        private SettingOptionItem _currentSpeaker;
        /// <summary>
        /// Engine that Speech and Cancel dispatch to. It stays NONE until SetSpeaker or the
        /// LoadSpeakers fallback succeeds; while NONE, Speech reports speech_error.
        /// </summary>
        private SpeechEngine _selectEngine;
        private static readonly object _sLock = new object();
        /// <summary>
        /// Voice id used when no id is saved in the profile, and the item LoadSpeakers falls back
        /// to when SetSpeaker fails.
        /// </summary>
        private const string default_speaker = "xjingf";
        public SpeechEngine SelectEngine
        {
            get { return _selectEngine; }
        }
        private TextSpeechController()
        {
            _selectEngine = SpeechEngine.NONE;
        }

        public static TextSpeechController Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new TextSpeechController();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Rebuilds the voice list and activates one voice. It returns false when no voice is
        /// listed or when an item before the match has a null id. Example: a saved id "ABC" selects
        /// an item with id "abc", because the comparison ignores case; with no match, _speakers[0]
        /// is used. SetSpeaker gets stopRecognize false, so loading does not stop a recognition
        /// session.
        /// </summary>
        public Boolean LoadSpeakers(String language)
        {
            _speakers.Clear();
            SettingOptionItem selectedSpeaker = null;
            // Fills _speakers from the VSI engine config. If that config cannot be parsed, the
            // list stays empty and the method returns false below.
            InitVSISpeaker();

            if (_speakers.Count <= 0)
                return false;

            // Id written by SetSpeaker or by the fallback below on an earlier run.
            String savedId = NativeWrapper.ReadProfile("tts", "currentid", 128);
            if (string.IsNullOrWhiteSpace(savedId))
                savedId = default_speaker;

            foreach (SettingOptionItem item in _speakers)
            {
                if (item.id == null) return false;
                if (item.id.Equals(savedId, StringComparison.OrdinalIgnoreCase))
                {
                    selectedSpeaker = item;
                    break;
                }
            }

            if (selectedSpeaker == null)
            {
                selectedSpeaker = _speakers[0];
            }

            // If activation fails, the fallback marks the default_speaker item as current without
            // calling VSIEngineController.SetTtsSpeaker. It only enables VSI TTS and saves the id.
            if (SetSpeaker(selectedSpeaker.id, false) == false)
            {
                foreach (SettingOptionItem item in _speakers)
                {
                    if (string.Equals(item.id, default_speaker, StringComparison.OrdinalIgnoreCase))
                    {
                        _selectEngine = SpeechEngine.VSI;
                        VSIEngineController.EnableVSITTS(true);
                        NativeWrapper.WriteProfile("tts", "currentid", item.id);
                        _currentSpeaker = item;
                        return true;
                    }
                }
            }

            // Reached after SetSpeaker succeeds, and also when it failed and no item matches
            // default_speaker; in that second case _selectEngine and _currentSpeaker keep their
            // previous values.
            return true;
        }

        /// <summary>
        /// Starts speaking text on the selected engine and returns whether it started. With no
        /// engine or voice the callback gets speech_error; during SetSpeaker it gets speech_cancel;
        /// both return false. On the SAPI path completion goes to whatever callback SetCallback
        /// stored, not to this argument. On the VSI path the previous speech is stopped, the
        /// callback is stored, and the result is true only for ERR_SUCCESS.
        /// </summary>
        public Boolean Speech(String text, TTSCallback callback = null)
        {
            if (_selectEngine == SpeechEngine.NONE || _currentSpeaker == null )
            {
                if (callback != null)
                    callback.Invoke(RecognizeEventType.speech_error, text);
                return false;
            }
            if (_isSetting)
            {
                if (callback != null)
                    callback.Invoke(RecognizeEventType.speech_cancel, text);
                return false;
            }
            Logger.Instance.Info(ClassName, "Speech", String.Format("Engine={0} Speaker={1} text={2}", _selectEngine, _currentSpeaker.id, text));
            if (_selectEngine == SpeechEngine.SAPI)
            {
                // A speaking or paused synthesizer is cleared first, so the new text replaces
                // earlier text instead of queuing behind it.
                if (_speechSynthesizer.State != SynthesizerState.Ready)
                    _speechSynthesizer.SpeakAsyncCancelAll();
                _speechSynthesizer.SpeakAsync(text);
                return true;
            }
            else if (_selectEngine == SpeechEngine.VSI)
            {
                VSIEngineController.SpeechStop();
                _ttsCallback = callback;
                return VSIEngineController.SpeechText(text, callback) == RECOGNITION_ERRORCODE.ERR_SUCCESS;
            }
            return false;
        }

        /// <summary>
        /// Stops speech on the selected engine. With nothing selected there is nothing to stop, so
        /// it returns true. For SAPI, cancelling raises SpeakCompleted with Cancelled set, so a
        /// stored callback receives speech_cancel.
        /// </summary>
        public Boolean Cancel()
        {
            if (_selectEngine == SpeechEngine.NONE || _currentSpeaker == null)
            {
                return true;
            }
            if (_selectEngine == SpeechEngine.SAPI)
            {
                _speechSynthesizer.SpeakAsyncCancelAll();
                return true;
            }
            else if (_selectEngine == SpeechEngine.VSI)
            {
                return VSIEngineController.SpeechStop();
            }
            return false;
        }

        /// <summary>
        /// Stores the callback for OnSpeakCompleted. When VSI is active it also registers the
        /// callback with VSIEngineController and returns that call's result.
        /// </summary>
        public bool SetCallback(TTSCallback callback)
        {
            _ttsCallback = callback;
            if (_selectEngine == SpeechEngine.VSI)
                return VSIEngineController.SetSpeechCallback(callback);
            return true;
        }


        /// <summary>
        /// Appends a SAPI-tagged item for each enabled voice whose culture name contains zh-CN and
        /// whose name is a key in _sapiSpeakerNames. Returns whether any was added. The synthesizer
        /// is created and hooked only once, so repeated calls do not attach OnSpeakCompleted twice.
        /// </summary>
        private Boolean InitSAPISpeaker()
        {
            if (_speechSynthesizer == null)
            {
                _speechSynthesizer = new SpeechSynthesizer();
                _speechSynthesizer.SpeakCompleted += OnSpeakCompleted;
                // Rate runs from -10 to 10 with 0 as normal, so 1 is slightly faster than the
                // default.
                _speechSynthesizer.Rate = 1;
            }

            Boolean bFind = false;
            foreach (InstalledVoice voice in _speechSynthesizer.GetInstalledVoices())
            {
                if (voice.Enabled && voice.VoiceInfo.Culture.Name.Contains("zh-CN") && _sapiSpeakerNames.ContainsKey(voice.VoiceInfo.Name))
                {
                    SettingOptionItem optionItem = new SettingOptionItem(_sapiSpeakerNames[voice.VoiceInfo.Name], voice.VoiceInfo.Name, "SAPI");
                    _speakers.Add(optionItem);
                    bFind = true;
                }
            }
            return bFind;
        }
        /// <summary>
        /// One entry of a TTS list JSON array, as read by JsonTTSParse.
        /// </summary>
        struct TTSLIST
        {
            public String type;
            public String name;
            public Boolean support;
            public String icourl;
        }

        /// <summary>
        /// Reads a JSON array whose items have tts_type, tts_name, ssml_support and icon_url. A
        /// missing key makes ToString run on null, and an ssml_support other than true/false makes
        /// Convert.ToBoolean throw. Either exception is swallowed and false is returned, while
        /// ttsTypes keeps the entries read before it. Empty input returns false with an empty list.
        /// </summary>
        private Boolean JsonTTSParse(string strTTSList, out List<TTSLIST> ttsTypes)
        {
            ttsTypes = new List<TTSLIST>();
            if (string.IsNullOrEmpty(strTTSList))
                return false;
            try
            {
                JArray array = JArray.Parse(strTTSList);
                if (array != null)
                {
                    foreach (var item in array)
                    {
                        TTSLIST tts;
                        tts.type = item["tts_type"].ToString();
                        tts.name = item["tts_name"].ToString();
                        tts.support = Convert.ToBoolean(item["ssml_support"].ToString());
                        tts.icourl = item["icon_url"].ToString();
                        ttsTypes.Add(tts);
                    }
                    return true;
                }

            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Appends one VSI-tagged item per entry of the engine's TTS config array. The id is
        /// tts_id, or tts_type when tts_id is absent; an entry with neither gets a null id, which
        /// later makes LoadSpeakers return false. A parse failure is logged with the raw response
        /// and returns false, but items added before it remain in the list.
        /// </summary>
        private Boolean InitVSISpeaker()
        {
            String strResponse = null;
            try
            {
                strResponse = VSIEngineController.GetTtsConfig();
                var array = JArray.Parse(strResponse);

                if (array != null)
                {
                    foreach (var item in array)
                    {
                        String id = item["tts_id"]?.ToString() ?? item["tts_type"]?.ToString();

                        SettingOptionItem optionItem = new SettingOptionItem(item["tts_name"]?.ToString(), id, "VSI");
                        _speakers.Add(optionItem);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "InitVSISpeaker", "Error getting TTS Config from response " + strResponse + ": " + ex.Message);
            }
            return false;
        }

        public List<SettingOptionItem> GetAllSpeakers()
        {
            return _speakers;
        }

        public SettingOptionItem GetSpeaker()
        {
            return _currentSpeaker;
        }

        /// <summary>
        /// Set for the whole of SetSpeaker, so a Speech call arriving meanwhile is refused with
        /// speech_cancel.
        /// </summary>
        Boolean _isSetting = false;

        /// <summary>
        /// Switches to the item whose id matches speaker, ignoring case, while holding a lock on
        /// this instance. It first cancels current speech, optionally stops the recognition
        /// session, and waits 100 ms. On success it sets the engine, toggles VSI TTS, saves the id
        /// to the profile and returns true. If no item matches or the engine refuses, _selectEngine
        /// and _currentSpeaker are unchanged and it returns false.
        /// </summary>
        public Boolean SetSpeaker(String speaker, bool stopRecognize = true)
        {
            lock (this)
            {
                _isSetting = true;
                Cancel();
                if (stopRecognize)
                    VoiceRecognizeController.Instance.StopSession(false);
                Thread.Sleep(100);

                foreach (SettingOptionItem item in _speakers)
                {
                    // A null id ends the search; the reset below still runs and false is
                    // returned.
                    if (item.id == null) break;
                    if (item.id.Equals(speaker, StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Instance.Info("TextSpeechController", "SetSpeaker", "id " + item.id);
                        if (item.param == "SAPI")
                        {
                            // With no synthesizer this SAPI item is skipped, and the search goes
                            // on with later items.
                            if (_speechSynthesizer == null)
                                continue;
                            _speechSynthesizer.SelectVoice(item.id);
                            _selectEngine = SpeechEngine.SAPI;
                            VSIEngineController.EnableVSITTS(false);
                            NativeWrapper.WriteProfile("tts", "currentid", item.id);
                            _currentSpeaker = item;
                            _isSetting = false;
                            return true;
                        }
                        else
                        {
                            // If the VSI engine rejects the id, the loop continues instead of
                            // returning.
                            if (VSIEngineController.SetTtsSpeaker(item.id))
                            {
                                _selectEngine = SpeechEngine.VSI;
                                VSIEngineController.EnableVSITTS(true);
                                NativeWrapper.WriteProfile("tts", "currentid", item.id);
                                _currentSpeaker = item;
                                _isSetting = false;
                                return true;
                            }
                        }
                    }
                }
                _isSetting = false;
            }
            return false;
        }

        /// <summary>
        /// Maps the SAPI completion to speech_cancel, speech_error or speech_final, checking
        /// cancellation before error. It then clears the callback so each stored callback fires
        /// once.
        /// </summary>
        private void OnSpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {
            if (_ttsCallback != null)
            {
                if (e.Cancelled == true)
                    _ttsCallback.Invoke(RecognizeEventType.speech_cancel, null);
                else if (e.Error != null)
                    _ttsCallback.Invoke(RecognizeEventType.speech_error, null);
                else
                    _ttsCallback.Invoke(RecognizeEventType.speech_final, null);
                _ttsCallback = null;
            }
        }
    }
}
