using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Message;
using System;
using System.Runtime.InteropServices;

namespace Evritra.Voice.AssistantService
{
    /// <summary>
    /// VSI Engine Status
    /// </summary>
    public enum VSIENGINE_STATUS
    {
        /// <summary>
        /// engine switch to unknow status.
        /// </summary>
        ENGINE_UNSTART = 0,

        /// <summary>
        /// engine switch to async recognizing status.
        /// </summary>
        ENGINE_RECOGNIZING,

        /// <summary>
        /// engine switch to async recognized status.
        /// </summary>
        ENGINE_RECOGNIZED,

        /// <summary>
        /// engine switch to listening status.
        /// </summary>
        ENGINE_LISTENING,

        /// <summary>
        /// engine switch to cancel recognize status.
        /// </summary>
        ENGINE_CANCELING,

        /// <summary>
        /// engine switch to audio complete status.
        /// </summary>
        ENGINE_COMPLETE,

        /// <summary>
        /// engine switch to terminate status.
        /// </summary>
        ENGINE_TERMINATE,

        /// <summary>
        /// engine switch to end session status.
        /// </summary>
        ENGINE_ENDSEESION,

        /// <summary>
        /// engine switch to error unknow error status
        /// </summary>
        ENGINE_ERROR,

        /// <summary>
        /// engine is handling result status
        /// </summary>
        ENGINE_PROCESSING
    };

    /// <summary>
    /// Semantic Type
    /// </summary>
    public enum SemanticType
    {
        /// <summary>
        /// NLU semantic
        /// </summary>
        NLU = 1253,

        /// <summary>
        /// Template semantic
        /// </summary>
        TEMPLATE = 1258,

        /// <summary>
        /// Controller
        /// </summary>
        CONTROLLER = 1261,

        /// <summary>
        /// Lehome Template semantic
        /// </summary>
        LEHOME_TEMPLATE = 1266
    }
    /// <summary>
    /// Result codes of recognition requests. Values run from 0 upward in declaration order, so
    /// inserting a member shifts every code after it.
    /// </summary>
    public enum RECOGNITION_ERRORCODE
    {
        ERR_SUCCESS = 0,             //  0 indicates success
        ERR_NOT_INITIAL,          //initialize Signal class fail
        ERR_CUI_AUTHORIZING,      //cuicloud client is authorizing
        ERR_CUI_DISCONNECT,       //cuicloud  client not connected
        ERR_CUI_OPERATION_FAILED, //cuicloud client operation fail
        ERR_RESTART_TIMEOUT,      //timeout when VoiceService restart cuicloud client
        ERR_DEVICE_UNAVAILABLE,   //no  wave in device
        ERR_INVAILD_PARAMETER,    //Invalid parameter
        ERR_REQUEST_IGNORED,      //recognition request was ignored
        ERR_OTHERS                //unexpected error, error code in log
    }

    /// <summary>
    /// Service-level error codes in the 21000 range, kept apart from the small recognition codes
    /// above.
    /// </summary>
    public enum ERRORCODE
    {
        ERRCODE_NETWORK_INVALID = 21001,

        ERRCODE_FUNCTION_DISABLED = 21002,
    }

    //Disable enum warning
#pragma warning disable 1591

    /// <summary>
    /// voice recognize and tts speech engine
    /// </summary>
    internal enum SpeechEngine
    {
        /// <summary>
        /// NONE is 0, so a default-initialized field reads as no engine selected.
        /// </summary>
        NONE = 0,
        VSI,
        aiSpeech,
        SAPI,
        LOCAL
    }

    /// <summary>
    /// Event type
    /// </summary>
    public enum RecognizeEventType
    {
        /// <summary>
        /// VSI Server was connected.
        /// </summary>
        vsi_connected = 1,

        /// <summary>
        /// VSI Server was disconnected.
        /// </summary>
        vsi_disconnect,

        /// <summary>
        /// Authorize finished.
        /// </summary>
        vsi_authorized,

        /// <summary>
        /// Authorize failed.
        /// </summary>
        vsi_authorize_failed,

        ///<summary>
        /// Cuicloud get token error
        /// </summary>
        cui_gettoken_error = 6,

        /// <summary>
        /// Keyword trigger authorized; trigger_success and trigger_error follow as 12 and 13.
        /// </summary>
        trigger_authorized = 11,

        trigger_success,

        trigger_error,

        /// <summary>
        /// Complete recognize with the final result
        /// </summary>
        asr_result = 16,

        /// <summary>
        /// Recognize stream result and continue to listen
        /// </summary>
        asr_delta = 17,

        /// <summary>
        /// Numbered values group events by source: 11 for the keyword trigger, 16 onward for
        /// recognition results, 31 for speech output, 41 for transcription, and 51 and above for
        /// single events. Unnumbered members take the previous value plus one, so an insertion
        /// inside a group changes the later codes in that group.
        /// </summary>
        voice_start = 18,

        voice_stop,

        voice_error,

        recognize_start,

        recognize_delta,

        recognize_complete,

        recognize_stop,

        recognize_error,

        /// <summary>
        /// Final recognize result
        /// </summary>
        recognize_result,

        /// <summary>
        /// Recognize result in template
        /// </summary>
        template_result,

        /// <summary>
        /// speech_final follows as 32. ModuleServiceDialog uses it to tell that a spoken reply has
        /// finished.
        /// </summary>
        speech_start = 31,

        /// <summary>
        /// Speech is complete
        /// </summary>
        speech_final,

        /// <summary>
        /// Speek is canced
        /// </summary>
        speech_cancel,

        /// <summary>
        /// Speek error
        /// </summary>
        speech_error,

        /// <summary>
        /// transcribe_data through transcribe_text take 42 to 46, which stays below
        /// sound_intensity at 51.
        /// </summary>
        transcribe_start = 41,

        transcribe_data,

        transcribe_stop,

        transcribe_error,

        transcribe_alarm,

        /// <summary>
        /// Result of a text translation, matched to its request by dialog id.
        /// </summary>
        transcribe_text,

        sound_intensity = 51,

        account_change = 52,

        mva_request = 56,

        conferencemachine_blackboard = 61
    }

    /// <summary>
    /// Unnumbered members count up from UNKNOWN at 0, so the order of declaration fixes each value.
    /// </summary>
    internal enum TRANSCRIBE_TYPE
    {
        TRANSCRIBE_TYPE_UNKNOWN = 0,
        TRANSCRIBE_TYPE_TRANSLATION,
        TRANSCRIBE_TYPE_ASR,
        TRANSCRIBE_TYPE_TRANSLATETEXT
    };

    /// <summary>
    /// Timer type of voice recognization process.
    /// </summary>
    internal enum TimerType
    {
        /// <summary>
        /// Process timer
        /// </summary>
        Process = 0,

        /// <summary>
        /// Process and final timer
        /// </summary>
        ProcessFinal
    }

    /// <summary>
    /// 语音输出类型
    /// </summary>
    public enum VOICE_STATUS_TYPE
    {
        /// <summary>
        /// error, unknown.
        /// </summary>
        VOICE_STATUS_ERROR = 0,

        /// <summary>
        /// voice sevice and tts is available.
        /// </summary>
        VOICE_STATUS_CLIENT_AVAILABLE,

        /// <summary>
        /// MVA.
        /// </summary>
        VOICE_STATUS_MVA_TYPE,
    }

    /// <summary>
    /// Members have no explicit values, so Unknown is 0 and default-initialized fields read as
    /// Unknown.
    /// </summary>
    internal enum TranscribeUsage
    {
        /// <summary>
        /// Unknown usage.
        /// </summary>
        Unknown,

        /// <summary>
        /// Used on Translation.
        /// </summary>
        Translation,

        /// <summary>
        /// Used on Voice Input.
        /// </summary>
        VoiceInput,

        /// <summary>
        /// Used on display natural language on TV.
        /// </summary>
        Subtitle,

        /// <summary>
        /// Used on convert audio to text.
        /// </summary>
        TranscribeFile
    }
#pragma warning restore 1591

    /// <summary>
    ///The event handler of speech engine
    /// </summary>
    public delegate void RecognizeCallback(RecognizeEventType evt, [MarshalAs(UnmanagedType.LPWStr)]string result, int value);

    /// <summary>
    ///TTS Event callback
    /// </summary>
    public delegate void TTSCallback(RecognizeEventType evt, string text);

    /// <summary>
    ///The event handler of speech engine
    /// </summary>
    public delegate void RecognizeEventHanler(RecognizeEventType evt, string message, int param);

#pragma warning disable 1591

    /// <summary>
    /// Recognize Engine
    /// </summary>
    public enum RecognizeEngine
    {
        /// <summary>
        /// Unused
        /// </summary>
        Unuse = 0,

        /// <summary>
        /// VSI
        /// </summary>
        VSI = 1,

        /// <summary>
        /// Microsoft Cognitive
        /// </summary>
        MicrosoftCognitive = 2,

        /// <summary>
        /// Google Cloud ASR
        /// </summary>
        GoogleCloud = 3
    }
#pragma warning restore 1591
}
