/*
 * Keeps one process-wide watcher on a WMI event class in root\WMI and turns voice-key presses into
 * a hot-key message for ServerMessageController. Initial takes the event class name from the
 * profile, or a default, and asks the first EVRITRA_UTILITY_DATA instance through
 * GetIfSupportOrVersion whether the feature is available. Only a non-empty answer other than "0"
 * leads to starting the watcher. Each arriving event is filtered on its PressTypeDataVal before it
 * is forwarded, and UnInitial detaches and stops the watcher so that a later Initial builds a
 * fresh one.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using System;
using System.Management;

namespace Evritra.Voice.AssistantService
{
    class HotKeyManager
    {
        private static readonly string ClassName = typeof(HotKeyManager).Name;
        private static HotKeyManager _sInstance;
        private static object _sLock = new object();
        /// <summary>
        /// Holds the current event watcher. It is null until TryToRegisteHotKey assigns one, and
        /// null again after UnInitial.
        /// </summary>
        private ManagementEventWatcher _watcher;

        private HotKeyManager() { }

        public static HotKeyManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new HotKeyManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Set to "Fn+Ctrl" when Initial succeeds. Set to null when Initial fails after the support
        /// check, and on UnInitial. The early unsupported return leaves it unchanged.
        /// </summary>
        public string HWKey_Name { get; private set; }

        public bool Initial()
        {
            Logger.Instance.Info(ClassName, "Initial", "Begin");
            bool isOK = false;
            try
            {
                // An empty or missing profile value makes the watcher query the default class name
                // below.
                string hwkeyEvent = NativeWrapper.ReadProfile("hotkey", "hwkey_event", 128);
                if (string.IsNullOrEmpty(hwkeyEvent))
                {
                    hwkeyEvent = "EVRITRA_UTILITY_EVENT";
                }
                string ifSupportOrVersion = GetIfSupportOrVersion();
                Logger.Instance.Info(ClassName, "Initial", "ifSupportOrVersion=" + ifSupportOrVersion + ".");
                // For example, a failed WMI query makes GetIfSupportOrVersion return "0", and a
                // null Data value returns null. Both cases end here without touching the watcher.
                if (string.IsNullOrEmpty(ifSupportOrVersion) || ifSupportOrVersion.Equals("0", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.Instance.Info(ClassName, "Initial", "End result=false as OS not support");
                    return false;
                }
                isOK = TryToRegisteHotKey(hwkeyEvent);
            }
            catch (Exception ex)
            {
                // Any exception, including one from reading the profile, is logged and makes the
                // result false.
                Logger.Instance.Warn(ClassName, "Initial", "Exception={0}", ex.Message);
                isOK = false;
            }
            this.HWKey_Name = isOK ? "Fn+Ctrl" : null;
            Logger.Instance.Info(ClassName, "Initial", "End result={0}", isOK.ToString());
            return isOK;
        }

        public void UnInitial()
        {
            Logger.Instance.Info(ClassName, "UnInitial", "Begin");
            try
            {
                if (_watcher != null)
                {
                    // The handler is detached before Stop. The field is then cleared so that a
                    // later Initial builds a new watcher.
                    _watcher.EventArrived -= OnEventArrived;
                    _watcher.Stop();
                    _watcher = null;
                }
                HWKey_Name = null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "UnInitial", "Exception={0}", ex.Message);
            }
            Logger.Instance.Info(ClassName, "UnInitial", "End");
        }

        private string GetIfSupportOrVersion()
        {
            try
            {
                ManagementScope scope = new ManagementScope(@"root\WMI");
                // Only the first instance the search yields is asked. With no instances the loop
                // never runs, and the method falls through to "0", which Initial reads as
                // unsupported.
                SelectQuery query = new SelectQuery("EVRITRA_UTILITY_DATA");
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                {
                    using (ManagementObjectCollection result = searcher.Get())
                    {
                        foreach (ManagementObject mob in result)
                        {
                            ManagementBaseObject methodparameters = mob.GetMethodParameters("GetIfSupportOrVersion");
                            methodparameters["datatype"] = 6;
                            var outvalue = mob.InvokeMethod("GetIfSupportOrVersion", methodparameters, null);
                            return outvalue["Data"]?.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "GetIfSupportOrVersion", "Exception={0}", ex.Message);
            }
            return "0";
        }

        private bool TryToRegisteHotKey(string eventName)
        {
            bool isOK = false;
            try
            {
                if (string.IsNullOrEmpty(eventName))
                {
                    Logger.Instance.Error(ClassName, "TryToRegisteHotKey", "eventName is null.");
                    return false;
                }
                // The class name goes straight into the query. With the default name the query
                // reads SELECT * FROM EVRITRA_UTILITY_EVENT.
                WqlEventQuery query = new WqlEventQuery(string.Format("SELECT * FROM {0}", eventName));
                ManagementScope scope = new ManagementScope(@"root\WMI");

                // An earlier watcher, left by a repeated Initial, is detached and stopped first.
                if (_watcher != null)
                {
                    _watcher.EventArrived -= OnEventArrived;
                    _watcher.Stop();
                }
                _watcher = new ManagementEventWatcher(scope, query);
                // Removing the handler before adding it keeps it attached at most once to this
                // watcher.
                _watcher.EventArrived -= OnEventArrived;
                _watcher.EventArrived += OnEventArrived;
                // If Start throws a ManagementException, _watcher still points at the new watcher
                // with the handler attached, so UnInitial can detach and stop it. Other exception
                // types pass up to the catch in Initial.
                _watcher.Start();
                Logger.Instance.Info(ClassName, "TryToRegisteHotKey", "ManagementEventWatcher Started");
                isOK = true;
            }
            catch (ManagementException ex)
            {
                isOK = false;
                Logger.Instance.Warn(ClassName, "TryToRegisteHotKey", "An error occurred while trying to receive an event: " + ex.Message);
            }
            return isOK;
        }

        private void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                Logger.Instance.Info(ClassName, "OnEventArrived", "{0} event occurred.", e.NewEvent["__CLASS"]);
                // When PressTypeDataVal is absent or not an integer, the filter below is skipped
                // and the message is still sent. An integer other than 9, say 3, is logged and
                // ignored.
                var backProperties = e?.NewEvent?.Properties["PressTypeDataVal"];
                var backValue = backProperties?.Value?.ToString();
                if (Int32.TryParse(backValue, out var value))
                {
                    Logger.Instance.Info(ClassName, "OnEventArrived", string.Format("PressTypeDataVal is {0}", value));
                    if (value != 9)//9-语音
                    {
                        Logger.Instance.Warn(ClassName, "OnEventArrived", "It's not a voice key. Don't handle it");
                        return;
                    }
                }
                ServerMessageController.Instance.SendHotKeyMessage();
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "OnEventArrived", "Exception={0}", ex.Message);
            }
        }
    }
}
