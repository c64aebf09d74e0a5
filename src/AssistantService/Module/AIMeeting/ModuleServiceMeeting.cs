/*
 * Turns a recognised meeting command into a structured "aimeeting_control" operation, sends it to
 * every client in SupportClientList, and finishes the voice task when a client answers.
 * ProcessSemantic accepts AIMEETING or OPENQA types, checks that the module is available, and
 * reads content.action from the semantic JSON. For the create and join actions it also pulls slot
 * values from the "properties" array of the data argument. The callback handed to each send maps
 * the reply to a ProcessResult, sets the cognition status, speaks any response text and then
 * raises the task-end event. ProcessSemantic itself returns PROCESS_ASYNC as soon as the messages
 * are sent.
 */
using System;
using System.Collections.Generic;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Localization.Service;
using Evritra.Voice.Message;
using Evritra.Voice.Service.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.AssistantService.Module.AIMeeting
{
    /// <summary>  
    /// ModuleServiceMeeting的实现文件  
    /// </summary>  
    internal class ModuleServiceMeeting : ModuleService
    {
        /// <summary>
        /// Type name used as the source tag in every log call of this class.
        /// </summary>
        private static string ClassName = typeof(ModuleServiceMeeting).Name;
        private static object _sLock = new object();
        private static ModuleServiceMeeting _sInstance;
        private ModuleServiceMeeting()
        {
            SourceName = MODULE_AIMEETING;
            // The send loop in ProcessSemantic walks this list, so each client type added here
            // gets its own copy of the command, all sharing one callback.
            SupportClientList.Add(ClientType.LIVE_CAPTION);
        }
        /// <summary>
        /// 获取ai会议模块服务实例
        /// </summary>
        public static ModuleService Instance
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each building an
                // instance.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ModuleServiceMeeting();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// ai会议指令解析处理函数
        /// </summary>
        /// <param name="type">服务类型，支持AIMEETING和OPENQA</param>
        /// <param name="semantic">指令解析后的JSON字符串</param>
        /// <param name="text">指令原始文字</param>
        /// <returns></returns>
        public override ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data)
        {
            /// 如果不是AIMEETING，则由其他模块处理此指令
            if (type != ServiceType.AIMEETING && type != ServiceType.OPENQA)
            {
                // PROCESS_NONE means this module declines the command so another module can try
                // it.
                return ProcessResult.PROCESS_NONE;
            }
            /// 判断模块是否可用
            if (!VoiceServiceController.Instance.CheckModuleAvailable(ServiceType.AIMEETING, out string sText))
            {
                // On an unavailable module the controller's explanation is kept in ResponseText
                // for the caller, and nothing is sent.
                Logger.Instance.Info(ClassName, "ProcessSemantic", "Stop Process because {0} is unavailable", type.ToString());
                ResponseText = sText;
                return ProcessResult.PROCESS_FAIL;
            }
            try
            {
                /// 解析语义JSON字符串
                JObject jSemantic = JObject.Parse(semantic);
                // Malformed semantic JSON makes JObject.Parse throw, which the catch block at the
                // end turns into PROCESS_FAIL.
                if (jSemantic == null)
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "jObject=null");
                    return ProcessResult.PROCESS_FAIL;
                }
                // The null-conditional chain yields null when either content or action is absent,
                // so a missing node and an empty action both fail here.
                string sAction = jSemantic["content"]?["action"]?.ToString();
                if (string.IsNullOrEmpty(sAction))
                {
                    Logger.Instance.Error(ClassName, "ProcessSemantic", "content=null");
                    return ProcessResult.PROCESS_FAIL;
                }
                //创建会议下同步获取date、time
                JObject content = new JObject();
                // Each recognised action fills the content object; any other action returns
                // PROCESS_NONE before any message is built or sent.
                switch (sAction)
                {
                    case "CreateReminder":
                    case "CreateMeeting":
                    case "CreateFollowUpMeeting":
                        //data:options
                        JObject msgdata = JObject.Parse(data.ToString());
                        // Maps each property's key to its first value only. data must be a JSON
                        // object with a "properties" array; a null data, a missing array or an
                        // empty values array throws and ends in the catch block.
                        Dictionary<string, string> propertyValues = new Dictionary<string, string>();
                        foreach (var item in msgdata["properties"])
                        {
                            //{"key":"date","values":["1"],"rawValues":["11"]}
                            JObject jro = JObject.Parse(item.ToString());

                            var itemKey = jro["key"].ToString();
                            var itemValues = jro["values"][0].ToString();
                            // Dictionary.Add throws on a repeated key, so two properties with the
                            // same key fail the whole command through the catch block.
                            propertyValues.Add(itemKey, itemValues);
                        }
                        string sDate = null;
                        string sTime = null;
                        string sEvent = null;


                        // Only SKI.date, SKI.time, event and SKI.phrase are used, and other keys
                        // are ignored; if both event and SKI.phrase are present, whichever is
                        // enumerated last becomes the subject.
                        foreach (var item in propertyValues)
                        {
                            switch (item.Key.ToString())
                            {
                                case "SKI.date":
                                    sDate = item.Value.ToString();
                                    break;
                                case "SKI.time":
                                    sTime = item.Value.ToString();
                                    break;
                                case "event":
                                case "SKI.phrase":
                                    sEvent = item.Value.ToString();
                                    break;
                            }
                        }
                        content.Add("action", sAction);
                        // datetime is sent when either part is present; a null part concatenates
                        // as empty, so sDate "1" with no time gives "1 ", and a time alone gives a
                        // leading space.
                        if ((!string.IsNullOrWhiteSpace(sDate)) || (!string.IsNullOrWhiteSpace(sTime)))
                        {
                            content.Add("datetime", sDate + " " + sTime);
                        }
                        // subject is added even when no event or phrase slot was found, in which
                        // case sEvent is still null.
                        content.Add("subject", sEvent);
                        break;
                    case "JoinMeeting":
                        string selectItem = null;
                        JObject msgJoindata = JObject.Parse(data.ToString());
                        // Each pass overwrites selectItem, so only the last property's first value
                        // is sent; with no properties, selectedmeeting is sent as null.
                        foreach (var item in msgJoindata["properties"])
                        {
                            JObject jro = JObject.Parse(item.ToString());
                            selectItem = jro["values"][0].ToString();
                        }

                        content.Add("action", sAction);
                        content.Add("selectedmeeting", selectItem);
                        break;
                    case "RejectMeeting":
                        // A reject carries only the action, so data is not read on this path.
                        content.Add("action", sAction);
                        break;
                    default:
                        return ProcessResult.PROCESS_NONE;
                }
                /// 构造结构化指令
                string message = MessageAssembler.Operation("aimeeting_control", "aimeeting", content, false);
                /// 构造回调函数
                MessageCallback callback = (reason, msg) =>
                {
                    // The callback receives the finish reason and the client's reply. It is passed
                    // to every send in the loop below, so it can run once per supported client.
                    Logger.Instance.Info(ClassName, "ProcessSemantic", "MessageCallback reason is {0}, msg is {1}", reason.ToString(), msg);
                    ProcessResult processResult = ProcessResult.PROCESS_NONE;
                    string tmpText = "";
                    // Only a completed message is parsed; a timeout speaks the localized timeout
                    // text, and any other reason returns early.
                    if (reason == MsgFinishReason.REASON_COMPLETED)
                    {
                        JObject jMessage = JObject.Parse(msg);
                        if (jMessage == null)
                        {
                            Logger.Instance.Error(ClassName, "ProcessSemantic", "jMessage=null");
                            processResult = ProcessResult.PROCESS_FAIL;
                        }
                        else
                        {
                            // The response text is read before the command is checked, so it is
                            // spoken even when the result turns out to be a failure.
                            tmpText = jMessage["content"]?["response"]?.ToString();
                            string command = jMessage["command"]?.ToString();
                            // Only an "operation_result" command is treated as an answer; any
                            // other command counts as PROCESS_FAIL.
                            if (command != null && command.Equals("operation_result", StringComparison.OrdinalIgnoreCase))
                            {
                                string result = jMessage["content"]?["result"]?.ToString();
                                if (string.IsNullOrEmpty(result))
                                {
                                    processResult = ProcessResult.PROCESS_FAIL;
                                }
                                else
                                {
                                    // Matching is case-insensitive through ToLower: "NotSupport"
                                    // becomes PROCESS_NONE. A result outside the three listed
                                    // values leaves the initial PROCESS_NONE.
                                    switch (result.ToLower())
                                    {
                                        case "success":
                                            processResult = ProcessResult.PROCESS_SUCCESS;
                                            break;
                                        case "fail":
                                            processResult = ProcessResult.PROCESS_FAIL;
                                            break;
                                        case "notsupport":
                                            processResult = ProcessResult.PROCESS_NONE;
                                            break;
                                    }
                                }

                            }
                            else
                            {
                                processResult = ProcessResult.PROCESS_FAIL;
                            }
                        }
                    }
                    else if( reason == MsgFinishReason.REASON_TIMEOUT)
                    {
                        // 语义处理超时
                        tmpText = StringResources.COGNITION_PROCESS_TIMEOUT;
                        processResult = ProcessResult.PROCESS_FAIL;
                    }else
                    {
                        // For any other finish reason the callback leaves the cognition status and
                        // the voice task as they are.
                        return;
                    }
                    // The cognition status is set before any speech starts.
                    VoiceCognitionStatusManager.Instance.SetStatus(EngineCognitionStatus.COGNITION_END, processResult);
                    
                    // With response text, the text is added to the dialog and spoken, and the task
                    // ends only when speech reports speech_final. Without text, the task ends at
                    // once.
                    if (!string.IsNullOrEmpty(tmpText))
                    {
                        DialogManager.Instance.AddDialog(tmpText, false, false, true);
                        VoiceRecognizeController.Instance.SpeechText(tmpText, (RecognizeEventType a, string t) =>
                        {
                            if (a == RecognizeEventType.speech_final)
                            {
                                VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.AIMEETING);
                            }
                        });
                    }
                    else
                    {
                        VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.AIMEETING);
                    }
                };

                // One send per supported client, each verified and each using the same callback.
                foreach (ClientType clientType in SupportClientList)
                {
                    ServerMessageController.Instance.SendMessage(message, clientType, callback, verify: true);
                }
                // PROCESS_ASYNC tells the caller that the real outcome arrives later through the
                // callback.
                return ProcessResult.PROCESS_ASYNC;
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the caller sees a plain failure.
                Logger.Instance.Error(ClassName, "ProcessSemantic", "Exception: {0}", e.Message);
                return ProcessResult.PROCESS_FAIL;
            }
        }
    }
}
