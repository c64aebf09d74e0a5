/*
 * Tracks the subtitle engine's run state as a single shared instance and forwards each recognition
 * event to the client as a Subtitle status message. SetStatus updates CurrentStatus and builds a
 * SubtitleStatusContent. It wraps that content in ContentData and a ServiceMessage and sends it
 * through VoiceEngineController. SetSoundIntensity forwards level updates during an active
 * session. The state starts stopped, becomes running on start and data on each result, and returns
 * to stopped on stop or error.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.VoiceEngine
{
    class VoiceSubtitleStatusManager
    {
        #region singleton

        private VoiceSubtitleStatusManager() { }

        private static VoiceSubtitleStatusManager _sInstance;
        /// <summary>
        /// Created lazily with a double check: the unlocked test avoids locking after first use,
        /// and the locked test ensures only one instance is built when threads race.
        /// </summary>
        public static VoiceSubtitleStatusManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoiceSubtitleStatusManager();
                        }
                    }
                }
                return _sInstance;
            }
        }
        private static string ClassName = typeof(VoiceSubtitleStatusManager).Name;
        private static object _sLock = new object();

        #endregion

        #region property

        /// <summary>
        /// The setter is private, so only SetStatus changes this state.
        /// </summary>
        public EngineSubtitleStatus CurrentStatus { get; private set; } = EngineSubtitleStatus.STATUS_STOPPED;

        #endregion

        #region methods - API

        /// <summary>
        /// Returns true when a message was sent. Returns false without sending for a data event
        /// while stopped or for any event type with no case here. errormsg and errorCode travel
        /// only with start, stop, error and alarm.
        /// </summary>
        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            SubtitleStatusContent subtitleStatus = null;
            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    {
                        Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        CurrentStatus = EngineSubtitleStatus.STATUS_RUNNING;
                        subtitleStatus = new SubtitleStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_data:
                    {
                        // Data events log the raw message at Debug, while start, stop, error and
                        // the default case log at Info.
                        Logger.Instance.Debug(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}, Message={2}", CurrentStatus.ToString(), recognizeEventType.ToString(), message);
                        // Results that arrive after stop or error, or before any start, are
                        // dropped here before parsing. For example, start, stop, then data leaves
                        // STOPPED and returns false.
                        if (CurrentStatus == EngineSubtitleStatus.STATUS_STOPPED)
                            return false;

                        CurrentStatus = EngineSubtitleStatus.STATUS_DATA;
                        TranslationItem TranslationItem = TranslateParser.Instance.ParseResult(message);
                        subtitleStatus = new SubtitleStatusContent { Status = CurrentStatus, Data = TranslationItem };
                    }
                    break;
                case RecognizeEventType.transcribe_stop:
                    {
                        Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        CurrentStatus = EngineSubtitleStatus.STATUS_STOPPED;
                        subtitleStatus = new SubtitleStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_error:
                    {
                        Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        CurrentStatus = EngineSubtitleStatus.STATUS_STOPPED;
                        subtitleStatus = new SubtitleStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_alarm:
                    {
                        // Alarm reports STATUS_ALARM with the error fields but keeps
                        // CurrentStatus, so later data events and intensity updates still go
                        // through.
                        subtitleStatus = new SubtitleStatusContent { Status = EngineSubtitleStatus.STATUS_ALARM, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                default:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    return false;

            }

            var contentData = new ContentData
            {
                Name = "Subtitle_EngineStatus",
                Content = subtitleStatus,
                ContentType = typeof(SubtitleStatusContent)
            };

            // The cast sends the assignment to MessageBase's Content member even if ServiceMessage
            // declares one with the same name.
            var msg = new ServiceMessage
            {
                Msg = "Subtitle",
                Command = "Subtitle_EngineStatus",
            };
            ((MessageBase)msg).Content = contentData;

            VoiceEngineController.Instance.SendMessageToClient(msg);

            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", msg);

            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // A level is forwarded only while RUNNING or DATA and dropped while stopped. The
            // STATUS_INTENSITY message leaves CurrentStatus unchanged and is not logged.
            if (CurrentStatus == EngineSubtitleStatus.STATUS_RUNNING || CurrentStatus == EngineSubtitleStatus.STATUS_DATA)
            {
                var subtitleStatus = new SubtitleStatusContent { Status = EngineSubtitleStatus.STATUS_INTENSITY, Intensity = value };
                var contentData = new ContentData
                {
                    Name = "Subtitle_EngineStatus",
                    Content = subtitleStatus,
                    ContentType = typeof(SubtitleStatusContent)
                };

                var msg = new ServiceMessage
                {
                    Msg = "Subtitle",
                    Command = "Subtitle_EngineStatus",
                };
                ((MessageBase)msg).Content = contentData;

                VoiceEngineController.Instance.SendMessageToClient(msg);
            }
        }
        #endregion
    }
}
