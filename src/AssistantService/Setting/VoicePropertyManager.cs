/*
 * Keeps two property sets, BasicProperty and VsiProperty, in a lazily created single instance,
 * fills them from other controllers and pushes them to voice clients as JSON ServiceMessages.
 * UpdateBasicProperty and UpdateVsiProperty refresh the sets and can send a "Property_Update"
 * message, while ParseClientMessage hands client commands to query and set handlers on a
 * thread-pool task. Each property object also serves as the lock for its own fields. A basic query
 * that arrives before UpdateBasicProperty has marked the set available is answered later through
 * the OnInitialized event that UpdateBasicProperty raises. Auto-start is stored as a value under
 * the machine-wide Run registry key and read back after every change.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.AccessControl;
using System.Threading.Tasks;

namespace Evritra.Voice.AssistantService.Setting
{
    public class VoicePropertyManager
    {
        // Thread safe solution
        private static VoicePropertyManager _sInstance = null;
        /// <summary>
        /// Used as the class tag in every log entry written here.
        /// </summary>
        private static string ClassName = typeof(VoicePropertyManager).Name;
        private static object _sLock = new object();
        /// <summary>
        /// Assigned only in the constructor, so the reference stays fixed and can be used as a lock
        /// object by every method below.
        /// </summary>
        public BasicProperty BasicProperty
        {
            get;
            private set;
        }
        public VsiProperty VsiProperty
        {
            get;
            private set;
        }
        /// <summary>
        /// True only when VsiProperty exists and holds a non-empty AuthToken; UpdateVsiProperty
        /// sets that token or clears it.
        /// </summary>
        public bool IsVsiAvailable
        {
            get
            {
                if (VsiProperty != null && !string.IsNullOrEmpty(VsiProperty.AuthToken))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// VoiceEnabled starts false until UpdateBasicProperty copies the real value from
        /// VoiceServiceController.
        /// </summary>
        private VoicePropertyManager()
        {
            BasicProperty = new BasicProperty();
            VsiProperty = new VsiProperty();
            BasicProperty.VoiceEnabled = false;
        }

        public static VoicePropertyManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from creating two instances.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoicePropertyManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Copies the current settings from VoiceServiceController, VoiceRecognizeController and
        /// the registry into BasicProperty under its lock, marks it available, raises OnInitialized
        /// and, when sendMsg is set, pushes the set. It returns the send result, true when no send
        /// is asked for, or false after a logged exception.
        /// </summary>
        public bool UpdateBasicProperty(string serverEndpoint, string productLanguage, string serverType, bool sendMsg = true)
        {
            try
            {
                lock (BasicProperty)
                {
                    // Set inside the lock so OnQueryRequest_Basic, which tests the flag under the
                    // same lock, either sees it set or subscribes before the event is raised
                    // below.
                    BasicProperty.IsAvailable = true;
                    BasicProperty.VoiceEnabled = VoiceServiceController.Instance.VoiceEnabled;
                    BasicProperty.ServerEndpoint = serverEndpoint;
                    BasicProperty.ProductLanguage = productLanguage;
                    BasicProperty.ServerType = serverType;
                    BasicProperty.AutoStart = IsAssistantAutoStart();
                    BasicProperty.MultiRoundVoice = VoiceRecognizeController.Instance.GetMultiRoundVoice();
                    // Cleared first so repeated updates replace the list instead of appending
                    // duplicates; one LanguageItem is added per EndpointList key and value.
                    BasicProperty.ProductLanguages.Clear();
                    foreach (var item in VoiceServiceController.Instance.EndpointList)
                    {
                        BasicProperty.ProductLanguages.Add(new LanguageItem(item.Key, item.Value));
                    }
                    BasicProperty.CognitionEnabled = VoiceServiceController.Instance.CognitionEnabled;
                    BasicProperty.TranslationEnabled = VoiceServiceController.Instance.TranslationEnabled;
                    BasicProperty.VoiceInputEnabled = VoiceServiceController.Instance.VoiceInputEnabled;
                    BasicProperty.SubtitleEnabled = VoiceServiceController.Instance.SubtitleEnabled;
                    BasicProperty.Components = VoiceServiceController.Instance.Components;
                }
                // Raised after the lock is released; the handler takes the lock itself.
                if (BasicProperty.OnInitialized != null)
                {
                    BasicProperty.OnInitialized.Invoke();
                }

                if (sendMsg)
                {
                    return SendBasicPropertyData();
                }
                else
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "ReadVoiceSetting", "Exception={0}", e.Message);
            }
            return false;
        }

        /// <summary>
        /// A non-empty param is read as JSON whose "uid" and "token" fill EvritraID and AuthToken,
        /// after which the speakers and the voice-to-text configuration are refreshed. A null or
        /// empty param clears AuthToken, which turns IsVsiAvailable false.
        /// </summary>
        public bool UpdateVsiProperty(string param, bool sendMsg = true)
        {
            lock (VsiProperty)
            {
                if (!string.IsNullOrEmpty(param))
                {
                    try
                    {
                        // Malformed JSON is swallowed, leaving the ID and token unchanged while
                        // the speaker and configuration refresh still runs. A missing key yields
                        // null, so {"uid":"a"} sets AuthToken to null.
                        var envJson = Newtonsoft.Json.Linq.JObject.Parse(param);
                        VsiProperty.EvritraID = envJson?["uid"]?.ToString();
                        VsiProperty.AuthToken = envJson?["token"]?.ToString();
                    }
                    catch (Exception)
                    {
                    }
                    VsiProperty.Speakers = TextSpeechController.Instance.GetAllSpeakers();
                    VsiProperty.CurrentSpeaker = TextSpeechController.Instance.GetSpeaker();

                    var info = VSIEngineController.GetVoiceToTextConfiguration();
                    // A null configuration leaves the previous VoiceToTextConfig in place.
                    if (info != null)
                    {
                        VsiProperty.VoiceToTextConfig = TranslateParser.Instance.ParseConfigInfo(info);
                    }
                }
                else
                {
                    VsiProperty.AuthToken = null;
                }
            }
            // The send happens after the lock is released and returns SendMessage's result.
            return sendMsg ? SendVsiPropertyData() : true;
        }

        /// <summary>
        /// Pushes the whole BasicProperty as a Property_Update and returns SendMessage's result.
        /// </summary>
        public bool SendBasicPropertyData()
        {
            ContentData dataContent = new ContentData()
            {
                Name = "Property_Basic",
                CommandResult = true,
                Content = BasicProperty,
                ContentType = typeof(BasicProperty),
            };
            ServiceMessage systemMessage = new ServiceMessage()
            {
                Msg = "Property",
                Command = "Property_Update",
                Content = dataContent
            };
            string strMsg = JsonConvert.SerializeObject(systemMessage);
            return ServerMessageController.Instance.SendMessage(strMsg, ClientType.Voice);
        }

        /// <summary>
        /// Pushes the whole VsiProperty as a Property_Update and returns SendMessage's result.
        /// </summary>
        public bool SendVsiPropertyData()
        {
            ContentData dataContent = new ContentData()
            {
                Name = "Property_Vsi",
                CommandResult = true,
                Content = VsiProperty,
                ContentType = typeof(VsiProperty),
            };
            ServiceMessage systemMessage = new ServiceMessage()
            {
                Msg = "Property",
                Command = "Property_Update",
                Content = dataContent
            };
            string strMsg = JsonConvert.SerializeObject(systemMessage);
            return ServerMessageController.Instance.SendMessage(strMsg, ClientType.Voice);
        }

        /// <summary>
        /// Returns true only when VSI is available, a configuration is loaded and both language IDs
        /// are listed. The default service is taken first, then the first TransServices entry
        /// matching the exact pair overrides it: for "en" to "fr" with entries en→de and en→fr, the
        /// second one wins. On false the ref arguments are left untouched.
        /// </summary>
        public bool GetVoiceToTextServiceInfo(string srcLanguage, string dstLanguage, ref string serviceType, ref string serviceId)
        {
            if (IsVsiAvailable && VsiProperty.VoiceToTextConfig != null)
            {
                var fromLanguage = VsiProperty.VoiceToTextConfig.FromLanguages.Find(lang => { return lang.ID == srcLanguage; });
                var toLanguage = VsiProperty.VoiceToTextConfig.ToLanguages.Find(lang => { return lang.ID == dstLanguage; });
                if (toLanguage != null && fromLanguage != null)
                {
                    // With no DefaultTransService both outputs become null unless a matching pair
                    // follows.
                    serviceId = VsiProperty.VoiceToTextConfig.DefaultTransService?.serviceId;
                    serviceType = VsiProperty.VoiceToTextConfig.DefaultTransService?.serviceType;
                    foreach (var item in VsiProperty.VoiceToTextConfig.TransServices)
                    {
                        if (item.srcLang == srcLanguage && item.dstlang == dstLanguage)
                        {
                            serviceId = item.serviceId;
                            serviceType = item.serviceType;
                            break;
                        }
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Public entry to the same immediate or deferred reply path used for Property_QueryBasic.
        /// </summary>
        public bool HandleQueryRequest_Basic()
        {
            return OnQueryRequest_Basic();
        }

        /// <summary>
        /// Returns at once; handling runs on the thread pool, so its bool result is not seen by the
        /// caller and exceptions are only logged. Unknown commands do nothing.
        /// </summary>
        public void ParseClientMessage(ClientMessage message)
        {
            if (message == null)
            {
                return;
            }
            Task.Run(() =>
            {
                try
                {
                    switch (message.Command)
                    {
                        case "Property_Query":
                            {
                                return OnQueryRequest();
                            }
                        case "Property_Set":
                            {
                                return OnSetRequest(message);
                            }
                        case "Property_QueryBasic":
                            {
                                return OnQueryRequest_Basic();
                            }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(ClassName, "ParseClientMessage", "Exception: {0}", e.Message);
                    return false;
                }
                return false;
            });
        }

        /// <summary>
        /// Sends both sets together as a Property_QueryResult, reading them without taking either
        /// lock.
        /// </summary>
        private bool OnQueryRequest()
        {
            VoiceServiceProperty voiceServiceProperty = new VoiceServiceProperty();
            voiceServiceProperty.basicProperty = BasicProperty;
            voiceServiceProperty.vsiProperty = VsiProperty;
            ContentData dataContent = new ContentData()
            {
                Name = "Property_All",
                CommandResult = true,
                Content = voiceServiceProperty,
                ContentType = typeof(VoiceServiceProperty),
            };
            ServiceMessage systemMessage = new ServiceMessage()
            {
                Msg = "Property",
                Command = "Property_QueryResult",
                Content = dataContent
            };
            string strMsg = JsonConvert.SerializeObject(systemMessage);
            return ServerMessageController.Instance.SendMessage(strMsg, ClientType.Voice);
        }

        /// <summary>
        /// Returns the send result when the set is ready, or true when the reply is deferred.
        /// </summary>
        private bool OnQueryRequest_Basic()
        {
            lock (BasicProperty)
            {
                if (BasicProperty.IsAvailable)
                {
                    // Property is ready.
                    return SendBasicQueryResult();
                }
                else
                {
                    // Property is not ready, waiting for update event.
                    // Remove event to make sure
                    BasicProperty.OnInitialized -= OnBasicPropertyInitializedEvent;
                    // Removing before adding keeps at most one subscription of this handler, so
                    // several early queries produce one deferred reply.
                    BasicProperty.OnInitialized += OnBasicPropertyInitializedEvent;
                }
            }

            return true;
        }

        /// <summary>
        /// Unsubscribes itself first so it runs once per deferred query, then checks IsAvailable
        /// again under the lock before replying.
        /// </summary>
        private void OnBasicPropertyInitializedEvent()
        {
            BasicProperty.OnInitialized -= OnBasicPropertyInitializedEvent;
            lock (BasicProperty)
            {
                if (BasicProperty.IsAvailable)
                {
                    SendBasicQueryResult();
                }
            }
        }

        /// <summary>
        /// Carries the same payload as SendBasicPropertyData but with the Property_QueryBasicResult
        /// command, so a query reply differs from a pushed update.
        /// </summary>
        private bool SendBasicQueryResult()
        {
            ContentData dataContent = new ContentData()
            {
                Name = "Property_Basic",
                CommandResult = true,
                Content = BasicProperty,
                ContentType = typeof(BasicProperty),
            };
            ServiceMessage systemMessage = new ServiceMessage()
            {
                Msg = "Property",
                Command = "Property_QueryBasicResult",
                Content = dataContent
            };
            string strMsg = JsonConvert.SerializeObject(systemMessage);
            return ServerMessageController.Instance.SendMessage(strMsg, ClientType.Voice);
        }

        /// <summary>
        /// Chooses the change by ContentData.Name. In the speaker and multi-round cases the result
        /// is the controller's answer, and any exception forces false.
        /// </summary>
        private bool OnSetRequest(ClientMessage message)
        {
            bool result = false;
            try
            {
                ContentData contentData = message?.Content;
                if (contentData != null)
                {
                    string contentName = contentData.Name;
                    switch (contentName)
                    {
                        case "Property_Speaker":
                            {
                                // The `as` cast yields null for content of any other type, which
                                // drops the request; only a speaker whose id is already in
                                // VsiProperty.Speakers is accepted.
                                var speaker = contentData.Content as SettingOptionItem;
                                if (speaker != null)
                                {
                                    var foundItem = VsiProperty.Speakers.FirstOrDefault(item => { return item.id == speaker.id; });
                                    if (foundItem != null)
                                    {
                                        result = TextSpeechController.Instance.SetSpeaker(foundItem.id);
                                        if (result)
                                        {
                                            // CurrentSpeaker is updated and pushed under the lock
                                            // so a concurrent UpdateVsiProperty cannot interleave.
                                            lock (VsiProperty)
                                            {
                                                VsiProperty.CurrentSpeaker = foundItem;
                                                SendVsiPropertyData();
                                            }

                                            // Non-empty text in obj is spoken once the new speaker
                                            // has been set.
                                            string text = speaker.obj?.ToString();
                                            if (!string.IsNullOrEmpty(text))
                                            {
                                                //speak back
                                                TextSpeechController.Instance.Speech(text);
                                            }
                                        }
                                    }
                                }

                            }
                            break;
                        case "Property_MultiRound":
                            {
                                var raw = contentData.Content;
                                // Non-bool content, null included, changes nothing and leaves
                                // result false.
                                if (!(raw is bool))
                                {
                                    break;
                                }
                                bool status = (bool)raw;
                                // The controller is changed first, and BasicProperty mirrors it
                                // only when the controller reports success.
                                result = VoiceRecognizeController.Instance.SetMultiRoundVoice(status);
                                if (result)
                                {
                                    lock (BasicProperty)
                                    {
                                        BasicProperty.MultiRoundVoice = status;
                                        SendBasicPropertyData();
                                    }
                                }
                            }
                            break;
                        case "property_AutoStart":
                            {
                                var raw = contentData.Content;
                                if (!(raw is bool))
                                    break;
                                bool status = (bool)raw;
                                // Machine-wide key, so writing needs write access to LocalMachine;
                                // failures end in the catch below.
                                string registryLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                                try
                                {
                                    Logger.Instance.Info(ClassName, "OnSetRequest", $"property_AutoStart set to {status}");
                                    if (status)
                                    {
                                        // OpenSubKey returns null when the key is missing, in
                                        // which case nothing is written.
                                        RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryLocation, true);
                                        //if startupHelper is located in the change SetupInformation.ApplicationBase location
                                        string str = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                                        // The path is joined without a separator, so
                                        // ApplicationBase must end in one; the value is the quoted
                                        // StartupHelper.exe path followed by /startup_delay.
                                        string startupValue = "\"" + str + "StartupHelper.exe\"" + " /startup_delay";
                                        myKey?.SetValue("LVAD", startupValue, RegistryValueKind.String);
                                        if (myKey != null)
                                        {
                                            myKey.Close();
                                        }
                                    }
                                    else
                                    {
                                        // Opened with full control so the value can be deleted.
                                        RegistryKey myKey2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryLocation, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
                                        // An absent value is left as it is, so the key is always
                                        // closed.
                                        myKey2?.DeleteValue("LVAD", false);
                                        if (myKey2 != null)
                                        {
                                            myKey2.Close();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Logged at Info level; the finally block still runs.
                                    Logger.Instance.Info(ClassName, "OnSetRequest", "Exception occurs, {0}", ex.Message);
                                }
                                finally
                                {
                                    // Runs in finally, so the client is told the state the
                                    // registry holds, also when the write failed.
                                    lock (BasicProperty)
                                    {
                                        // Read back from the registry instead of taken from
                                        // status, so the flag follows what was actually stored.
                                        BasicProperty.AutoStart = IsAssistantAutoStart();
                                        SendBasicPropertyData();
                                    }
                                }
                            }
                            break;
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception from the handlers above makes the result false.
                result = false;
                Logger.Instance.Warn(ClassName, "OnSetRequest", "Exception occurs, {0}", e.Message);
            }

            return result;
        }

        /// <summary>
        /// True when the machine Run key holds a non-blank string value named LVAD. A missing key,
        /// a missing value, a non-string value or whitespace yields false, and the key is opened
        /// read-only and closed before returning.
        /// </summary>
        public bool IsAssistantAutoStart()
        {
            string registryLocation = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryLocation, false);
            string raw = myKey?.GetValue("LVAD") as string;
            if (myKey != null)
            {
                myKey.Close();
            }
            if (!string.IsNullOrWhiteSpace(raw))
                return true;

            return false;
        }
    }
}
