/*
 * Turns a locally produced semantic JSON string into a VoiceCognitiveEventArgs for the matching
 * service, or returns null. ParseSemantic takes the action from content.action and falls back to
 * the top-level action. It then picks a ServiceType by checking the module, action and property
 * tables in that order; a later table is consulted only while the type is still Unknow or Common.
 * The chosen type decides how the outgoing Message is built. RenderH5Card passes the raw JSON
 * through, while the other types send an operation message assembled from the action and an
 * optional target. The constructor fills the tables once, and ParseSemantic only reads them.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Evritra.Voice.AssistantService
{
    class LocalSemanticParser
    {
        private static string ClassName = typeof(LocalSemanticParser).Name;
        private static object _sLock = new object();

        private static LocalSemanticParser _sInstance;

        /// <summary>
        /// Same double-checked locking as the other singletons: the test inside the lock stops two
        /// threads from both constructing.
        /// </summary>
        public static LocalSemanticParser Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new LocalSemanticParser();
                        }
                    }
                }
                return _sInstance;
            }
        }

        private Dictionary<string, ServiceType> _actionHash = new Dictionary<string, ServiceType>();
        private Dictionary<string, ServiceType> _moduleHash = new Dictionary<string, ServiceType>();
        private Dictionary<string, ServiceType> _propertyHash = new Dictionary<string, ServiceType>();

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so each key must be distinct within its table.
        /// Keys compare ordinally and case-sensitively, so a module value in the JSON must match a
        /// key exactly.
        /// </summary>
        private LocalSemanticParser()
        {
            _moduleHash.Add("common", ServiceType.Common);
            _moduleHash.Add("翻译助手", ServiceType.Translation);
            _moduleHash.Add("录入助手", ServiceType.VoiceInput);
            _moduleHash.Add("H5_CARD_RENDERER", ServiceType.RenderH5Card);
            // This module maps to Unknow, so the type stays open for a property match; with no
            // such match it reaches the default branch.
            _moduleHash.Add("应用模块", ServiceType.Unknow);
            _propertyHash.Add("酷狗音乐", ServiceType.Music);
            _propertyHash.Add("酷狗", ServiceType.Music);

            // Two different module keys both route to AImeeting.
            _moduleHash.Add("MeetingArrange", ServiceType.AImeeting);
            _moduleHash.Add("Reminder", ServiceType.AImeeting);

        }

        public VoiceCognitiveEventArgs ParseSemantic(string content)
        {
            Logger.Instance.Info(ClassName, nameof(LocalSemanticParser), "begin, content is: {0}", content);
            VoiceCognitiveEventArgs args = null;
            try
            {
                // {"action":"auxControl_command","target":"","content":{"action":"单曲循环","extend":{"action":"auxcontrol"}},"module":"common"}
                // {"action":"main_func_call","target":"","content":{"action":"打开计算","extend":{"action":"startapp"}},"module":"应用模块"}
                JObject contentObject = JObject.Parse(content);

                if (contentObject == null)
                {
                    Logger.Instance.Error(ClassName, "ParseSemantic", "content=null");
                    return null;
                }
                else
                {
                    // 解析到顶层action的为音乐播放切歌类
                    // 解析到content里面的action的是module控制类，两者都有时以content里面的为准
                    string actionResult = (contentObject["content"] as JObject)?["action"]?.ToString() ?? contentObject["action"]?.ToString();

                    // A missing or empty action returns null before any type lookup.
                    if (string.IsNullOrEmpty(actionResult))
                    {
                        return null;
                    }

                    string module = contentObject["module"]?.ToString();
                    string property = contentObject["property"]?.ToString();
                    string target = contentObject["target"]?.ToString();
                    ServiceType type = ServiceType.Unknow;

                    JObject data = new JObject();

                    // 根据module值查找
                    if (type == ServiceType.Unknow || type == ServiceType.Common)
                    {
                        // For the first sample, module "common" maps to Common. Because Common is
                        // treated like Unknow, the action and property tables can still replace
                        // it.
                        if (!string.IsNullOrEmpty(module) && _moduleHash.ContainsKey(module))
                        {
                            type = _moduleHash[module];
                        }
                    }

                    // 根据关键值查找
                    if (type == ServiceType.Unknow || type == ServiceType.Common)
                    {
                        if (_actionHash.ContainsKey(actionResult))
                        {
                            type = _actionHash[actionResult];
                        }
                    }

                    // Property is read only when present and can override Unknow or Common. For
                    // example, a property matching either music key makes the type Music even when
                    // the module was common.
                    if (!string.IsNullOrEmpty(property))
                    {
                        if (type == ServiceType.Unknow || type == ServiceType.Common)
                        {
                            if (_propertyHash.ContainsKey(property))
                            {
                                type = _propertyHash[property];
                            }
                        }
                    }

                    switch (type)
                    {

                        case ServiceType.Common:
                            data.Add("action", actionResult);
                            if (!string.IsNullOrEmpty(target))
                            {
                                data.Add("target", target);
                            }

                            // Common sends an operation named common with an empty second
                            // argument; Data always keeps the original JSON string.
                            args = new VoiceCognitiveEventArgs
                            {
                                Status = EngineCognitionStatus.Successful,
                                Service = ServiceType.Common,
                                Message = MessageAssembler.Operation("common", string.Empty, data, isVoiceQuery: false, isCard: true),
                                Data = content
                            };
                            break;

                        case ServiceType.RenderH5Card:
                            // The H5 card renderer gets the input JSON unchanged as Message,
                            // without extracting action or target.
                            args = new VoiceCognitiveEventArgs
                            {
                                Status = EngineCognitionStatus.Successful,
                                Service = type,
                                Message = content,
                                Data = content
                            };
                            break;

                        case ServiceType.AImeeting:
                            data.Add("action", actionResult);
                            if (!string.IsNullOrEmpty(target))
                            {
                                data.Add("target", target);
                            }

                            args = new VoiceCognitiveEventArgs
                            {
                                Status = EngineCognitionStatus.Successful,
                                Service = ServiceType.AImeeting,
                                Message = MessageAssembler.Operation("aimeeting_control", "aimeeting", data, isVoiceQuery: false, isCard: true),
                                Data = content
                            };
                            break;

                        default:
                            data.Add("action", actionResult);
                            if (!string.IsNullOrEmpty(target))
                            {
                                data.Add("target", target);
                            }

                            // Every other type, including Unknow, uses the lowercased enum name
                            // for both names. The second sample maps its module to Unknow and has
                            // no property, so it ends here with "unknow", "unknow" and data
                            // holding only action, since its target is empty.
                            args = new VoiceCognitiveEventArgs
                            {
                                Status = EngineCognitionStatus.Successful,
                                Service = type,
                                Message = MessageAssembler.Operation(type.ToString().ToLower(), type.ToString().ToLower(), data, isVoiceQuery: false, isCard: true),
                                Data = content
                            };
                            break;

                    }
                    return args;
                }
            }
            catch (Exception e)
            {
                // Parse errors and any other exception give null, the same result as a missing
                // action, so callers cannot tell them apart.
                Logger.Instance.Error(ClassName, "LocalSemanticParser", "Exception: {0}", e.Message);
                return null;
            }
        }
    }
}
