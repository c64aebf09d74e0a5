/*
 * Tracks voice-to-text state for the Notes client from recognition events. The states are off,
 * recording and transcription. Every accepted event pushes the new state to the client as a
 * VoiceToText_Data message. Sound-intensity readings go out only while a session is recording or
 * transcribing. One lazily created instance holds CurrentStatus, which is read and written without
 * a lock.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using System.Timers;

namespace Evritra.Voice.AssistantService.Notes
{
    internal class NotesVTTStatusManager
    {
        private static string ClassName = typeof(NotesVTTStatusManager).Name;
        private static object _sLock = new object();
        private static NotesVTTStatusManager _sInstance;

        /// <summary>
        /// Starts as off. The public setter lets other code move the state without sending a
        /// message.
        /// </summary>
        public Common.EngineNotesVTTStatus CurrentStatus { get; set; } = EngineNotesVTTStatus.VTT_STATUS_OFF;

        private NotesVTTStatusManager()
        {
        }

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

        /// <summary>
        /// Returns false only for a data event that arrives while off; every other handled event
        /// sends a message and returns true.
        /// </summary>
        public bool SetStatus(RecognizeEventType recognizeEventType, string message,
            string errormsg = null, string errorCode = null)
        {
            Logger.Instance.Info(ClassName, "SetStatus", "CurrentStatus={0}, RecognizeEventType={1}", CurrentStatus.ToString(), recognizeEventType.ToString());
            NotesVTTStatusContent statusContent = null;
            switch (recognizeEventType)
            {
                case RecognizeEventType.transcribe_start:
                    // A start event enters recording from any state and passes the error fields
                    // through unchanged.
                    CurrentStatus = EngineNotesVTTStatus.VTT_STATUS_RECORDING;
                    statusContent = new NotesVTTStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    break;
                case RecognizeEventType.transcribe_data:
                    // Data after a stop or error is dropped, so late results cannot reopen a
                    // finished session.
                    if (CurrentStatus == EngineNotesVTTStatus.VTT_STATUS_OFF)
                    {
                        return false;
                    }
                    CurrentStatus = EngineNotesVTTStatus.VTT_STATUS_TRICRPTION;
                    // The raw recognizer message is parsed before it is sent, so the client
                    // receives the parsed result, not the original text.
                    var data = TranslateParser.Instance.ParseResult(message);
                    statusContent = new NotesVTTStatusContent { Status = CurrentStatus, Data = data };
                    break;
                case RecognizeEventType.transcribe_stop:
                    CurrentStatus = EngineNotesVTTStatus.VTT_STATUS_OFF;
                    statusContent = new NotesVTTStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    break;
                case RecognizeEventType.transcribe_error:
                    // An error ends the session like a stop, differing only in the error text and
                    // code it carries.
                    CurrentStatus = EngineNotesVTTStatus.VTT_STATUS_OFF;
                    statusContent = new NotesVTTStatusContent { Status = CurrentStatus, ErrorMsg = errormsg, ErrorCode = errorCode };
                    break;
            }
            // For an event type not handled above, statusContent stays null and the message still
            // goes out with Content serialized as "null".
            var notesMsg = new NotesServiceMessage
            {
                Msg = "VoiceToText",
                Command = "VoiceToText_Data",
                Content = Newtonsoft.Json.JsonConvert.SerializeObject(statusContent)
            };
            var msg = Newtonsoft.Json.JsonConvert.SerializeObject(notesMsg);
            // The send result is ignored: true is returned whether or not delivery succeeded.
            ServerMessageController.Instance.SendMessage(msg, ClientType.CLIENT_TYPE_NOTES, null, false, null);
            Logger.Instance.Debug(ClassName, "SetStatus", "SendMessage complete: {0}", msg);
            return true;
        }

        public void SetSoundIntensity(int value)
        {
            // For example, a reading of 42 while off is discarded, while during recording it goes
            // out as Intensity 42.
            if (CurrentStatus == Common.EngineNotesVTTStatus.VTT_STATUS_RECORDING || CurrentStatus == Common.EngineNotesVTTStatus.VTT_STATUS_TRICRPTION)
            {
                var statusIntensity = new NotesStatusIntensity
                {
                    Intensity = value
                };
                var notesMsg = new NotesServiceMessage
                {
                    Msg = "VoiceToText",
                    Command = "VoiceToText_SoundIntensity",
                    Content = Newtonsoft.Json.JsonConvert.SerializeObject(statusIntensity)
                };
                // Uses the separate intensity path of ServerMessageController and passes no
                // callback or launch arguments.
                ServerMessageController.Instance.SendIntensityMessage(Newtonsoft.Json.JsonConvert.SerializeObject(notesMsg), ClientType.CLIENT_TYPE_NOTES);
            }
        }
    }
}
