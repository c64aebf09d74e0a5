/*
 * Tracks the voice input engine state and reports each state change or sound level to the Subtitle
 * client as a VoiceInput_EngineStatus message. SetStatus maps a recognition event to a new
 * CurrentStatus, builds the payload and sends it. SetSoundIntensity reads that state and sends
 * only while input is active, so a start event must come before any data or levels are forwarded.
 * The serialised envelope is a ServiceMessage holding a ContentData that wraps a
 * VoiceInputStatusContent.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json;

namespace Evritra.Voice.AssistantService
{
    class VoiceInputStatusManager
    {
        static readonly string ClassName = typeof(VoiceInputStatusManager).Name;
        static readonly object _sLock = new object();
        static VoiceInputStatusManager _sInstance;

        /// <summary>
        /// Double-checked locking: the inner null test keeps two racing threads from each creating
        /// an instance.
        /// </summary>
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
        /// <summary>
        /// Starts Idle and has a public setter, so code outside this class can also change the
        /// state that SetStatus and SetSoundIntensity test.
        /// </summary>
        public EngineVoiceInputStatus CurrentStatus { get; set; } = EngineVoiceInputStatus.Idle;

        private VoiceInputStatusManager() { }


        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
            VoiceInputStatusContent data = null;

            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    // Start always sets Begin, even if a session is already running, and carries
                    // any error fields the caller passes.
                    CurrentStatus = EngineVoiceInputStatus.Begin;
                    data = new VoiceInputStatusContent
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;

                case RecognizeEventType.transcribe_data:
                    // Data arriving while Idle, such as after a stop or before any start, is
                    // dropped with false and nothing is sent.
                    if (CurrentStatus == EngineVoiceInputStatus.Idle)
                    {
                        return false;
                    }
                    // The first data after a start moves Begin to Recording; later data keeps it
                    // there.
                    CurrentStatus = EngineVoiceInputStatus.Recording;
                    // The raw recognition message is parsed by TranslateParser, and the parsed
                    // element is sent as Data.
                    var element = TranslateParser.Instance.ParseResult(message);
                    data = new VoiceInputStatusContent
                    {
                        Status = CurrentStatus,
                        Data = element
                    };

                    break;

                case RecognizeEventType.transcribe_stop:
                    CurrentStatus = EngineVoiceInputStatus.Idle;
                    data = new VoiceInputStatusContent
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;

                case RecognizeEventType.transcribe_error:
                    // An error resets to Idle just like stop, so later data is ignored until the
                    // next start.
                    CurrentStatus = EngineVoiceInputStatus.Idle;
                    data = new VoiceInputStatusContent
                    {
                        Status = CurrentStatus,
                        ErrorMsg = errormsg,
                        ErrorCode = errorCode
                    };
                    break;

                case RecognizeEventType.transcribe_alarm:
                    // Alarm is sent as its own status but leaves CurrentStatus unchanged, so data
                    // and intensity keep being forwarded after an alarm.
                    data = new VoiceInputStatusContent
                    {
                        Status = EngineVoiceInputStatus.Alarm,
                        ErrorMsg = errormsg
                    };
                    break;
            }

            var content = new ContentData()
            {
                Name = "VoiceInput_EngineStatus",
                Content = data,
                ContentType = typeof(VoiceInputStatusContent)
            };

            ServiceMessage serviceMessage = new ServiceMessage() { Msg = "VoiceInput", Command = "VoiceInput_EngineStatus", Content = content };

            string msg = JsonConvert.SerializeObject(serviceMessage);

            

            ServerMessageController.Instance.SendMessage(msg, ClientType.Subtitle, null, false, null);
            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", msg);
            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // Levels are sent only during Begin or Recording; for example, a value arriving after
            // a stop returns here without sending.
            if (CurrentStatus != EngineVoiceInputStatus.Begin && CurrentStatus != EngineVoiceInputStatus.Recording)
            {
                return;
            }

            VoiceInputStatusContent data = new VoiceInputStatusContent
            {
                Status = EngineVoiceInputStatus.Intensity,
                Intensity = value
            };

            var content = new ContentData()
            {
                Name = "VoiceInput_EngineStatus",
                Content = data,
                ContentType = typeof(VoiceInputStatusContent)
            };

            ServiceMessage message = new ServiceMessage() { Msg = "VoiceInput", Command = "VoiceInput_EngineStatus", Content = content };
            string msg = JsonConvert.SerializeObject(message);
            // Levels go to the same Subtitle client but through SendIntensityMessage rather than
            // SendMessage.
            ServerMessageController.Instance.SendIntensityMessage(msg, ClientType.Subtitle);
        }
    }
}
