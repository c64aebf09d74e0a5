/*
 * Handles Chat semantics on one shared instance, created lazily under a lock. The semantic JSON's
 * content.reply is required. The method registers a TTS callback, then either adds the reply as a
 * dialog or, when content.url is set, sends a show_content/urldialog message to the Assistant
 * client. When speech finishes, the callback either restarts keyword-activated recognition, if the
 * reply was one of the fixed repeat-wakeup answers, or ends the Chat voice task.
 */
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Message;
using Newtonsoft.Json.Linq;
using System;

namespace Evritra.Voice.AssistantService.Module.Dialog
{
    internal class ModuleServiceDialog : ModuleService
    {
        /// <summary>
        /// Current class SimpleName
        /// </summary>
        private static string ClassName = typeof(ModuleServiceDialog).Name;

        /// <summary>
        /// The instance.
        /// </summary>
        private static ModuleServiceDialog _sInstance;

        /// <summary>
        /// The asynchronize lock.
        /// </summary>
        private static Object _sLock = new object();

        /// <summary>
        /// Private Constructor.
        /// </summary>
        private ModuleServiceDialog()
        {
            // Tags this instance with the MODULE_DIALOG source name.
            this.SourceName = MODULE_DIALOG;
        }

        /// <summary>
        /// Singleton instance of ModuleServiceDialog.
        /// </summary>
        public static ModuleService Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ModuleServiceDialog();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// To process semantic.
        /// </summary>
        /// <param name="type">ServiceType</param>
        /// <param name="semantic">Semantic json string.</param>
        /// <param name="text">Source of semantic.</param>
        /// <param name="data">data</param>
        public override ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data)
        {
            // Any other service type is returned as PROCESS_NONE rather than as an error.
            if (type != ServiceType.Chat)
            {
                return ProcessResult.PROCESS_NONE;
            }

            try
            {
                // Invalid JSON or a non-object root throws here and is handled by the catch below.
                JObject jObject = JObject.Parse(semantic);
                if (null == jObject)
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "jObject=null");
                    return ProcessResult.PROCESS_FAIL;
                }

                // The null-conditional makes a missing "content" object give a null reply instead
                // of throwing. For example, {"content":{}} returns PROCESS_FAIL.
                JToken reply = jObject["content"]?["reply"];
                if (null == reply)
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "reply=null");
                    return ProcessResult.PROCESS_FAIL;
                }

                // 检查是否是唤醒词重复响应
                bool isWakeupWordRepeat = false;
                // The whole reply must equal one of these phrases, ignoring case. A reply with
                // extra characters around the phrase is not treated as a repeat wakeup.
                var wakeupWordRepeatResponses = new[] { "您已经唤醒过了，能为您做些什么", "我已经被唤醒过了，能为您做些什么" };
                foreach (var response in wakeupWordRepeatResponses)
                {
                    if (response.Equals(reply.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        isWakeupWordRepeat = true;
                        break;
                    }
                }

                // Add TTS Callback
                VoiceRecognizeController.Instance.SetSpeechCallback(
                (RecognizeEventType evt, string ttsText) =>
                {
                    // Only speech_final is acted on. Other TTS events such as speech_cancel or
                    // speech_error leave the task as it is.
                    if (evt == RecognizeEventType.speech_final)
                    {
                        // 如果是唤醒词重复响应，TTS播报完后继续识别
                        if (isWakeupWordRepeat)
                        {
                            // The early return skips OnVoiceTaskEndEvent, so the session goes
                            // straight back to listening as if woken by the keyword.
                            VoiceRecognizeController.Instance.RecognizeStart(ACTIVATION_TYPE.ACTIVATION_TYPE_WAKE_KEYWORD);
                            return;
                        }

                        VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.Chat);
                    }
                }
                );

                bool ret = false;
                JToken jToken = jObject["content"]?["url"];
                // A missing url and an empty url string both take the plain dialog path.
                if (string.IsNullOrEmpty(jToken?.ToString()))
                {
                    ret = DialogManager.Instance.AddDialog(reply, false);
                }
                else
                {
                    // autorun and showurl may be null when absent. They are put into the message
                    // as they are.
                    JToken autorun = jObject["content"]?["autorun"];
                    JToken show = jObject["content"]?["showurl"];

                    JObject o = new JObject();
                    o.Add("url", jToken);
                    o.Add("reply", reply);
                    o.Add("autorun", autorun);
                    o.Add("showurl", show);
                    // The payload carries url, reply, autorun and showurl. The send result decides
                    // success, and the TTS callback is already registered.
                    var body = MessageAssembler.Operation("show_content", "urldialog", o);
                    ret = ServerMessageController.Instance.SendMessage(body, ClientType.Assistant);

                }
                // A false return from either AddDialog or SendMessage is reported as PROCESS_FAIL.
                return  ret ? ProcessResult.PROCESS_SUCCESS : ProcessResult.PROCESS_FAIL;
            }
            catch(Exception e)
            {
                // Parse failures in the semantic JSON end up here, so malformed input gives
                // PROCESS_FAIL instead of an exception.
                Logger.Instance.Error(ClassName, "ProcessSemantic", "Exception: {0}", e.Message);
                // Exceptions from AddDialog or SendMessage also land here. The TTS callback
                // registered earlier stays set.
                return ProcessResult.PROCESS_FAIL;
            }
        }
    }
}
