using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Evritra.Voice.AssistantService;
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.Voice.Tests
{
    /// <summary>
    /// One data folder, registry and message port for the whole run, as the service has one.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "lvad-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly int Port;
        public static readonly string HotKeyFifo = Path.Combine(DataFolder, "hotkey.fifo");

        static TestEnvironment()
        {
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(DataFolder, "registry"));
            Environment.SetEnvironmentVariable("HOME", DataFolder);
            Environment.SetEnvironmentVariable("NATIVEHELPER_FIFO", HotKeyFifo);
            // A zone with daylight-saving time, so times that cross it are seen.
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            TimeZoneInfo.ClearCachedData();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            File.WriteAllText(Path.Combine(DataFolder, "LVAD.ini"), "[message]\nhost=localhost\nport=" + Port
                + "\n[voice]\nenabled=1\ncomponents=15\nendpoint=cn\nlanguage=zh-CN\nservertype=prod\nendpointlist=zh-CN:中文|en-US:English\n");
            NativeWrapper.InitNativeConfig(DataFolder, "LVAD", LogLevel.Debug, "test");
        }
    }

    /// <summary>
    /// A client program of the message server: names itself, then reads what the service sends.
    /// </summary>
    public sealed class TestClient : IDisposable
    {
        private readonly TcpClient _tcp;
        private readonly StreamWriter _writer;
        private readonly BlockingCollection<JObject> _received = new BlockingCollection<JObject>();

        private TestClient(string clientType)
        {
            _tcp = new TcpClient("localhost", TestEnvironment.Port);
            var stream = _tcp.GetStream();
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(stream, Encoding.UTF8);
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        _received.Add(JObject.Parse(line));
                    }
                }
                catch (Exception)
                {
                }
                _received.CompleteAdding();
            }) { IsBackground = true }.Start();
            _writer.WriteLine(new JObject { { "ClientType", clientType } }.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Connects and returns once the server has announced the client.
        /// </summary>
        public static TestClient Connect(ClientType type)
        {
            var connected = new ManualResetEventSlim();
            Action<MessageNotify, ClientType, object, int> handler = (n, t, o, i) =>
            {
                if (n == MessageNotify.ClientConnected && t == type)
                {
                    connected.Set();
                }
            };
            ServerMessageController.Instance.NotifyEvent += handler;
            var client = new TestClient(type.ToString());
            bool ok = connected.Wait(5000);
            ServerMessageController.Instance.NotifyEvent -= handler;
            if (!ok)
            {
                throw new TimeoutException(type + " was not announced");
            }
            return client;
        }

        /// <summary>
        /// Drops what was received so far.
        /// </summary>
        public void Drain()
        {
            while (_received.TryTake(out _))
            {
            }
        }

        /// <summary>
        /// The message text of a received line, parsed.
        /// </summary>
        public static JObject Message(JObject line)
        {
            return JObject.Parse(line["Message"].ToString());
        }

        public void Send(ushort serialnum, string message, bool reply = false)
        {
            var line = new JObject { { "Serialnum", serialnum }, { "Message", message } };
            if (reply)
            {
                line.Add("Reply", true);
            }
            _writer.WriteLine(line.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// The next received line whose message contains the text; null when none comes in time.
        /// </summary>
        public JObject WaitFor(string text, int timeoutMs = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < end)
            {
                if (_received.TryTake(out var line, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero)
                    && line["Message"].ToString().Contains(text))
                {
                    return line;
                }
            }
            return null;
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }

    /// <summary>
    /// The running service, as the ServiceBase starts it, with a client of every type connected.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        private readonly Dictionary<ClientType, TestClient> _clients = new Dictionary<ClientType, TestClient>();

        public ServiceFixture()
        {
            WinServiceController.Instance.Initial(null, TestEnvironment.DataFolder);
            VoiceServiceController.Instance.Initial();
            foreach (ClientType type in Enum.GetValues(typeof(ClientType)))
            {
                _clients[type] = TestClient.Connect(type);
            }
        }

        public TestClient this[ClientType type]
        {
            get { return _clients[type]; }
        }

        /// <summary>
        /// Waits for what is under way, then drops what every client received, so a test reads
        /// only what it causes.
        /// </summary>
        public void Drain()
        {
            Thread.Sleep(300);
            foreach (var client in _clients.Values)
            {
                client.Drain();
            }
        }

        public void Dispose()
        {
            foreach (var client in _clients.Values)
            {
                client.Dispose();
            }
            VoiceServiceController.Instance.Uninitial();
            WinServiceController.Instance.Uninitial();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    /// <summary>
    /// What the service writes to its log from a mark on; the refusals are seen there.
    /// </summary>
    public static class ServiceLog
    {
        public static long Mark()
        {
            return new FileInfo(Logger.Instance.LogFile).Length;
        }

        public static bool WaitFor(long mark, string text, int timeoutMs = 3000)
        {
            return SpinWait.SpinUntil(() => Since(mark).Contains(text), timeoutMs);
        }

        public static string Since(long mark)
        {
            using (var stream = new FileStream(Logger.Instance.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Plays the engine's own part through the VoiceCore stand-in's extra export.
    /// </summary>
    public static class Engine
    {
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern void RaiseEngineEvent(int evt, string message, int value);

        public static void Raise(RecognizeEventType evt, string message = null, int value = 0)
        {
            RaiseEngineEvent((int)evt, message, value);
        }
    }
}
