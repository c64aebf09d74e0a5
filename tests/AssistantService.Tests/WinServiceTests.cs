/*
 * Tests for the Windows-service side: what start and stop do to the Run value, add-in folders and
 * the hot key name; wake-on-voice through a FIFO; and how the service answers assistant clients,
 * add-in launches, hot keys, session and power events. WinServiceStartStopTests starts and stops
 * the controller itself, while WinServiceClientTests talks to the shared running service through
 * the fixture. Most checks read the service log: ServiceLog.Mark takes a position, and WaitFor and
 * Since then look only at lines written after it, so each mark is taken just before the action it
 * checks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Evritra.Voice.AssistantService;
using Evritra.Voice.Common;
using Evritra.Voice.Utilities.Addin;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace Evritra.Voice.Tests
{
    public class WinServiceStartStopTests
    {
        private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [Fact]
        public void StartSetsTheRunValueAndStopKeepsOnlyTheManifestVersion()
        {
            Assert.True(TestEnvironment.Port > 0);
            // The add-in has folders for versions 1.0 and 2.0 while its manifest names 2.0; after
            // a stop only 2.0 should remain.
            string addin = Path.Combine(AddinConfigUtil.AddinsFolder, "Cleanup");
            Directory.CreateDirectory(Path.Combine(addin, "1.0"));
            Directory.CreateDirectory(Path.Combine(addin, "2.0"));
            File.WriteAllText(Path.Combine(addin, "AddinManifest.xml"), "<AddinManifest><Name>Cleanup</Name><Version>2.0</Version></AddinManifest>");
            using (var run = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                // DeleteValue with false does not throw when LVAD is absent, so the first start
                // begins without a Run value.
                run.DeleteValue("LVAD", false);
            }

            // Start loads the hot key name "Fn+Ctrl", and stop clears it again.
            WinServiceController.Instance.Initial(null, TestEnvironment.DataFolder);
            Assert.Equal("Fn+Ctrl", HotKeyManagerNative.Instance.HWKey_Name);
            WinServiceController.Instance.Uninitial();
            Assert.Null(HotKeyManagerNative.Instance.HWKey_Name);
            Assert.False(Directory.Exists(Path.Combine(addin, "1.0")));
            Assert.True(Directory.Exists(Path.Combine(addin, "2.0")));
            using (var run = Registry.LocalMachine.OpenSubKey(RunKey, true))
            {
                Assert.Equal("\"" + AppDomain.CurrentDomain.BaseDirectory + "StartupHelper.exe\" / startup_delay", run.GetValue("LVAD"));
                // Replacing the value with "kept" shows that a later start leaves an existing Run
                // value alone.
                run.SetValue("LVAD", "kept");
            }

            WinServiceController.Instance.Initial(null, TestEnvironment.DataFolder);
            WinServiceController.Instance.Uninitial();
            using (var run = Registry.LocalMachine.OpenSubKey(RunKey, true))
            {
                Assert.Equal("kept", run.GetValue("LVAD"));
                run.DeleteValue("LVAD");
            }
            Directory.Delete(addin, true);
        }

        [Fact]
        public void WakeOnVoiceChipWakesThePresenterUntilStop()
        {
            string fifo = Path.Combine(TestEnvironment.DataFolder, "wov.fifo");
            string presenter = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "GlobalPresenter.exe");
            string args = Path.Combine(TestEnvironment.DataFolder, "presenter-args");
            // A shell script stands in place of the presenter executable and writes its arguments
            // to a file, so the launch can be checked; chmod makes it runnable.
            File.WriteAllText(presenter, "#!/bin/sh\necho \"$@\" > " + args + "\n");
            Process.Start("chmod", "+x " + presenter).WaitForExit();
            // The environment variable points the service at the FIFO it listens on for chip
            // wake-ups.
            Environment.SetEnvironmentVariable("DEVICECONTROL_FIFO", fifo);
            // The mark is taken before the start so the availability line written during start is
            // found.
            long mark = ServiceLog.Mark();
            WinServiceController.Instance.Initial(null, TestEnvironment.DataFolder);
            try
            {
                Assert.True(ServiceLog.WaitFor(mark, "WoV chip state is available"));
                using (var assistant = TestClient.Connect(ClientType.Assistant))
                {
                    // With the FIFO configured, a connecting assistant is told the chip control is
                    // available.
                    Assert.True((bool)TestClient.Message(assistant.WaitFor("AIChipDeviceControl"))["Content"]["Content"]);
                }
                // Opening a FIFO for writing blocks until a reader has it open, which is why this
                // comes after the service reported the chip state as available.
                using (var wake = new StreamWriter(new FileStream(fifo, FileMode.Open, FileAccess.Write)))
                {
                    wake.Write("1\n");
                    wake.Flush();
                    // One "1" line launches the presenter with the argument "lva:aichip", checked
                    // by polling for up to 5 s.
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(args) && File.ReadAllText(args).Trim() == "lva:aichip", 5000));
                    // After the presenter is deleted, a second wake-up must fail to launch, and
                    // the log records that.
                    File.Delete(presenter);
                    wake.Write("1\n");
                }
                Assert.True(ServiceLog.WaitFor(mark, "LaunchAppInUser result is: False"));
            }
            finally
            {
                File.Delete(presenter);
                Environment.SetEnvironmentVariable("DEVICECONTROL_FIFO", null);
                mark = ServiceLog.Mark();
                WinServiceController.Instance.Uninitial();
            }
            // The log line shows that the listener ended during stop.
            Assert.Contains("ListenWoVChip End.", ServiceLog.Since(mark));
        }
    }

    [Collection("Service")]
    public class WinServiceClientTests
    {
        private readonly ServiceFixture _service;

        public WinServiceClientTests(ServiceFixture service)
        {
            _service = service;
            _service.Drain();
        }

        /// <summary>
        /// The content must be non-null, since its runtime type is sent as ContentType.
        /// </summary>
        private void SendFromAssistant(string msg, string command, object content)
        {
            var message = new ClientMessage
            {
                Msg = msg,
                Command = command,
                Content = new ContentData { Content = content, ContentType = content.GetType() }
            };
            _service[ClientType.Assistant].Send(1, JsonConvert.SerializeObject(message));
        }

        [Fact]
        public void VsiControlRequestsAreAnsweredWithTheirRefusals()
        {
            var assistant = _service[ClientType.Assistant];
            foreach (var name in new[] { "activation_select_hwkeyword", "activation_setting" })
            {
                // Both event names are answered with their event echoed and response "-1".
                SendFromAssistant("Others", "VsiControl", "{\"event\":\"" + name + "\"}");
                var content = TestClient.Message(assistant.WaitFor("VsiControl"))["Content"]["Content"].ToString();
                Assert.Contains("\"event\":\"" + name + "\"", content);
                Assert.Contains("\"response\":\"-1\"", content);
            }

            long mark = ServiceLog.Mark();
            // A request without an "event" field and one that is not JSON are only logged; the 500
            // ms check shows neither is answered.
            SendFromAssistant("Others", "VsiControl", "{\"name\":\"activation_setting\"}");
            SendFromAssistant("Others", "VsiControl", "not json");
            Assert.True(ServiceLog.WaitFor(mark, "Can't get event name"));
            Assert.True(ServiceLog.WaitFor(mark, "OnVsiControlMessage Exception"));
            Assert.Null(assistant.WaitFor("VsiControl", 500));
        }

        [Fact]
        public void UnsignedUpgraderIsNotStarted()
        {
            string started = Path.Combine(TestEnvironment.DataFolder, "upgrader-started");
            long mark = ServiceLog.Mark();
            SendFromAssistant("Others", "UpgradeLVAService", new UpgradeServiceData { FilePath = "/bin/touch", Parameter = started });
            Assert.True(ServiceLog.WaitFor(mark, "Signature verification failed, filePath=/bin/touch"));
            // The pause gives a wrongly started process time to create the marker file before its
            // absence is checked.
            Thread.Sleep(300);
            Assert.False(File.Exists(started));
        }

        [Fact]
        public void AddinLaunchStopsAtEachCheck()
        {
            // Each case passes one more check than the case before: a missing executable, then an
            // add-in that is not elevated, then one that is not trusted.
            var checks = new[]
            {
                Tuple.Create(new AddinLaunchParam { AddinExe = "/missing/addin.exe", IsElevated = true }, "no executable addin found"),
                Tuple.Create(new AddinLaunchParam { AddinExe = "/bin/touch", IsElevated = false, CreateNewIfNotRunning = true }, "the addin is not elevated"),
                Tuple.Create(new AddinLaunchParam { AddinExe = "/bin/touch", IsElevated = true, CreateNewIfNotRunning = true }, "the addin is not trusted")
            };
            foreach (var check in checks)
            {
                long mark = ServiceLog.Mark();
                SendFromAssistant("Addin", "Addin_Launch", check.Item1);
                Assert.True(ServiceLog.WaitFor(mark, check.Item2), check.Item2);
                // None of these cases may reach the line that starts the launch.
                Assert.DoesNotContain("Launch Addin;", ServiceLog.Since(mark));
            }
        }

        [Fact]
        public void AssistantConnectingGetsTheChipStateAndLeavingAsksAddinsToExit()
        {
            string version = Path.Combine(AddinConfigUtil.AddinsFolder, "Exiting", "3.1");
            Directory.CreateDirectory(version);
            File.WriteAllText(Path.Combine(version, "ExitingHost.exe"), "");
            // The manifest subscribes the add-in to "-EXIT", so it is asked to exit when the
            // assistant disconnects.
            File.WriteAllText(Path.Combine(AddinConfigUtil.AddinsFolder, "Exiting", "AddinManifest.xml"), "<AddinManifest><Name>Exiting</Name><Version>3.1</Version>"
                + "<Applications><Application Name=\"ExitingHost\" IsElevated=\"true\" /></Applications>"
                + "<EventSubscriptions><EventSubscription Key=\"-EXIT\" /></EventSubscriptions></AddinManifest>");
            try
            {
                long mark;
                using (var second = TestClient.Connect(ClientType.Assistant))
                {
                    var chip = TestClient.Message(second.WaitFor("AIChipDeviceControl"));
                    // Without the FIFO variable this connection is told the chip control is
                    // unavailable, and no ServiceStart follows within 200 ms.
                    Assert.False((bool)chip["Content"]["Content"]);
                    Assert.Null(second.WaitFor("ServiceStart", 200));
                    // The mark is taken before the using block disposes the connection, so the
                    // disconnect handling appears after it.
                    mark = ServiceLog.Mark();
                }
                Assert.True(ServiceLog.WaitFor(mark, "ExitingHost.exe"));
                // The exit request names the host executable and is then refused because the
                // add-in is not trusted.
                Assert.True(ServiceLog.WaitFor(mark, "the addin is not trusted"));
            }
            finally
            {
                Directory.Delete(Path.Combine(AddinConfigUtil.AddinsFolder, "Exiting"), true);
            }
        }

        [Fact]
        public void VoiceKeyReachesTheAssistantOtherKeysDoNot()
        {
            var assistant = _service[ClientType.Assistant];
            using (var key = new StreamWriter(new FileStream(TestEnvironment.HotKeyFifo, FileMode.Open, FileAccess.Write)))
            {
                // A "5" line produces no HotKey_Pressed within 500 ms; a "9" line does, with the
                // key name "Fn+Ctrl".
                key.Write("5\n");
                key.Flush();
                Assert.Null(assistant.WaitFor("HotKey_Pressed", 500));
                key.Write("9\n");
                key.Flush();
            }
            var pressed = TestClient.Message(assistant.WaitFor("HotKey_Pressed"));
            Assert.Equal("Fn+Ctrl", pressed["Content"]["Content"].ToString());
        }

        /// <summary>
        /// The service as the service manager drives it.
        /// </summary>
        private class ManagedService : VoiceAssistantService
        {
            public void Session(SessionChangeReason reason)
            {
                // SessionChangeDescription has no public constructor, so the first non-public one
                // is called by reflection with the reason and 1.
                var ctor = typeof(SessionChangeDescription).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)[0];
                OnSessionChange((SessionChangeDescription)ctor.Invoke(new object[] { reason, 1 }));
            }

            public void Power(PowerBroadcastStatus status)
            {
                // Calls the protected handler that the service manager would call.
                OnPowerEvent(status);
            }
        }

        [Fact]
        public void SessionAndPowerEventsReachTheController()
        {
            var service = new ManagedService();
            long mark = ServiceLog.Mark();
            service.Session(SessionChangeReason.SessionLogon);
            service.Session(SessionChangeReason.SessionUnlock);
            service.Power(PowerBroadcastStatus.Suspend);
            service.Power(PowerBroadcastStatus.ResumeSuspend);
            // Each event is logged by the controller under its native name, such as
            // WTS_SESSION_LOGON or PBT_APMSUSPEND.
            string log = ServiceLog.Since(mark);
            Assert.Contains("eventType=WTS_SESSION_LOGON", log);
            Assert.Contains("eventType=WTS_SESSION_UNLOCK", log);
            Assert.Contains("eventType=PBT_APMSUSPEND", log);
            Assert.Contains("eventType=PBT_APMRESUMESUSPEND", log);

            // The unmanaged block is sized for one POWERBROADCAST_SETTING and freed in the finally
            // block.
            var setting = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeHelper.POWERBROADCAST_SETTING)));
            try
            {
                foreach (var state in new[] { Tuple.Create((byte)0, "Monitor Power Off"), Tuple.Create((byte)1, "Monitor Power On"), Tuple.Create((byte)2, "Monitor Power Dimm") })
                {
                    // Data values 0, 1 and 2 are logged as monitor off, on and dimmed; false is
                    // passed because the block holds no earlier structure to release.
                    Marshal.StructureToPtr(new NativeHelper.POWERBROADCAST_SETTING { DataLength = 4, Data = state.Item1 }, setting, false);
                    mark = ServiceLog.Mark();
                    WinServiceController.Instance.OnPowerEvent(NativeHelper.PBT_POWERSETTINGCHANGE, setting);
                    Assert.Contains(state.Item2, ServiceLog.Since(mark));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(setting);
            }
        }
    }
}
