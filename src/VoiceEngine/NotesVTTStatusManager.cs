/*
 * Tracks the voice-to-text run state for the Notes client as a single shared instance and forwards
 * each recognition event to that client as JSON. SetStatus updates CurrentStatus and builds a
 * NotesVTTStatusContent. It serializes that content into the string Content of a
 * NotesServiceMessage, serializes the envelope again, and sends it through ServerMessageController
 * to ClientType.NOTES. SetSoundIntensity uses the same envelope but the controller's separate
 * intensity send method, and only while a session is running or producing data.
 */
using Newtonsoft.Json;
using Evritra.Voice.Common;

namespace Evritra.Voice.VoiceEngine
{
    class NotesVTTStatusManager
    {
        #region singleton

        private NotesVTTStatusManager()
        {
        }

        private static NotesVTTStatusManager _sInstance;
        public static NotesVTTStatusManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new NotesVTTStatusManager();
                        }
                    }
                }
                return _sInstance;
            }
        }
        private static string ClassName = typeof(NotesVTTStatusManager).Name;
        private static object _sLock = new object();

        #endregion

        #region property

        /// <summary>
        /// Starts stopped. The setter is public, so code outside SetStatus can also change the
        /// state that gates data events and intensity updates.
        /// </summary>
        public EngineNotesVTTStatus CurrentStatus { get; set; } = EngineNotesVTTStatus.STATUS_STOPPED;

        #endregion

        #region methods - API

        /// <summary>
        /// Logs every event at Info before switching. A data event while stopped returns false with
        /// nothing sent; start, stop and error send a message and return true. message is parsed
        /// only for data events.
        /// </summary>
        public bool SetStatus(RecognizeEventType recognizeEventType, string message, string errormsg = null, string errorCode = null)
        {
            Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
            NotesVTTStatusContent notesStatus = null;
            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    {
                        CurrentStatus = EngineNotesVTTStatus.STATUS_RUNNING;
                        notesStatus = new NotesVTTStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_data:
                    {
                        if (CurrentStatus == EngineNotesVTTStatus.STATUS_STOPPED)
                            return false;

                        // The first result moves RUNNING to DATA, and later results keep DATA
                        // until stop or error resets the state to STOPPED.
                        CurrentStatus = EngineNotesVTTStatus.STATUS_DATA;
                        TranslationItem TranslationItem = TranslateParser.Instance.ParseResult(message);
                        notesStatus = new NotesVTTStatusContent { Status = CurrentStatus, Data = TranslationItem };
                    }
                    break;
                case RecognizeEventType.transcribe_stop:
                    {
                        CurrentStatus = EngineNotesVTTStatus.STATUS_STOPPED;
                        notesStatus = new NotesVTTStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
                case RecognizeEventType.transcribe_error:
                    {
                        CurrentStatus = EngineNotesVTTStatus.STATUS_STOPPED;
                        notesStatus = new NotesVTTStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    }
                    break;
            }

            // Add send message to client if notes vtt inputted
            var sendMessage = JsonConvert.SerializeObject(new NotesServiceMessage
            {
                Msg = "VoiceToText",
                Command = "VoiceToText_Data",
                Content = JsonConvert.SerializeObject(notesStatus)
            });
            // The content is serialized on its own and stored in Content as a string, so the
            // client receives JSON text nested inside the outer JSON and has to parse it twice.
            Message.ServerMessageController.Instance.SendMessage(sendMessage, Common.ClientType.NOTES);

            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", sendMessage);
            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // A level is sent only in RUNNING or DATA and is dropped while stopped; the
            // STATUS_INTENSITY message leaves CurrentStatus unchanged.
            if(CurrentStatus == EngineNotesVTTStatus.STATUS_RUNNING || CurrentStatus == EngineNotesVTTStatus.STATUS_DATA)
            {
                var sendItem = new NotesVTTStatusContent { Status = EngineNotesVTTStatus.STATUS_INTENSITY, Intensity = value };
                var sendMsg = new NotesServiceMessage
                {
                    Msg = "VoiceToText",
                    Command = "VoiceToText_Data",
                    Content = JsonConvert.SerializeObject(sendItem)
                };

                // Add send message to client if notes vtt inputted
                Message.ServerMessageController.Instance.SendIntensityMessage(JsonConvert.SerializeObject(sendMsg), Common.ClientType.NOTES);
            }
        }

        #endregion
    }
}
