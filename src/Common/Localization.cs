/*
 * Holds the fixed user-facing texts as string constants: service status, translation and
 * voice-input texts in StringResources, and spoken timeout phrases in SpeechStrings. Being const,
 * each value is copied into the calling code when that code is compiled, so a changed text needs a
 * rebuild of any other assembly that uses it.
 */
namespace Evritra.Voice.Localization.Service
{
    /// <summary>
    /// Texts the service shows to the user.
    /// </summary>
    public static class StringResources
    {
        /// <summary>
        /// CheckModuleAvailable in the controller returns VSIDISCONNECT_ERROR or FUNCTION_DISABLED
        /// as the reason a module is unavailable.
        /// </summary>
        public const string LVA_SERVICE_VSIDISCONNECT_ERROR = "语音服务连接已断开，请检查网络后重试";
        public const string LVA_SERVICE_FUNCTION_DISABLED = "语音助手功能已关闭";
        public const string COGNITION_PROCESS_TIMEOUT = "处理超时，请稍后再试";

        public const string TRANSLATION_ERROR = "翻译出错了";
        public const string TRANSLATION_UNKOWN_ERROR = "翻译遇到未知错误";
        public const string TRANSLATION_TIME_OUT = "翻译超时";
        public const string TRANSLATION_NO_BALANCE = "可用时长不足，请充值后使用";
        public const string TRANSLATION_ALREADY_USED = "翻译正在其他地方使用";
        public const string TRANSLATION_SERVER_ERROR = "翻译服务器出错";
        public const string TRANSLATION_NETWORK_ERROR = "网络异常，请检查网络连接";
        public const string TRANSLATION_TOO_LONG_TIME_TRANSLATION = "单次使用时间过长，已自动停止";

        public const string VOICEINPUT_ERROR = "语音输入出错了";
        public const string VOICEINPUT_UNKOWN_ERROR = "语音输入遇到未知错误";
        public const string VOICEINPUT_TIME_OUT = "语音输入超时";
        /// <summary>
        /// Same text as TRANSLATION_NO_BALANCE, and VOICEINPUT_NETWORK_ERROR matches
        /// TRANSLATION_NETWORK_ERROR; the constants are separate, so either can change without the
        /// other.
        /// </summary>
        public const string VOICEINPUT_NO_BALANCE = "可用时长不足，请充值后使用";
        public const string VOICEINPUT_ALREADY_USED = "语音输入正在其他地方使用";
        public const string VOICEINPUT_SERVER_ERROR = "语音输入服务器出错";
        public const string VOICEINPUT_NETWORK_ERROR = "网络异常，请检查网络连接";
    }
}

namespace Evritra.Voice.Localization.Skills
{
    /// <summary>
    /// Phrases the assistant speaks.
    /// </summary>
    public static class SpeechStrings
    {
        public const string Processing_Timeout_PRC1 = "抱歉，处理超时了，请再说一遍";
        public const string Processing_Timeout_PRC2 = "网络有点慢，请稍后再试";
        public const string Processing_Timeout_PRC3 = "不好意思，我没有及时得到结果";
    }
}
