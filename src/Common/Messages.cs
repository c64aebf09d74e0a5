using System;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Why a message's wait ended: the client replied, or no reply came in time.
    /// </summary>
    public enum MsgFinishReason
    {
        REASON_COMPLETED = 0,
        REASON_TIMEOUT
    }

    public enum MessageNotify
    {
        ClientConnected = 0,
        ClientDisconnect
    }

    /// <summary>
    /// Called once per sent message: with the client's reply text, or on time-out.
    /// </summary>
    public delegate void MessageCallback(MsgFinishReason reason, string msg);

    /// <summary>
    /// Typed content of a message. ContentType travels with it, so the receiver turns Content
    /// back into that type.
    /// </summary>
    public class ContentData
    {
        public string Name { get; set; }
        public object Content { get; set; }
        public Type ContentType { get; set; }
        public bool UnSerializable { get; set; }
        public bool CommandResult { get; set; }
    }

    /// <summary>
    /// Message from the service to a client.
    /// </summary>
    public class ServiceMessage
    {
        public string Msg { get; set; }
        public string Command { get; set; }
        public ContentData Content { get; set; }
    }

    /// <summary>
    /// Message from a client to the service, the same shape as ServiceMessage.
    /// </summary>
    public class ClientMessage
    {
        public string Msg { get; set; }
        public string Command { get; set; }
        public ContentData Content { get; set; }
    }

    public class DialogData
    {
        public bool IsASR { get; set; }
        public string Text { get; set; }
        public bool IsMulti { get; set; }
        public bool IsFinished { get; set; }
    }

    /// <summary>
    /// Upgrader to start, and its arguments.
    /// </summary>
    public class UpgradeServiceData
    {
        public string FilePath { get; set; }
        public string Parameter { get; set; }
    }
}
