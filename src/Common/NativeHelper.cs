using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Whether a user is logged in to the machine.
    /// </summary>
    public enum LogonState
    {
        ActiveConnectedSession = 0,
        ActiveDisconnectedSession
    }

    /// <summary>
    /// Win32 session and power constants that the service control handler receives, and the
    /// logon state of the machine.
    /// </summary>
    public static class NativeHelper
    {
        public const int WTS_SESSION_LOGON = 0x5;
        public const int WTS_SESSION_LOGOFF = 0x6;
        public const int WTS_SESSION_LOCK = 0x7;
        public const int WTS_SESSION_UNLOCK = 0x8;

        public const int PBT_APMSUSPEND = 0x4;
        public const int PBT_APMSTANDBY = 0x5;
        public const int PBT_APMRESUMESUSPEND = 0x7;
        public const int PBT_APMRESUMESTANDBY = 0x8;
        public const int PBT_POWERSETTINGCHANGE = 0x8013;

        /// <summary>
        /// Payload of PBT_POWERSETTINGCHANGE; for the monitor setting Data is 0 off, 1 on, 2 dim.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public byte Data;
        }

        /// <summary>
        /// utmp record size and the type of a logged-in user's record (glibc, 64-bit).
        /// </summary>
        private const int UtmpRecordSize = 384;
        private const short USER_PROCESS = 7;

        /// <summary>
        /// Reads the system's list of logged-in users (/var/run/utmp): any user record means a
        /// connected session.
        /// </summary>
        public static LogonState GetLogonState()
        {
            try
            {
                byte[] records = File.ReadAllBytes("/var/run/utmp");
                for (int i = 0; i + UtmpRecordSize <= records.Length; i += UtmpRecordSize)
                {
                    if (BitConverter.ToInt16(records, i) == USER_PROCESS)
                    {
                        return LogonState.ActiveConnectedSession;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("NativeHelper", "GetLogonState", "Exception={0}", ex.Message);
            }
            return LogonState.ActiveDisconnectedSession;
        }
    }
}
