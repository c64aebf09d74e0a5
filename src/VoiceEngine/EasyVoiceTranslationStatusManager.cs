/*
 * Tracks the translation engine's run state as a single shared instance and turns each recognition
 * event into a status message for the client. SetStatus moves CurrentStatus between stopped,
 * running and data. It wraps a TranslationStatusContent in ContentData and a ServiceMessage and
 * sends it through VoiceEngineController. SetSoundIntensity sends level updates only while a
 * session is running or producing data. The expected order is start, any number of data events,
 * then stop or error; data events that arrive after stop or error are dropped.
 */
using Evritra.Voice.Common;

namespace Evritra.Voice.VoiceEngine
{
    class EasyVoiceTranslationStatusManager
    {
        #region singleton

        private EasyVoiceTranslationStatusManager() { }

        /// <summary>
        /// Instance creates this lazily. The check outside the lock skips locking once the object
        /// exists, and the second check inside stops two threads that both saw null from building
        /// two instances.
        /// </summary>
        private static EasyVoiceTranslationStatusManager _sInstance;
        public static EasyVoiceTranslationStatusManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new EasyVoiceTranslationStatusManager();
                        }
                    }
                }
                return _sInstance;
            }
        }
        private static string ClassName = typeof(EasyVoiceTranslationStatusManager).Name;
        private static object _sLock = new object();

        #endregion

        #region property

        /// <summary>
        /// Starts stopped, so data events and intensity updates are ignored until a
        /// transcribe_start arrives. The setter is private, so only SetStatus moves it.
        /// </summary>
        public EngineTranslationStatus CurrentStatus { get; private set; } = EngineTranslationStatus.STATUS_STOPPED;

        #endregion

        #region methods - API

        /// <summary>
        /// Returns true when a status message was sent. Returns false without sending for a data
        /// event while stopped or for an event type with no case below. message is parsed only for
        /// data events; errormsg and errorCode travel only with start, stop, error and alarm.
        /// </summary>
        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            TranslationStatusContent translationStatus = null;
            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    {
                        Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        CurrentStatus = EngineTranslationStatus.STATUS_RUNNING;
                        translationStatus = new TranslationStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_data:
                    {
                        Logger.Instance.Debug(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        // A result after stop or error, or before any start, returns here before
                        // parsing or sending. For example, start, stop, then data leaves the state
                        // STOPPED and returns false.
                        if (CurrentStatus == EngineTranslationStatus.STATUS_STOPPED)
                            return false;

                        // Each result sets DATA, so a session is RUNNING from start until its
                        // first result and then stays DATA until stop or error.
                        CurrentStatus = EngineTranslationStatus.STATUS_DATA;
                        TranslationItem TranslationItem = TranslateParser.Instance.ParseResult(message);
                        translationStatus = new TranslationStatusContent { Status = CurrentStatus, Data = TranslationItem };
                    }
                    break;
                case RecognizeEventType.transcribe_stop:
                    {
                        Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        CurrentStatus = EngineTranslationStatus.STATUS_STOPPED;
                        translationStatus = new TranslationStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_error:
                    {
                        Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                        CurrentStatus = EngineTranslationStatus.STATUS_STOPPED;
                        translationStatus = new TranslationStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_alarm:
                    {
                        // An alarm reports STATUS_ALARM but leaves CurrentStatus as it was, so the
                        // session keeps accepting data events and intensity updates.
                        translationStatus = new TranslationStatusContent { Status = EngineTranslationStatus.STATUS_ALARM, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                default:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    return false;

            }

            var contentData = new ContentData
            {
                Name = "Translation_EngineStatus",
                Content = translationStatus,
                ContentType = typeof(TranslationStatusContent)
            };

            // The payload is set afterwards through a MessageBase cast. This places it in the base
            // type's Content member even if ServiceMessage declares its own member of that name.
            var msg = new ServiceMessage
            {
                Msg = "EasyTranslation",
                Command = "Translation_EngineStatus",
            };
            ((MessageBase)msg).Content = contentData;

            VoiceEngineController.Instance.SendMessageToClient(msg);

            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", msg);

            return true;
        }

        /// <summary>
        /// Forwards a level only while CurrentStatus is RUNNING or DATA; while stopped the value is
        /// dropped. The STATUS_INTENSITY message does not change CurrentStatus and is not logged.
        /// </summary>
        public void SetSoundIntensity(int value)
        {
            if (CurrentStatus == EngineTranslationStatus.STATUS_RUNNING || CurrentStatus == EngineTranslationStatus.STATUS_DATA)
            {
                var translationStatus = new TranslationStatusContent { Status = EngineTranslationStatus.STATUS_INTENSITY, Intensity = value };
                var contentData = new ContentData
                {
                    Name = "Translation_EngineStatus",
                    Content = translationStatus,
                    ContentType = typeof(TranslationStatusContent)
                };

                var msg = new ServiceMessage
                {
                    Msg = "EasyTranslation",
                    Command = "Translation_EngineStatus",
                };
                ((MessageBase)msg).Content = contentData;

                VoiceEngineController.Instance.SendMessageToClient(msg);
            }
        }
        #endregion
    }
}
