/*
 * Builds dialog messages and broadcasts each one to every client type in a list that the private
 * constructor fills with ClientType.PA only. The four AddDialog overloads all end in the (service,
 * JToken) overload. The forms without a service name supply "dialog", and the string forms turn
 * the text into a JToken first; that overload then has MessageAssembler build the message text.
 * AddDialogV2 instead fills a DialogData, wraps it in a ContentData and a ServiceMessage under the
 * Cognition_AddDialog command, and serialises it with Json.NET. Every entry point returns false
 * without sending on null or empty input, and returns true after the sends.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Evritra.Voice.AssistantService
{
    class DialogManager
    {
        /// <summary>
        /// Double-checked creation: the unlocked test skips the lock once the instance exists, and
        /// the second test inside the lock stops two threads that both saw null from each building
        /// an instance.
        /// </summary>
        public static DialogManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new DialogManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        private DialogManager()
        {
            _clientList = new List<ClientType>();
            _clientList.Add(ClientType.PA);
        }

        public bool AddDialog(string text, bool isASR = false, bool isMultiRound = false, bool isFinished = true)
        {
            return AddDialog("dialog", text, isASR, isMultiRound, isFinished);
        }

        /// <summary>
        /// Empty or null text is rejected here, so from this path the JToken overload never
        /// receives null.
        /// </summary>
        public bool AddDialog(string service, string text, bool isASR = false, bool isMultiRound = false, bool isFinished = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Putting the string into a JObject and reading it back turns it into a JToken string
            // value for the overload that takes a JToken.
            JObject data = new JObject
            {
                { "text", text }
            };
            return AddDialog(service, data["text"], isASR, isMultiRound, isFinished);
        }

        public bool AddDialog(JToken text, bool isASR = false, bool isMultiRound = false, bool isFinished = true)
        {
            return AddDialog("dialog", text, isASR, isMultiRound, isFinished);
        }

        /// <summary>
        /// Returns true whenever text is non-null, because the results of the SendMessage calls are
        /// not checked.
        /// </summary>
        public bool AddDialog(string service, JToken text, bool isASR = false, bool isMultiRound = false, bool isFinished = true)
        {
            if (text == null)
            {
                return false;
            }
            string msg = MessageAssembler.AddDialog(service, text, isASR, isMultiRound, isFinished);

            foreach (ClientType type in _clientList)
            {
                ServerMessageController.Instance.SendMessage(msg, type, null, true, null);
            }

            return true;
        }

        public bool AddDialogV2(string text, bool isASR = false, bool isMultiRound = false, bool isFinished = true)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            DialogData data = new DialogData();
            data.IsASR = isASR;
            data.Text = text;
            data.IsMulti = isMultiRound;
            data.IsFinished = isFinished;
            return AddDialogV2(data);
        }

        public bool AddDialogV2(DialogData data)
        {
            if (data == null)
            {
                return false;
            }
            ContentData contentData = new ContentData();
            contentData.Name = "Cognition_AddDialog";
            contentData.Content = data;
            contentData.ContentType = typeof(DialogData);

            ServiceMessage message = new ServiceMessage();
            message.Msg = "Cognition";
            message.Command = "Cognition_AddDialog";
            message.Content = contentData;

            // The whole ServiceMessage, including the nested ContentData and DialogData, is
            // serialised once, and the same string goes to every client type in the list.
            string msg = JsonConvert.SerializeObject(message);
            foreach (ClientType type in _clientList)
            {
                ServerMessageController.Instance.SendMessage(msg, type, null, true, null);
            }
            return true;
        }

        private static object _sLock = new object();
        private static DialogManager _sInstance;
        private List<ClientType> _clientList;
    }
}
