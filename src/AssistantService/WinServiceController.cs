/*
 * Runs the main control logic of a Windows service. It starts native logging and a named
 * running-state event, and records the product version and a startup Run entry. It also starts a
 * background task that probes a wake-on-voice chip and launches the presenter on each wake event.
 * Messages from the Assistant client are routed through ServerMessageController to handlers that
 * run signed upgrade packages, answer control requests in JSON and launch elevated add-ins in the
 * user session. The singleton must be set up with Initial before clients talk to it. Uninitial
 * tears things down in an order that lets the listening task finish before its device is released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Evritra.Voice.Utilities.Addin;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;

namespace Evritra.Voice.AssistantService
{
    /// <summary>
    /// Process-wide singleton that owns the service's reaction to client messages, session changes,
    /// power events and chip wake events.
    /// </summary>
    public class WinServiceController
    {
        /// <summary>
        /// Probe state of the wake-on-voice chip. While it is checking, OnClientNotify sends the
        /// Assistant nothing about the chip; once the probe settles on available or unavailable,
        /// each Assistant connection is told the result.
        /// </summary>
        private enum WovChipState
        {
            unavailable = 0,
            checking,
            available
        }
        private delegate int callbackEx(int control, int eventType, IntPtr eventData, IntPtr context);

        /// <summary>
        /// Win32 import that registers a window or service handle for notifications about the power
        /// setting given by the GUID. SetLastError lets a failed call's error be read through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("User32", EntryPoint = "RegisterPowerSettingNotification", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

        private static readonly string ClassName = "WinServiceController";

        /// <summary>
        /// Written by the ListenWoVChip task and read by OnClientNotify on the thread that raises
        /// client events.
        /// </summary>
        private WovChipState _woVChipState;

        /// <summary>
        /// Last monitor power state reported through OnPowerEvent. It stays false until a power-on
        /// notification arrives, and a dimmed report leaves it unchanged.
        /// </summary>
        private bool _isMonitorOn = false;

        /// <summary>
        /// Handle of the ListenWoVChip task, kept so that Uninitial can wait for it to end.
        /// </summary>
        private Task _wovListenTask;

        /// <summary>
        /// Lazily created instance, guarded by _sLock in the Instance getter.
        /// </summary>
        private static WinServiceController _sInstance = null;
        private readonly static object _sLock = new object();
        /// <summary>
        /// Set from the logon state at construction, then set to true on session logon and false on
        /// session logoff.
        /// </summary>
        private bool _isUserLogon;

        /// <summary>
        /// Private so that only Instance creates the object. Only ActiveDisconnectedSession counts
        /// as logged off; every other state returned by GetLogonState marks the user as logged on.
        /// </summary>
        private WinServiceController()
        {
            LogonState logonState = NativeHelper.GetLogonState();
            Logger.Instance.Info(ClassName, nameof(WinServiceController), string.Format("logonState={0}", logonState));
            if (logonState == LogonState.ActiveDisconnectedSession)
            {
                _isUserLogon = false;
            }
            else
            {
                _isUserLogon = true;
            }
        }

        /// <summary>
        /// Double-checked locking: the unlocked null test keeps later calls cheap, and the second
        /// test inside the lock stops two threads racing on first use from building two
        /// controllers.
        /// </summary>
        public static WinServiceController Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new WinServiceController();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Brings the service up and always returns true; exceptions from the steps are not caught
        /// here. Native config has to come first because the later NativeWrapper calls and the chip
        /// task use it. The hotkey manager is set up before the message controller because the
        /// controller's Initial takes its HWKey_Name. The handlers are attached before that Initial
        /// so that no early client message or notification is lost.
        /// </summary>
        public bool Initial(string[] args = null, string appdatapath = null, LogLevel level = LogLevel.Info, string channel = "lva")
        {
            Logger.Instance.Info(ClassName, nameof(Initial), "Begin.");
            Logger.Instance.Info(ClassName, nameof(Initial), string.Format("init native log {0} {1}", appdatapath, level));
            NativeWrapper.InitNativeConfig(appdatapath, "LVAD", level, channel);
            // The named global event is released again in Uninitial through ReleaseLifeCycleEvent.
            NativeWrapper.CreateLifeCycleEvent("Global\\LVAD_running_sign", false);
            Logger.Instance.Info(ClassName, nameof(Initial), "CreateLifeCycleEvent Global\\LVAD_running_sign");

            var ver = Assembly.GetEntryAssembly().GetName().Version;
            var curVersion = $"{ver.Major}.{ver.Minor}.{ver.Build}.{ver.Revision}";
            var prevVersion = NativeWrapper.ReadProfile("product", "VoiceServicControllereversion", 128);
            if (prevVersion == null || curVersion != prevVersion)
            {
                NativeWrapper.WriteProfile("product", "VoiceServicControllereversion", curVersion);
            }

            // Opening HKLM for writing needs administrative rights. When the key can't be opened,
            // the Run step is skipped. An existing non-blank LVAD value is left as it is, and only
            // a missing or blank one is replaced with a command line for StartupHelper.exe in the
            // base directory.
            var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key != null)
            {
                var runValue = key.GetValue("LVAD") as string;
                if (string.IsNullOrWhiteSpace(runValue))
                {
                    key.SetValue("LVAD", "\"" + AppDomain.CurrentDomain.BaseDirectory + "StartupHelper.exe\" / startup_delay");
                }
                key.Close();
            }

            HotKeyManagerNative.Instance.Initial();

            // Set before the task starts, so that a client connecting during the probe sees
            // checking rather than a stale value.
            _woVChipState = WovChipState.checking;
            _wovListenTask = Task.Run(() => ListenWoVChip(level));

            ServerMessageController ms = ServerMessageController.Instance;
            ms.MessageEvent += OnClientMessage;
            ms.MessageEventV2 += OnClientMessageV2;
            ms.NotifyEvent += OnClientNotify;
            // Starts the message controller only after the three handlers are attached.
            ServerMessageController.Instance.Initial(HotKeyManagerNative.Instance.HWKey_Name);

            Logger.Instance.Info(ClassName, nameof(Initial), "Send start event to the GlobalPresenter when the GlobalPresenter is running.");
            // Lets a presenter that is already running know that the service has (re)started.
            ServerMessageController.Instance.SendServiceStartEventToPresenter(false);

            Logger.Instance.Info(ClassName, nameof(Initial), "End.");
            return true;
        }

        /// <summary>
        /// Order matters here. The message controller is stopped and the handlers detached first,
        /// so no new requests arrive. CancelRead has to come before waiting on the task, or the
        /// task could stay blocked in ReadWoVData. The device is uninitialised only after the task
        /// has ended, so it is not released under a pending read. The lifecycle event is released
        /// last.
        /// </summary>
        public void Uninitial()
        {
            Logger.Instance.Info(ClassName, nameof(Uninitial), "Begin.");

            ServerMessageController.Instance.Uninitial();
            ServerMessageController ms = ServerMessageController.Instance;
            ms.MessageEvent -= OnClientMessage;
            ms.MessageEventV2 -= OnClientMessageV2;
            ms.NotifyEvent -= OnClientNotify;

            HotKeyManagerNative.Instance.UnInitial();
            DeviceControlWrapper.CancelRead();
            // The null-conditional call covers Uninitial running without Initial ever having
            // started the task.
            _wovListenTask?.Wait();
            DeviceControlWrapper.Uninitial();
            // Deletes the stale version folders of installed add-ins.
            ClearupPreviousAddin();
            NativeWrapper.ReleaseLifeCycleEvent();

            Logger.Instance.Info(ClassName, nameof(Uninitial), "End.");
        }

        public void OnServiceStart()
        {


        }


        /// <summary>
        /// Only logon and logoff change _isUserLogon. Lock, unlock and every other session event
        /// are only logged.
        /// </summary>
        public void OnSessionChange(int eventType, IntPtr eventData)
        {
            switch (eventType)
            {
                case NativeHelper.WTS_SESSION_LOGON:
                    {
                        _isUserLogon = true;
                        Logger.Instance.Info(ClassName, nameof(OnSessionChange), "eventType=WTS_SESSION_LOGON");
                    }
                    break;
                case NativeHelper.WTS_SESSION_LOGOFF:
                    {
                        _isUserLogon = false;
                        Logger.Instance.Info(ClassName, nameof(OnSessionChange), "eventType=WTS_SESSION_LOGOFF");
                    }
                    break;
                case NativeHelper.WTS_SESSION_LOCK:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnSessionChange), "eventType=WTS_SESSION_LOCK");
                    }
                    break;
                case NativeHelper.WTS_SESSION_UNLOCK:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnSessionChange), "eventType=WTS_SESSION_UNLOCK");
                    }
                    break;
                default:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnSessionChange), string.Format("eventType={0}",eventType));
                    }
                    break;
            }
        }

        /// <summary>
        /// For a power setting change, eventData points to a POWERBROADCAST_SETTING. Its Data value
        /// is read as 0 for monitor off, 1 for on and 2 for dimmed. Suspend, standby, resume and
        /// unknown event types are only logged.
        /// </summary>
        public void OnPowerEvent(int eventType, IntPtr eventData)
        {
            switch (eventType)
            {
                case NativeHelper.PBT_POWERSETTINGCHANGE:
                    {
                        // PtrToStructure copies the native structure into a managed value, so
                        // eventData has to point to a valid POWERBROADCAST_SETTING for this event
                        // type.
                        NativeHelper.POWERBROADCAST_SETTING pbSetting = (NativeHelper.POWERBROADCAST_SETTING)Marshal.PtrToStructure(eventData, typeof(NativeHelper.POWERBROADCAST_SETTING));
                        if (pbSetting.Data == 0x00)
                        {
                            Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "Monitor Power Off");
                            _isMonitorOn = false;
                        }
                        else if (pbSetting.Data == 0x01)
                        {
                            Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "Monitor Power On");
                            _isMonitorOn = true;
                        }
                        else if (pbSetting.Data == 0x02)
                        {
                            Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "Monitor Power Dimm");
                        }
                    }
                    break;
                case NativeHelper.PBT_APMSUSPEND:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "eventType=PBT_APMSUSPEND");
                    }
                    break;
                case NativeHelper.PBT_APMSTANDBY:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "eventType=PBT_APMSTANDBY");
                    }
                    break;
                case NativeHelper.PBT_APMRESUMESUSPEND:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "eventType=PBT_APMRESUMESUSPEND");
                    }
                    break;
                case NativeHelper.PBT_APMRESUMESTANDBY:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnPowerEvent), "eventType=PBT_APMRESUMESTANDBY");
                    }
                    break;
                default:
                    {
                        Logger.Instance.Info(ClassName, nameof(OnPowerEvent), string.Format("eventType={0}", eventType));
                    }
                    break;
            }
        }

        /// <summary>
        /// Reacts only to the Assistant client. On connect it reports chip availability, unless the
        /// probe is still checking. On disconnect it asks running elevated add-ins that subscribe
        /// to "-exit" to shut down. Notifications for other client types are ignored.
        /// </summary>
        private void OnClientNotify(MessageNotify notify, ClientType clienttype, object objPara, int nPara)
        {
            if (notify == MessageNotify.ClientConnected && clienttype == ClientType.Assistant)
            {
                if (_woVChipState != WovChipState.checking)
                {
                    SendAIChipRequestToClient(_woVChipState == WovChipState.available);
                }
            }
            else if (notify == MessageNotify.ClientDisconnect && clienttype == ClientType.Assistant)
            {
                OnAddinHostExit();
            }
        }

        /// <summary>
        /// Plain-string messages are logged and not acted on; only the V2 path dispatches work.
        /// </summary>
        private void OnClientMessage(ClientType clienttype, string message, ushort serialnum)
        {
            Logger.Instance.Info(ClassName, nameof(OnClientMessage), "ClientType: {0}, Serialnum: {1}, Message: {2}", clienttype.ToString(), serialnum, message);
        }

        /// <summary>
        /// Messages from client types other than Assistant are logged and dropped.
        /// </summary>
        private void OnClientMessageV2(ClientType clienttype, ClientMessage message, ushort serialnum)
        {
            Logger.Instance.Info(ClassName, nameof(OnClientMessageV2), "ClientType: {0}, Serialnum: {1}, Message: {2}", clienttype.ToString(), serialnum, message);
            

            if (clienttype == ClientType.Assistant)
            {
                OnClientMessage_AssistantV2(clienttype, message, serialnum);
            }
            Logger.Instance.Info(ClassName, nameof(OnClientMessageV2), "End.");
        }

        /// <summary>
        /// Msg chooses the category handler, and unknown categories are ignored. The catch keeps a
        /// handler's exception from escaping into the message controller's event raise.
        /// </summary>
        private void OnClientMessage_AssistantV2(ClientType clientType, ClientMessage message, ushort serialnum)
        {
            Logger.Instance.Debug(ClassName, nameof(OnClientMessage_AssistantV2), "Begin with message is {0}", message.Msg);

            try
            {
                switch (message.Msg)
                {
                    case "Others":
                        OnAssistantV2_Others(clientType, message, serialnum);
                        break;
                    case "Addin":
                        OnAssistantV2_Addin(clientType, message, serialnum);
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, nameof(OnClientMessage_AssistantV2), "Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Command chooses the action. Each payload is taken from Content.Content with an as-cast,
        /// so a payload of the wrong type yields null and the command is silently skipped. Unknown
        /// commands do nothing.
        /// </summary>
        private void OnAssistantV2_Others(ClientType clientType, ClientMessage message, ushort serialnum)
        {
            Logger.Instance.Info(ClassName, nameof(OnAssistantV2_Others), string.Format("ClientTyep={0}, Command={1}",clientType, message?.Command));

            if (message == null)
            {
                Logger.Instance.Error(ClassName, nameof(OnAssistantV2_Others), "Failed, message is null.");
                return;
            }

            switch (message.Command)
            {
                case "UpgradeLVAService":

                    UpgradeServiceData upgradeServiceData = message?.Content?.Content as UpgradeServiceData;
                    if (upgradeServiceData != null)
                    {
                        HandleUpgradeService(upgradeServiceData);
                    }
                    break;
                case "VsiControl":
                    string vsiMessage = message?.Content?.Content as string;
                    if (vsiMessage != null)
                    {
                        OnVsiControlMessage(vsiMessage);
                    }
                    break;
            }
        }

        /// <summary>
        /// Only Addin_Launch is handled. Its payload has to be an AddinLaunchParam, or nothing
        /// happens.
        /// </summary>
        private void OnAssistantV2_Addin(ClientType clientType, ClientMessage message, ushort serialnum)
        {
            Logger.Instance.Info(ClassName, nameof(OnAssistantV2_Addin), string.Format("ClientTyep={0}, Command={1}", clientType, message?.Command));

            if (message == null)
            {
                Logger.Instance.Error(ClassName, nameof(OnAssistantV2_Addin), "Failed, message is null.");
                return;
            }

            switch (message.Command)
            {
                case "Addin_Launch":
                    AddinLaunchParam addinLaunchData = message?.Content?.Content as AddinLaunchParam;
                    if (addinLaunchData != null)
                    {
                        LaunchAdminAddinInUser(addinLaunchData);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs an upgrade executable with the caller's arguments, but only if its certificate
        /// validates. Any failure (missing file, a sharing violation because the file is open for
        /// writing, failed validation or a failed start) ends with a log entry and no exception.
        /// </summary>
        private void HandleUpgradeService(UpgradeServiceData serviceData)
        {
            try
            {
                Logger.Instance.Info(ClassName, nameof(HandleUpgradeService), "Begin and file is " + serviceData.FilePath + ", parameter is " + serviceData.Parameter);
                if (serviceData == null)
                {
                    Logger.Instance.Info(ClassName, nameof(HandleUpgradeService), "Unable to get service data, return.");
                    return;
                }
                // Held open without write or delete sharing from the signature check until the
                // process has started, so the checked file cannot be swapped in between.
                using (FileStream checkedFile = File.Open(serviceData.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Validation is done on the path while checkedFile still holds the file open.
                    if (!CertificateValidator.Instance.CertificateValidate(serviceData.FilePath))
                    {
                        Logger.Instance.Info(ClassName, nameof(HandleUpgradeService), "Signature verification failed, filePath=" + serviceData.FilePath);
                        return;
                    }

                    // Disposing the Process object only frees this side's handle; the started
                    // upgrade process keeps running.
                    using (Process process = new Process())
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = serviceData.FilePath;
                        startInfo.Arguments = serviceData.Parameter;
                        process.StartInfo = startInfo;
                        process.EnableRaisingEvents = true;
                        process.Start();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, nameof(HandleUpgradeService), "Failed for " + e.Message);
            }

            Logger.Instance.Info(ClassName, nameof(HandleUpgradeService), "End");
        }

        /// <summary>
        /// Checks the wake-on-voice chip and, while it is available, wakes the presenter on each
        /// wake event; the read that CancelRead releases ends the loop.
        /// </summary>
        private void ListenWoVChip(LogLevel level)
        {
            // The device is initialised on this worker thread, with the native data folder and the
            // log level passed as an int.
            DeviceControlWrapper.Initial(NativeWrapper.DataFolder, (int)level);
            // Availability is decided once. When it is unavailable, the loop below never runs and
            // the task ends right away.
            _woVChipState = DeviceControlWrapper.IsDeviceAvailable() ? WovChipState.available : WovChipState.unavailable;
            Logger.Instance.Info(ClassName, nameof(ListenWoVChip), "WoV chip state is {0}", _woVChipState);
            // Each positive ReadWoVData result counts as one wake event. A failed launch doesn't
            // stop listening, because the result of LaunchAndWakeup is not checked.
            while (_woVChipState == WovChipState.available && DeviceControlWrapper.ReadWoVData() > 0)
            {
                LaunchAndWakeup();
            }
            Logger.Instance.Info(ClassName, nameof(ListenWoVChip), "End.");
        }

        /// <summary>
        /// Launches the presenter executable from the service's own base folder into the user
        /// session, with the "lva:aichip" argument. It returns true only if the native launch
        /// succeeds, and false when the base folder is empty or the launch fails.
        /// </summary>
        public bool LaunchAndWakeup()
        {
            string baseDicPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            if (string.IsNullOrEmpty(baseDicPath))
            {
                return false;
            }

            // Path.Combine adds a separator only if the base lacks one, so a base with or without
            // a trailing backslash gives the same path.
            string presenterPath = Path.Combine(baseDicPath, "GlobalPresenter.exe");
            bool launchResult = NativeWrapper.LaunchAppInUser(presenterPath, "lva:aichip", false);
            if (launchResult)
            {
                Logger.Instance.Info(ClassName, nameof(LaunchAndWakeup), "LaunchAppInUser result is: {0}, file path is: {1}", launchResult, presenterPath);
                return true;
            }
            else
            {
                Logger.Instance.Error(ClassName, nameof(LaunchAndWakeup), "LaunchAppInUser result is: {0}, file path is: {1}", launchResult, presenterPath);
            }

            return false;
        }

        /// <summary>
        /// Parses a JSON control message and reads its "event" field. Two known events are answered
        /// with a fixed reply whose response is "-1", and other events get no reply. For example
        /// {"event":"activation_setting"} is answered with {"event":"activation_setting",
        /// "response":"-1"}. Invalid or null JSON throws inside Parse and ends in the catch.
        /// </summary>
        private void OnVsiControlMessage(string message)
        {
            try
            {
                Logger.Instance.Info(ClassName, "OnVsiControlMessage", message ?? "");
                var jsonMsg = JObject.Parse(message);
                if (jsonMsg == null)
                {
                    Logger.Instance.Warn(ClassName, "OnVsiControlMessage", "Parse message failed");
                    return;
                }
                // The JObject indexer returns null when the property is absent, which the check
                // below handles.
                var eventObj = jsonMsg["event"];
                if (eventObj == null)
                {
                    Logger.Instance.Warn(ClassName, "OnVsiControlMessage", "Can't get event name");
                    return;
                }

                switch (eventObj.ToString())
                {
                    case "activation_select_hwkeyword":
                        Logger.Instance.Warn(ClassName, "OnVsiControlMessage", "SelectHwkeyword failed");
                        SendMVARequestToClient("{\"event\":\"activation_select_hwkeyword\", \"response\":\"-1\"}");
                        break;
                    case "activation_setting":
                        Logger.Instance.Info(ClassName, "OnVsiControlMessage", "Set activation success");
                        SendMVARequestToClient("{\"event\":\"activation_setting\", \"response\":\"-1\"}");
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "OnVsiControlMessage", "Exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Switches the voice activation keyword setup between two modes. It rewrites one entry of
        /// the VAEventIDs multi-string, sets UseAarConfigFile for the current user to match the
        /// mode and removes a signal detection configuration key for the current user. It returns
        /// true once the event ID key and its value are found. It returns false for any other id,
        /// for a missing key or value and for any exception.
        /// </summary>
        private bool SelectHwkeyword(int id)
        {
            try
            {
                if (id == 0)
                {
                    var eventIdKey = GetkeyEventid();
                    if (eventIdKey != null)
                    {
                        object oEventIDs = eventIdKey.GetValue("VAEventIDs");
                        if (oEventIDs == null)
                        {
                            eventIdKey.Close();
                            return false;
                        }
                        // Only the first entry equal to the old ID is replaced, and the whole
                        // array is written back as a multi-string. If no entry matches, the value
                        // is left as it was but the other two registry steps still run.
                        string[] sEventIDs = oEventIDs as string[];
                        // change event id
                        for (int i = 0; i < sEventIDs.Count(); i++)
                        {
                            if (sEventIDs[i].Equals("{FFF1948D-476B-42FE-A3B3-CEEE6420534C}", StringComparison.OrdinalIgnoreCase))
                            {
                                sEventIDs[i] = "{9877ABCB-1599-4F0E-BB64-C57D5678857D}";
                                eventIdKey.SetValue("VAEventIDs", sEventIDs);
                                break;
                            }
                        }

                        if (!NativeWrapper.SetRegistryIntForCurrentUser(@"SOFTWARE\Microsoft\Speech_OneCore\Settings\VoiceActivation", "UseAarConfigFile", 0))
                        {
                            Logger.Instance.Warn(ClassName, nameof(SelectHwkeyword), "set UseAarConfigFile failed!");
                        }
                        // The return code of the key removal is only logged and does not affect
                        // the result.
                        int iRes = NativeWrapper.RemoveRegistryKeyForCurrentUser(@"SOFTWARE\Microsoft\Speech_OneCore\Settings\VoiceActivation\SignalDetectionConfigurations\E046963F.EvritraVoice_k1h2ywk1493x8!App");
                        Logger.Instance.Info(ClassName, nameof(SelectHwkeyword), string.Format("remove E046963F.EvritraVoice_k1h2ywk1493x8!App return {0}!", iRes));

                        if (eventIdKey != null)
                        {
                            eventIdKey.Close();
                        }
                        return true;
                    }
                }
                else if (id == 1)
                {
                    // Mode 1 requires this config file to exist; without it nothing in the
                    // registry is touched.
                    if (!File.Exists(@"C:\aarlog\aarconfig.txt"))
                    {
                        return false;
                    }

                    var eventIdKey = GetkeyEventid();
                    if (eventIdKey != null)
                    {
                        object oEventIDs = eventIdKey.GetValue("VAEventIDs");
                        if (oEventIDs != null)
                        {
                            // Mirror of the id 0 branch with the two IDs swapped and
                            // UseAarConfigFile set to 1.
                            string[] sEventIDs = oEventIDs as string[];
                            // change event id
                            for (int i = 0; i < sEventIDs.Count(); i++)
                            {
                                if (sEventIDs[i].Equals("{9877ABCB-1599-4F0E-BB64-C57D5678857D}", StringComparison.OrdinalIgnoreCase))
                                {
                                    sEventIDs[i] = "{FFF1948D-476B-42FE-A3B3-CEEE6420534C}";
                                    eventIdKey.SetValue("VAEventIDs", sEventIDs);
                                    break;
                                }
                            }

                            if (!NativeWrapper.SetRegistryIntForCurrentUser(@"SOFTWARE\Microsoft\Speech_OneCore\Settings\VoiceActivation", "UseAarConfigFile", 1))
                            {
                                Logger.Instance.Warn(ClassName, nameof(SelectHwkeyword), "set UseAarConfigFile failed!");
                            }
                            int iRes = NativeWrapper.RemoveRegistryKeyForCurrentUser(@"SOFTWARE\Microsoft\Speech_OneCore\Settings\VoiceActivation\SignalDetectionConfigurations\E046963F.EvritraVoice_k1h2ywk1493x8!App");
                            Logger.Instance.Info(ClassName, nameof(SelectHwkeyword), string.Format("remove E046963F.EvritraVoice_k1h2ywk1493x8!App return {0}!", iRes));
                            eventIdKey.Close();

                            return true;
                        }
                        // Reached only when VAEventIDs is missing. The key is closed, and the
                        // method falls through to return false.
                        eventIdKey.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, nameof(SelectHwkeyword), ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Walks the device class key down two levels, each time taking the first subkey in
        /// enumeration order. Under the third level it opens Device Parameters\VALocaleMap\zh-CN
        /// for writing. Each parent key is closed once its child is opened. Any missing level or
        /// empty key gives null. A returned key is open, and the caller has to Close it.
        /// </summary>
        private RegistryKey GetkeyEventid()
        {
            Logger.Instance.Info("WinserviceController", "GetVAEventIDs", "Begin");
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\Control\DeviceClasses\{d562b888-cf36-4c54-841d-10ff7bff4f60}", true);
            if (key == null)
            {
                return null;
            }
            if (key.SubKeyCount < 1)
            {
                key.Close();
                return null;
            }
            string subkeyName = key.GetSubKeyNames().First();
            RegistryKey keyLevel2 = key.OpenSubKey(subkeyName);
            key.Close();
            if (keyLevel2 == null)
            {
                return null;
            }
            if (keyLevel2.SubKeyCount < 1)
            {
                keyLevel2.Close();
                return null;

            }
            string subkeyName2 = keyLevel2.GetSubKeyNames().First();
            RegistryKey keyLevel3 = keyLevel2.OpenSubKey(subkeyName2);
            keyLevel2.Close();

            if (keyLevel3 == null)
            {
                return null;
            }
            // The third level also has to have at least one subkey, or the walk stops here.
            if (keyLevel3.SubKeyCount < 1)
            {
                keyLevel3.Close();
                return null;
            }

            RegistryKey keyEventID = keyLevel3.OpenSubKey(@"Device Parameters\VALocaleMap\zh-CN", true);
            keyLevel3.Close();

            if (keyEventID == null)
            {
                return null;
            }
            Logger.Instance.Info("WinserviceController", "GetVAEventIDs", "End");

            return keyEventID;
        }

        /// <summary>
        /// Wraps a JSON string in the same Others/VsiControl envelope that incoming control
        /// messages use, serializes it with Json.NET and sends it to the Assistant client. A null
        /// or empty message is logged and not sent.
        /// </summary>
        private void SendMVARequestToClient(string message, MessageCallback callback = null)
        {
            Logger.Instance.Info(ClassName, nameof(SendMVARequestToClient), "Begin, message={0}", message);
            if (string.IsNullOrEmpty(message))
            {
                Logger.Instance.Error(ClassName, nameof(SendMVARequestToClient), "End, message is null or empty");
                return;
            }
            
            // ContentType records the runtime type of the payload next to it. UnSerializable is
            // set on both outgoing payload kinds in this class.
            ContentData cntData = new ContentData()
            {
                Content = message,
                ContentType = message.GetType(),
                UnSerializable = true
            };
            ServiceMessage queryMessage = new ServiceMessage()
            {
                Msg = "Others",
                Command = "VsiControl",
                Content = cntData,
            };
            ServerMessageController.Instance.SendMessage(JsonConvert.SerializeObject(queryMessage), ClientType.Assistant, callback);
            Logger.Instance.Info(ClassName, nameof(SendMVARequestToClient), "End.");
        }

        /// <summary>
        /// Tells the Assistant client whether the wake-on-voice chip can be used, in an
        /// Others/AIChipDeviceControl envelope carrying a bool. The optional callback is passed
        /// through to SendMessage.
        /// </summary>
        public void SendAIChipRequestToClient(Boolean isAIChipDeviceEnable, MessageCallback callback = null)
        {
            Logger.Instance.Info(ClassName, nameof(SendAIChipRequestToClient), "Begin, AIChipDeviceEnable={0}", isAIChipDeviceEnable);

            ContentData cntData = new ContentData()
            {
                Content = isAIChipDeviceEnable,
                ContentType = isAIChipDeviceEnable.GetType(),
                UnSerializable = true
            };
            ServiceMessage queryMessage = new ServiceMessage()
            {
                Msg = "Others",
                Command = "AIChipDeviceControl",
                Content = cntData,
            };
            ServerMessageController.Instance.SendMessage(JsonConvert.SerializeObject(queryMessage), ClientType.Assistant, callback);
            Logger.Instance.Info(ClassName, nameof(SendAIChipRequestToClient), "End.");
        }

        /// <summary>
        /// Applies checks in order and stops at the first that fails: a non-empty path to an
        /// existing file, the elevated flag, a valid certificate, and either an instance already
        /// running or permission to start a new one. For example, OnAddinHostExit passes
        /// CreateNewIfNotRunning false, so only an add-in that is already running gets its exit
        /// argument.
        /// </summary>
        private void LaunchAdminAddinInUser(AddinLaunchParam addinParam)
        {
            if (addinParam == null || string.IsNullOrEmpty(addinParam.AddinExe) || !File.Exists(addinParam.AddinExe))
            {
                Logger.Instance.Info(nameof(WinServiceController), nameof(LaunchAdminAddinInUser), "Failed, no executable addin found.");
                return;
            }
            if (!addinParam.IsElevated)
            {
                Logger.Instance.Info(nameof(WinServiceController), nameof(LaunchAdminAddinInUser), "Skipped, the addin is not elevated.");
                return;
            }
            if (!CertificateValidator.Instance.CertificateValidate(addinParam.AddinExe))
            {
                Logger.Instance.Error(nameof(WinServiceController), nameof(LaunchAdminAddinInUser), "Skip, the addin is not trusted, do nothing.");
                return;
            }
            // IsRunning runs only after the certificate check, and its process scan is skipped
            // when a new instance may be created anyway.
            if (!IsRunning(addinParam.AddinExe) && !addinParam.CreateNewIfNotRunning)
            {
                Logger.Instance.Info(nameof(WinServiceController), nameof(LaunchAdminAddinInUser), string.Format("Skip, as {0} not running, and CreateNewIfNotRunning is {1}",
                    addinParam.AddinExe, addinParam.CreateNewIfNotRunning));
                return;
            }
            bool result = NativeWrapper.LaunchAdminAppInUser(addinParam.AddinExe, addinParam.Argument);
            Logger.Instance.Info(nameof(WinServiceController), nameof(LaunchAdminAddinInUser), 
                $"Launch Addin; '{addinParam.AddinExe}' '{addinParam.Argument}' with result: {result}");
        }

        /// <summary>
        /// Called when the Assistant client disconnects. For each add-in folder whose manifest
        /// subscribes to "-exit", case-insensitively, and whose first application is elevated, it
        /// sends "-exit true" to that application if it is running. The exe path is built from the
        /// manifest Name, Version and application Name, not from the folder name. An exception
        /// stops the scan of the remaining folders.
        /// </summary>
        private void OnAddinHostExit()
        {
            try
            {
                var subFolders = Directory.GetDirectories(AddinConfigUtil.AddinsFolder);
                foreach (var subFolder in subFolders)
                {
                    AddinManifest mf = AddinManifest.LoadFromAddinManifest(subFolder + "\\AddinManifest.xml");
                    if (mf != null)
                    {
                        var exitEvent = mf.EventSubscriptions?.FirstOrDefault(e => string.Equals(e.Key, "-exit", 
                            StringComparison.OrdinalIgnoreCase));
                        if (exitEvent != null && mf.Applications != null && mf.Applications.Length > 0)
                        {
                            var app = mf.Applications.ElementAt(0);
                            if (app != null && app.IsElevated)
                            {
                                var launchParm = new AddinLaunchParam()
                                {
                                    AddinExe = AddinConfigUtil.AddinsFolder + "\\" + mf.Name + "\\" + mf.Version + "\\" + app.Name + ".exe",
                                    Argument = "-exit true",
                                    CreateNewIfNotRunning = false,
                                    IsElevated = true,
                                };
                                LaunchAdminAddinInUser(launchParm);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, nameof(OnAddinHostExit), "Exception=" + ex.Message);
            }
        }

        /// <summary>
        /// Matches by process name first, then compares each candidate's full main module path with
        /// appExe, ignoring case. For example, a path ending in Foo.exe checks the processes named
        /// "Foo". A process whose main module can't be read, such as one that has exited or that
        /// access is denied to, counts as no match.
        /// </summary>
        private bool IsRunning(string appExe)
        {
            if (!File.Exists(appExe))
            {
                Logger.Instance.Info(ClassName, nameof(IsRunning), "Failed, appExe not exists or processName is null.");
                return false;
            }
            string processName = Path.GetFileNameWithoutExtension(appExe);
            if (string.IsNullOrEmpty(processName))
            {
                Logger.Instance.Info(ClassName, nameof(IsRunning), "Failed, processName is null.");
                return false;
            }
            var process = Process.GetProcessesByName(processName)?.FirstOrDefault(p =>
            {
                try
                {
                    return string.Equals(p.MainModule.FileName, appExe, StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception)
                {
                    return false;
                }
            });
            return process != null;
        }

        /// <summary>
        /// For each add-in folder with a loadable manifest, deletes every version subfolder whose
        /// name differs from the manifest's Version, ignoring case. For example, with manifest
        /// version 2.0 and folders 1.0 and 2.0, only 1.0 is removed. A folder whose manifest loads
        /// as null is left untouched, and any exception ends the scan and is logged.
        /// </summary>
        private void ClearupPreviousAddin()
        {
            try
            {
                var subFolders = Directory.GetDirectories(AddinConfigUtil.AddinsFolder);
                foreach (var subFolder in subFolders)
                {
                    AddinManifest mf = AddinManifest.LoadFromAddinManifest(subFolder + "\\AddinManifest.xml");
                    if (mf != null)
                    {
                        var versionFolders = Directory.GetDirectories(subFolder);
                        foreach (var verFolder in versionFolders)
                        {
                            if (!string.Equals(Path.GetFileName(verFolder), mf.Version, StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.Instance.Info(ClassName, nameof(ClearupPreviousAddin), "Try remove previous addin: " + verFolder);
                                // Only version folders are deleted here; the add-in folder and its
                                // manifest stay.
                                DirectoryUtil.TryDeleteDirectory(verFolder);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, nameof(ClearupPreviousAddin), "Exception=" + ex.Message);
            }
        }
    }
}
