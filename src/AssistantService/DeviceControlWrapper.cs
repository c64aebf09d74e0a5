/*
 * Declares the entry points of the native DeviceControl.dll for P/Invoke. Each uses the cdecl
 * calling convention and is loaded only from the safe search directories. The class holds no
 * state, so the callers own the order of calls between Initial and Uninitial.
 */
using System.Runtime.InteropServices;

namespace Evritra.Voice.AssistantService
{
    class DeviceControlWrapper
    {
        /// <summary>
        /// The log path string is marshaled as an ANSI, null-terminated string.
        /// </summary>
        [DllImport("DeviceControl.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void Initial(string logpath, int level);

        /// <summary>
        /// The bool result is marshaled from a 4-byte Win32 BOOL by default, and so is
        /// CancelRead's.
        /// </summary>
        [DllImport("DeviceControl.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool IsDeviceAvailable();

        [DllImport("DeviceControl.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void Uninitial();

        [DllImport("DeviceControl.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern int ReadHidData();

        [DllImport("DeviceControl.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern int ReadWoVData();

        [DllImport("DeviceControl.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool CancelRead();
    }
}
