/*
 * Defines the data shapes exchanged as JSON with the Notes client. NotesServiceMessage is the
 * envelope the managers send; its Content carries a separately serialized payload string, so the
 * payload ends up as JSON nested inside a JSON string.
 */
namespace Evritra.Voice.AssistantService.Notes
{
    /// <summary>
    /// Serialized whole as the Content of the VoiceEngineStatus update and query-result messages.
    /// </summary>
    public class NotesVoiceEngineStatusData
    {
        public bool VoiceToTextEnable
        {
            get;
            set;
        }
        public bool VoiceEngineEnable
        {
            get;
            set;
        }
        public Common.LanguagesConfigData LanguagesConfig
        {
            get;
            set;
        }
        public string Data
        {
            get;
            set;
        }
    }
    public class VTTRequestData
    {
        public string FromLanguageID
        {
            get;
            set;
        }
        public string ToLanguageID
        {
            get;
            set;
        }
        public string SavePath
        {
            get;
            set;
        }
    }
    /// <summary>
    /// Msg and Command together name the operation, for example "VoiceToText" with
    /// "VoiceToText_Data".
    /// </summary>
    internal class NotesServiceMessage
    {
        [Newtonsoft.Json.JsonProperty("Msg")]
        public string Msg { get; set; }
        [Newtonsoft.Json.JsonProperty("Command")]
        public string Command { get; set; }
        [Newtonsoft.Json.JsonProperty("Content")]
        public string Content { get; set; }
        /// <summary>
        /// Has no JsonProperty attribute, so it is written under its property name and always goes
        /// out as "1.0" unless set.
        /// </summary>
        public string Version { get; set; } = "1.0";
    }
    /// <summary>
    /// Has the same JSON shape as NotesServiceMessage.
    /// </summary>
    internal class NotesClientMessage
    {
        [Newtonsoft.Json.JsonProperty("Msg")]
        public string Msg { get; set; }
        [Newtonsoft.Json.JsonProperty("Command")]
        public string Command { get; set; }
        [Newtonsoft.Json.JsonProperty("Content")]
        public string Content { get; set; }
        public string Version { get; set; } = "1.0";
    }
}
