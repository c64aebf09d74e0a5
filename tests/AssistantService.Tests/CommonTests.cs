/*
 * Tests the message server's routing by client type, its reply callbacks and reply timeouts, and
 * its holding of messages for an absent client while that client's program is launched. Further
 * tests cover typed message content, profile values, the life-cycle marker, add-in manifests and
 * certificate checks. xUnit makes a new MessageServerTests instance for each test, so every test
 * gets a freshly initialised controller and stops it in Dispose.
 */
using System;
using System.IO;
using System.Threading;
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Evritra.Voice.Utilities.Addin;
using Newtonsoft.Json;
using Xunit;

namespace Evritra.Voice.Tests
{
    public class MessageServerTests : IDisposable
    {
        public MessageServerTests()
        {
            // Reading Port runs TestEnvironment's static constructor first, so the data folder,
            // LVAD.ini with this port and the native config exist before Initial reads them.
            Assert.True(TestEnvironment.Port > 0);
            Assert.True(ServerMessageController.Instance.Initial("Fn+Ctrl"));
        }

        public void Dispose()
        {
            ServerMessageController.Instance.Uninitial();
        }

        [Fact]
        public void ClientReceivesWhatIsSentToItsType()
        {
            using (var pa = TestClient.Connect(ClientType.PA))
            using (var voice = TestClient.Connect(ClientType.Voice))
            {
                Assert.True(ServerMessageController.Instance.SendMessage("hello PA", ClientType.PA, verify: true));
                Assert.NotNull(pa.WaitFor("hello PA"));
                // The short wait shows that a message goes only to clients of the named type, not
                // to every connected client.
                Assert.Null(voice.WaitFor("hello PA", 300));
            }
        }

        [Fact]
        public void ReplyCompletesTheCallbackAndSilenceTimesOut()
        {
            using (var assistant = TestClient.Connect(ClientType.Assistant))
            {
                var done = new ManualResetEventSlim();
                // Starts as timeout, so the completed check below passes only if the callback
                // really ran.
                MsgFinishReason reason = MsgFinishReason.REASON_TIMEOUT;
                string reply = null;
                ServerMessageController.Instance.SendMessage("question", ClientType.Assistant, (r, m) => { reason = r; reply = m; done.Set(); });
                var line = assistant.WaitFor("question");
                // The answer must carry the Serialnum the server gave the question and be marked
                // as a reply; that is how the server matches it to the callback.
                assistant.Send((ushort)line["Serialnum"], "answer", reply: true);
                Assert.True(done.Wait(2000));
                Assert.Equal(MsgFinishReason.REASON_COMPLETED, reason);
                Assert.Equal("answer", reply);

                // The event is reused. This message gets no answer, so its callback fires only
                // after ReplyTimeout, and the wait adds 2000 ms of margin.
                done.Reset();
                ServerMessageController.Instance.SendMessage("unanswered", ClientType.Assistant, (r, m) => { reason = r; done.Set(); });
                Assert.True(done.Wait(ServerMessageController.ReplyTimeout + 2000));
                Assert.Equal(MsgFinishReason.REASON_TIMEOUT, reason);
            }
        }

        [Fact]
        public void AbsentClientGetsHeldMessageOnlyWhileItsProgramStarts()
        {
            // The Subtitle program is set to /bin/touch and gets this path as its parameter, so
            // the file's appearance proves the launch happened.
            string launched = Path.Combine(TestEnvironment.DataFolder, "subtitle-launched");
            NativeWrapper.WriteProfile("clients", "Subtitle", "/bin/touch");
            // /bin/true exits without connecting, so a Voice message held for it is never
            // delivered.
            NativeWrapper.WriteProfile("clients", "Voice", "/bin/true");
            var expired = new ManualResetEventSlim();
            var unlaunched = new ManualResetEventSlim();
            // SendMessage returns false for an absent client even when the message is held. The
            // callback records only a timeout.
            Assert.False(ServerMessageController.Instance.SendMessage("expired", ClientType.Voice, (r, m) => { if (r == MsgFinishReason.REASON_TIMEOUT) expired.Set(); }, verify: true));

            Assert.False(ServerMessageController.Instance.SendMessage("dropped", ClientType.Subtitle, isNeedLaunch: false));
            Assert.False(ServerMessageController.Instance.SendIntensityMessage("level", ClientType.Subtitle));
            Assert.False(ServerMessageController.Instance.SendMessage("held", ClientType.Subtitle, parameter: launched, verify: true));
            Assert.True(SpinWait.SpinUntil(() => File.Exists(launched), 5000));
            // No launch program is written for PA here, so the message is not held and its
            // callback times out.
            Assert.False(ServerMessageController.Instance.SendMessage("unlaunched", ClientType.PA, (r, m) => { if (r == MsgFinishReason.REASON_TIMEOUT) unlaunched.Set(); }));
            Assert.True(unlaunched.Wait(ServerMessageController.ReplyTimeout + 2000));

            using (var subtitle = TestClient.Connect(ClientType.Subtitle))
            using (var pa = TestClient.Connect(ClientType.PA))
            {
                Assert.NotNull(subtitle.WaitFor("held"));
                Assert.Null(subtitle.WaitFor("dropped", 300));
                Assert.Null(pa.WaitFor("unlaunched", 300));
            }
            // The held Voice message waits out HoldTimeout and then ReplyTimeout before its
            // callback reports the timeout.
            Assert.True(expired.Wait(ServerMessageController.HoldTimeout + ServerMessageController.ReplyTimeout + 2000));
            using (var voice = TestClient.Connect(ClientType.Voice))
            {
                // Once the message has expired, a client connecting later does not receive it.
                Assert.Null(voice.WaitFor("expired", 300));
            }
        }

        [Fact]
        public void ClientMessageArrivesWithItsContentType()
        {
            ClientMessage received = null;
            var done = new ManualResetEventSlim();
            Action<ClientType, ClientMessage, ushort> handler = (t, m, n) => { received = m; done.Set(); };
            ServerMessageController.Instance.MessageEventV2 += handler;
            try
            {
                using (var assistant = TestClient.Connect(ClientType.Assistant))
                {
                    var message = new ClientMessage
                    {
                        Msg = "Others",
                        Command = "UpgradeLVAService",
                        Content = new ContentData { Content = new UpgradeServiceData { FilePath = "/tmp/up.exe", Parameter = "-q" }, ContentType = typeof(UpgradeServiceData) }
                    };
                    assistant.Send(7, JsonConvert.SerializeObject(message));
                    Assert.True(done.Wait(3000));
                }
            }
            finally
            {
                // Unsubscribing in finally keeps the singleton's event from holding this handler
                // when later tests run.
                ServerMessageController.Instance.MessageEventV2 -= handler;
            }
            var data = received.Content.Content as UpgradeServiceData;
            Assert.NotNull(data);
            Assert.Equal("/tmp/up.exe", data.FilePath);
            Assert.Equal("-q", data.Parameter);
        }
    }

    public class NativeConfigTests
    {
        [Fact]
        public void ProfileValuesWrittenAreReadBack()
        {
            // Forces TestEnvironment's setup, so profile calls work on the test's data folder.
            Assert.True(TestEnvironment.Port > 0);
            Assert.True(NativeWrapper.WriteProfile("tts", "currentid", "xfeng"));
            Assert.True(NativeWrapper.WriteProfile("tts", "currentid", "xjingf"));
            // The second write replaces the first value under the same key.
            Assert.Equal("xjingf", NativeWrapper.ReadProfile("tts", "currentid", 128));
            // The length limit truncates the value, so 3 yields only the first three characters.
            Assert.Equal("xji", NativeWrapper.ReadProfile("tts", "currentid", 3));
            Assert.Null(NativeWrapper.ReadProfile("tts", "absent", 128));
            // The port comes from LVAD.ini, which TestEnvironment wrote; eight characters hold any
            // port number.
            Assert.Equal(TestEnvironment.Port.ToString(), NativeWrapper.ReadProfile("message", "port", 8));
        }

        [Fact]
        public void LifeCycleMarkerAppearsAndGoes()
        {
            string marker = Path.Combine(TestEnvironment.DataFolder, "LVAD_running_sign");
            // Creating the named event makes a marker file in the data folder, and releasing it
            // removes that file.
            Assert.True(NativeWrapper.CreateLifeCycleEvent("Global\\LVAD_running_sign", false));
            Assert.True(File.Exists(marker));
            NativeWrapper.ReleaseLifeCycleEvent();
            Assert.False(File.Exists(marker));
        }

        [Fact]
        public void AddinManifestIsRead()
        {
            string folder = Path.Combine(AddinConfigUtil.AddinsFolder, "Notes");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "AddinManifest.xml");
            File.WriteAllText(path, "<AddinManifest><Name>Notes</Name><Version>2.0</Version>"
                + "<Applications><Application Name=\"NotesHost\" IsElevated=\"true\" /></Applications>"
                + "<EventSubscriptions><EventSubscription Key=\"-exit\" /></EventSubscriptions></AddinManifest>");
            var manifest = AddinManifest.LoadFromAddinManifest(path);
            Assert.Equal("Notes", manifest.Name);
            Assert.Equal("2.0", manifest.Version);
            Assert.Equal("NotesHost", manifest.Applications[0].Name);
            Assert.True(manifest.Applications[0].IsElevated);
            Assert.Equal("-exit", manifest.EventSubscriptions[0].Key);
            // A missing manifest yields null rather than an exception.
            Assert.Null(AddinManifest.LoadFromAddinManifest(Path.Combine(folder, "missing.xml")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void UnsignedFileFailsCertificateValidation()
        {
            // The test assembly is unsigned, so it fails validation; a missing file also returns
            // false instead of throwing.
            Assert.False(CertificateValidator.Instance.CertificateValidate(typeof(NativeWrapper).Assembly.Location));
            Assert.False(CertificateValidator.Instance.CertificateValidate(Path.Combine(TestEnvironment.DataFolder, "missing.exe")));
        }
    }
}
