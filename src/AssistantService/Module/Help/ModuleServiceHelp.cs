/*
 * Answers HELP commands by choosing a spoken prompt from content.helpReason, speaking it, and
 * ending the HELP task when the speech finishes. After starting the speech it sends a
 * "show_content" operation for "help" with no content to each supported client. The sends carry no
 * callback, so the return value does not depend on any client reply.
 */
using System;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Message;
using Evritra.Voice.Service.Common;
using Newtonsoft.Json.Linq;
namespace Evritra.Voice.AssistantService.Module.Help
{
    /// <summary>  
    /// ModuleServiceHelp的实现文件  
    /// </summary>  
    internal class ModuleServiceHelp : ModuleService
    {
        private static string ClassName = typeof(ModuleServiceHelp).Name;
        private static object _sLock = new object();
        static ModuleServiceHelp _sInstance = null;
        private ModuleServiceHelp()
        {
            SourceName = MODULE_HELP;
            // The send loop in ProcessSemantic goes to each client type in this list.
            SupportClientList.Add(ClientType.LIVE_CAPTION);
        }

        public static ModuleService Instance
        {
            get
            {
                // Double-checked locking gives one shared instance even when first access comes
                // from several threads at once.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ModuleServiceHelp();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public override ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data)
        {
            /// 如果不是HELP，则由其他模块处理此指令
            if (type != ServiceType.HELP)
            {
                return ProcessResult.PROCESS_NONE;
            }
            JObject jsObject = JObject.Parse(semantic);
            // A missing helpReason node gives null here and keeps the default prompt below.
            string sReason = jsObject["content"]?["helpReason"]?.ToString();
            try
            {
                // Every branch leaves PROCESS_SUCCESS, so the method returns success unless
                // something throws.
                ProcessResult nRet = ProcessResult.PROCESS_SUCCESS;
                // This default prompt is used for a missing or unrecognised reason; NO_SPEECH sets
                // the same text.
                string message = "对不起我没听清，你可以这样说";
                if (!string.IsNullOrEmpty(sReason))
                {
                    if (sReason.Equals("USER_SOLICITED", StringComparison.OrdinalIgnoreCase))
                    {
                        message = "你可以这样说";
                        nRet = ProcessResult.PROCESS_SUCCESS;
                    }
                    else if (sReason.Equals("NOT_UNDERSTANDABLE", StringComparison.OrdinalIgnoreCase))
                    {
                        message = "我没有听明白，换个说法吧";
                        nRet = ProcessResult.PROCESS_SUCCESS;
                    }
                    else if (sReason.Equals("NO_SPEECH", StringComparison.OrdinalIgnoreCase))
                    {
                        nRet = ProcessResult.PROCESS_SUCCESS;
                        message = "对不起我没听清，你可以这样说";
                    }
                }
               
                // The HELP task ends when speech reports speech_final, not when this method
                // returns.
                VoiceRecognizeController.Instance.SpeechText(message,(RecognizeEventType a,string t) =>
                {
                    if (a == RecognizeEventType.speech_final)
                    {
                        VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.HELP);
                    }
                });
                // The operation carries a null content object; the target is "help".
                string messageContent = MessageAssembler.Operation("show_content",
                           "help", null, false);
                foreach (ClientType clientType in SupportClientList)
                {
                    // No callback is passed, so the send does not wait for or react to any reply.
                    ServerMessageController.Instance.SendMessage(messageContent, clientType, null, verify: true);
                }
                return nRet;
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "ProcessSemantic", "Exception: {0}", e.Message);
                return ProcessResult.PROCESS_FAIL;
            }
        }
    }
}
