namespace Evritra.Voice.DataModels
{
    /// <summary>
    /// Response of the dialog cloud service attached to a cognition event.
    /// </summary>
    public class DCCSResponseData
    {
    }
}

namespace Evritra.Voice.DataModels.UI
{
    /// <summary>
    /// Audio source of a transcription, one bit each.
    /// </summary>
    public enum InputSourceType
    {
        INPUT_SOURCE_MIC = 1,
        INPUT_SOURCE_SPEAKER = 2,
        INPUT_SOURCE_SUBTITLE = 4
    }

    /// <summary>
    /// Result codes of a text translation.
    /// </summary>
    public enum TranscribeErrorCode
    {
        ErrorCode_Success = 0,
        ErrorCode_TranslationFailed,
        ErrorCode_TimeOut,
        ErrorCode_Exception
    }
}

namespace Evritra.Voice.Service.Common
{
    using Evritra.Voice.Common;

    /// <summary>
    /// A client's answer to a skill request: the text to show and speak, and the result.
    /// </summary>
    public class SkillIntentCallback
    {
        public string Response { get; set; }
        public ProcessResult Result { get; set; }
    }
}
