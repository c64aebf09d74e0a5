/*
 * Tracks the state of the native transcription engine in one shared instance and reports each
 * change to UI clients as a JSON message. SetStatus takes recognition events, moves CurrentStatus
 * between Idle, Start and Running, and sends a TranslationStatusContent inside a ServiceMessage
 * with the command Translation_EngineStatus. SetSoundIntensity uses the same envelope for level
 * updates, but only while SetStatus has left a transcription active.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json;

namespace Evritra.Voice.AssistantService
{
    class VoiceTranslationStatusManager
    {
        private static VoiceTranslationStatusManager _sInstance = null;
        private static string ClassName = typeof(VoiceTranslationStatusManager).Name;
        private static object _sLock = new object();

        /// <summary>
        /// Starts at Idle and is changed only by SetStatus. A transcribe_alarm event leaves it as
        /// it is.
        /// </summary>
        public EngineTranslationStatus CurrentStatus { get; private set; } = EngineTranslationStatus.Idle;

        private VoiceTranslationStatusManager() { }

        public static VoiceTranslationStatusManager Instance
        {
            get
            {
                // Checks for null both before and after taking the lock, so the lock is taken only
                // while no instance exists. Two threads racing at first use still create one
                // instance.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoiceTranslationStatusManager();
                        }
                    }
                }

                return _sInstance;
            }
        }

        /// <summary>
        /// Returns true when a message was sent. It returns false and sends nothing for data that
        /// arrives while Idle, and for any event type other than the five handled.
        /// </summary>
        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            TranslationStatusContent tsc = null;
            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    CurrentStatus = EngineTranslationStatus.Start;
                    tsc = new TranslationStatusContent()
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;
                case RecognizeEventType.transcribe_data:
                    Logger.Instance.Debug(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    // Data that arrives before transcribe_start, or after a stop or error, is
                    // dropped.
                    if (CurrentStatus == EngineTranslationStatus.Idle)
                    {
                        return false;
                    }
                    else
                    {
                        // Any state other than Idle becomes Running, so the first data event after
                        // Start changes the reported status. Data messages carry no error details.
                        CurrentStatus = EngineTranslationStatus.Running;
                        var result = TranslateParser.Instance.ParseResult(message);
                        tsc = new TranslationStatusContent()
                        {
                            Status = CurrentStatus,
                            Data = result
                        };
                    }
                    break;
                case RecognizeEventType.transcribe_stop:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    CurrentStatus = EngineTranslationStatus.Idle;
                    tsc = new TranslationStatusContent()
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;
                case RecognizeEventType.transcribe_error:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    // An error ends in Idle just as a stop does, so later data events are dropped
                    // until the next start.
                    CurrentStatus = EngineTranslationStatus.Idle;
                    tsc = new TranslationStatusContent()
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;
                case RecognizeEventType.transcribe_alarm:
                    // Alarm is reported only in the payload. CurrentStatus keeps its value, so a
                    // running transcription keeps accepting data, and no error code is attached.
                    tsc = new TranslationStatusContent()
                    {
                        Status = EngineTranslationStatus.Alarm,
                        ErrorMsg = errormsg,
                    };
                    break;
                default:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    return false;
            }

            var content = new ContentData
            {
                Name = "Translation_EngineStatus",
                Content = tsc,
                ContentType = typeof(TranslationStatusContent),
            };
            var msg = new ServiceMessage
            {
                Msg = "Translation",
                Command = "Translation_EngineStatus",
                Content = content
            };
            // Json.NET serializes the whole envelope, and the message goes to clients of type
            // UI_ELEMENT.
            var jsonStr = JsonConvert.SerializeObject(msg);
            ServerMessageController.Instance.SendMessage(jsonStr, ClientType.UI_ELEMENT);
            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", jsonStr);
            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // Intensity is forwarded only between a start and a stop or error. For example, a
            // value of 40 is sent after transcribe_start but ignored after transcribe_stop.
            if (CurrentStatus == EngineTranslationStatus.Start || CurrentStatus == EngineTranslationStatus.Running)
            {
                var tsc = new TranslationStatusContent()
                {
                    Status = EngineTranslationStatus.Intensity,
                    Intensity = value
                };

                var content = new ContentData
                {
                    Name = "Translation_EngineStatus",
                    Content = tsc,
                    ContentType = typeof(TranslationStatusContent),
                };
                var msg = new ServiceMessage
                {
                    Msg = "Translation",
                    Command = "Translation_EngineStatus",
                    Content = content
                };
                var jsonStr = JsonConvert.SerializeObject(msg);
                // Level updates go through SendIntensityMessage instead of SendMessage.
                ServerMessageController.Instance.SendIntensityMessage(jsonStr, ClientType.UI_ELEMENT);
            }
        }
    }
}
