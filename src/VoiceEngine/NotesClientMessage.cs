/*
 * Holds a JSON message envelope: message name, command, string content and a version defaulting to
 * 1.0.
 */
using System;


using Newtonsoft.Json;

namespace Evritra.Voice.VoiceEngine
{
	public class NotesClientMessage
    {
		[JsonProperty("Msg")]
		public string Msg { get; set; }

		[JsonProperty("Command")]
		public string Command { get; set; }

		[JsonProperty("Content")]
		public string Content { get; set; }

		public string Version { get; set; } = "1.0";
	}
}
