/*
 * Runs a line-based JSON message server that carries text between the service and its client
 * programs, grouped by client type. Initial starts a background accept thread, and each accepted
 * connection gets its own thread in ServeClient. That thread reads the client's type, delivers
 * messages held for it, announces it through NotifyEvent and then passes each later line to
 * OnClientLine. SendMessage writes to connected clients; when none is connected it may launch the
 * client program and hold the message until the client connects or the hold timer fires. Replies
 * are matched to senders by a wrapping 16-bit serial number in _pendingReplies, whose timers
 * complete unanswered messages as time-outs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Evritra.Voice.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.Voice.Message
{
    /// <summary>
    /// The message server the client programs talk to: TCP on the loopback address and port named
    /// in the profile ([message] host, port), one UTF-8 JSON object per line. A client's first
    /// line names it ({"ClientType":"Assistant"}); after that both sides send
    /// {"Serialnum":n,"Message":"text"}, and a client answers a message with
    /// {"Serialnum":n,"Reply":true,"Message":"text"}.
    /// </summary>
    public class ServerMessageController
    {
        private static readonly string ClassName = typeof(ServerMessageController).Name;
        private static ServerMessageController _sInstance = null;
        private static readonly object _sLock = new object();

        /// <summary>
        /// How long a sent message waits for the client's reply before its callback gets
        /// REASON_TIMEOUT.
        /// </summary>
        public const int ReplyTimeout = 3000;

        /// <summary>
        /// How long messages are held for a client whose program was started; then they are dropped.
        /// </summary>
        public const int HoldTimeout = 10000;

        /// <summary>
        /// Raised for every non-reply line a client sends, with the raw message text and the
        /// client's serial number (0 when the line has none).
        /// </summary>
        public event Action<ClientType, string, ushort> MessageEvent;
        /// <summary>
        /// Raised after MessageEvent, only when the text also parses as a ClientMessage with a
        /// non-null Msg.
        /// </summary>
        public event Action<ClientType, ClientMessage, ushort> MessageEventV2;
        /// <summary>
        /// Raised with ClientConnected after a client's held messages are written and with
        /// ClientDisconnect when its connection ends; the object and int arguments are always null
        /// and 0 here.
        /// </summary>
        public event Action<MessageNotify, ClientType, object, int> NotifyEvent;

        /// <summary>
        /// One accepted connection; several threads may write to it at once, so Write locks on the
        /// Client object itself.
        /// </summary>
        private class Client
        {
            public ClientType Type;
            public TcpClient Tcp;
            public StreamWriter Writer;
        }

        private class HeldMessage
        {
            public ushort Serialnum;
            public string Message;
            public MessageCallback Callback;
        }

        /// <summary>
        /// Guards _clients, _heldMessages, _pendingReplies, _listener and _serialnum; Monitor locks
        /// are reentrant, so WaitForReply can be called while it is held.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<Client> _clients = new List<Client>();
        /// <summary>
        /// An entry for a type means its program was launched and has not yet connected; while the
        /// entry exists, SendMessage appends to it and does not launch a second copy.
        /// </summary>
        private readonly Dictionary<ClientType, Tuple<List<HeldMessage>, Timer>> _heldMessages = new Dictionary<ClientType, Tuple<List<HeldMessage>, Timer>>();
        /// <summary>
        /// Keyed by serial number; whichever comes first, the client's reply or the timer, removes
        /// the entry and calls the callback.
        /// </summary>
        private readonly Dictionary<ushort, Tuple<MessageCallback, Timer>> _pendingReplies = new Dictionary<ushort, Tuple<MessageCallback, Timer>>();
        private TcpListener _listener;
        /// <summary>
        /// One counter for all client types; starting from 0, the first message gets 1.
        /// </summary>
        private ushort _serialnum;
        private string _hwKeyName;

        private ServerMessageController()
        {
        }

        /// <summary>
        /// Created lazily with a double-checked lock, so concurrent first calls still share one
        /// instance.
        /// </summary>
        public static ServerMessageController Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new ServerMessageController();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Starts listening; hwKeyName is the voice key's name told to the assistant client.
        /// </summary>
        public bool Initial(string hwKeyName)
        {
            Logger.Instance.Info(ClassName, "Initial", "Begin, hwKeyName={0}", hwKeyName);
            _hwKeyName = hwKeyName;
            try
            {
                string host = NativeWrapper.ReadProfile("message", "host", 64);
                int port = int.Parse(NativeWrapper.ReadProfile("message", "port", 8));
                // With no host in the profile the listener binds to loopback; otherwise it binds
                // to the first IPv4 address the name resolves to. A missing or non-numeric port
                // makes int.Parse throw, and Initial then returns false.
                IPAddress address = string.IsNullOrEmpty(host) ? IPAddress.Loopback : Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                var listener = new TcpListener(address, port);
                listener.Start();
                _listener = listener;
                // A background thread, so it does not keep the process alive; it ends when
                // Uninitial stops the listener.
                new Thread(() => AcceptClients(listener)) { IsBackground = true, Name = ClassName }.Start();
                Logger.Instance.Info(ClassName, "Initial", "End, listening on {0}", listener.LocalEndpoint);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "Initial", "Exception={0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops listening, closes every client and drops held and pending messages.
        /// </summary>
        public void Uninitial()
        {
            Logger.Instance.Info(ClassName, "Uninitial", "Begin");
            List<Client> clients;
            lock (_lock)
            {
                _listener?.Stop();
                _listener = null;
                // Copies the list so the sockets can be closed outside the lock; each client's
                // reader thread then sees its connection end, finds itself already removed and
                // raises no disconnect event.
                clients = _clients.ToList();
                _clients.Clear();
                foreach (var held in _heldMessages.Values)
                {
                    // Disposing the timers means held messages are not dropped later and pending
                    // callbacks are never called.
                    held.Item2.Dispose();
                }
                _heldMessages.Clear();
                foreach (var pending in _pendingReplies.Values)
                {
                    pending.Item2.Dispose();
                }
                _pendingReplies.Clear();
            }
            foreach (var client in clients)
            {
                client.Tcp.Close();
            }
            Logger.Instance.Info(ClassName, "Uninitial", "End");
        }

        /// <summary>
        /// Sends to every connected client of the type. When none is connected: with isNeedLaunch
        /// the client program named in the profile ([clients] &lt;type&gt;=&lt;path&gt;) is started with
        /// parameter as its arguments and the message is held until the client connects, at most
        /// HoldTimeout; with no program started, or without isNeedLaunch, the message is dropped
        /// and false is returned. With verify, true means the message reached a connected client.
        /// The callback gets the client's reply, or REASON_TIMEOUT, also for a dropped message.
        /// </summary>
        public bool SendMessage(string message, ClientType type, MessageCallback callback = null, bool isNeedLaunch = true, string parameter = null, bool verify = false)
        {
            List<Client> targets;
            ushort serialnum;
            lock (_lock)
            {
                serialnum = NextSerialnum();
                targets = _clients.Where(c => c.Type == type).ToList();
                if (targets.Count == 0)
                {
                    Tuple<List<HeldMessage>, Timer> held = null;
                    // The && chain short-circuits. Without isNeedLaunch, or once stopped, held
                    // stays null and the message is dropped even if an earlier launch is pending.
                    // If an entry exists, TryGetValue returns it and no launch happens. If none
                    // exists and the launch fails, held stays null.
                    if (isNeedLaunch && _listener != null && !_heldMessages.TryGetValue(type, out held) && LaunchClient(type, parameter))
                    {
                        held = Tuple.Create(new List<HeldMessage>(), new Timer(_ => DropHeldMessages(type), null, HoldTimeout, Timeout.Infinite));
                        _heldMessages[type] = held;
                    }
                    if (held == null)
                    {
                        Logger.Instance.Info(ClassName, "SendMessage", "{0} is not connected, message {1} dropped", type, serialnum);
                        if (callback != null)
                        {
                            // A dropped message still gets its callback, with REASON_TIMEOUT after
                            // ReplyTimeout.
                            WaitForReply(serialnum, callback);
                        }
                        return false;
                    }
                    held.Item1.Add(new HeldMessage { Serialnum = serialnum, Message = message, Callback = callback });
                    Logger.Instance.Info(ClassName, "SendMessage", "{0} is not connected, message {1} held", type, serialnum);
                    // A held message has not been delivered yet, so it counts as sent only when
                    // the caller did not ask to verify.
                    return !verify;
                }
            }
            if (callback != null)
            {
                // Registered before writing, so a reply that arrives at once finds its pending
                // entry.
                WaitForReply(serialnum, callback);
            }
            bool sent = false;
            foreach (var client in targets)
            {
                // True when the write to at least one matching client succeeded; a failed write
                // does not remove the client.
                sent |= Write(client, serialnum, message);
            }
            return sent;
        }

        /// <summary>
        /// Sends a sound level to the connected clients of the type; never launches or holds.
        /// </summary>
        public bool SendIntensityMessage(string message, ClientType type)
        {
            List<Client> targets;
            ushort serialnum;
            lock (_lock)
            {
                // A serial number is used up, but no reply is awaited for a sound level.
                serialnum = NextSerialnum();
                targets = _clients.Where(c => c.Type == type).ToList();
            }
            bool sent = false;
            foreach (var client in targets)
            {
                sent |= Write(client, serialnum, message);
            }
            return sent;
        }

        /// <summary>
        /// Tells the assistant client that the voice key was pressed.
        /// </summary>
        public bool SendHotKeyMessage()
        {
            Logger.Instance.Info(ClassName, "SendHotKeyMessage", "hwKeyName={0}", _hwKeyName);
            return SendMessage(AssistantMessage("HotKey_Pressed"), ClientType.Assistant);
        }

        /// <summary>
        /// Tells the assistant client that the service started, with the voice key's name.
        /// </summary>
        public bool SendServiceStartEventToPresenter(bool isNeedLaunch)
        {
            return SendMessage(AssistantMessage("ServiceStart"), ClientType.Assistant, null, isNeedLaunch);
        }

        /// <summary>
        /// Both assistant commands carry the voice key's name as content; the same message shape is
        /// sent for the key press and for service start.
        /// </summary>
        private string AssistantMessage(string command)
        {
            var message = new ServiceMessage
            {
                Msg = "Others",
                Command = command,
                Content = new ContentData { Name = "HotKey_Name", Content = _hwKeyName, ContentType = typeof(string), UnSerializable = true }
            };
            return JsonConvert.SerializeObject(message);
        }

        private ushort NextSerialnum()
        {
            // Wraps from 65535 to 1 and skips 0, which OnClientLine uses for a line without
            // Serialnum.
            _serialnum = (ushort)(_serialnum == ushort.MaxValue ? 1 : _serialnum + 1);
            return _serialnum;
        }

        private bool LaunchClient(ClientType type, string parameter)
        {
            string program = NativeWrapper.ReadProfile("clients", type.ToString(), 260);
            if (string.IsNullOrEmpty(program))
            {
                Logger.Instance.Warn(ClassName, "LaunchClient", "No program configured for {0}", type);
                return false;
            }
            // Reports whether the launch succeeded; SendMessage holds messages for the client only
            // when it did.
            return NativeWrapper.LaunchAppInUser(program, parameter, false);
        }

        /// <summary>
        /// Drops what is held for a client that did not connect in time; callbacks get
        /// REASON_TIMEOUT after the reply time-out, as for an unanswered message.
        /// </summary>
        private void DropHeldMessages(ClientType type)
        {
            // Races with ServeClient for the same entry; whichever takes the lock first removes
            // it, and the other finds nothing, so held messages are either delivered or dropped,
            // never both.
            lock (_lock)
            {
                if (!_heldMessages.TryGetValue(type, out var held))
                {
                    return;
                }
                _heldMessages.Remove(type);
                held.Item2.Dispose();
                Logger.Instance.Info(ClassName, "DropHeldMessages", "{0} did not connect, {1} messages dropped", type, held.Item1.Count);
                foreach (var message in held.Item1.Where(m => m.Callback != null))
                {
                    // Callbacks of dropped messages get REASON_TIMEOUT a further ReplyTimeout
                    // later, so about 13 seconds after the hold began.
                    WaitForReply(message.Serialnum, message.Callback);
                }
            }
        }

        private void WaitForReply(ushort serialnum, MessageCallback callback)
        {
            lock (_lock)
            {
                var timer = new Timer(_ => CompleteReply(serialnum, MsgFinishReason.REASON_TIMEOUT, null), null, ReplyTimeout, Timeout.Infinite);
                _pendingReplies[serialnum] = Tuple.Create(callback, timer);
            }
        }

        /// <summary>
        /// Calls back at most once per message: the first reply or the time-out wins.
        /// </summary>
        private void CompleteReply(ushort serialnum, MsgFinishReason reason, string text)
        {
            Tuple<MessageCallback, Timer> pending;
            lock (_lock)
            {
                // Only the first caller finds the entry, which gives the at-most-once guarantee.
                if (!_pendingReplies.TryGetValue(serialnum, out pending))
                {
                    return;
                }
                _pendingReplies.Remove(serialnum);
            }
            pending.Item2.Dispose();
            try
            {
                // Called outside the lock, so a slow callback does not block other threads. Its
                // exceptions are logged, so they cannot end a timer or reader thread.
                pending.Item1(reason, text);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "CompleteReply", "Exception={0}", ex.Message);
            }
        }

        private bool Write(Client client, ushort serialnum, string message)
        {
            var line = new JObject { { "Serialnum", serialnum }, { "Message", message } };
            try
            {
                // Keeps lines from concurrent senders from interleaving; AutoFlush puts each line
                // on the socket at once.
                lock (client)
                {
                    client.Writer.WriteLine(line.ToString(Formatting.None));
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "Write", "{0}: {1}", client.Type, ex.Message);
                return false;
            }
        }

        private void AcceptClients(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    // Throws once Uninitial stops the listener, which ends the loop.
                    TcpClient tcp = listener.AcceptTcpClient();
                    new Thread(() => ServeClient(tcp)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info(ClassName, "AcceptClients", "Stopped: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads one client: its name, then its messages and replies until it goes. Held messages
        /// are delivered before the client is announced.
        /// </summary>
        private void ServeClient(TcpClient tcp)
        {
            Client client = null;
            try
            {
                var stream = tcp.GetStream();
                var reader = new StreamReader(stream, new UTF8Encoding(false));
                // A connection that closes before its first line reads as {}, which has no
                // ClientType and is rejected.
                var hello = JObject.Parse(reader.ReadLine() ?? "{}");
                // Enum.TryParse also accepts numeric strings such as "42", so IsDefined rejects
                // numbers that match no member.
                if (!Enum.TryParse(hello["ClientType"]?.ToString(), out ClientType type) || !Enum.IsDefined(typeof(ClientType), type))
                {
                    Logger.Instance.Warn(ClassName, "ServeClient", "Unknown client: {0}", hello);
                    tcp.Close();
                    return;
                }
                client = new Client { Type = type, Tcp = tcp, Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" } };
                Tuple<List<HeldMessage>, Timer> held;
                lock (_lock)
                {
                    // A client that finishes its hello after Uninitial is closed instead of
                    // registered.
                    if (_listener == null)
                    {
                        tcp.Close();
                        return;
                    }
                    _clients.Add(client);
                    _heldMessages.TryGetValue(type, out held);
                    _heldMessages.Remove(type);
                    // Taking the entry and disposing its timer under the lock stops
                    // DropHeldMessages from dropping messages that are about to be delivered.
                    held?.Item2.Dispose();
                }
                Logger.Instance.Info(ClassName, "ServeClient", "{0} connected", type);
                // Held messages go out in the order they were sent, each with its pending reply
                // registered first, and before ClientConnected is raised.
                foreach (var message in held?.Item1 ?? new List<HeldMessage>())
                {
                    if (message.Callback != null)
                    {
                        WaitForReply(message.Serialnum, message.Callback);
                    }
                    Write(client, message.Serialnum, message.Message);
                }
                NotifyEvent?.Invoke(MessageNotify.ClientConnected, type, null, 0);

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    OnClientLine(type, line);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Info(ClassName, "ServeClient", "{0}: {1}", client?.Type, ex.Message);
            }
            if (client == null)
            {
                return;
            }
            bool wasConnected;
            lock (_lock)
            {
                // False when Uninitial already removed the client; the disconnect event is then
                // not raised.
                wasConnected = _clients.Remove(client);
            }
            tcp.Close();
            Logger.Instance.Info(ClassName, "ServeClient", "{0} disconnected", client.Type);
            if (wasConnected)
            {
                NotifyEvent?.Invoke(MessageNotify.ClientDisconnect, client.Type, null, 0);
            }
        }

        private void OnClientLine(ClientType type, string line)
        {
            try
            {
                var json = JObject.Parse(line);
                // A line without Serialnum counts as serial number 0. Invalid JSON, or a number
                // that does not fit a ushort, throws; the line is logged and skipped and the
                // connection stays open.
                ushort serialnum = json["Serialnum"]?.ToObject<ushort>() ?? 0;
                string text = json["Message"]?.ToString();
                // A reply completes the matching pending callback and raises no message events; a
                // reply with no pending entry is ignored.
                if (json["Reply"]?.ToObject<bool>() == true)
                {
                    CompleteReply(serialnum, MsgFinishReason.REASON_COMPLETED, text);
                    return;
                }
                MessageEvent?.Invoke(type, text, serialnum);
                ClientMessage message = ToClientMessage(text);
                if (message != null)
                {
                    MessageEventV2?.Invoke(type, message, serialnum);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "OnClientLine", "{0}: {1}", type, ex.Message);
            }
        }

        /// <summary>
        /// Null when the text is not a ClientMessage. Content.Content is turned into
        /// Content.ContentType.
        /// </summary>
        private static ClientMessage ToClientMessage(string text)
        {
            try
            {
                var message = JsonConvert.DeserializeObject<ClientMessage>(text);
                if (message?.Msg == null)
                {
                    return null;
                }
                ContentData content = message.Content;
                // Converted only when the deserialized value is not already of ContentType, for
                // example a JSON number read as a long when ContentType is int.
                if (content?.Content != null && content.ContentType != null && !content.ContentType.IsInstanceOfType(content.Content))
                {
                    content.Content = JToken.FromObject(content.Content).ToObject(content.ContentType);
                }
                return message;
            }
            catch (Exception)
            {
                // Any parse or conversion failure means the text is not a ClientMessage, so
                // MessageEventV2 is not raised.
                return null;
            }
        }
    }
}
