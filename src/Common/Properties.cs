using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// One selectable option, such as a speaker: its display name, id and the engine (param) that
    /// serves it. obj carries an optional extra value from the client.
    /// </summary>
    public class SettingOptionItem
    {
        public SettingOptionItem(string name, string id, string param)
        {
            this.name = name;
            this.id = id;
            this.param = param;
        }

        public string name { get; set; }
        public string id { get; set; }
        public string param { get; set; }
        public object obj { get; set; }
    }

    public class LanguageItem
    {
        public LanguageItem(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class LanguagesConfigItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string NativeName { get; set; }
    }

    /// <summary>
    /// One transcription service for one language pair.
    /// </summary>
    public class TranscribeServItem
    {
        public string serviceId { get; set; }
        public string serviceType { get; set; }
        public string description { get; set; }
        public string srcLang { get; set; }
        public string dstlang { get; set; }
    }

    /// <summary>
    /// The engine's voice-to-text configuration: languages and services.
    /// </summary>
    public class LanguagesConfigData
    {
        public List<LanguagesConfigItem> FromLanguages { get; set; }
        public List<LanguagesConfigItem> ToLanguages { get; set; }
        public List<TranscribeServItem> TransServices { get; set; }
        public TranscribeServItem DefaultTransService { get; set; }
    }

    /// <summary>
    /// The service's basic settings as the voice client sees them.
    /// </summary>
    public class BasicProperty
    {
        public bool IsAvailable { get; set; }
        public bool VoiceEnabled { get; set; }
        public string ServerEndpoint { get; set; }
        public string ProductLanguage { get; set; }
        public string ServerType { get; set; }
        public bool AutoStart { get; set; }
        public bool MultiRoundVoice { get; set; }
        public List<LanguageItem> ProductLanguages { get; set; } = new List<LanguageItem>();
        public bool CognitionEnabled { get; set; }
        public bool TranslationEnabled { get; set; }
        public bool VoiceInputEnabled { get; set; }
        public bool SubtitleEnabled { get; set; }
        public uint Components { get; set; }

        /// <summary>
        /// Invoked by the property manager once the property is first filled.
        /// </summary>
        [JsonIgnore]
        public Action OnInitialized;
    }

    /// <summary>
    /// The engine account and what the engine offers.
    /// </summary>
    public class VsiProperty
    {
        public string EvritraID { get; set; }
        public string AuthToken { get; set; }
        public List<SettingOptionItem> Speakers { get; set; }
        public SettingOptionItem CurrentSpeaker { get; set; }
        public LanguagesConfigData VoiceToTextConfig { get; set; }
    }

    public class VoiceServiceProperty
    {
        public BasicProperty basicProperty { get; set; }
        public VsiProperty vsiProperty { get; set; }
    }
}
