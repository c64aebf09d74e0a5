/*
 * Fills the same voice hot-key role as HotKeyManager, but the support check and the event watching
 * run inside NativeHelper.dll. Initial runs once until UnInitial. It treats a native support value
 * of 0 as unsupported; otherwise it hands a callback delegate to StartWatcher and records success
 * in IsInitial. The native side calls OnEventArrived with a press value, and only the value 9 is
 * forwarded to ServerMessageController.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using System;
using System.Runtime.InteropServices;

namespace Evritra.Voice.AssistantService
{
    class HotKeyManagerNative
    {
        private static readonly string ClassName = typeof(HotKeyManagerNative).Name;
        private static HotKeyManagerNative _sInstance;
        private static object _sLock = new object();
        /// <summary>
        /// Keeping the delegate in a field stops it from being garbage-collected while native code
        /// holds the function pointer made from it. It is dropped only in UnInitial, after
        /// StopWatcher.
        /// </summary>
        private WMIEventCallback _callback;

        private HotKeyManagerNative() { }

        public static HotKeyManagerNative Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new HotKeyManagerNative();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public string HWKey_Name { get; private set; }

        public bool IsInitial { get; private set; }

        public bool Initial()
        {
            Logger.Instance.Info(ClassName, "Initial", "Begin");
            // A repeated call returns true without restarting the watcher or changing HWKey_Name.
            if (IsInitial)
            {
                Logger.Instance.Info(ClassName, "Initial", "Duplicate, already initialized");
                return true;
            }
            bool isOK = false;
            try
            {
                NativeWrapper.ReadProfile("hotkey", "hwkey_event", 128);
                int ifSupportOrVersion = GetIfSupportOrVersion();
                Logger.Instance.Info(ClassName, "Initial", $"ifSupportOrVersion={ifSupportOrVersion}.");
                // Any non-zero value counts as supported.
                if (ifSupportOrVersion == 0)
                {
                    Logger.Instance.Info(ClassName, "Initial", "End result=false as OS not support");
                    IsInitial = false;
                    return false;
                }
                // An existing delegate is reused, so a retry after a failed start passes the same
                // one.
                if (_callback == null)
                {
                    _callback = new WMIEventCallback(this.OnEventArrived);
                }

                // A false result leaves IsInitial false, so the next Initial tries again.
                isOK = StartWatcher(_callback);
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "Initial", "Exception={0}", ex.Message);
                isOK = false;
            }
            this.HWKey_Name = isOK ? "Fn+Ctrl" : null;
            IsInitial = isOK;
            Logger.Instance.Info(ClassName, "Initial", "End result={0}", isOK.ToString());
            return isOK;
        }
        public void UnInitial()
        {
            Logger.Instance.Info(ClassName, "UnInitial", "Begin");
            try
            {
                // StopWatcher is called only after a successful Initial.
                if (IsInitial)
                {
                    StopWatcher();
                    HWKey_Name = null;
                }
                _callback = null;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "UnInitial", "Exception={0}", ex.Message);
            }
            // The flag is cleared even if StopWatcher threw, so the next Initial starts the
            // watcher again.
            IsInitial = false;
            Logger.Instance.Info(ClassName, "UnInitial", "End");
        }

        private void OnEventArrived(int value)
        {
            // For example, 9 sends the hot-key message, while any other value, say 3, is only
            // logged.
            if (value != 9)//9-语音
            {
                Logger.Instance.Warn(ClassName, "OnEventArrived", "It's not a voice key. Don't handle it");
                return;
            }
            Logger.Instance.Warn(ClassName, "OnEventArrived", $"Receive voice key: {value}.");
            ServerMessageController.Instance.SendHotKeyMessage();
        }

        [DllImport("NativeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern int GetIfSupportOrVersion();

        /// <summary>
        /// The delegate is marshaled as a native function pointer, and the bool result comes from a
        /// 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("NativeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern bool StartWatcher(WMIEventCallback callback);

        [DllImport("NativeHelper.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern void StopWatcher();
    }
}
