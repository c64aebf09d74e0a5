using System.Collections.Generic;
using Evritra.Voice.Common;

namespace Evritra.Voice.AssistantService.Module
{
    /// <summary>
    /// Base of the skill modules. VoiceServiceController asks each module in turn to process a
    /// recognised semantic until one answers other than PROCESS_NONE.
    /// </summary>
    internal abstract class ModuleService
    {
        public const string MODULE_AIMEETING = "aimeeting";
        public const string MODULE_DIALOG = "dialog";
        public const string MODULE_FEEDBACK = "feedback";
        public const string MODULE_HELP = "help";
        public const string MODULE_IDIOM = "idiom";
        public const string MODULE_MEDIACARD = "mediacard";

        /// <summary>
        /// Name of the module, one of the MODULE_* names.
        /// </summary>
        public string SourceName { get; protected set; }

        /// <summary>
        /// Clients the module sends its operations to.
        /// </summary>
        public List<ClientType> SupportClientList { get; } = new List<ClientType>();

        /// <summary>
        /// Text to show and speak after the last ProcessSemantic, such as the reason of a failure;
        /// empty when there is none.
        /// </summary>
        public string ResponseText { get; set; }

        /// <summary>
        /// Handles a semantic of the given service: PROCESS_NONE leaves it to the next module,
        /// PROCESS_ASYNC reports the end later through COGNITION_END.
        /// </summary>
        public abstract ProcessResult ProcessSemantic(ServiceType type, string semantic, string text, object data);
    }
}
