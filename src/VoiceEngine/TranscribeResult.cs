using System.Threading;
using Evritra.Voice.Common;

namespace Evritra.Voice.VoiceEngine
{
    /// <summary>
    /// 翻译的语言
    /// </summary>
    public class TranscribeTextLanguage
    {
        /// <summary>
        /// 转写源语言
        /// </summary>
        public string source { get; set; }

        /// <summary>
        /// 转写目标语言
        /// </summary>
        public string target { get; set; }
    }

    /// <summary>
    /// 转写结果类
    /// </summary>
    public class TranscribeTextClass
    {
        /// <summary>
        /// 转写源文本
        /// </summary>
        public string sourceText { get; set; }

        /// <summary>
        /// 源和目标语言
        /// </summary>
        public TranscribeTextLanguage language { get; set; }

        /// <summary>
        /// 转写目标文本
        /// </summary>
        public string targetText { get; set; }
    }

    /// <summary>
    /// 转写结果类
    /// </summary>
    public class TranscribeTextResult
    {
        /// <summary>
        /// dialogID
        /// </summary>
        public string dialogID { get; set; }

        /// <summary>
        /// 转写结果
        /// </summary>
        public TranscribeTextClass transcribeTextClass { get; set; }
    }

    /// <summary>
    /// 转写结果类
    /// </summary>
    public class TranscribeTextHandle
    {
        /// <summary>
        /// Event used to signal that the translation text is ready; it resets itself after
        /// releasing one waiting thread.
        /// </summary>
        public AutoResetEvent translationTextDoneEvent { get; set; }

        /// <summary>
        /// Translated text that accompanies the signal; set it before the event is set, so the
        /// waiter reads the final value.
        /// </summary>
        public string targetText { get; set; }
    }
}
