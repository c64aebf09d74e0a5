/*
 * Builds the compact lower-case JSON messages for dialog lines, client operations, account time
 * answers and cognition statuses. Each public method fills a content object with its own keys and
 * passes it to Build, which wraps it with the command and service names. Operation then adds two
 * flags at the top level, beside the three keys. Every result is written without indentation or
 * line breaks.
 */
using Evritra.Voice.Common;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.Message
{
    /// <summary>
    /// Builds the older lower-case message text {"command":...,"service":...,"content":{...}},
    /// the same shape the clients answer with.
    /// </summary>
    public static class MessageAssembler
    {
        /// <summary>
        /// Keys are added in this order, so the serialised text reads command, service, then
        /// content.
        /// </summary>
        private static JObject Build(string command, string service, JToken content)
        {
            return new JObject
            {
                { "command", command },
                { "service", service },
                { "content", content }
            };
        }

        /// <summary>
        /// Text is taken as a JToken, so a plain string or any ready JSON value sits under text
        /// unchanged; the service name is the caller's, so one dialog line can be sent under
        /// different services.
        /// </summary>
        public static string AddDialog(string service, JToken text, bool isASR, bool isMultiRound, bool isFinished)
        {
            JObject content = new JObject
            {
                { "text", text },
                { "isasr", isASR },
                { "ismultiround", isMultiRound },
                { "isfinished", isFinished }
            };
            return Build("add_dialog", service, content).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// An operation for a client to carry out; isVoiceQuery tells that a spoken request led
        /// to it, isCard that it is shown as a card.
        /// </summary>
        public static string Operation(string command, string service, JObject content, bool isVoiceQuery = true, bool isCard = false)
        {
            // The flags go beside command, service and content rather than inside content, so a
            // client reads them from the top of the message; with the defaults a call yields
            // isvoicequery true and iscard false.
            JObject message = Build(command, service, content);
            message.Add("isvoicequery", isVoiceQuery);
            message.Add("iscard", isCard);
            return message.ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string AvailableTimeResponse(string type, string availableTime, string message)
        {
            JObject content = new JObject
            {
                { "availabletime", availableTime },
                { "message", message }
            };
            // The caller's type becomes the command, and the service is always account.
            return Build(type, "account", content).ToString(Newtonsoft.Json.Formatting.None);
        }

        public static string EngineCognitionStatus(CognitionStatusContent status)
        {
            // The status enum is sent as its number, not its name, which is what a client matches
            // on.
            JObject content = new JObject
            {
                { "status", (int)status.Status },
                { "errorcode", status.ErrorCode },
                { "source", status.Source },
                { "intensity", status.Intensity },
                { "result", status.Result }
            };
            // Command engine_status under service cognition, whatever the status value.
            return Build("engine_status", "cognition", content).ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
