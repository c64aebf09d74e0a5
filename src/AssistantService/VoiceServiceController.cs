/*
 * Central hub of the voice service. Initial reads the [voice] profile values, loads speakers,
 * starts the recognition engine when voice is enabled and passes the endpoint, language and server
 * type to the property manager; Uninitial detaches the handlers, then stops the engine.
 * OnRecognizeEvent drives VoiceCognitionStatusManager, keeps the last recognised text and passes
 * each recognize_result to Dispatch. Dispatch offers the semantic to the modules in list order,
 * sets Final, speaks the response and ends the task through OnVoiceTaskEndEvent. Messages from the
 * voice and notes clients go to the property and notes managers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.Voice.AssistantService.Module;
using Evritra.Voice.AssistantService.Module.AIMeeting;
using Evritra.Voice.AssistantService.Module.Dialog;
using Evritra.Voice.AssistantService.Module.Feedback;
using Evritra.Voice.AssistantService.Module.Help;
using Evritra.Voice.AssistantService.Module.Idiom;
using Evritra.Voice.AssistantService.Module.MediaCard;
using Evritra.Voice.AssistantService.Notes;
using Evritra.Voice.AssistantService.Setting;
using Evritra.Voice.Common;
using Evritra.Voice.Localization.Service;
using Evritra.Voice.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.AssistantService
{
    /// <summary>
    /// Starts and connects the voice parts: reads the voice settings of the profile, starts the
    /// engine, the speakers and the properties, answers the voice and notes clients, and leads
    /// recognition events through the cognition status to the skill modules.
    /// </summary>
    public class VoiceServiceController
    {
        private static readonly string ClassName = typeof(VoiceServiceController).Name;
        /// <summary>
        /// Created lazily by Instance; _sLock guards only that first creation.
        /// </summary>
        private static VoiceServiceController _sInstance = null;
        private static readonly object _sLock = new object();

        private string _serverEndpoint;
        private string _productLanguage;
        private string _serverType;

        /// <summary>
        /// Text of the last recognised utterance; the modules get it with its semantic.
        /// </summary>
        private string _asrText;

        /// <summary>
        /// Set by ActiveService and reset to Unknow when a task ends; in this class it is otherwise
        /// only logged.
        /// </summary>
        private ServiceType _activeService = ServiceType.Unknow;

        /// <summary>
        /// Asked in this order; MediaCard and Meeting last, as they check availability first.
        /// </summary>
        private readonly List<ModuleService> _modules = new List<ModuleService>
        {
            ModuleServiceDialog.Instance,
            ModuleServiceHelp.Instance,
            ModuleServiceFeedback.Instance,
            ModuleServiceIdiom.Instance,
            ModuleServiceMediaCard.Instance,
            ModuleServiceMeeting.Instance
        };

        private VoiceServiceController()
        {
        }

        public static VoiceServiceController Instance
        {
            get
            {
                // The outer check lets later calls return without taking the lock; the inner one
                // stops two threads that both saw null from creating two controllers.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new VoiceServiceController();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public bool VoiceEnabled { get; private set; }

        /// <summary>
        /// VOICE_COMPONENT flags of the profile.
        /// </summary>
        public uint Components { get; private set; }

        public bool CognitionEnabled
        {
            // Each of these properties tests one VOICE_COMPONENT bit of Components, so several can
            // be true at once, and all are false when Components is 0.
            get { return (Components & (uint)VOICE_COMPONENT.RECOGNITION) != 0; }
        }

        public bool TranslationEnabled
        {
            get { return (Components & (uint)VOICE_COMPONENT.TRANSLATION) != 0; }
        }

        public bool VoiceInputEnabled
        {
            get { return (Components & (uint)VOICE_COMPONENT.VOICEINPUT) != 0; }
        }

        public bool SubtitleEnabled
        {
            get { return (Components & (uint)VOICE_COMPONENT.SUBTITLE) != 0; }
        }

        /// <summary>
        /// Product languages the endpoints serve, key and display name, from the profile's
        /// [voice] endpointlist ("zh-CN:中文|en-US:English").
        /// </summary>
        public List<KeyValuePair<string, string>> EndpointList { get; private set; } = new List<KeyValuePair<string, string>>();

        /// <summary>
        /// Reads the [voice] section of the profile and starts the voice parts.
        /// </summary>
        public bool Initial()
        {
            Logger.Instance.Info(ClassName, "Initial", "Begin.");
            // Voice is on unless the value is exactly "0", so an empty or missing value counts as
            // enabled.
            VoiceEnabled = NativeWrapper.ReadProfile("voice", "enabled", 8) != "0";
            // A value that does not parse as a decimal unsigned integer leaves components at 0, so
            // every component check returns false; the TryParse result is not checked.
            uint.TryParse(NativeWrapper.ReadProfile("voice", "components", 16), out uint components);
            Components = components;
            _serverEndpoint = NativeWrapper.ReadProfile("voice", "endpoint", 128);
            _productLanguage = NativeWrapper.ReadProfile("voice", "language", 32);
            _serverType = NativeWrapper.ReadProfile("voice", "servertype", 32);
            // Splits on '|' and then on the first ':' only: "zh-CN:中文|en-US:English" gives two
            // pairs, a bare "fr-FR" becomes (fr-FR, fr-FR), "a:b:c" becomes (a, b:c), empty
            // segments are dropped, and a null profile value gives an empty list.
            EndpointList = (NativeWrapper.ReadProfile("voice", "endpointlist", 1024) ?? string.Empty)
                .Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Split(new[] { ':' }, 2))
                .Select(pair => new KeyValuePair<string, string>(pair[0], pair.Length > 1 ? pair[1] : pair[0]))
                .ToList();

            // Handlers are attached before the engine starts, so events it raises while starting
            // already reach this controller; calling Initial again without Uninitial would attach
            // each one a second time.
            VoiceRecognizeController.Instance.RecognizeEvent += OnRecognizeEvent;
            ServerMessageController.Instance.MessageEvent += OnClientMessage;
            ServerMessageController.Instance.MessageEventV2 += OnClientMessageV2;

            // Speakers and basic properties are set up even when voice is disabled; only the
            // engine start depends on VoiceEnabled.
            TextSpeechController.Instance.LoadSpeakers(_productLanguage);
            if (VoiceEnabled)
            {
                VoiceRecognizeController.Instance.Initial(Components, _serverEndpoint, _productLanguage, _serverType);
            }
            VoicePropertyManager.Instance.UpdateBasicProperty(_serverEndpoint, _productLanguage, _serverType);
            Logger.Instance.Info(ClassName, "Initial", "End, VoiceEnabled={0}, Components={1}, language={2}.", VoiceEnabled, Components, _productLanguage);
            return true;
        }

        public void Uninitial()
        {
            Logger.Instance.Info(ClassName, "Uninitial", "Begin.");
            // Handlers are detached before the engine is stopped, so nothing raised during
            // shutdown reaches Dispatch or the status manager.
            VoiceRecognizeController.Instance.RecognizeEvent -= OnRecognizeEvent;
            ServerMessageController.Instance.MessageEvent -= OnClientMessage;
            ServerMessageController.Instance.MessageEventV2 -= OnClientMessageV2;
            VoiceRecognizeController.Instance.Unintial();
            Logger.Instance.Info(ClassName, "Uninitial", "End.");
        }

        /// <summary>
        /// False, with the reason to show, when cognition is off or the engine is not connected.
        /// </summary>
        public bool CheckModuleAvailable(ServiceType type, out string text)
        {
            text = null;
            // A disabled voice or cognition is reported before a disconnected engine; when neither
            // applies, text stays null and the method returns true. The type is only logged.
            if (!VoiceEnabled || !CognitionEnabled)
            {
                text = StringResources.LVA_SERVICE_FUNCTION_DISABLED;
            }
            else if (!VoicePropertyManager.Instance.IsVsiAvailable)
            {
                text = StringResources.LVA_SERVICE_VSIDISCONNECT_ERROR;
            }
            Logger.Instance.Info(ClassName, "CheckModuleAvailable", "type={0}, reason={1}", type, text);
            return text == null;
        }

        /// <summary>
        /// Records the service that owns the voice session.
        /// </summary>
        public void ActiveService(ServiceType type)
        {
            Logger.Instance.Info(ClassName, "ActiveService", "{0} -> {1}", _activeService, type);
            _activeService = type;
        }

        /// <summary>
        /// A module's task ended: listen again with multi-round voice on, else hide the panel.
        /// </summary>
        public void OnVoiceTaskEndEvent(ServiceType type)
        {
            // Multi-round voice is read at the moment the task ends, not when the task started.
            var endType = VoiceRecognizeController.Instance.GetMultiRoundVoice() ? TaskEndEventType.WakeupAgain : TaskEndEventType.HidePanelAndSetStandby;
            Logger.Instance.Info(ClassName, "OnVoiceTaskEndEvent", "type={0}, end={1}", type, endType);
            _activeService = ServiceType.Unknow;
            if (endType == TaskEndEventType.WakeupAgain)
            {
                VoiceRecognizeController.Instance.RecognizeStart(ACTIVATION_TYPE.ACTIVATION_TYPE_PASSIVE);
            }
            else
            {
                VoiceCognitionStatusManager.Instance.HidePanelAndSetStandby();
            }
        }

        /// <summary>
        /// Asks the assistant client to refresh the account token, which the engine found expired.
        /// </summary>
        public void RefreshEvritraIDTokenRequest()
        {
            var message = new ServiceMessage { Msg = "Others", Command = "EvritraID_RefreshToken" };
            ServerMessageController.Instance.SendMessage(JsonConvert.SerializeObject(message), ClientType.Assistant);
        }

        private void OnClientMessageV2(ClientType type, ClientMessage message, ushort serialnum)
        {
            // Only Property messages from the Voice client are handled; every other V2 message is
            // ignored.
            if (type == ClientType.Voice && message.Msg == "Property")
            {
                VoicePropertyManager.Instance.ParseClientMessage(message);
            }
        }

        /// <summary>
        /// The notes app writes NotesClientMessage, whose Content is a string.
        /// </summary>
        private void OnClientMessage(ClientType type, string message, ushort serialnum)
        {
            if (type != ClientType.CLIENT_TYPE_NOTES)
            {
                return;
            }
            // Malformed JSON is logged as a warning and dropped; a message that deserializes to
            // null is skipped by the null-conditional check.
            try
            {
                var notesMessage = JsonConvert.DeserializeObject<NotesClientMessage>(message);
                if (notesMessage?.Msg == "VoiceEngineStatus" && notesMessage.Command == "VoiceEngineStatus_Query")
                {
                    NotesVoiceEngineStatusManager.Instance.QueryVoiceEngineStatus();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "OnClientMessage", "Exception={0}", ex.Message);
            }
        }

        private void OnRecognizeEvent(RecognizeEventType evt, string message, int value)
        {
            // Events in this first switch are always acted on, whatever the cognition status; all
            // other events pass through IsSkipData first.
            var status = VoiceCognitionStatusManager.Instance;
            switch (evt)
            {
                case RecognizeEventType.recognize_start:
                    status.SetStatus(EngineCognitionStatus.TriggerWakeup, message);
                    return;
                case RecognizeEventType.voice_start:
                    status.SetStatus(EngineCognitionStatus.Listening);
                    return;
                case RecognizeEventType.vsi_disconnect:
                    status.SetStatus(EngineCognitionStatus.Disconnected);
                    return;
                case RecognizeEventType.sound_intensity:
                    status.SetSoundIntensity(value);
                    return;
                case RecognizeEventType.template_result:
                    // Template results are parsed locally and, when the parser returns something,
                    // sent straight to the Assistant client without touching the status.
                    var args = LocalSemanticParser.Instance.ParseSemantic(message);
                    if (args != null)
                    {
                        ServerMessageController.Instance.SendMessage(args.Message, ClientType.Assistant);
                    }
                    return;
            }
            // Data events that the current status says to skip are logged and dropped before any
            // state changes.
            if (status.IsSkipData(evt))
            {
                Logger.Instance.Info(ClassName, "OnRecognizeEvent", "Skip {0} in {1}", evt, status.CurrentStatus);
                return;
            }
            switch (evt)
            {
                case RecognizeEventType.asr_result:
                    // JObject.Parse throws on invalid JSON; nothing here catches it, so the
                    // exception reaches the code that raised the event.
                    var asr = JObject.Parse(message);
                    // Kept for Dispatch, which passes it to every module it asks; it is null when
                    // the result has no text field.
                    _asrText = asr["text"]?.ToString();
                    status.SetStatus(EngineCognitionStatus.Processing);
                    // The last argument is true unless finished is the string false in any case:
                    // {"text":"hi","finished":"False"} gives false, and a missing finished gives
                    // true.
                    DialogManager.Instance.AddDialog(_asrText, true, false, !"false".Equals(asr["finished"]?.ToString(), StringComparison.OrdinalIgnoreCase));
                    break;
                case RecognizeEventType.recognize_result:
                    Dispatch(message);
                    break;
                case RecognizeEventType.recognize_error:
                    status.SetStatus(EngineCognitionStatus.Error);
                    break;
            }
        }

        /// <summary>
        /// Hands the semantic to the module of its service. Success or failure sets Final with that
        /// result and shows and speaks the module's response; PROCESS_ASYNC waits for the module's
        /// own COGNITION_END.
        /// </summary>
        private void Dispatch(string semantic)
        {
            JObject json = JObject.Parse(semantic);
            // Enum.TryParse here is case-sensitive: "HELP" gives ServiceType.HELP, while "help" or
            // a missing service leaves type at Unknow.
            Enum.TryParse(json["service"]?.ToString(), out ServiceType type);
            object data = json["data"];
            ProcessResult result = ProcessResult.PROCESS_NONE;
            ModuleService module = null;
            foreach (var candidate in _modules)
            {
                // Cleared before each call so a text left from an earlier semantic is never shown
                // for this one.
                candidate.ResponseText = null;
                result = candidate.ProcessSemantic(type, semantic, _asrText, data);
                // The first module that answers other than PROCESS_NONE wins and later modules are
                // not asked, so list order decides which module handles a semantic.
                if (result != ProcessResult.PROCESS_NONE)
                {
                    module = candidate;
                    break;
                }
            }
            Logger.Instance.Info(ClassName, "Dispatch", "service={0}, module={1}, result={2}", type, module?.SourceName, result);
            // For an async result nothing further happens here: no Final status, no response and
            // no task end.
            if (result == ProcessResult.PROCESS_ASYNC)
            {
                return;
            }
            // Final is set for every other result, including PROCESS_NONE when no module took the
            // semantic.
            VoiceCognitionStatusManager.Instance.SetStatus(EngineCognitionStatus.Final, result);
            string response = module?.ResponseText;
            if (!string.IsNullOrEmpty(response))
            {
                DialogManager.Instance.AddDialog(response, false, false, true);
                // The task ends only when the callback reports speech_final; other callback events
                // are ignored.
                VoiceRecognizeController.Instance.SpeechText(response, (a, t) =>
                {
                    if (a == RecognizeEventType.speech_final)
                    {
                        OnVoiceTaskEndEvent(type);
                    }
                });
            }
            else if (result != ProcessResult.PROCESS_SUCCESS)
            {
                OnVoiceTaskEndEvent(type);
            }
        }
    }
}
