/*
 * Forwards MEDIACARD and OPENQA commands to the LIVE_CAPTION client as a "mediacard" operation
 * built from JSON. For MEDIACARD it requires an https entryPage.url and sends asynchronously,
 * returning PROCESS_ASYNC. Its callback reads a SkillIntentCallback reply, activates the service
 * on success, speaks the response and ends the task. For OPENQA it wraps the data argument instead
 * and blocks for up to 5000 ms on a wait handle that the callback sets. It then returns the
 * callback's result with ResponseText filled. The captured nRet and sResponse carry results from
 * the callback back to the method.
 */
using System;
using System.Threading;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Message;
using Evritra.Voice.Service.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.AssistantService.Module.MediaCard
{
    /// <summary>  
    /// ModuleServiceMediaCard的实现文件  
    /// </summary>  
    internal class ModuleServiceMediaCard : ModuleService
    {
        private static string ClassName = typeof(ModuleServiceMediaCard).Name;

        private static object _sLock = new object();

        /// <summary>
        /// media card单例实例
        /// </summary>
        private static ModuleServiceMediaCard _sInstance;

        /// <summary>
        /// 私有构造函数
        /// 避免外界直接实例化。
        /// </summary>
        private ModuleServiceMediaCard()
        {
            SourceName = MODULE_MEDIACARD;
            // This list is not walked here: both sends below target ClientType.LIVE_CAPTION
            // directly.
            SupportClientList.Add(ClientType.LIVE_CAPTION);
        }

        /// <summary>
        /// 获取media card模块服务实例
        /// </summary>
        public static ModuleService Instance
        {
            get
            {
                // Double-checked locking: the second null test under the lock prevents two
                // instances if threads race on first use.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ModuleServiceMediaCard();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// 引擎指令解析处理函数
        /// </summary>
        /// <param name="type">服务类型，目前仅支持MEDIACARD</param>
        /// <param name="semantic">指令解析后的JSON字符串</param>
        /// <param name="text">指令后面的自然语言文本输入</param>
        /// <returns>true-处理成功，false-处理失败</returns>
        public override ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data)
        {
            /// 如果不是MEDIACARD也不是OPENQA，则由其他模块处理此指令
            if (type != ServiceType.MEDIACARD && type != ServiceType.OPENQA)
            {
                // Only MEDIACARD and OPENQA are handled; other types return PROCESS_NONE so
                // another module can take them.
                return ProcessResult.PROCESS_NONE;
            }
            /// 判断模块是否可用
            if (!VoiceServiceController.Instance.CheckModuleAvailable(ServiceType.MEDIACARD, out string sText))
            {
                // The availability check always uses MEDIACARD, even for OPENQA commands, and the
                // controller's text becomes ResponseText.
                Logger.Instance.Info(ClassName, "ProcessSemantic", "Stop Process because {0} is unavailable", type.ToString());
                ResponseText = sText;
                return ProcessResult.PROCESS_FAIL;
            }
            try
            {
                /// 解析语义JSON字符串
                if (string.IsNullOrEmpty(semantic))
                {
                    // The semantic string is required for both types, though only the MEDIACARD
                    // branch parses it.
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "semantic=null");
                    return ProcessResult.PROCESS_FAIL;
                }
                // nRet is captured by both callbacks, which set it from the socket thread; after
                // sending, this thread no longer writes it.
                ProcessResult nRet = ProcessResult.PROCESS_NONE;
                // Holds the assembled operation; each branch fills it and fails if assembly
                // returns an empty string.
                string message = string.Empty;
                if (type == ServiceType.MEDIACARD)
                {
                    JObject jSemantic = JObject.Parse(semantic);
                    if (jSemantic == null)
                    {
                        Logger.Instance.Error(ClassName, "ProcessSemantic", "jSemantic=null");
                        return ProcessResult.PROCESS_FAIL;
                    }

                    /// 获取mediaInfo,entryPage节点属性
                    jSemantic["mediaInfo"]?["type"]?.ToString();
                    // The entry page URL is required; a missing url node or an empty string fails.
                    string sUrl = jSemantic["entryPage"]?["url"]?.ToString();
                    if (string.IsNullOrEmpty(sUrl))
                    {
                        Logger.Instance.Error(ClassName, "ProcessSemantic", "url=null");
                        return ProcessResult.PROCESS_FAIL;
                    }
                    if (!sUrl.ToLower().StartsWith("https"))
                    {
                        return ProcessResult.PROCESS_NONE;
                    }
                    /// 构造结构化指令
                    message = MessageAssembler.Operation(ClientType.MEDIACARD.ToString().ToLower(),
                        ClientType.MEDIACARD.ToString().ToLower(), jSemantic, false);
                    // The whole semantic object becomes the operation's content, with both
                    // operation names set to the lowercased client type "mediacard".
                    if (string.IsNullOrEmpty(message))
                    {
                        Logger.Instance.Error(ClassName, "ProcessSemantic", "message=null");
                        return ProcessResult.PROCESS_FAIL;
                    }

                    /// 构造回调函数
                    MessageCallback callback = (reason, msg) =>
                    {
                        // Runs with the finish reason and the reply after this method has returned
                        // PROCESS_ASYNC, so it reports the outcome itself instead of through the
                        // return value.
                        Logger.Instance.Info(ClassName, "ProcessSemantic", "MessageCallback reason is {0}, msg is {1}", reason.ToString(), msg);
                        string tmpText = "";
                        // Unlike the meeting module, every non-completed reason is treated as a
                        // timeout and still updates status and speech.
                        if (reason == MsgFinishReason.REASON_COMPLETED)
                        {
                            try
                            {
                                // The reply is deserialized into SkillIntentCallback; a null
                                // result or a parse exception both become the fixed failure text
                                // with PROCESS_FAIL.
                                SkillIntentCallback jMessage = JsonConvert.DeserializeObject<SkillIntentCallback>(msg);
                                if (jMessage != null)
                                {
                                    tmpText = jMessage.Response;
                                    nRet = jMessage.Result;
                                }
                                else
                                {
                                    tmpText = "处理失败！";
                                    nRet = ProcessResult.PROCESS_FAIL;
                                }
                            }
                            catch
                            {
                                tmpText = "处理失败！";
                                nRet = ProcessResult.PROCESS_FAIL;
                            }
                        }
                        else
                        {
                            tmpText = "处理超时！";
                            nRet = ProcessResult.PROCESS_FAIL;
                        }
                        // MEDIACARD is made the active service only on success, and this happens
                        // before the cognition status is set.
                        if (nRet == ProcessResult.PROCESS_SUCCESS)
                        {
                            VoiceServiceController.Instance.ActiveService(ServiceType.MEDIACARD);
                        }
                        VoiceCognitionStatusManager.Instance.SetStatus(EngineCognitionStatus.COGNITION_END, nRet);

                        // With response text, the text is added to the dialog and spoken, and the
                        // task ends at speech_final. With empty text, the panel is hidden and
                        // standby is set instead of raising the task-end event.
                        if (!string.IsNullOrEmpty(tmpText))
                        {
                            DialogManager.Instance.AddDialog(tmpText, false, false, true);
                            VoiceRecognizeController.Instance.SpeechText(tmpText, (RecognizeEventType a, string t) =>
                            {
                                if (a == RecognizeEventType.speech_final)
                                {
                                    VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.MEDIACARD);
                                }
                            });
                        }
                        else
                        {
                            VoiceCognitionStatusManager.Instance.HidePanelAndSetStandby();
                        }
                    };
                    
                    /// 向socket服务端发送结构化指令
                    ServerMessageController.Instance.SendMessage(message, ClientType.LIVE_CAPTION, callback, verify: true);
                    // The result arrives later through the callback above.
                    return ProcessResult.PROCESS_ASYNC;
                }
                else if (type == ServiceType.OPENQA)
                {
                    // OPENQA content comes from the data argument, which must be present and must
                    // parse as a JSON object.
                    string sData = data?.ToString();
                    if (string.IsNullOrEmpty(sData))
                    {
                        Logger.Instance.Error(ClassName, "ProcessSemantic", "sData=null");
                        return ProcessResult.PROCESS_FAIL;
                    }
                    JObject jData = JObject.Parse(sData);
                    if (jData == null)
                    {
                        Logger.Instance.Error(ClassName, "ProcessSemantic", "jData=null");
                        return ProcessResult.PROCESS_FAIL;
                    }
                    // Same operation names as the MEDIACARD branch, but the content is the parsed
                    // data instead of the semantic object.
                    message = MessageAssembler.Operation(ClientType.MEDIACARD.ToString().ToLower(),
                        ClientType.MEDIACARD.ToString().ToLower(), jData, false);
                    if (string.IsNullOrEmpty(message))
                    {
                        Logger.Instance.Error(ClassName, "ProcessSemantic", "message=null");
                        return ProcessResult.PROCESS_FAIL;
                    }
                    // Manual-reset handle that starts unsignalled; only the callback's Set
                    // releases the wait below.
                    EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset);
                    // Written by the callback and read by this thread only after the wait
                    // succeeds.
                    string sResponse = "";
                    MessageCallback callback = (reason, msg) =>
                    {
                        Logger.Instance.Info(ClassName, "ProcessSemantic", "MessageCallback reason is {0}, msg is {1}", reason.ToString(), msg);
                        if (reason == MsgFinishReason.REASON_COMPLETED)
                        {
                            try
                            {
                                SkillIntentCallback jMessage = JsonConvert.DeserializeObject<SkillIntentCallback>(msg);
                                if (jMessage != null)
                                {
                                    sResponse = jMessage.Response;
                                    // Result and Response come from the client reply and become
                                    // this method's return value and ResponseText.
                                    nRet = jMessage.Result;
                                }
                                else
                                {
                                    sResponse = "处理失败！";
                                    nRet = ProcessResult.PROCESS_FAIL;
                                }
                            }
                            catch
                            {
                                sResponse = "处理失败！";
                                nRet = ProcessResult.PROCESS_FAIL;
                            }
                        }
                        else
                        {
                            sResponse = "处理超时！";
                            nRet = ProcessResult.PROCESS_FAIL;
                        }
                        // Set is called on every callback path (success, failure or timeout) so
                        // the waiting thread is never held by this callback.
                        handle.Set();
                    };

                    /// 向socket服务端发送结构化指令
                    ServerMessageController.Instance.SendMessage(message, ClientType.LIVE_CAPTION, callback, verify: true);

                    /// 等待OPENQA在socket客户端的语义处理完成
                    if (handle.WaitOne(5000))
                    {
                        // Signalled within 5000 ms: the callback's text becomes ResponseText, and
                        // nRet already holds its result.
                        ResponseText = sResponse;
                        handle.Dispose();
                    }
                    else
                    {
                        // After a timeout, a late callback can still overwrite nRet, but the value
                        // has already been returned. The handle is left to that callback.
                        ResponseText = "处理超时！";
                        // The local timeout forces failure whatever the client later sends.
                        nRet = ProcessResult.PROCESS_FAIL;
                    }
                }
                // Reached only by the OPENQA branch; for example, a reply with Result
                // PROCESS_SUCCESS within 5 seconds returns PROCESS_SUCCESS.
                return nRet;
            }
            catch (Exception e)
            {
                // Any exception on this thread, such as invalid JSON from JObject.Parse, is logged
                // and reported as PROCESS_FAIL.
                Logger.Instance.Error(ClassName, "ProcessSemantic", "Exception: {0}", e.Message);
                return ProcessResult.PROCESS_FAIL;
            }
        }
    }
}
