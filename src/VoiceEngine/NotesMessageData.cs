/*
 * Declares plain data shapes exchanged with the Notes client: engine availability with language
 * settings, voice-to-text and text transcription requests, a transcription result with an error
 * code, and a message envelope. Newtonsoft.Json writes them by property name.
 */
using System;

using Newtonsoft.Json;

namespace Evritra.Voice.VoiceEngine
{
	public class NotesVoiceEngineStatusData
    {
		public bool VoiceToTextEnable { get; set; }
		
		public bool VoiceEngineEnable { get; set; }

		public Common.LanguagesConfigData LanguagesConfig { get; set; }

		public string Data { get; set; }
	}

	public class NotesVTTRequestData
    {
		public string FromLanguageID { get; set; }

		public string ToLanguageID { get; set; }

		public string SavePath { get; set; }

		/// <summary>
		/// These two names start in lower case and are serialized exactly as written.
		/// </summary>
		public string captureDeviceName { get; set; }

		public string renderDeviceName { get; set; }
	}

	public class NotesTranscribeTextRequestData
    {
		public string FromLanguageID { get; set; }

		public string ToLanguageID { get; set; }

		public string Text { get; set; }
	}

	public class NotesTranscribeTextResultData
    {
		public string FromLanguageID { get; set; }

		public string ToLanguageID { get; set; }

		public string SourceText { get; set; }

		public string TargetText { get; set; }

		public string ErrorCode { get; set; }
	}

	public class NotesServiceMessage
    {
		[JsonProperty("Msg")]
		public string Msg { get; set; }

		[JsonProperty("Command")]
		public string Command { get; set; }

		[JsonProperty("Content")]
		public string Content { get; set; }

		/// <summary>
		/// Has no JsonProperty attribute, yet default serialization still writes it under its own
		/// name with the value 1.0.
		/// </summary>
		public string Version { get; set; } = "1.0";
	}
}
