/*
 * Declares static P/Invoke entry points into VoiceCore.dll, plus one managed helper that turns a
 * native string pointer into a managed string. Every import uses the cdecl calling convention and
 * limits the loader to its safe search directories. String parameters on Initial, Connect and
 * RefreshToken are marshalled as ANSI, and those on the other functions as UTF-16, so each native
 * export must take the matching character width. The class keeps no state of its own: callers
 * drive the native engine only through these static methods.
 */
using Evritra.Voice.Common;
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Evritra.Voice.VoiceEngine
{
    class CuiEngineWrapper
    {
        /// <summary>
        /// The callback delegate is handed to native code, so the caller must keep a reference to
        /// it for as long as the engine may invoke it, because the marshaller keeps it alive only
        /// during this call. The bool result is marshalled as a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool Initial(RecognizeCallback callback, string appName, uint modules, string epRegion, string language, bool enable);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static void Uninitial();

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool Connect(string vsiServer,string token);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool RefreshToken(string token);

        /// <summary>
        /// Unlike Connect and RefreshToken, this passes the reason string to native code as UTF-16.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool QuitSession(string reason);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool EnableVoice();

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool EnableVSITTS(bool enable);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool TranscribeFile(uint transType, string serviceId, string srcLanguage, string dstLanguage, string savingPathname, int userParam);

        /// <summary>
        /// dialogID is an output buffer that the native side fills as a wide string. The caller
        /// must create the StringBuilder with at least dialogIDLen capacity so the native write
        /// stays inside the buffer.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool TranscribeText(string srcLanguage, string dstLanguage, string translateText, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dialogID, int dialogIDLen);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool TranscribeStart(uint inputSource, uint transType, string serviceId, string srcLanguage, string dstLanguage, string savingPathname, int userParam, string inputDeviceID, string outputDeviceID);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool TranscribeStop();

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool SetEngineOption(string key, string val);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool SetVSILocation(string country, string province, string city);

        /// <summary>
        /// Returns a pointer to an ANSI string owned by native code rather than a managed string,
        /// so the marshaller does not try to free it. It is private and read only through
        /// GetVSICurrentEvritraIdUserId.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private extern static IntPtr GetCurrentEvritraId();


        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool ChangeAudioDevice(uint device_type, string device_id);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static bool ChangeAudioSource(uint inputSource);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public extern static CuiEngineStatus GetEngineStatus();

        /// <summary>
        /// Returns null when the native call yields a null pointer. Otherwise it copies the ANSI
        /// text up to its terminating zero into a new managed string and leaves the native memory
        /// untouched.
        /// </summary>
        public static string GetVSICurrentEvritraIdUserId()
        {
            IntPtr EvritraIdPtr = GetCurrentEvritraId();
            if (EvritraIdPtr != IntPtr.Zero)
            {
                return Marshal.PtrToStringAnsi(EvritraIdPtr);
            }
            return null;
        }
    }
}
