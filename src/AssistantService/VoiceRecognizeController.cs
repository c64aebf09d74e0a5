/*
 * Wraps a speech engine controller (VSIEngineController) behind one shared object. The object
 * starts and stops recognition, live and file transcription, text translation, speech output and
 * account calls. Initial must run before the transcription and recognition calls, which return
 * false until it has; Unintial undoes it. Engine events arrive through one callback,
 * OnRecognizeEvent, which updates the property, status and payment managers by event type and
 * input source, then raises RecognizeEvent for outside subscribers. TranscribeText pairs each
 * request with its asynchronous result through a static map from dialog ID to a wait handle, which
 * the transcribe_text event fills and signals.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text;
using Evritra.Voice.AssistantService.Module.Payment;
using Evritra.Voice.AssistantService.Notes;
using Evritra.Voice.AssistantService.Setting;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels.UI;
using Evritra.Voice.Localization.Service;
using Evritra.Voice.VoiceEngine;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Evritra.Voice.AssistantService
{
    /// <summary>
    /// A single instance is created lazily through Instance; the private constructor keeps other
    /// code from making more. Its state (init flag, region, language, callbacks) is shared by every
    /// caller.
    /// </summary>
    public class VoiceRecognizeController
    {
        private static string ClassName = typeof(VoiceRecognizeController).Name;

        /// <summary>
        /// Guards only the creation of _sInstance in the Instance getter.
        /// </summary>
        private static object _sLock = new object();
        /// <summary>
        /// Serializes OnRecognizeEvent, so engine events and simulated events are handled one at a
        /// time. Each switch branch and the RecognizeEvent raise finish before the next event
        /// starts.
        /// </summary>
        private static object _sLockRecognizeEvent = new object();
        
        /// <summary>
        /// Maps a dialog ID returned by the engine to the handle that a waiting TranscribeText call
        /// blocks on. It is static and shared by all concurrent TranscribeText calls. Every read
        /// and write goes through _transcribeTextHandleMapLock, because results are written from
        /// the event callback while requests add and remove entries from pool threads.
        /// </summary>
        private static Dictionary<string, TranscribeTextHandle> _transcribeTextHandleMap = new Dictionary<string, TranscribeTextHandle>();
        private static object _transcribeTextHandleMapLock = new object();
        /// <summary>
        /// Raised at the end of OnRecognizeEvent for every event type, after the controller's own
        /// handling, with the engine's event, message and value passed through unchanged.
        /// </summary>
        public event RecognizeEventHanler RecognizeEvent;

        private static VoiceRecognizeController _sInstance = null;

        private bool _isInited = false;
        public bool IsInited
        {
            get { return _isInited; }
        }

        /// <summary>
        /// Holds the values from the last Initial or SwitchRegion call; Initial overwrites them
        /// even when it returns early.
        /// </summary>
        private string _productLanguage = null;
        private string _endpointRegion = null;

        // trigger is available or not.
        private bool _swkwsAvailable = false;

        private RecognizeEngine recognitionEngine = RecognizeEngine.VSI;

        /// <summary>
        /// Created on the first Initial and handed to the engine. It stays in this field after
        /// Unintial, so a later Initial passes the same delegate again.
        /// </summary>
        private RecognizeCallback _myCallback = null;

        private TTSCallback _speechCallback = null;

        private VoiceRecognizeController()
        {
        }

        public static VoiceRecognizeController Instance
        {
            get
            {
                // The unlocked check skips the lock once the instance exists. The second check
                // inside the lock stops two threads that both saw null from each creating an
                // instance.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoiceRecognizeController();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Every return in this method gives true, whether or not the engine accepted the setup;
        /// the InitRecognition result is not read. Modules, servType and enable go to the engine
        /// unchanged.
        /// </summary>
        public bool Initial(uint modules, string epRegion, string language, string servType, bool enable = true)
        {
            Logger.Instance.Info(ClassName, "Initial", $"Begin. modules={modules},epRegion={epRegion}, language={language}, servType={servType}, enable={enable}.");

            // Region and language are stored before the init check. A second call while already
            // initialized therefore updates these fields and returns true without passing them to
            // the engine; SwitchRegion is the call that moves a running engine.
            _endpointRegion = epRegion;
            _productLanguage = language;
            if (_isInited)
            {
                Logger.Instance.Info(ClassName, "Initial", "End, has been successfully initialized.");
                return true;
            }

            if (_myCallback == null)
            {
                _myCallback = new RecognizeCallback(OnRecognizeEvent);
            }

            var evritraID = EvritraIDManager.Instance.GetEvritraIDData();
            // With a non-empty token, the user, token, device and app IDs are passed to the
            // engine. If there is no ID data, or its token is null or empty, all four are passed
            // as null.
            if (evritraID != null && !string.IsNullOrEmpty(evritraID.Token))
            {
                VSIEngineController.InitRecognition(_myCallback, "AMM", modules, _endpointRegion, _productLanguage, servType, enable, evritraID.UserID, evritraID.Token, evritraID.DeviceID, evritraID.AppID);
            }
            else
            {
                VSIEngineController.InitRecognition(_myCallback, "AMM", modules, _endpointRegion, _productLanguage, servType, enable, null, null, null, null);
            }

            // The network handler is added only on the pass that sets the flag, so repeated
            // Initial calls do not subscribe it twice.
            _isInited = true;

            // register network state change handler
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            Logger.Instance.Info(ClassName, "Initial", $"End, isInited={_isInited}.");
            return true;
        }

        /// <summary>
        /// Does nothing when not initialized. It removes the network handler before stopping the
        /// engine, then clears the flag so that Initial runs the full setup again.
        /// </summary>
        public void Unintial()
        {
            if (_isInited)
            {
                // deregister network state change handler
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

                VSIEngineController.UnintRecognition();
                _isInited = false;
            }
        }

        /// <summary>
        /// Unlike the transcription calls, this does not check the init flag. The stored region and
        /// language change even when the engine reports failure.
        /// </summary>
        public bool SwitchRegion(uint modules, string epRegion, string language, string servType)
        {
            // Update _endpointRegion and _productLanguage.
            _endpointRegion = epRegion;
            _productLanguage = language;
            return VSIEngineController.SwitchRegion(modules, epRegion, language, servType);
        }

        /// <summary>
        /// Looks up which service handles the language pair. "transcribe" selects ASR and
        /// "translation" selects translation, each under the returned ID. Any other outcome falls
        /// back to ASR under ID "10000": a false lookup, a null type or ID, or an unknown type. For
        /// example, type "translation" with ID "t1" starts a translation session under "t1", while
        /// type "summary" starts ASR under "10000". Returns true only when the engine reports
        /// ERR_SUCCESS.
        /// </summary>
        public bool TranscribeStart(InputSourceType inputSource, string srcLanguage, string dstLanguage, string savingPathname, int userParam)
        {
            if (!_isInited) return false;

            string serType = null;
            string transcribeId = null;
            if(Evritra.Voice.AssistantService.Setting.VoicePropertyManager.Instance.GetVoiceToTextServiceInfo(srcLanguage, dstLanguage, ref serType, ref transcribeId))
            {
                if (serType != null && transcribeId != null)
                {
                    TRANSCRIBE_TYPE type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN;
                    if(serType == "transcribe")
                    {
                        type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR;
                    }else if (serType == "translation" )
                    {
                        type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_TRANSLATION;
                    }

                    if(type != TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN)
                    {
                        // The input source enum and the transcribe type are cast to uint for the
                        // engine call; userParam is passed through unchanged.
                        return VSIEngineController.TranscribeStart((uint)inputSource, (uint)type, transcribeId, srcLanguage, dstLanguage, savingPathname, userParam) == RECOGNITION_ERRORCODE.ERR_SUCCESS;
                    }
                }
            }

            return VSIEngineController.TranscribeStart((uint)inputSource, (uint)TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR, "10000", srcLanguage, dstLanguage, savingPathname, userParam) == RECOGNITION_ERRORCODE.ERR_SUCCESS;
        }

        /// <summary>
        /// Uses the same type mapping as TranscribeStart, but without the null checks on the
        /// looked-up values, and the fallback uses ID "1000". The last argument 4 is passed on
        /// every path, and only ERR_SUCCESS gives true.
        /// </summary>
        public bool TranscribeFile(string srcLanguage, string dstLanguage, string targetFile)
        {
            if (!_isInited) return false;

            string serType = null;
            string transcribeId = null;
            if (Evritra.Voice.AssistantService.Setting.VoicePropertyManager.Instance.GetVoiceToTextServiceInfo(srcLanguage, dstLanguage, ref serType, ref transcribeId))
            {
                TRANSCRIBE_TYPE type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN;
                if (serType == "transcribe")
                {
                    type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR;
                }
                else if (serType == "translation")
                {
                    type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_TRANSLATION;
                }

                if (type != TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN)
                {
                    return VSIEngineController.TranscribeFile((uint)type, transcribeId, srcLanguage, dstLanguage, targetFile, 4) == RECOGNITION_ERRORCODE.ERR_SUCCESS;
                }
            }

            return VSIEngineController.TranscribeFile((uint)TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR, "1000", srcLanguage, dstLanguage, targetFile, 4) == RECOGNITION_ERRORCODE.ERR_SUCCESS;

        }

        /// <summary>
        /// Sends one text translation request and waits for its asynchronous result. The returned
        /// tuple holds the translated text and a TranscribeErrorCode cast to int. Empty arguments
        /// return "" and ErrorCode_TranslationFailed without a call to the engine. On failure,
        /// timeout or exception the text is null or empty and the code is set to match.
        /// </summary>
        public async static Task<Tuple<string, int>> TranscribeText(string srcLanguage, string dstLanguage, string srcText)
        {
            if (string.IsNullOrEmpty(srcLanguage) || string.IsNullOrEmpty(dstLanguage) ||
                string.IsNullOrEmpty(srcText))
            {
                return new Tuple<string, int>("", (int)TranscribeErrorCode.ErrorCode_TranslationFailed);
            }

            string dstText = null;
            // A 260-char buffer that the engine fills with the dialog ID. The same 260 is passed
            // as its capacity, so the two must change together.
            StringBuilder dialogID = new StringBuilder(260);
            TranscribeErrorCode errorCode = TranscribeErrorCode.ErrorCode_Success;
            // 异步执行
            await Task.Run(() =>
            {
                // The blocking wait runs on a pool thread, so the caller's thread is not held.
                // dstText and errorCode are captured by the lambda and read only after the awaited
                // task finishes.
                try
                {
                    // Each request gets its own handle with a non-signalled auto-reset event.
                    // HandleTranscirbeTextResult fills targetText and sets the event.
                    TranscribeTextHandle transcribeTextHandle = new TranscribeTextHandle
                    {
                        translationTextDoneEvent = new AutoResetEvent(false),
                    };
                    
                    // The request counts only when the engine accepts it and writes a non-empty
                    // dialog ID. The handle is then registered under that ID so the result handler
                    // can find it. If the ID is already in the map, Add throws, and the catch
                    // below turns that into ErrorCode_Exception.
                    if (VSIEngineController.TranscribeText(srcLanguage, dstLanguage, srcText, dialogID, 260) && !string.IsNullOrEmpty(dialogID.ToString()))
                    {
                        lock (_transcribeTextHandleMapLock)
                        {
                            _transcribeTextHandleMap.Add(dialogID.ToString(), transcribeTextHandle);
                        }
                    }
                    else
                    {
                        // This path disposes the event and returns before any map entry exists, so
                        // there is nothing to remove.
                        errorCode = TranscribeErrorCode.ErrorCode_TranslationFailed;
                        Logger.Instance.Info(ClassName, "TranscribeText request failed");
                        transcribeTextHandle.translationTextDoneEvent.Dispose();
                        return;
                    }

                    // Waits up to 10000 ms, that is 10 seconds, for the matching transcribe_text
                    // event; false means the time ran out.
                    var re = transcribeTextHandle.translationTextDoneEvent.WaitOne(10000);
                    
                    if (!re) // timeout
                    {
                        errorCode = TranscribeErrorCode.ErrorCode_TimeOut;
                        Logger.Instance.Info(ClassName, "TranscribeText request timeout");
                    }
                    else
                    {
                        // The text is read from this request's own handle, which the result
                        // handler filled before it signalled, so the map is not read unlocked.
                        dstText = transcribeTextHandle.targetText;
                        // A signalled result with null or empty text still counts as a translation
                        // failure, and that text is returned alongside the failure code.
                        if (string.IsNullOrEmpty(dstText))
                        {
                            errorCode = TranscribeErrorCode.ErrorCode_TranslationFailed;
                        }
                        Logger.Instance.Info(ClassName, "TranscribeText", dstText);
                    }

                    // The entry is removed on both the timeout path and the result path. A late
                    // result for this dialog ID then finds no entry and is dropped.
                    lock (_transcribeTextHandleMapLock)
                    {
                        _transcribeTextHandleMap.Remove(dialogID.ToString());
                    }
                    // Once removed, no result can signal the handle any more.
                    transcribeTextHandle.translationTextDoneEvent.Dispose();

                }
                catch (Exception e)
                {
                    // Any exception, whether from the engine call, the map insertion or the wait,
                    // yields a null text and ErrorCode_Exception.
                    dstText = null;
                    errorCode = TranscribeErrorCode.ErrorCode_Exception;
                    Logger.Instance.Error(ClassName, "TranscribeText", e.Message);
                }
            });

            return new Tuple<string, int>(dstText, (int)errorCode);
        }
        public bool TranscribeStop()
        {
            // Returns false when not initialized; otherwise returns the engine's own result.
            if (!_isInited) return false;
            
            return VSIEngineController.TranscribeStop();
        }

        public bool UpdateApprovalSaveStream(bool isApproval)
        {
            // Returns true without touching the engine or reading isApproval.
            return true;
        }

        public string GetAvailableTime()
        {
            // This call and the two account and payment calls below go straight to the engine
            // without checking the init flag. They return the engine's strings unchanged.
            return VSIEngineController.GetVSIAccountBalance();
        }

        public string AccountCharge(string code)
        {
            return VSIEngineController.VSICodeCharge(code);
        }

        public string GetPurchaseURL()
        {
            return VSIEngineController.GetVoicePaymentAddress();
        }

        public bool SetVSILocation(string country, string province, string city)
        {
            // Only province and city reach the log; the country goes to the engine but is not
            // logged.
            Logger.Instance.Info(ClassName, "SetVSILocation", "province " + province + ", city " + city);
            return VSIEngineController.SetVSILocation(country, province, city);
        }

        public bool SetContext(string content)
        {
            return VSIEngineController.SetContext(content);
        }

        public void SetVoiceStatus(VOICE_STATUS_TYPE status, uint nParam, string sParam)
        {
            VSIEngineController.SetVoiceStatus(status, nParam, sParam);
        }

        public void UpdateEvritraIdStatus(string id, string ticket, string deviceid, string appid)
        {
            // The ticket is logged as "***" when present and as empty when not, so its value does
            // not reach this log line. The ID, device ID and app ID are logged as they are, and
            // all four go to the engine unchanged.
            Logger.Instance.Info(ClassName, "UpdateEvritraIdStatus", "id=" + id + ", ticket=" + (string.IsNullOrEmpty(ticket) ? "" : "***") + ", deviceid="+ deviceid+", appid=" + appid);
            VSIEngineController.UpdateVSIAccount(id, ticket, deviceid, appid);
        }

        /// <summary>
        /// Starts listening; the expiries are in milliseconds, 0 leaves them to the engine.
        /// </summary>
        public bool RecognizeStart(ACTIVATION_TYPE activation, ushort speechExpire = 0, ushort silenceExpire = 0)
        {
            if (!_isInited) return false;
            // Any engine code other than ERR_SUCCESS collapses to false, so callers cannot tell
            // which error occurred.
            return VSIEngineController.RecognizeStart(activation, speechExpire, silenceExpire) == RECOGNITION_ERRORCODE.ERR_SUCCESS;
        }

        public bool StopSession(bool isQuitSession)
        {
            if (!_isInited) return false;
            // isQuitSession goes to the engine stop call as it is; the result is the engine's
            // bool.
            return VSIEngineController.RecognizeStop(isQuitSession);
        }

        public bool SpeechText(string text, TTSCallback callback)
        {
            // Speech output goes to TextSpeechController and does not depend on the init flag.
            return TextSpeechController.Instance.Speech(text, callback);
        }

        /// <summary>
        /// The callback hears the engine's own speech; it is kept here while the engine holds it.
        /// </summary>
        public bool SetSpeechCallback(TTSCallback callback)
        {
            // The callback is stored before the TextSpeechController call, so the field holds it
            // even when SetCallback returns false.
            _speechCallback = callback;
            return TextSpeechController.Instance.SetCallback(callback);
        }

        /// <summary>
        /// Multi-round voice is kept in the profile ([voice] multiround, 1 or 0); off by default.
        /// </summary>
        public bool GetMultiRoundVoice()
        {
            // Only the exact string "1" reads as on; "0", empty or any other text reads as off.
            // The 8 is passed to ReadProfile as it is.
            return NativeWrapper.ReadProfile("voice", "multiround", 8) == "1";
        }

        public bool SetMultiRoundVoice(bool enable)
        {
            // Writes "1" or "0", the two values GetMultiRoundVoice tells apart, and returns the
            // result of the profile write.
            return NativeWrapper.WriteProfile("voice", "multiround", enable ? "1" : "0");
        }

        private static string GetTranscribeTextDialogID(IntPtr ptrString)
        {
            // Reads a UTF-16 string from unmanaged memory at ptrString; IntPtr.Zero yields null.
            return Marshal.PtrToStringUni(ptrString);
        }
        #region Private Method
        /// <summary>
        /// Subscribed in Initial and removed in Unintial; NetworkChange raises it on a thread pool
        /// thread. Only a network becoming available is reported to the engine; losing the network
        /// is only logged.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Logger.Instance.Info(ClassName, "OnNetworkAvailabilityChanged", $"IsAvailable={e.IsAvailable}");
            if (e.IsAvailable)
            {
                VSIEngineController.IsVSIAvailable(true);
            }
        }

        /// <summary>
        /// Runs under _sLockRecognizeEvent. Each event is first handled by its case (a property
        /// refresh, a status update, a payment notice or only a log line) and then forwarded to
        /// RecognizeEvent. Both steps share one try block, so an exception in a manager call is
        /// logged and that event is not forwarded.
        /// </summary>
        private void OnRecognizeEvent(RecognizeEventType evt, string message, int value)
        {
            lock (_sLockRecognizeEvent)
            {
                try
                {
                    switch (evt)
                    {
                        case RecognizeEventType.vsi_disconnect:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: vsi_disconnect, message is " + message);
                            // A disconnect clears the stored VSI property with null, and an
                            // authorization stores the message instead. Both then ask
                            // NotesVoiceEngineStatusManager to update the engine status.
                            VoicePropertyManager.Instance.UpdateVsiProperty(null);
                            NotesVoiceEngineStatusManager.Instance.UpdateVoiceEngineStatus();
                            break;
                        case RecognizeEventType.vsi_authorized:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            VoicePropertyManager.Instance.UpdateVsiProperty(message);
                            NotesVoiceEngineStatusManager.Instance.UpdateVoiceEngineStatus();
                            break;
                        case RecognizeEventType.cui_gettoken_error:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: cui_gettoken_error, value={value}");
                            // Only error value 1003 asks VoiceServiceController for a token
                            // refresh; other values are only logged.
                            if (value == 1003)
                            {
                                VoiceServiceController.Instance.RefreshEvritraIDTokenRequest();
                            }
                            break;
                        case RecognizeEventType.trigger_authorized:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            // Set once the trigger reports authorized; no branch here sets it back
                            // to false.
                            _swkwsAvailable = true;
                            break;
                        case RecognizeEventType.trigger_success:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.trigger_error:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.recognize_start:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.recognize_delta:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.recognize_complete:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.recognize_stop:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.recognize_error:
                            Logger.Instance.Warn(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.asr_result:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.recognize_result:
                        case RecognizeEventType.template_result:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.transcribe_start:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            // For transcription events, value carries the input source. Mic goes
                            // to the voice input manager, speaker to translation, subtitle to
                            // subtitle, and 5 to the notes VTT manager. Any other value updates no
                            // manager but is still forwarded.
                            if (value == (int)InputSourceType.INPUT_SOURCE_MIC)
                            {
                                VoiceInputStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SPEAKER)
                            {
                                VoiceTranslationStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SUBTITLE)
                            {
                                VoiceSubtitleStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == 5)
                            {
                                NotesVTTStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            break;
                        case RecognizeEventType.transcribe_data:
                            // Unlike start and stop, data events are routed without a log line.
                            if (value == (int)InputSourceType.INPUT_SOURCE_MIC)
                            {
                                VoiceInputStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SPEAKER)
                            {
                                VoiceTranslationStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SUBTITLE)
                            {
                                VoiceSubtitleStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == 5)
                            {
                                NotesVTTStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            break;
                        case RecognizeEventType.transcribe_text:
                            // Not logged or routed by source here; the message is parsed and
                            // matched to a waiting TranscribeText call.
                            HandleTranscirbeTextResult(message);
                            break;
                        case RecognizeEventType.transcribe_stop:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            if (value == (int)InputSourceType.INPUT_SOURCE_MIC)
                            {
                                VoiceInputStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SPEAKER)
                            {
                                VoiceTranslationStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SUBTITLE)
                            {
                                VoiceSubtitleStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == 5)
                            {
                                NotesVTTStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            break;
                        case RecognizeEventType.transcribe_error:
                            Logger.Instance.Warn(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            // The message is parsed as JSON, and its "cause" field replaces the
                            // default cause name. A message that is not a JSON object, or that has
                            // no cause, keeps the default. The cause is then mapped to a localized
                            // text, and both are handed to the manager. For example,
                            // {"cause":"no_balance"} on the mic source gives
                            // VOICEINPUT_NO_BALANCE.
                            if (value == (int)InputSourceType.INPUT_SOURCE_MIC)
                            {
                                string voice_input_error = "VOICEINPUT_ERROR";
                                try
                                {
                                    JObject jsonObject = JObject.Parse(message);
                                    if (jsonObject != null && jsonObject["cause"] != null)
                                    {
                                        voice_input_error = jsonObject["cause"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                VoiceInputStatusManager.Instance.SetStatus(evt, null, VoiceInputErrorMsgMapping(voice_input_error), voice_input_error);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SPEAKER)
                            {
                                // Speaker, subtitle and value-5 sources follow the same steps,
                                // with the default "TRANSLATION_ERROR" and the translation text
                                // mapping.
                                string voice_translation_error = "TRANSLATION_ERROR";
                                try
                                {
                                    JObject jsonObject = JObject.Parse(message);
                                    if (jsonObject != null && jsonObject["cause"] != null)
                                    {
                                        voice_translation_error = jsonObject["cause"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                VoiceTranslationStatusManager.Instance.SetStatus(evt, null, TranslationErrorMsgMapping(voice_translation_error), voice_translation_error);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SUBTITLE)
                            {
                                string voice_subtitle_error = "TRANSLATION_ERROR";
                                try
                                {
                                    JObject jsonObject = JObject.Parse(message);
                                    if (jsonObject != null && jsonObject["cause"] != null)
                                    {
                                        voice_subtitle_error = jsonObject["cause"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                VoiceSubtitleStatusManager.Instance.SetStatus(evt, null, TranslationErrorMsgMapping(voice_subtitle_error), voice_subtitle_error);
                            }
                            else if (value == 5)
                            {
                                string notes_vtt_error = "TRANSLATION_ERROR";
                                try
                                {
                                    JObject jsonObject = JObject.Parse(message);
                                    if (jsonObject != null && jsonObject["cause"] != null)
                                    {
                                        notes_vtt_error = jsonObject["cause"].ToString();
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                NotesVTTStatusManager.Instance.SetStatus(evt, null, TranslationErrorMsgMapping(notes_vtt_error), notes_vtt_error);
                            }
                            break;
                        case RecognizeEventType.transcribe_alarm:
                            Logger.Instance.Warn(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            // Alarms are routed for mic, speaker and subtitle only; value 5 gets
                            // no status update here.
                            if (value == (int)InputSourceType.INPUT_SOURCE_MIC)
                            {
                                VoiceInputStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SPEAKER)
                            {
                                VoiceTranslationStatusManager.Instance.SetStatus(evt, message: message);
                               
                            }
                            else if (value == (int)InputSourceType.INPUT_SOURCE_SUBTITLE)
                            {
                                VoiceSubtitleStatusManager.Instance.SetStatus(evt, message: message);
                            }
                            break;
                        case RecognizeEventType.account_change:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            // The message is passed unchanged to PaymentManager.
                            PaymentManager.Instance.SentAvailabelTimeChanged(message);
                            break;
                        case RecognizeEventType.mva_request:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                        case RecognizeEventType.sound_intensity:
                            // The intensity value goes to both the translation and voice input
                            // managers, whichever source produced it, and is not logged.
                            VoiceTranslationStatusManager.Instance.SetSoundIntensity(value);
                            VoiceInputStatusManager.Instance.SetSoundIntensity(value);
                            break;
                        default:
                            Logger.Instance.Info(ClassName, "OnRecognizeEvent", "RecognizeEventType: " + evt.ToString() + ", message is " + message);
                            break;
                    }

                    // Runs for every event, including those only logged above. Subscribers run
                    // under the event lock, so a slow subscriber delays the next event.
                    RecognizeEvent?.Invoke(evt, message, value);
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "OnRecognizeEvent", "RecognizeEventType: {0} Exception: {1}", evt.ToString(), e.Message);
                }
            }
        }
        /// <summary>
        /// Called with the event lock already held, and then also takes the map lock. Empty text,
        /// or JSON that does not deserialize, is dropped. The result's text is written to the
        /// handle before the event is set, so the waiter can read it once WaitOne returns. A result
        /// whose dialog ID is empty or not in the map is ignored. A null transcribeTextClass throws
        /// inside the try and is logged, and the waiter then ends on its timeout.
        /// </summary>
        private void HandleTranscirbeTextResult(string result)
        {
            if (string.IsNullOrEmpty(result))
            {
                return;
            }
            
            TranscribeTextResult transcribeTextResult = GetTargetTextToJson(result);
            if(transcribeTextResult == null)
            {
                return;
            }
            try
            {
                lock (_transcribeTextHandleMapLock)
                {
                    if (!string.IsNullOrEmpty(transcribeTextResult.dialogID) && _transcribeTextHandleMap.ContainsKey(transcribeTextResult.dialogID))
                    {
                        _transcribeTextHandleMap[transcribeTextResult.dialogID].targetText = transcribeTextResult.transcribeTextClass.targetText;
                        _transcribeTextHandleMap[transcribeTextResult.dialogID].translationTextDoneEvent.Set();
                    }
                    
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "HandleTranscirbeTextResult", "exception="+e.Message);
            }
        }
        /// <summary>
        /// Matching is case-insensitive through ToUpper, so "time_out" and "TIME_OUT" both give
        /// TRANSLATION_TIME_OUT. Any unlisted cause falls through to TRANSLATION_UNKOWN_ERROR.
        /// errorMsg must not be null, since ToUpper would throw.
        /// </summary>
        private string TranslationErrorMsgMapping(string errorMsg)
        {
            switch (errorMsg.ToUpper())
            {
                case "TRANSLATION_ERROR": return StringResources.TRANSLATION_ERROR;
                case "UNKOWN_ERROR": return StringResources.TRANSLATION_UNKOWN_ERROR;
                case "TIME_OUT": return StringResources.TRANSLATION_TIME_OUT;
                case "NO_BALANCE": return StringResources.TRANSLATION_NO_BALANCE;
                case "ALREADY_USED": return StringResources.TRANSLATION_ALREADY_USED;
                case "SERVER_ERROR": return StringResources.TRANSLATION_SERVER_ERROR;
                case "NETWORK_ERROR": return StringResources.TRANSLATION_NETWORK_ERROR;
                case "TOO_LONG_TIME_TRANSLATION": return StringResources.TRANSLATION_TOO_LONG_TIME_TRANSLATION;
                default:
                    break;
            }
            return StringResources.TRANSLATION_UNKOWN_ERROR;
            
        }

        /// <summary>
        /// Uses the same scheme for mic errors, with VOICEINPUT texts and VOICEINPUT_UNKOWN_ERROR
        /// as the fallback. TOO_LONG_TIME_TRANSLATION maps to the translation string.
        /// </summary>
        private string VoiceInputErrorMsgMapping(string errorMsg)
        {
            switch (errorMsg.ToUpper())
            {
                case "VOICEINPUT_ERROR": return StringResources.VOICEINPUT_ERROR;
                case "UNKOWN_ERROR": return StringResources.VOICEINPUT_UNKOWN_ERROR;
                case "TIME_OUT": return StringResources.VOICEINPUT_TIME_OUT;
                case "NO_BALANCE": return StringResources.VOICEINPUT_NO_BALANCE;
                case "ALREADY_USED": return StringResources.VOICEINPUT_ALREADY_USED;
                case "SERVER_ERROR": return StringResources.VOICEINPUT_SERVER_ERROR;
                case "NETWORK_ERROR": return StringResources.VOICEINPUT_NETWORK_ERROR;
                case "TOO_LONG_TIME_TRANSLATION": return StringResources.TRANSLATION_TOO_LONG_TIME_TRANSLATION;
                default:
                    break;
            }
            return StringResources.VOICEINPUT_UNKOWN_ERROR;
        }
        #endregion

        /// <summary>
        /// Keeps context updates queued by UpdateCognitionContext from reaching SetContext at the
        /// same time.
        /// </summary>
        private static readonly object _contextLock = new object();
        /// <summary>
        /// Returns at once; the context is sent on a pool thread and the SetContext result is not
        /// read. The lock keeps updates one at a time but does not fix the order in which queued
        /// updates run.
        /// </summary>
        public void UpdateCognitionContext(string context)
        {
            Task.Run(() =>
            {
                lock (_contextLock)
                {
                    Logger.Instance.Debug(ClassName, "UpdateCognitionContext", $"Application context={context}");
                    VSIEngineController.SetContext(context);
                }
            });
        }
        public int UpdateCertSymbol(byte[] buffer)
        {
            // Hands the buffer to the engine and returns the engine's int unchanged.
            return VSIEngineController.UpdateCertSymbol(buffer);
        }

        /// <summary>
        /// Replays a recognition round through OnRecognizeEvent, in order: start, complete, an ASR
        /// result naming the function, then the given message as the recognize result. Each event
        /// carries value 0, so RecognizeEvent subscribers receive them like engine events. The
        /// function name is inserted into the JSON text as it is.
        /// </summary>
        public void SimulateSkillCommandReceived(string function, string message)
        {
            OnRecognizeEvent(RecognizeEventType.recognize_start, "text", 0);
            OnRecognizeEvent(RecognizeEventType.recognize_complete, null, 0);
            OnRecognizeEvent(RecognizeEventType.asr_result, "{\"text\": \"Simulated: " + function + "\", \"finished\": \"true\"}", 0);
            OnRecognizeEvent(RecognizeEventType.recognize_result, message, 0);
        }

        #region GetTargetTextToJsonMethod
        /// <summary>
        /// Returns null for null or empty input, for JSON that fails to deserialize (the exception
        /// is logged), and for the JSON literal null.
        /// </summary>
        private static TranscribeTextResult GetTargetTextToJson(string transcribeText)
        {
            TranscribeTextResult transcribeTextResult = null;
            try
            {
                if (!string.IsNullOrEmpty(transcribeText))
                {
                    transcribeTextResult = JsonConvert.DeserializeObject<TranscribeTextResult>(transcribeText);
                }
            }
            catch(Exception e)
            {
                Logger.Instance.Error(ClassName, "GetTargetTextToJson", "exception="+e.Message);
            }
            return transcribeTextResult;
        }
        #endregion
    }

}
