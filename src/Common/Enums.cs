namespace Evritra.Voice.Common
{
    /// <summary>
    /// Client programs of the message server; a client names itself with one of these names.
    /// </summary>
    public enum ClientType
    {
        PA = 0,
        Subtitle,
        UI_ELEMENT,
        CLIENT_TYPE_NOTES,
        Voice,
        Desktop,
        Assistant,
        LIVE_CAPTION,
        MEDIACARD
    }

    /// <summary>
    /// Services a semantic can name in its "service" field (exact case).
    /// </summary>
    public enum ServiceType
    {
        Unknow = 0,
        Common,
        Translation,
        VoiceInput,
        RenderH5Card,
        Music,
        AImeeting,
        AIMEETING,
        OPENQA,
        FEEDBACK,
        HELP,
        MEDIACARD,
        IDIOM,
        Chat
    }

    /// <summary>
    /// Outcome of a module's ProcessSemantic: NONE leaves the semantic to the next module, ASYNC
    /// reports the end later through COGNITION_END.
    /// </summary>
    public enum ProcessResult
    {
        PROCESS_NONE = 0,
        PROCESS_SUCCESS,
        PROCESS_FAIL,
        PROCESS_ASYNC,
        Timeout
    }

    /// <summary>
    /// Cognition states sent to the clients. COGNITION_END is the name the modules use for Final.
    /// </summary>
    public enum EngineCognitionStatus
    {
        Standby = 0,
        TriggerWakeup = 1,
        Listening = 2,
        Processing = 3,
        Disconnected = 4,
        Error = 5,
        VolumnChange = 6,
        AsrResult = 7,
        Final = 8,
        COGNITION_END = Final,
        Successful = 9
    }

    public enum EngineVoiceInputStatus
    {
        Idle = 0,
        Begin,
        Recording,
        Alarm,
        Intensity
    }

    public enum EngineSubtitleStatus
    {
        Idle = 0,
        Begin,
        Recording,
        Alarm,
        Intensity
    }

    public enum EngineTranslationStatus
    {
        Idle = 0,
        Start,
        Running,
        Alarm,
        Intensity
    }

    public enum EngineNotesVTTStatus
    {
        VTT_STATUS_OFF = 0,
        VTT_STATUS_RECORDING,
        VTT_STATUS_TRICRPTION
    }

    /// <summary>
    /// How a recognition session is started; passed to the engine as an int.
    /// </summary>
    public enum ACTIVATION_TYPE
    {
        ACTIVATION_TYPE_PASSIVE = 0,
        ACTIVATION_TYPE_WAKE_KEYWORD = 1
    }
}
