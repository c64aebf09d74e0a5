/*
 * Tracks the voice input engine's run state as a single shared instance and sends each recognition
 * event to the client as a VoiceInput status message. SetStatus moves CurrentStatus between
 * stopped, running and data. It wraps a VoiceInputStatusContent in ContentData and a
 * ServiceMessage and hands it to VoiceEngineController. SetSoundIntensity sends level updates only
 * during an active session. Data events count only between a transcribe_start and the next stop or
 * error.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.VoiceEngine
{
    class VoiceInputStatusManager
    {
        #region singleton

        private VoiceInputStatusManager() { }

        /// <summary>
        /// Instance builds this lazily with a double check. The outer test skips the lock once the
        /// object exists, and the inner one stops two racing threads from both constructing it.
        /// </summary>
        private static VoiceInputStatusManager _sInstance;
        public static VoiceInputStatusManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoiceInputStatusManager();
                        }
                    }
                }
                return _sInstance;
            }
        }
        private static string ClassName = typeof(VoiceInputStatusManager).Name;
        private static object _sLock = new object();

        #endregion


        #region property

        /// <summary>
        /// Starts as STOPPED. The setter is public, so code outside this class can also change what
        /// gates data events and intensity updates.
        /// </summary>
        public EngineVoiceInputStatus CurrentStatus { get; set; } = EngineVoiceInputStatus.STATUS_STOPPED;

        #endregion

        #region methods - API

        /// <summary>
        /// Logs each event at Info first. Returns false for a data event while stopped; start,
        /// stop, error and alarm send a message and return true. message is parsed only for data
        /// events.
        /// </summary>
        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
            VoiceInputStatusContent voiceInputStatus = null;
            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    {
                        CurrentStatus = EngineVoiceInputStatus.STATUS_RUNNING;
                        voiceInputStatus = new VoiceInputStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_data:
                    {
                        if (CurrentStatus == EngineVoiceInputStatus.STATUS_STOPPED)
                            return false;

                        // For example, start, two results, then stop goes RUNNING, DATA, DATA,
                        // STOPPED. A result after that stop returns false and sends nothing.
                        CurrentStatus = EngineVoiceInputStatus.STATUS_DATA;
                        TranslationItem TranslationItem = TranslateParser.Instance.ParseResult(message);
                        voiceInputStatus = new VoiceInputStatusContent { Status = CurrentStatus, Data = TranslationItem };
                    }
                    break;
                case RecognizeEventType.transcribe_stop:
                    {
                        CurrentStatus = EngineVoiceInputStatus.STATUS_STOPPED;
                        voiceInputStatus = new VoiceInputStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_error:
                    {
                        CurrentStatus = EngineVoiceInputStatus.STATUS_STOPPED;
                        voiceInputStatus = new VoiceInputStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_alarm:
                    {
                        // Alarm sends STATUS_ALARM with the error details but leaves CurrentStatus
                        // as it was, so the session continues.
                        voiceInputStatus = new VoiceInputStatusContent { Status = EngineVoiceInputStatus.STATUS_ALARM, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
            }

            var contentData = new ContentData
            {
                Name = "VoiceInput_EngineStatus",
                Content = voiceInputStatus,
                ContentType = typeof(VoiceInputStatusContent)
            };

            // Content is assigned through the MessageBase cast, so the base type's member receives
            // the payload even if ServiceMessage declares its own member of that name.
            var msg = new ServiceMessage
            {
                Msg = "VoiceInput",
                Command = "VoiceInput_EngineStatus",
            };
            ((MessageBase)msg).Content = contentData;

            VoiceEngineController.Instance.SendMessageToClient(msg);

            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", msg);


            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // A level is forwarded only in RUNNING or DATA and dropped while stopped; the
            // STATUS_INTENSITY message does not change CurrentStatus.
            if (CurrentStatus == EngineVoiceInputStatus.STATUS_RUNNING || CurrentStatus == EngineVoiceInputStatus.STATUS_DATA)
            {
                var voiceInputStatus = new VoiceInputStatusContent { Status = EngineVoiceInputStatus.STATUS_INTENSITY, Intensity = value };
                var contentData = new ContentData
                {
                    Name = "VoiceInput_EngineStatus",
                    Content = voiceInputStatus,
                    ContentType = typeof(VoiceInputStatusContent)
                };

                var msg = new ServiceMessage
                {
                    Msg = "VoiceInput",
                    Command = "VoiceInput_EngineStatus",
                };
                ((MessageBase)msg).Content = contentData;

                VoiceEngineController.Instance.SendMessageToClient(msg);
            }
        }
        #endregion
    }
}
