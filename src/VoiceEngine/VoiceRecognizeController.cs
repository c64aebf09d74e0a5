/*
 * Wraps a native recognition engine behind a lazily created singleton. Initial hands the engine a
 * callback and starts a background auth loop. The transcribe methods check devices and pick a
 * service type before calling the engine. OnRecognizeEvent sends engine events to per-feature
 * status managers and then to RecognizeEvent subscribers. The auth loop, started by
 * AuthAndConnectCui, waits on two signals, fetches an access token and connects, reconnects or
 * refreshes the token; it keeps the link state in _vsiConnection and sets _connectDoneEvent after
 * each pass so callers can block on the result. Text translation is matched by dialog ID between
 * TranscribeText and the transcribe_text event.
 */
using Evritra.Voice.Common;
using Evritra.Voice.DataModels.UI;
using Evritra.Voice.VoiceEngine.Module.Payment;
using Evritra.Voice.VoiceEngine.Setting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evritra.Voice.Common.LUDP;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Evritra.Voice.VoiceEngine
{
    /// <summary>
    /// One shared instance, reached through Instance because the constructor is private. Connection
    /// state, the auth task and the signal handles belong to the instance. The text-translation
    /// handle map and its lock are static because TranscribeText is static.
    /// </summary>
    public class VoiceRecognizeController
    {
        private static string ClassName = typeof(VoiceRecognizeController).Name;
        /// <summary>
        /// Guards only the creation of _sInstance in Instance.
        /// </summary>
        private static object _sLock = new object();
        /// <summary>
        /// Serializes OnRecognizeEvent, so engine callbacks arriving on any thread are handled one
        /// at a time and the status managers see events in arrival order.
        /// </summary>
        private static object _sLockRecognizeEvent = new object();
        /// <summary>
        /// Maps a dialog ID returned by the engine to the handle that a waiting TranscribeText call
        /// blocks on. An entry lives only for that wait, and it is read or changed only under
        /// _transcribeTextHandleMapLock.
        /// </summary>
        private static Dictionary<string, TranscribeTextHandle> _transcribeTextHandleMap = new Dictionary<string, TranscribeTextHandle>();
        private static object _transcribeTextHandleMapLock = new object();
        private static VoiceRecognizeController _sInstance = null;

        private RecognizeEngine recognitionEngine = RecognizeEngine.VSI;
        /// <summary>
        /// Cause text the auth loop puts into the QuitSession JSON when it drops a live session to
        /// reconnect. Each AuthAndConnectCui call overwrites it, so the loop reads the value from
        /// the latest call.
        /// </summary>
        private string _reconnectReason;

        public event RecognizeEventHanler RecognizeEvent;

        private bool _isInited = false;
        public bool IsInited => _isInited;
        private string _productLanguage;
        private string _endpointRegion;
        private bool _swkwsAvailable = false;

        /// <summary>
        /// Created once and kept in a field, so every Initial passes the same delegate instance and
        /// it stays referenced for as long as the controller lives.
        /// </summary>
        private RecognizeCallback _myCallback = null;
        /// <summary>
        /// The running auth loop, or null when there is none. The loop clears it on exit, so the
        /// next AuthAndConnectCui starts a fresh one.
        /// </summary>
        private Task _authTask = null;
        /// <summary>
        /// Index 0 makes the auth loop quit and index 1 makes it run an auth pass at once. WaitAny
        /// reports which index fired, and an AutoResetEvent clears itself after releasing the loop.
        /// </summary>
        private AutoResetEvent[] _authEventHandles = { new AutoResetEvent(false), new AutoResetEvent(false) };
        /// <summary>
        /// Set at the end of every auth loop pass, whether or not it connected. Waiters reset it
        /// first, so they observe a pass that ends after their call.
        /// </summary>
        private ManualResetEvent _connectDoneEvent = new ManualResetEvent(false);
        /// <summary>
        /// Link state written by the auth loop and by vsi_disconnect events. IsVsiAvailable and
        /// AuthAndConnectCui read it without a lock.
        /// </summary>
        private VsiConnection _vsiConnection;

        private VoiceRecognizeController()
        {

        }

        public static VoiceRecognizeController Instance
        {
            get
            {
                // Double-checked: the unlocked test skips the lock once the instance exists. The
                // locked test stops two threads that both saw null from each creating an instance.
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
        /// Returns true on every path, including a repeat call.
        /// </summary>
        public bool Initial(UInt32 modules, string epRegion, string language, bool enable = true)
        {
            Logger.Instance.Info(ClassName, "Initial", $"Begin. modules={modules},epRegion={epRegion}, language={language}, enable={enable}.");

            // Stored before the inited check, so a repeat call records the new region and
            // language, but the engine keeps the values it was initialized with.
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

            // Loads the ID data before the engine starts; the auth loop later refreshes it with
            // RefreshEvritraIdSync on each online pass.
            EvritraIDManager.Instance.GetEvritraIDData();

            CuiEngineWrapper.Initial(_myCallback, "AMM", modules, _endpointRegion, _productLanguage, enable);

            // Set before AuthAndConnectCui, because that method returns false at once while
            // _isInited is false. The call starts the auth loop and signals it without waiting.
            _isInited = true;
            AuthAndConnectCui(false,"CONNECTION_RESET");

            // Network recovery triggers reconnection through OnNetworkAvailabilityChanged;
            // Unintial removes this handler.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            Logger.Instance.Info(ClassName, "Initial", $"End, isInited={_isInited}.");

            return true;
        }

        /// <summary>
        /// Does nothing if not initialized. The auth task is only signalled, not awaited, so its
        /// current pass may still be running when the engine is uninitialized.
        /// </summary>
        public void Unintial()
        {
            if (_isInited)
            {
                NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
                // Handle 0 tells the auth loop to quit before the engine goes away.
                _authEventHandles[0].Set();
                CuiEngineWrapper.Uninitial();
                _isInited = false;
            }
        }

        /// <summary>
        /// Returns false without calling the engine when the controller is not initialized or a
        /// requested capture device is missing.
        /// </summary>
        public bool TranscribeStart(InputSourceType inputSource, string srcLanguage, string dstLanguage, string savingPathname, int userParam, string inputDeviceId, string outputDeviceId)
        {
            if (_isInited == false)
            {
                return false;
            }
            // Null device IDs become empty strings before the device checks and the engine call.
            if (inputDeviceId == null)
            {
                inputDeviceId = "";
            }
            if (outputDeviceId == null)
            {
                outputDeviceId = "";
            }
            // inputSource is a flag set, so each source whose bit is present must have its device.
            // With both bits set, both devices are checked and either one missing fails the call.
            if ((inputSource & InputSourceType.INPUT_SOURCE_MIC) != 0)
            {
                if (CoreAudioWrapper.IsFindMicDevice(inputDeviceId) == false)
                {
                    Logger.Instance.Info(ClassName, "TranscribeStart", "mic device not find");
                    return false;
                }
            }
            if ((inputSource & InputSourceType.INPUT_SOURCE_SPEAKER) != 0)
            {
                if (CoreAudioWrapper.IsFindSpeakerDevice(outputDeviceId) == false &&
                    CoreAudioWrapper.IsFindSpeakerDevice(outputDeviceId) == false)
                {
                    Logger.Instance.Info(ClassName, "TranscribeStart", "speaker device not find");
                    return false;
                }
            }

            string feature = null;
            string strLabel = null;
            // The lookup maps the language pair to a feature name and a label. A failed lookup, a
            // null result, or a feature other than transcribe or translation falls through to the
            // ASR call at the end with a fixed label.
            if (VoicePropertyManager.Instance.GetVoiceToTextServiceInfo(srcLanguage, dstLanguage, ref feature, ref strLabel)
                && feature != null && strLabel != null)
            {
                TRANSCRIBE_TYPE type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN;
                if (feature == "transcribe")
                {
                    type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR;
                }
                else if (feature == "translation")
                {
                    type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_TRANSLATION;
                }

                if (type != TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN)
                {
                    return CuiEngineWrapper.TranscribeStart((uint)inputSource, (uint)type, strLabel, srcLanguage, dstLanguage, savingPathname, userParam, inputDeviceId, outputDeviceId);
                }
            }

            // Fallback path: plain ASR with a fixed label.
            return CuiEngineWrapper.TranscribeStart((uint)inputSource, (uint)TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR, "10000", srcLanguage, dstLanguage, savingPathname, userParam, inputDeviceId, outputDeviceId);
        }

        /// <summary>
        /// Uses the same type selection as TranscribeStart, but without the null checks on feature
        /// and strLabel, and then asks the engine to process targetFile. A failed lookup or an
        /// unknown feature falls back to ASR with a fixed label.
        /// </summary>
        public bool TranscribeFile(string srcLanguage, string dstLanguage, string targetFile)
        {
            if (_isInited == false)
            {
                return false;
            }
            string feature = null;
            string strLabel = null;
            if (VoicePropertyManager.Instance.GetVoiceToTextServiceInfo(srcLanguage, dstLanguage, ref feature, ref strLabel))
            {
                TRANSCRIBE_TYPE type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN;
                if (feature == "transcribe")
                {
                    type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR;
                }
                else if (feature == "translation")
                {
                    type = TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_TRANSLATION;
                }
                
                if (type != TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_UNKNOWN)
                {
                    return CuiEngineWrapper.TranscribeFile((uint)type, strLabel, srcLanguage, dstLanguage, targetFile, 4);
                }
            }
            return CuiEngineWrapper.TranscribeFile((uint)TRANSCRIBE_TYPE.TRANSCRIBE_TYPE_ASR, "1000", srcLanguage, dstLanguage, targetFile, 4);
        }

        /// <summary>
        /// Returns the translated text and a TranscribeErrorCode as an int. Missing input gives
        /// "" and ErrorCode_TranslationFailed without calling the engine. The result text arrives
        /// later through a transcribe_text event, matched by dialog ID.
        /// </summary>
        public static async Task<Tuple<string, int>> TranscribeText(string srcLanguage, string dstLanguage, string srcText)
        {
            if (string.IsNullOrEmpty(srcLanguage) || string.IsNullOrEmpty(dstLanguage) || string.IsNullOrEmpty(srcText))
            {
                return new Tuple<string, int>("", (int)TranscribeErrorCode.ErrorCode_TranslationFailed);
            }
            string dstText = null;
            // Buffer of 260 characters that the engine fills with the dialog ID; 260 is also
            // passed to the engine as its capacity.
            StringBuilder dialogID = new StringBuilder(260);

            TranscribeErrorCode errorCode = TranscribeErrorCode.ErrorCode_Success;
            // The blocking wait runs on a pool thread, so the caller's thread stays free while the
            // result is awaited.
            await Task.Run(() =>
            {
                try
                {
                    TranscribeTextHandle handle = new TranscribeTextHandle
                    {
                        translationTextDoneEvent = new AutoResetEvent(false)
                    };

                    // The handle is registered only after the engine returns a non-empty dialog
                    // ID. A dialog ID already in the map makes Add throw, which the catch turns
                    // into ErrorCode_Exception.
                    if (CuiEngineWrapper.TranscribeText(srcLanguage, dstLanguage, srcText, dialogID, 260) &&
                        !string.IsNullOrEmpty(dialogID.ToString()))
                    {
                        lock (_transcribeTextHandleMapLock)
                        {
                            _transcribeTextHandleMap.Add(dialogID.ToString(), handle);
                        }
                    }
                    else
                    {
                        errorCode = TranscribeErrorCode.ErrorCode_TranslationFailed;
                        Logger.Instance.Info("VoiceRecognizeController", "TranscribeText request failed");
                        // On engine failure the handle was never added to the map, so it is
                        // disposed here. The task then returns null text with
                        // ErrorCode_TranslationFailed, unlike the empty string returned by the
                        // input check.
                        handle.translationTextDoneEvent.Dispose();
                        return;
                    }

                    // Waits up to 10 seconds for HandleTranscirbeTextResult to fill targetText and
                    // set the event. An event that arrives with empty text still counts as
                    // TranslationFailed.
                    if (handle.translationTextDoneEvent.WaitOne(10000))
                    {
                        dstText = handle.targetText;
                        if (string.IsNullOrEmpty(dstText))
                        {
                            errorCode = TranscribeErrorCode.ErrorCode_TranslationFailed;
                        }
                        Logger.Instance.Info("VoiceRecognizeController", "TranscribeText", dstText);
                    }
                    else
                    {
                        errorCode = TranscribeErrorCode.ErrorCode_TimeOut;
                        Logger.Instance.Info("VoiceRecognizeController", "TranscribeText request timeout");
                    }
                    // The entry is removed after both success and timeout, so a late result finds
                    // no entry and HandleTranscirbeTextResult drops it.
                    lock (_transcribeTextHandleMapLock)
                    {
                        _transcribeTextHandleMap.Remove(dialogID.ToString());
                    }
                    // Disposed only after removal from the map, so HandleTranscirbeTextResult,
                    // which sets the event under the same lock, cannot reach a disposed event.
                    handle.translationTextDoneEvent.Dispose();

                }
                catch (Exception e)
                {
                    // Any exception inside the task gives null text with ErrorCode_Exception.
                    dstText = null;
                    errorCode = TranscribeErrorCode.ErrorCode_Exception;
                    Logger.Instance.Error("VoiceRecognizeController", "TranscribeText", e.Message);
                }
            });
            // Item 2 is the TranscribeErrorCode cast to int. Item 1 is null on timeout, engine
            // failure or exception.
            return new Tuple<string, int>(dstText, (int)errorCode);
        }

        /// <summary>
        /// Returns false when not initialized; otherwise returns the engine's result.
        /// </summary>
        public bool TranscribeStop()
        {
            if (_isInited == false)
            {
                return false;
            }
            return CuiEngineWrapper.TranscribeStop();
        }

        public bool UpdateApprovalSaveStream(bool isApproval)
        {
            return true;
        }


        /// <summary>
        /// Not gated on _isInited; the call goes straight to the engine.
        /// </summary>
        public bool SetVSILocation(string country, string province, string city)
        {
            Logger.Instance.Info("VoiceRecognizeController", "SetVSILocation", "province " + province + ", city " + city);
            return CuiEngineWrapper.SetVSILocation(country, province, city);
        }

        /// <summary>
        /// Signals a reconnect with reason CHANGE_ACCOUNT and does not wait for it. If the link is
        /// up, the auth loop quits the session with that cause and connects again with the new
        /// account's token. Nothing is signalled while a connect is already in progress.
        /// </summary>
        public void UpdateEvritraIdStatus(EvritraIDData leidData)
        {
            Logger.Instance.Info("VoiceRecognizeController", "UpdateEvritraIdStatus", "user=" + leidData?.UserID);
            AuthAndConnectCui(false, "CHANGE_ACCOUNT");
        }

        /// <summary>
        /// Passes the key and value straight to the engine as an option.
        /// </summary>
        public void UpdateApplicationContext(string key, string value)
        {
            CuiEngineWrapper.SetEngineOption(key, value);
        }

        /// <summary>
        /// Reads a null-terminated UTF-16 string from native memory; a zero pointer gives null.
        /// </summary>
        private static string GetTranscribeTextDialogID(IntPtr ptrString)
        {
            if (ptrString != IntPtr.Zero)
            {
                return Marshal.PtrToStringUni(ptrString);
            }
            return null;
        }

        /// <summary>
        /// When the network comes back, polls internet connectivity up to 8 times at 500 ms
        /// intervals, about 4 seconds in all. It then calls IsVsiAvailable, which can block this
        /// event thread for up to 15 seconds while it reconnects. If all 8 checks fail, nothing
        /// happens here and the auth loop's own timer retries later.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            Logger.Instance.Info(ClassName, "OnNetworkAvailabilityChanged", $"IsAvailable={e.IsAvailable}");
            if (e.IsAvailable)
            {
                for (int i = 0; i < 8; i++)
                {
                    Logger.Instance.Info(ClassName, "OnNetworkAvailabilityChanged", $"check connection No.{i}");
                    if (WindowHelper.IsInternetConnected())
                    {
                        IsVsiAvailable();
                        break;
                    }
                    else
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the link is up. Not initialized or None gives false, and Connected gives
        /// true. With tryConnect, Disconnected starts a connect and waits up to 15 seconds through
        /// AuthAndConnectCui, while Connecting waits up to 10 seconds for the next pass to end.
        /// Without tryConnect, only the current state decides.
        /// </summary>
        public bool IsVsiAvailable(bool tryConnect = true)
        {
            if (IsInited == false || _vsiConnection == VsiConnection.None)
            {
                return false;
            }

            if (_vsiConnection == VsiConnection.Connected)
            {
                return true;
            }

            if (tryConnect)
            {
                if (_vsiConnection == VsiConnection.Disconnected)
                {
                    return AuthAndConnectCui(tryConnect,"CONNECTION_RESET");
                }
                else if (_vsiConnection == VsiConnection.Connecting)
                {
                    // Reset first, so a Set from an earlier pass is not mistaken for the end of
                    // the connect in progress.
                    _connectDoneEvent.Reset();
                    if (_connectDoneEvent.WaitOne(10000))
                    {
                        return _vsiConnection == VsiConnection.Connected;
                    }
                }
            }
            else
            {
                return _vsiConnection == VsiConnection.Connected;
            }

            return false;
        }

        /// <summary>
        /// Starts the auth loop if it is not running and signals it to run a pass now. If a connect
        /// is already in progress, neither happens. With isWait, it blocks up to 15 seconds for a
        /// pass to end and returns true only if the state became Connected. Without isWait, it
        /// returns true whenever the controller is initialized.
        /// </summary>
        public bool AuthAndConnectCui(bool isWait = false, string reason = "CONNECTION_RESET")
        {
            if (_isInited == false)
            {
                return false;
            }
            _reconnectReason = reason;
            // While a pass is connecting, no task is started and no signal is sent, but the new
            // reason is still stored.
            if (_vsiConnection != VsiConnection.Connecting)
            {
                if (_authTask == null)
                {
                    // A quit signal left by a stop with no loop running must not end the new one.
                    _authEventHandles[0].Reset();
                    // Each pass waits for a signal or for wait milliseconds. If the machine is
                    // online, the pass gets a token and either refreshes it in place or
                    // reconnects. wait grows on failure and is set from the token lifetime on
                    // success.
                    _authTask = Task.Run(async () =>
                    {
                        try
                        {
                            int connectFlag = 0;
                            // The first timeout is 20 seconds, so without a signal the first
                            // unprompted pass runs after that.
                            int wait = 20000;
                            string accessToken = null;
                            string accessID = "";
                            int remainDays = 0;
                            int error = 0;
                            while (true)
                            {
                                // WaitAny returns the lowest index among the set handles, so a
                                // quit signal wins over a pending auth signal.
                                int ret = WaitHandle.WaitAny(_authEventHandles, wait);
                                if (ret == 0)
                                {
                                    Logger.Instance.Info(ClassName, "AuthTask", "recv signal0, quit auth loop");
                                    break;
                                }
                                else if (ret == 1)
                                {
                                    Logger.Instance.Info(ClassName, "AuthTask", "recv signal1, start auth");
                                    // A signalled pass restarts the backoff from 10 seconds; if it
                                    // fails, the doubling below gives 20 seconds for the next
                                    // wait.
                                    wait = 10000;
                                }
                                else
                                if (ret == WaitHandle.WaitTimeout)
                                {
                                    Logger.Instance.Info(ClassName, "AuthTask", "wait timeout");
                                }

                                error = -1;
                                // The connectivity check comes first; the token and connect steps
                                // run only when online.
                                if (NativeWrapper.InternetGetConnectedState(ref connectFlag, 0))
                                {
                                    EvritraIDData leidData = EvritraIDManager.Instance.RefreshEvritraIdSync();
                                    Logger.Instance.Info(ClassName, "AuthTask", "lidusername=" + leidData?.UserID);

                                    // No user ID gets an anonymous token, and a user with a token
                                    // gets an account token. A user without a token gets none,
                                    // which is handled as a failed token fetch.
                                    if (leidData == null || string.IsNullOrEmpty(leidData.UserID))
                                    {
                                        accessToken = HttpRequestAgent.GetAccessTokenAnonymous(ref remainDays, ref error);
                                    }
                                    else if (!string.IsNullOrEmpty(leidData.Token))
                                    {
                                        accessToken = HttpRequestAgent.GetAccessTokenLid(leidData.UserID, leidData.Token, ref accessID, ref remainDays, ref error);
                                    }
                                    else
                                    {
                                        accessToken = null;
                                    }

                                    if (string.IsNullOrEmpty(accessToken))
                                    {
                                        Logger.Instance.Info(ClassName, "AuthTask", $"Get Token Failed, error={error}");
                                        _vsiConnection = VsiConnection.Disconnected;

                                        // Backoff: a value above 1,000,000 ms is capped at
                                        // 1,000,000, and a value below 10,000 (including -1, no
                                        // timeout) is raised to 10,000; anything else doubles.
                                        // From 20,000 the waits run 40,000, 80,000 and so on up to
                                        // 640,000, then 1,280,000 once before the cap applies on
                                        // the next failure.
                                        if (wait > 1000000)
                                        {
                                            wait = 1000000;
                                        }
                                        else if (wait < 10000)
                                        {
                                            wait = 10000;
                                        }
                                        else
                                        {
                                            wait *= 2;
                                        }

                                        // Error 1003 calls EvritraIDManager.RefreshToken and error
                                        // 60 calls LoadCertSymbol before the next retry; any other
                                        // error only waits.
                                        if (error == 1003)
                                        {
                                            EvritraIDManager.Instance.RefreshToken();
                                        }
                                        else if(error == 60)
                                        {
                                            VoiceEngineController.Instance.LoadCertSymbol();
                                        }
                                    }
                                    else if (ret == WaitHandle.WaitTimeout && _vsiConnection == VsiConnection.Connected)
                                    {
                                        // Only an unprompted timeout pass on a live link refreshes
                                        // the token in place. A signalled pass falls to the
                                        // reconnect branch even when the link is connected.
                                        Logger.Instance.Info(ClassName, "AuthTask", $"refresh token without disconnect");
                                        CuiEngineWrapper.RefreshToken(accessToken);

                                        // remainDays times 1000 sets the next wait in
                                        // milliseconds. At 3600 or more the refresh comes 900
                                        // early: 7200 gives (7200-900)*1000 = 6,300,000 ms. From 1
                                        // to 3599 the wait is the full lifetime: 1800 gives
                                        // 1,800,000 ms. At 0 or less, -1 makes WaitAny wait until
                                        // signalled.
                                        if (remainDays >= 3600)
                                        {
                                            wait = (remainDays - 900) * 1000;
                                        }
                                        else if (remainDays <= 0)
                                        {
                                            wait = -1;
                                        }
                                        else
                                        {
                                            wait = remainDays * 1000;
                                        }
                                    }
                                    else
                                    {
                                        // A live session is quit first, with a JSON cause built
                                        // from _reconnectReason, e.g. {"cause":"CHANGE_ACCOUNT"}.
                                        if (_vsiConnection == VsiConnection.Connected)
                                        {
                                            CuiEngineWrapper.QuitSession("{\"cause\":\"" + _reconnectReason + "\"}");
                                        }
                                        // While the state is Connecting, AuthAndConnectCui skips
                                        // signalling and IsVsiAvailable waits, until this pass
                                        // sets the outcome.
                                        _vsiConnection = VsiConnection.Connecting;

                                        if (CuiEngineWrapper.Connect(HttpRequestAgent.VsiServer, accessToken))
                                        {
                                            _vsiConnection = VsiConnection.Connected;

                                            Logger.Instance.Info(ClassName, "AuthTask", "Connect VSI SUCCESS");

                                            // Same lifetime-based timing as in the refresh branch.
                                            if (remainDays >= 3600)
                                            {
                                                wait = (remainDays - 900) * 1000;
                                            }
                                            else if (remainDays <= 0)
                                            {
                                                wait = -1;
                                            }
                                            else
                                            {
                                                wait = remainDays * 1000;
                                            }
                                            // On success, properties are updated with the user ID
                                            // (empty when anonymous) and the token, and a connect
                                            // status change is tracked.
                                            VoicePropertyManager.Instance.UpdateProperty(leidData == null ? "" : leidData.UserID, accessToken);
                                            LudpWapper.Instance.TrackProductStatus("StatusChange", "Connect");
                                        }
                                        else
                                        {
                                            _vsiConnection = VsiConnection.Disconnected;
                                            Logger.Instance.Warn(ClassName, "AuthTask", "Connect FAILED");

                                            if (wait > 1000000)
                                            {
                                                wait = 1000000;
                                            }
                                            else if (wait < 10000)
                                            {
                                                wait = 10000;
                                            }
                                            else
                                            {
                                                wait *= 2;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A first pass with no internet leaves None for Disconnected,
                                    // so that IsVsiAvailable reconnects when the network is back.
                                    if (_vsiConnection == VsiConnection.None)
                                    {
                                        _vsiConnection = VsiConnection.Disconnected;
                                    }
                                    if (wait > 1000000)
                                    {
                                        wait = 1000000;
                                    }
                                    else if (wait < 10000)
                                    {
                                        wait = 10000;
                                    }
                                    else
                                    {
                                        wait *= 2;
                                    }
                                    Logger.Instance.Info(ClassName, "AuthTask", $"Internet not connect, wait {wait}s");
                                }

                                // Every pass that completes releases waiters, whatever its
                                // outcome. An exception leaves the loop before this line, and
                                // waiters then time out.
                                _connectDoneEvent.Set();
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception ends the loop. _authTask is cleared afterwards, so the
                            // next AuthAndConnectCui starts a new loop.
                            Logger.Instance.Error(ClassName, "AuthTask", e.Message);
                        }

                        Logger.Instance.Info(ClassName, "AuthTask", "Quit AUTH task");
                        _authTask = null;
                    });
                }

                // The done event is reset before the loop is signalled, so the Set of the pass
                // that this call asks for cannot be lost.
                _connectDoneEvent.Reset();
                // The signal stays set until the loop next waits, so several calls during one pass
                // collapse into one further pass.
                _authEventHandles[1].Set();
            }

            if (isWait)
            {
                try
                {
                    // One pass normally fits in 15 seconds. A failing pass also sets the event, so
                    // the state check decides the result.
                    if (_connectDoneEvent.WaitOne(15000))
                    {
                        if (_vsiConnection == VsiConnection.Connected)
                        {
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "AuthAndConnectCui", e.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Engine callback. Each event updates state or a status manager, then goes to
        /// RecognizeEvent subscribers. An exception in any step, subscribers included, is logged
        /// and swallowed. For transcribe events, value picks the manager: 2 voice input, 1
        /// translation, 3 subtitle, 5 notes, 6 easy translation. Any other value reaches only the
        /// subscribers.
        /// </summary>
        private void OnRecognizeEvent(RecognizeEventType evt, string message, int value)
        {
            lock(_sLockRecognizeEvent)
            {
            try
            {
                switch (evt)
                {
                    case RecognizeEventType.vsi_connected:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: vsi_connected");
                        break;
                    case RecognizeEventType.vsi_disconnect:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: vsi_disconnect");
                        // Only the state changes here. Reconnection waits for the auth loop's
                        // timer, a network change or an IsVsiAvailable call.
                        _vsiConnection = VsiConnection.Disconnected;
                        break;
                    case RecognizeEventType.vsi_connecterror:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: vsi_connecterror");
                        // Clears the properties, then signals the auth loop with isWait false, so
                        // the callback does not block while holding the event lock.
                        VoicePropertyManager.Instance.UpdateProperty(null, null);
                        AuthAndConnectCui();
                        break;
                        
                    case RecognizeEventType.transcribe_start:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                        if (value == 2)
                        {
                            VoiceInputStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 1)
                        {
                            VoiceTranslationStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 3)
                        {
                            VoiceSubtitleStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 5)
                        {
                            NotesVTTStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 6)
                        {
                            EasyVoiceTranslationStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        break;
                    // Data events are not logged, unlike start and stop, and go to the manager
                    // chosen by value in the same way.
                    case RecognizeEventType.transcribe_data:
                        if (value == 2)
                        {
                            VoiceInputStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 1)
                        {
                            VoiceTranslationStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 3)
                        {
                            VoiceSubtitleStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 5)
                        {
                            NotesVTTStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 6)
                        {
                            EasyVoiceTranslationStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        break;
                    case RecognizeEventType.transcribe_text:
                        // Wakes the TranscribeText call that is waiting on this dialog ID.
                        HandleTranscirbeTextResult(message);
                        break;
                    case RecognizeEventType.transcribe_stop:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                        if (value == 2)
                        {
                            VoiceInputStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 1)
                        {
                            VoiceTranslationStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 3)
                        {
                            VoiceSubtitleStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 5)
                        {
                            NotesVTTStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        else if (value == 6)
                        {
                            EasyVoiceTranslationStatusManager.Instance.SetStatus(evt, message, null, null);
                        }
                        break;
                    case RecognizeEventType.transcribe_error:
                        Logger.Instance.Warn(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                        // Error text is the cause field of the JSON message, or a default when the
                        // message is not JSON or has no cause. Value 2 uses the voice-input table
                        // and the other values use the translation table. The manager gets the
                        // localized text and the raw cause.
                        if (value == 2)
                        {
                            string sErrMsg = "VOICEINPUT_ERROR";
                            try
                            {
                                JObject jsonObj = JObject.Parse(message);
                                if (jsonObj != null && jsonObj["cause"] != null)
                                {
                                    sErrMsg = jsonObj["cause"].ToString();
                                }

                            }
                            catch (Exception) { }

                            string voiceInputErrorMsg = VoiceInputErrorMsgMapping(sErrMsg);
                            VoiceInputStatusManager.Instance.SetStatus(evt, null, voiceInputErrorMsg, sErrMsg);
                        }
                        else if (value == 1)
                        {
                            string sErrMsg = "TRANSLATION_ERROR";
                            try
                            {
                                JObject jsonObj = JObject.Parse(message);
                                if (jsonObj != null && jsonObj["cause"] != null)
                                {
                                    sErrMsg = jsonObj["cause"].ToString();
                                }

                            }
                            catch (Exception) { }

                            string voiceErrorMsg = TranslationErrorMsgMapping(sErrMsg);
                            VoiceTranslationStatusManager.Instance.SetStatus(evt, null, voiceErrorMsg, sErrMsg);
                        }
                        else if (value == 3)
                        {
                            string sErrMsg = "TRANSLATION_ERROR";
                            try
                            {
                                JObject jsonObj = JObject.Parse(message);
                                if (jsonObj != null && jsonObj["cause"] != null)
                                {
                                    sErrMsg = jsonObj["cause"].ToString();
                                }

                            }
                            catch (Exception) { }

                            string voiceErrorMsg = TranslationErrorMsgMapping(sErrMsg);
                            VoiceSubtitleStatusManager.Instance.SetStatus(evt, null, voiceErrorMsg, sErrMsg);
                        }
                        else if (value == 5)
                        {
                            string sErrMsg = "TRANSLATION_ERROR";
                            try
                            {
                                JObject jsonObj = JObject.Parse(message);
                                if (jsonObj != null && jsonObj["cause"] != null)
                                {
                                    sErrMsg = jsonObj["cause"].ToString();
                                }

                            }
                            catch (Exception) { }

                            string voiceErrorMsg = TranslationErrorMsgMapping(sErrMsg);
                            NotesVTTStatusManager.Instance.SetStatus(evt, null, voiceErrorMsg, sErrMsg);
                        }
                        else if (value == 6)
                        {
                            string sErrMsg = "TRANSLATION_ERROR";
                            try
                            {
                                JObject jsonObj = JObject.Parse(message);
                                if (jsonObj != null && jsonObj["cause"] != null)
                                {
                                    sErrMsg = jsonObj["cause"].ToString();
                                }

                            }
                            catch (Exception) { }

                            string voiceErrorMsg = TranslationErrorMsgMapping(sErrMsg);
                            EasyVoiceTranslationStatusManager.Instance.SetStatus(evt, null, voiceErrorMsg, sErrMsg);
                        }
                        break;
                    case RecognizeEventType.transcribe_alarm:
                        {
                            Logger.Instance.Warn(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                            // Parsed outside a local try, so a malformed alarm message throws to
                            // the outer catch and subscribers do not get this event. A missing
                            // cause or desc becomes null. Value 5 has no branch here.
                            JObject jsonObj = JObject.Parse(message);
                            string sCause = jsonObj["cause"]?.ToString();
                            string sDesc = jsonObj["desc"]?.ToString();

                            if (value == 2)
                            {
                                VoiceInputStatusManager.Instance.SetStatus(evt, message, sDesc, sCause);
                            }
                            else if (value == 1)
                            {
                                VoiceTranslationStatusManager.Instance.SetStatus(evt, message, sDesc, sCause);
                            }
                            else if (value == 3)
                            {
                                VoiceSubtitleStatusManager.Instance.SetStatus(evt, message, sDesc, sCause);
                            }
                            else if (value == 6)
                            {
                                EasyVoiceTranslationStatusManager.Instance.SetStatus(evt, message, sDesc, sCause);
                            }
                        }
                        break;
                    case RecognizeEventType.account_change:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                        // Passes the message on to the payment manager.
                        PaymentManager.Instance.SentAvailabelTimeChanged(message);
                        break;
                    case RecognizeEventType.mva_request:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                        break;
                    case RecognizeEventType.sound_intensity:
                        // Here value carries the sound level, and it goes to the translation,
                        // voice input and easy translation managers.
                        VoiceTranslationStatusManager.Instance.SetSoundIntensity(value);
                        VoiceInputStatusManager.Instance.SetSoundIntensity(value);
                        EasyVoiceTranslationStatusManager.Instance.SetSoundIntensity(value);
                        break;
                    default:
                        Logger.Instance.Info(ClassName, "OnRecognizeEvent", $"RecognizeEventType: {evt}, message is {message}");
                        break;

                }
                // Reached after every case, including the default, so subscribers see every event
                // that does not throw, simulated ones too.
                RecognizeEvent?.Invoke(evt, message, value);
            }
            catch (Exception exce)
            {
                Logger.Instance.Error(ClassName, "OnRecognizeEvent", "RecognizeEventType: {0} Exception: {1}", evt.ToString(), exce.Message);
            }
            }
        }

        /// <summary>
        /// Ignores empty or unparsable results. For a known dialog ID, the text is stored and the
        /// event set under the map lock, so the entry cannot be removed between the lookup and the
        /// Set. An unknown ID, such as one whose waiter has timed out, is dropped. A null
        /// transcribeTextClass throws and is logged.
        /// </summary>
        private void HandleTranscirbeTextResult(string result)
        {
            if (string.IsNullOrEmpty(result))
            {
                return;
            }

            TranscribeTextResult transcribeTeResult = GetTargetTextToJson(result);
            if (transcribeTeResult == null)
            {
                return;
            }

            try
            {
                lock (_transcribeTextHandleMapLock)
                {
                    if (!string.IsNullOrEmpty(transcribeTeResult.dialogID))
                    {
                        if (_transcribeTextHandleMap.ContainsKey(transcribeTeResult.dialogID))
                        {
                            _transcribeTextHandleMap[transcribeTeResult.dialogID].targetText =
                                transcribeTeResult.transcribeTextClass.targetText;
                            _transcribeTextHandleMap[transcribeTeResult.dialogID].translationTextDoneEvent.Set();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "HandleTranscirbeTextResult", "exception=" + e.Message);
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpper; any unknown cause maps to the
        /// unknown-error string.
        /// </summary>
        private string TranslationErrorMsgMapping(string errorMsg)
        {
            switch (errorMsg.ToUpper())
            {
                case "TRANSLATION_ERROR":
                    return Localization.Service.StringResources.TRANSLATION_ERROR;
                case "UNKOWN_ERROR":
                    return Localization.Service.StringResources.TRANSLATION_UNKOWN_ERROR;
                case "TIME_OUT":
                    return Localization.Service.StringResources.TRANSLATION_TIME_OUT;
                case "NO_BALANCE":
                    return Localization.Service.StringResources.TRANSLATION_NO_BALANCE;
                case "ALREADY_USED":
                    return Localization.Service.StringResources.TRANSLATION_ALREADY_USED;
                case "SERVER_ERROR":
                    return Localization.Service.StringResources.TRANSLATION_SERVER_ERROR;
                case "NETWORK_ERROR":
                    return Localization.Service.StringResources.TRANSLATION_NETWORK_ERROR;
                case "TOO_LONG_TIME_TRANSLATION":
                    return Localization.Service.StringResources.TRANSLATION_TOO_LONG_TIME_TRANSLATION;
                default:
                    return Localization.Service.StringResources.TRANSLATION_UNKOWN_ERROR;
            }
        }
        /// <summary>
        /// Same matching as TranslationErrorMsgMapping, but most causes return voice-input strings.
        /// </summary>
        private string VoiceInputErrorMsgMapping(string errorMsg)
        {
            switch (errorMsg.ToUpper())
            {
                case "VOICEINPUT_ERROR":
                    return Localization.Service.StringResources.VOICEINPUT_ERROR;
                case "UNKOWN_ERROR":
                    return Localization.Service.StringResources.VOICEINPUT_UNKOWN_ERROR;
                case "TIME_OUT":
                    return Localization.Service.StringResources.VOICEINPUT_TIME_OUT;
                case "NO_BALANCE":
                    return Localization.Service.StringResources.VOICEINPUT_NO_BALANCE;
                case "ALREADY_USED":
                    return Localization.Service.StringResources.VOICEINPUT_ALREADY_USED;
                case "SERVER_ERROR":
                    return Localization.Service.StringResources.VOICEINPUT_SERVER_ERROR;
                case "NETWORK_ERROR":
                    return Localization.Service.StringResources.VOICEINPUT_NETWORK_ERROR;
                case "TOO_LONG_TIME_TRANSLATION":
                    return Localization.Service.StringResources.TRANSLATION_TOO_LONG_TIME_TRANSLATION;
                default:
                    return Localization.Service.StringResources.VOICEINPUT_UNKOWN_ERROR;
            }
        }

        /// <summary>
        /// Feeds four synthetic events through OnRecognizeEvent in order: start, complete, an
        /// asr_result JSON that names function, and recognize_result carrying message. None of them
        /// has its own case, so each is logged and passed to subscribers.
        /// </summary>
        public void SimulateSkillCommandReceived(string function, string message)
        {
            OnRecognizeEvent(RecognizeEventType.recognize_start, "text", 0);
            OnRecognizeEvent(RecognizeEventType.recognize_complete, null, 0);
            OnRecognizeEvent(RecognizeEventType.asr_result, "{\"text\": \"Simulated: " + function + "\", \"finished\": \"true\"}", 0);
            OnRecognizeEvent(RecognizeEventType.recognize_result, message, 0);
        }

        /// <summary>
        /// Only Mic and Speech are checked against the device list; other types go straight to the
        /// engine. A null ID becomes empty.
        /// </summary>
        public bool ChangeDevice(VoiceSourceType device_type, string device_id = "")
        {
            if (device_id == null)
            {
                device_id = "";
            }
            if (device_type == Common.VoiceSourceType.Mic)
            {
                if (CoreAudioWrapper.IsFindMicDevice(device_id) == false)
                {
                    return false;
                }
            }
            else if (device_type == Common.VoiceSourceType.Speech)
            {
                if (CoreAudioWrapper.IsFindSpeakerDevice(device_id) == false)
                {
                    return false;
                }
            }
            return CuiEngineWrapper.ChangeAudioDevice((uint)device_type, device_id);

        }

        public bool ChangeAudioSource(VoiceSourceType inputSource)
        {
            // Goes straight to the engine, with no device or init check.
            return CuiEngineWrapper.ChangeAudioSource((uint)inputSource);
        }

        /// <summary>
        /// Queried from the engine on every read.
        /// </summary>
        public CuiEngineStatus CuiEngineStatus => CuiEngineWrapper.GetEngineStatus();

        /// <summary>
        /// Returns null for empty input, and logs the exception and returns null for JSON that
        /// fails to deserialize.
        /// </summary>
        private static TranscribeTextResult GetTargetTextToJson(string transcribeText)
        {
            TranscribeTextResult targetText = null;
            try
            {
                if (!string.IsNullOrEmpty(transcribeText))
                {
                    targetText = JsonConvert.DeserializeObject<TranscribeTextResult>(transcribeText);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "GetTargetTextToJson", "exception=" + e.Message);
            }

            return targetText;
        }
    }
}
