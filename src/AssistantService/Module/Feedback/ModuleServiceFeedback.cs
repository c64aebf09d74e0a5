/*
 * Handles FEEDBACK commands from the engine: it reads the reply text from the semantic JSON and
 * adds it to the dialog. It also registers a speech callback that decides what happens after the
 * reply is spoken. When content.content.shouldEndSession is true, speech_final ends the FEEDBACK
 * task; otherwise it restarts passive recognition so the exchange can continue. The class is a
 * lazily created singleton, like the other module services.
 */
using System;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Message;
using Evritra.Voice.Service.Common;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.AssistantService.Module.Feedback
{
    /// <summary>
    /// 引擎通知本地消息指令解析处理类
    /// </summary>
    internal class ModuleServiceFeedback : ModuleService
    {
        private static string ClassName = typeof(ModuleServiceFeedback).Name;

        private static object _sLock = new object();

        private static ModuleServiceFeedback _sInstance;

        private ModuleServiceFeedback()
        {
            // SourceName tags this module; no client types are added, because this module sends no
            // server messages.
            SourceName = MODULE_FEEDBACK;
        }

        /// <summary>
        /// 获取模块服务实例
        /// </summary>
        public static ModuleService Instance
        {
            get
            {
                // Double-checked locking: the inner null test inside the lock keeps racing threads
                // from creating a second instance.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ModuleServiceFeedback();
                        }
                    }
                }
                return _sInstance;
            }
        }
        /// <summary>
        /// 引擎指令解析处理函数
        /// </summary>
        /// <param name="type">服务类型，目前仅支持FEEDBACK</param>
        /// <param name="semantic">指令解析后的JSON字符串</param>
        /// <param name="text">指令后面的自然语言文本输入</param>
        /// <returns>true-处理成功，false-处理失败</returns>
        public override ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data)
        {
            /// 如果不是FEEDBACK，则由其他模块处理此指令
            if (type != ServiceType.FEEDBACK)
            {
                // Any other service type is left to other modules.
                return ProcessResult.PROCESS_NONE;
            }
            try
            {
                /// 解析语义JSON字符串
                JObject jObject = JObject.Parse(semantic);
                if (jObject == null)
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "jObject=null");
                    return ProcessResult.PROCESS_FAIL;
                }
                // A missing or empty reply fails before the speech callback is registered.
                string sReply = jObject["content"]?["reply"]?.ToString();
                if (string.IsNullOrEmpty(sReply))
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "reply=null");
                    return ProcessResult.PROCESS_FAIL;
                }

                bool isFinished = false;
                // Both a JSON boolean true, whose ToString gives "True", and the string "true"
                // match the case-insensitive compare; a missing flag or any other value keeps the
                // session open.
                string isFinishedStr = jObject["content"]?["content"]?["shouldEndSession"]?.ToString();
                if (!string.IsNullOrEmpty(isFinishedStr) && isFinishedStr.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    isFinished = true;
                }

                /// 构造回调函数
                VoiceRecognizeController.Instance.SetSpeechCallback((RecognizeEventType a, string t) =>
                {
                    if (a == RecognizeEventType.speech_final)
                    {
                        if (isFinished)
                        {
                            VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.FEEDBACK);
                        }
                        else
                        {
                            // The session stays open, so recognition restarts in passive mode with
                            // the arguments 20000 and 0.
                            VoiceRecognizeController.Instance.RecognizeStart(ACTIVATION_TYPE.ACTIVATION_TYPE_PASSIVE, 20000, 0);
                        }
                    }
                });
                // The result only mirrors AddDialog's return value; the dialog gets the lowercased
                // type name, "feedback", as its first argument and isFinished as its last.
                return DialogManager.Instance.AddDialog(ServiceType.FEEDBACK.ToString().ToLower(), sReply, false, true, isFinished) ? ProcessResult.PROCESS_SUCCESS : ProcessResult.PROCESS_FAIL;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "ProcessSemantic", "Exception: {0}", e.Message);
                return ProcessResult.PROCESS_FAIL;
            }
        }
    }
}
