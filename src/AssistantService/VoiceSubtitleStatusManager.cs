/*
 * Tracks the subtitle engine state and reports changes or sound levels to the Subtitle client as a
 * Subtitle_EngineStatus message. SetStatus turns recognition events into EngineSubtitleStatus
 * changes and sends the payload wrapped in a ContentData and a ServiceMessage. SetSoundIntensity
 * forwards levels only while a session is active. Only SetStatus writes CurrentStatus, so the
 * order of events decides what is forwarded: start, then data, then stop or error. Event types
 * with no case here return false and send nothing.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json;

namespace Evritra.Voice.AssistantService
{
    class VoiceSubtitleStatusManager
    {
        static readonly string ClassName = typeof(VoiceSubtitleStatusManager).Name;
        static readonly object _sLock = new object();
        static VoiceSubtitleStatusManager _sInstance;

        /// <summary>
        /// Double-checked locking: the unlocked test avoids the lock after creation, and the locked
        /// test prevents a second instance.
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
        /// <summary>
        /// The private setter means only SetStatus changes the state, which starts at Idle.
        /// </summary>
        public EngineSubtitleStatus CurrentStatus { get; private set; } = EngineSubtitleStatus.Idle;

        private VoiceSubtitleStatusManager() { }


        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            SubtitleStatusContent data = null;

            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    // Start, stop and error log at Info, while the frequent data events log at
                    // Debug.
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());

                    // Start always sets Begin, even while a session is already running, and
                    // carries any error fields the caller passes.
                    CurrentStatus = EngineSubtitleStatus.Begin;
                    data = new SubtitleStatusContent
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;

                case RecognizeEventType.transcribe_data:
                    Logger.Instance.Debug(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());

                    // Data is ignored while Idle and returns false, so results that arrive after
                    // stop or error, or before start, are not forwarded.
                    if (CurrentStatus == EngineSubtitleStatus.Idle)
                    {
                        return false;
                    }
                    // The first data after Begin switches to Recording; later data keeps it there.
                    CurrentStatus = EngineSubtitleStatus.Recording;
                    // The raw message is parsed by TranslateParser, and the parsed element is sent
                    // as Data.
                    var element = TranslateParser.Instance.ParseResult(message);
                    
                    data = new SubtitleStatusContent
                    {
                        Status = CurrentStatus,
                        Data = element
                    };

                    break;

                case RecognizeEventType.transcribe_stop:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());

                    CurrentStatus = EngineSubtitleStatus.Idle;
                    data = new SubtitleStatusContent
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;

                case RecognizeEventType.transcribe_error:
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    // Error ends the session just like stop, and the message carries errormsg and
                    // errorCode for the client.
                    CurrentStatus = EngineSubtitleStatus.Idle;
                    data = new SubtitleStatusContent
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;

                case RecognizeEventType.transcribe_alarm:                 
                    // Alarm reports its own status but leaves CurrentStatus as it was, so data and
                    // intensity keep being forwarded.
                    data = new SubtitleStatusContent
                    {
                        Status = EngineSubtitleStatus.Alarm,
                        ErrorMsg = errormsg
                    };
                    break;

                default:
                    // Any other event type is logged and returns false before a message is built.
                    Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
                    return false;
            }

            var content = new ContentData()
            {
                Name = "Subtitle_EngineStatus",
                Content = data,
                ContentType = typeof(SubtitleStatusContent)
            };

            ServiceMessage serviceMessage = new ServiceMessage() { Msg = "Subtitle", Command = "Subtitle_EngineStatus", Content = content };

            string msg = JsonConvert.SerializeObject(serviceMessage);           

            ServerMessageController.Instance.SendMessage(msg, ClientType.Subtitle, null, false, null);
            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", msg);
            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // Levels are sent only during Begin or Recording; for example, nothing is sent once
            // transcribe_stop has reset the state to Idle.
            if (CurrentStatus != EngineSubtitleStatus.Begin && CurrentStatus != EngineSubtitleStatus.Recording)
            {
                return;
            }

            SubtitleStatusContent data = new SubtitleStatusContent
            {
                Status = EngineSubtitleStatus.Intensity,
                Intensity = value
            };

            var content = new ContentData()
            {
                Name = "Subtitle_EngineStatus",
                Content = data,
                ContentType = typeof(SubtitleStatusContent)
            };
                                                                  
            ServiceMessage message = new ServiceMessage() { Msg = "Subtitle", Command = "Subtitle_EngineStatus", Content = content };
            string msg = JsonConvert.SerializeObject(message);
            // Uses the same Subtitle client as SetStatus, but through SendIntensityMessage.
            ServerMessageController.Instance.SendIntensityMessage(msg, ClientType.Subtitle);
        }
    }
}
