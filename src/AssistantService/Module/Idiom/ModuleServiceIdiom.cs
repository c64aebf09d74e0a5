/*
 * Handles IDIOM commands in the same way as the feedback module. It reads the reply and the
 * shouldEndSession flag, registers a speech callback that either ends the task or restarts passive
 * recognition, and returns AddDialog's result. The difference is an empty reply: when the session
 * is marked finished, the task ends at once and processing continues; otherwise the command fails.
 */
using System;
using Newtonsoft.Json.Linq;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;

namespace Evritra.Voice.AssistantService.Module.Idiom
{
    /// <summary>  
    /// ModuleServiceIdiom的实现文件  
    /// </summary>  
    internal class ModuleServiceIdiom : ModuleService
    {
        static string ClassName = typeof(ModuleServiceIdiom).Name;

        /// <summary>
        /// Lock object guarding the one-time creation of the singleton below.
        /// </summary>
        static object _sLock = new object();

        /// <summary>
        /// 成语单例实例
        /// </summary>
        private static ModuleServiceIdiom _sInstance = null;

        /// <summary>
        /// 私有构造函数
        /// 避免外界直接实例化。
        /// </summary>
        private ModuleServiceIdiom()
        {
            SourceName = MODULE_IDIOM;
        }

        /// <summary>
        /// 获取成语模块服务实例
        /// </summary>
        public static ModuleService Instance
        {
            get
            {
                // The first null check avoids the lock after creation; the second check inside the
                // lock prevents duplicate construction.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ModuleServiceIdiom();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// 引擎指令解析处理函数
        /// </summary>
        /// <param name="type">服务类型，目前仅支持IDIOM</param>
        /// <param name="semantic">指令解析后的JSON字符串</param>
        /// <param name="text">指令后面的自然语言文本输入</param>
        /// <returns>true-处理成功，false-处理失败</returns>
        public override ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data)
        {
            /// 如果不是IDIOM，则由其他模块处理此指令
            if (type != ServiceType.IDIOM)
            {
                // Non-IDIOM types are left for other modules.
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
                bool isFinished = false;
                // The flag is read before the reply because the empty-reply branch below depends
                // on it; a JSON true or the string "true" in any case counts.
                string isFinishedStr = jObject["content"]?["content"]?["shouldEndSession"]?.ToString();
                if (!string.IsNullOrEmpty(isFinishedStr) && isFinishedStr.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    isFinished = true;
                }
                string sReply = jObject["content"]?["reply"]?.ToString();
                if (string.IsNullOrEmpty(sReply))
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "reply=null");
                    // Example: no reply with shouldEndSession true ends the task now, then still
                    // registers the callback and calls AddDialog with a null reply, so the return
                    // value comes from AddDialog. With the flag false, the method returns
                    // PROCESS_FAIL.
                    if (isFinished)
                    {
                        VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.IDIOM);
                    }
                    else
                    {
                        return ProcessResult.PROCESS_FAIL;
                    }
                }

                /// 构造回调函数
                VoiceRecognizeController.Instance.SetSpeechCallback((RecognizeEventType a, string t) =>
                {
                    if (a == RecognizeEventType.speech_final)
                    {
                        if (isFinished)
                        {
                            VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.IDIOM);
                        }
                        else
                        {
                            // The session continues, so passive recognition restarts with the
                            // arguments 15000 and 0.
                            VoiceRecognizeController.Instance.RecognizeStart(ACTIVATION_TYPE.ACTIVATION_TYPE_PASSIVE, 15000, 0);
                        }
                    }
                });
                // The dialog gets the lowercased type name, "idiom", and isFinished; success
                // depends only on AddDialog.
                return DialogManager.Instance.AddDialog(ServiceType.IDIOM.ToString().ToLower(), sReply, false, true, isFinished) ? ProcessResult.PROCESS_SUCCESS : ProcessResult.PROCESS_FAIL;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "ProcessSemantic", "Exception: {0}", e.Message);
                return ProcessResult.PROCESS_FAIL;
            }
        }
    }
}
