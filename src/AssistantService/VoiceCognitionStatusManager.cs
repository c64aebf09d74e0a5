/*
 * Tracks the voice assistant's cognition state and sends each change to clients. SetStatus is the
 * central transition: it updates CurrentStatus, starts or stops the two timers and builds a
 * CognitionStatusContent. When notice is wanted, it sends that content as a Cognition_EngineStatus
 * ServiceMessage to every client in _clientList and also hands it to MessageAssembler. The
 * processing timer turns a Processing state that lasts 15 s into a timeout Final, a spoken timeout
 * message and then Standby. The final timer would move Final back to Standby after 10 s, but its
 * flag leaves it disabled. IsSkipData lets recognition handlers drop events while offline or
 * outside an active interaction.
 */
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Localization.Service;
using Evritra.Voice.Localization.Skills;
using Evritra.Voice.Message;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Timers;

namespace Evritra.Voice.AssistantService
{
    class VoiceCognitionStatusManager
    {
        private static String ClassName = typeof(VoiceCognitionStatusManager).Name;
        private static VoiceCognitionStatusManager _sInstance = null;
        private static readonly object _sLock = new object();

        /// <summary>
        /// Holds the enum's default value until the first SetStatus. System.Timers raises Elapsed
        /// on a thread-pool thread, so the tick handlers can call SetStatus concurrently with other
        /// callers.
        /// </summary>
        public EngineCognitionStatus CurrentStatus { get; private set; }

        /// <summary>
        /// Recipients of every status broadcast and of the hide-panel message; the constructor adds
        /// Desktop alone.
        /// </summary>
        private List<ClientType> _clientList;

        //Loop 15000:Trigger wakeup status to A, run processing timer for 15s, set status to processing or wakeup
        #region TimerProcessing
        private Timer _timer_P;
        private double _interval_P = 15 * 1000;
        /// <summary>
        /// Checked in the constructor and in each timer helper. When false, _timer_P is never
        /// created and the helpers skip it, so no null timer is touched.
        /// </summary>
        private Boolean _isTimerEnabled_P = true;
        #endregion

        //Loop 10000:Report transcription complete, run transcription processing final timer for 10s, set status to process or timeout
        #region TimerFinal
        private Timer _timer_F;
        private double _interval_F = 10 * 1000;
        /// <summary>
        /// False, so _timer_F is never created, and Final states do not return to Standby on their
        /// own.
        /// </summary>
        private Boolean _isTimerEnabled_F = false;
        #endregion

        private VoiceCognitionStatusManager()
        {
            _clientList = new List<ClientType>();
            _clientList.Add(ClientType.Desktop);

            if (_isTimerEnabled_P)
            {
                // AutoReset keeps its default of true, but each tick handler stops the timer
                // first, so it behaves as a one-shot.
                _timer_P = new Timer(_interval_P);//15s
                _timer_P.Elapsed += Timer_P_Tick;
            }
            if (_isTimerEnabled_F)
            {
                _timer_F = new Timer(_interval_F);
                _timer_F.Elapsed += Timer_F_Tick;
            }
        }

        public static VoiceCognitionStatusManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoiceCognitionStatusManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Applies a transition and optionally notifies. Processing restarts the 15 s timer, so
        /// each Processing report pushes the deadline back; Standby, TriggerWakeup, AsrResult and
        /// Final stop it, while Listening leaves it running. Disconnected is stored and reported as
        /// Final with its data lower-cased into Result. Statuses with no case leave CurrentStatus
        /// unchanged and send nothing.
        /// </summary>
        public void SetStatus(EngineCognitionStatus engineStatus, object data = null, Boolean isNeedNotice = true)
        {
            Logger.Instance.Info(ClassName, "SetStatus", "Begin, Current Status is {0}, new Status is {1}", CurrentStatus.ToString(), engineStatus.ToString());
            CognitionStatusContent statusContent = null;
            switch (engineStatus)
            {
                case EngineCognitionStatus.Standby://0
                    {
                        CurrentStatus = EngineCognitionStatus.Standby;

                        StopTimer(TimerType.Process);

                        StopTimer(TimerType.ProcessFinal);

                        int errCode = 0;
                        try
                        {
                            // Data of an incompatible type, such as a string, makes the unboxing
                            // cast throw, and the code uses 0 instead.
                            errCode = data == null ? 0 : (int)data;
                        }
                        catch
                        {
                            errCode = 0;
                        }
                        statusContent = new CognitionStatusContent
                        {
                            Status = engineStatus,
                            ErrorCode = errCode
                        };
                        break;
                    }
                case EngineCognitionStatus.TriggerWakeup://1
                    {
                        CurrentStatus = EngineCognitionStatus.TriggerWakeup;

                        StopTimer(TimerType.Process);

                        StopTimer(TimerType.ProcessFinal);

                        // Data that is not a string gives a null Source.
                        string source = data as String;

                        statusContent = new CognitionStatusContent
                        {
                            Status = engineStatus,
                            Source = source
                        };
                        break;
                    }
                case EngineCognitionStatus.Listening://2
                    {
                        CurrentStatus = EngineCognitionStatus.Listening;
                        string str = data as String;
                        statusContent = new CognitionStatusContent
                        {
                            Status = engineStatus,

                            Intensity = String.IsNullOrEmpty(str) ? -1 : int.Parse(str)
                        };
                        break;
                    }
                case EngineCognitionStatus.Processing://3
                    {
                        CurrentStatus = EngineCognitionStatus.Processing;

                        RestartTimer(TimerType.Process);

                        statusContent = new CognitionStatusContent
                        {
                            Status = engineStatus
                        };
                        break;
                    }
                case EngineCognitionStatus.AsrResult://7
                    {
                        CurrentStatus = EngineCognitionStatus.AsrResult;

                        StopTimer(TimerType.Process);                                        
                        break;
                    }
                case EngineCognitionStatus.Error://5
                    {
                        // Error is never stored itself. It becomes a timeout Final and then an
                        // immediate Standby, both notified whatever isNeedNotice says, so clients
                        // receive two status messages.
                        SetStatus(EngineCognitionStatus.Final, ProcessResult.Timeout, true);
                        SetStatus(EngineCognitionStatus.Standby, null, true);
                        return;
                    }
                case EngineCognitionStatus.Disconnected://4
                case EngineCognitionStatus.Final://8
                    {
                        #region Set Status
                        CurrentStatus = EngineCognitionStatus.Final;

                        StopTimer(TimerType.Process);

                        RestartTimer(TimerType.ProcessFinal);

                        // For example ProcessResult.Timeout becomes "timeout".
                        String strResult = data != null ? data.ToString().ToLower() : null;

                        statusContent = new CognitionStatusContent
                        {
                            Status = EngineCognitionStatus.Final,
                            Result = strResult
                        };
                        #endregion
                        break;
                    }
            }

            if (isNeedNotice)
            {
                // The disconnect dialog is added even though the status sent below is Final.
                if (engineStatus == EngineCognitionStatus.Disconnected)
                {
                    DialogManager.Instance.AddDialog(StringResources.LVA_SERVICE_VSIDISCONNECT_ERROR, false, false, true);
                }

                // AsrResult and statuses without a case build no content. They return here, so
                // nothing is sent and the End log line is skipped.
                if (statusContent == null)
                    return;
                ContentData content = new ContentData
                {
                    Name = "Cognition_EngineStatus",
                    Content = statusContent,
                    ContentType = typeof(CognitionStatusContent)
                };
                var msg = new ServiceMessage
                {
                    Msg = "Cognition",
                    Command = "Cognition_EngineStatus",
                    Content = content
                };

                var msgStr = JsonConvert.SerializeObject(msg);
                // The same serialized message goes to each registered client, and then
                // MessageAssembler receives the content object itself.
                foreach (var client in _clientList)
                    ServerMessageController.Instance.SendMessage(msgStr, client);

                MessageAssembler.EngineCognitionStatus(statusContent);
            }

            Logger.Instance.Info(ClassName, "SetStatus", "End.");
        }

        /// <summary>
        /// 返回true的场景：断网；交互终止；交互结束；交互超时
        /// </summary>
        public Boolean IsSkipData(RecognizeEventType recognizeEvent)
        {
            Boolean isSkip = false;
            // Being offline overrides everything: every event type is skipped.
            if (!WindowHelper.IsInternetConnected())
            {
                return true;
            }

            switch (recognizeEvent)
            {
                case RecognizeEventType.asr_result:
                case RecognizeEventType.recognize_delta:
                case RecognizeEventType.recognize_complete:
                case RecognizeEventType.recognize_stop:
                case RecognizeEventType.recognize_error:
                case RecognizeEventType.recognize_result:
                    {
                        // Recognition events are skipped while no interaction runs (Standby or
                        // Final) or after an ASR result arrived. Other event types, and other
                        // statuses, are not skipped.
                        if (CurrentStatus == EngineCognitionStatus.Standby || CurrentStatus == EngineCognitionStatus.Final)
                        {
                            isSkip = true;
                        }

                        if (CurrentStatus == EngineCognitionStatus.AsrResult)
                        {
                            isSkip = true;
                        }
                    }
                    break;
            }
            return isSkip;
        }

        /// <summary>
        /// Asks clients to hide the panel after delaySecond seconds, then switches to Standby,
        /// which stops both timers and sends the new status. The hide message is sent before the
        /// Standby status. Always returns true.
        /// </summary>
        public Boolean HidePanelAndSetStandby(double delaySecond = 1)
        {
            ContentData content = new ContentData
            {
                Name = "HidePanel_DelaySec",
                Content = delaySecond,
                ContentType = typeof(Double),
                UnSerializable = true
            };

            var msg = new ServiceMessage
            {
                Msg = "Cognition",
                Command = "Cognition_HidePanel",
                Content = content
            };
            var msgStr = JsonConvert.SerializeObject(msg);
            foreach (var client in _clientList)
                ServerMessageController.Instance.SendMessage(msgStr, client);

            SetStatus(EngineCognitionStatus.Standby, null, true);
            return true;
        }

        /// <summary>
        /// Sends a volume level as a VolumnChange status, but only while waking up or listening.
        /// CurrentStatus stays unchanged, and the message goes through SendIntensityMessage to
        /// Desktop instead of looping over _clientList.
        /// </summary>
        public void SetSoundIntensity(int value)
        {
            if (CurrentStatus == EngineCognitionStatus.TriggerWakeup || CurrentStatus == EngineCognitionStatus.Listening)
            {
                CognitionStatusContent statusContent = new CognitionStatusContent
                {
                    Status = EngineCognitionStatus.VolumnChange,
                    Intensity = value
                };

                ContentData content = new ContentData
                {
                    Name = "Cognition_EngineStatus",
                    Content = statusContent,
                    ContentType = typeof(CognitionStatusContent)
                };
                var msg = new ServiceMessage
                {
                    Msg = "Cognition",
                    Command = "Cognition_EngineStatus",
                    Content = content
                };
                var msgStr = JsonConvert.SerializeObject(msg);
                ServerMessageController.Instance.SendIntensityMessage(msgStr, ClientType.Desktop);
            }
        }

        #region Timer
        /// <summary>
        /// Stop followed by Start resets the countdown, so the full interval runs from this call. A
        /// disabled timer is left alone.
        /// </summary>
        private void RestartTimer(TimerType type)
        {
            switch (type)
            {
                case TimerType.Process:
                    {
                        if (_isTimerEnabled_P)
                        {
                            _timer_P.Stop();
                            _timer_P.Start();
                            Logger.Instance.Info(ClassName, "RestartTimer", "Process timer restart.");
                        }
                    }
                    break;
                case TimerType.ProcessFinal:
                    {
                        if (_isTimerEnabled_F)
                        {
                            _timer_F.Stop();
                            _timer_F.Start();
                            Logger.Instance.Info(ClassName, "RestartTimer", "ProcessFinal timer restart.");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Stopping an idle timer has no effect, so SetStatus can call this on every transition.
        /// </summary>
        private void StopTimer(TimerType type)
        {
            switch (type)
            {
                case TimerType.Process:
                    {
                        if (_isTimerEnabled_P)
                        {
                            _timer_P.Stop();
                            Logger.Instance.Info(ClassName, "StopTimer", "Process timer stop.");
                        }
                    }
                    break;
                case TimerType.ProcessFinal:
                    {
                        if (_isTimerEnabled_F)
                        {
                            _timer_F.Stop();
                            Logger.Instance.Info(ClassName, "StopTimer", "ProcessFinal timer stop.");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fires when no newer Processing report restarted the timer within 15 s. If the state is
        /// still Processing, it reports a timeout Final, picks one of three timeout strings, shows
        /// it as a dialog, stops the recognition session and speaks it. Standby follows only when
        /// the speech reports speech_final. With the final timer disabled, a cancelled or failed
        /// speech leaves the state at Final.
        /// </summary>
        private void Timer_P_Tick(object sender, ElapsedEventArgs e)
        {
            Logger.Instance.Info(ClassName, "Timer_P_Tick", "Current Status is {0}", CurrentStatus.ToString());
            StopTimer(TimerType.Process);
            switch (CurrentStatus)
            {
                case EngineCognitionStatus.Processing:
                    {
                        SetStatus(EngineCognitionStatus.Final, ProcessResult.Timeout, true);

                        // Seeded from the current millisecond; Next(0, 3) returns 0, 1 or 2, which
                        // indexes the three strings.
                        Random random = new Random(System.DateTime.Now.Millisecond);
                        var index = random.Next(0, 3);
                        string[] strs = { SpeechStrings.Processing_Timeout_PRC1, SpeechStrings.Processing_Timeout_PRC2, SpeechStrings.Processing_Timeout_PRC3 };

                        var responseText = strs[index];
                        DialogManager.Instance.AddDialog(responseText, false, false, true);
                        VoiceRecognizeController.Instance.StopSession(false);
                        VoiceRecognizeController
                            .Instance.SpeechText(responseText, (a, t) =>
                        {
                            if (a == RecognizeEventType.speech_final)
                            {
                                SetStatus(EngineCognitionStatus.Standby, null, true);
                            }                            
                        });

                    }
                    break;
            }
        }

        /// <summary>
        /// Moves Final to Standby once the final interval has passed. Any other status is left as
        /// it is.
        /// </summary>
        private void Timer_F_Tick(object sender, ElapsedEventArgs e)
        {
            Logger.Instance.Info(ClassName, "Timer_F_Tick", "Current Status is {0}", CurrentStatus.ToString());
            StopTimer(TimerType.ProcessFinal);
            switch (CurrentStatus)
            {
                case EngineCognitionStatus.TriggerWakeup:
                case EngineCognitionStatus.Listening:
                case EngineCognitionStatus.Processing:
                case EngineCognitionStatus.Disconnected:
                case EngineCognitionStatus.Error:
                case EngineCognitionStatus.AsrResult:
                    break;
                case EngineCognitionStatus.Final:
                    SetStatus(EngineCognitionStatus.Standby, null, true);
                    break;
            }
        }
        #endregion
    }
}
