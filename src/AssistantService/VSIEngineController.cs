/*
 * Declares the managed entry points into the native VoiceCore.dll library. They cover recognition,
 * transcription and translation, speech output, account and commodity queries, context and
 * template updates, and device, session and power notifications. Every import uses the Cdecl
 * convention and limits the library search to safe directories. Imports that return a native
 * string pointer are private, and a public method decodes each pointer into a managed string.
 * Imports that take a raw byte buffer are wrapped by methods that copy the array into unmanaged
 * memory only for the length of the call.
 */
using Evritra.Voice.Common;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Evritra.Voice.AssistantService
{
    /// <summary>
    /// All members are static, so callers never create an instance. Each extern binds to the
    /// VoiceCore.dll export with the same name as the method, so renaming a method breaks its
    /// binding at the first call.
    /// </summary>
    class VSIEngineController
    {
        /// <summary>
        /// CharSet.Ansi sends every string argument here as narrow ANSI text, while most imports
        /// below send UTF-16. The callback is passed to native code as a function pointer, so the
        /// caller must keep the delegate referenced while the library may still call it; otherwise
        /// the garbage collector can reclaim it. Both bools use the default four-byte Win32 BOOL
        /// marshalling.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool InitRecognition(RecognizeCallback callback, string appName, uint modules, string epRegion, string language, string servType,bool enable,
            string userId, string token, string deviceId, string appId);

        /// <summary>
        /// This import has no string parameters, so no character set is declared. The misspelled
        /// name has to match the export exactly.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void UnintRecognition();

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool EnableVoice();

        /// <summary>
        /// Takes the modules, region, language and service type in the same order and ANSI encoding
        /// as InitRecognition.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool SwitchRegion(uint modules, string epRegion, string language,string servType);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void SetVoiceStatus(VOICE_STATUS_TYPE status, uint nParam, string sParam);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void UpdateVSIAccount(string ticketEvritraId, string ticketId, string deviceId, string appId);

        /// <summary>
        /// The default of true is filled in by the C# compiler at each call site that leaves it
        /// out, so the native function always receives an explicit value.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool IsVSIAvailable(bool isTryConnect = true);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool EnableVSITTS(bool enable);

        /// <summary>
        /// The optional enableSpeech defaults to true at the call site, as in IsVSIAvailable.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern RECOGNITION_ERRORCODE RecognizeText(string text, bool enableSpeech = true);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern RECOGNITION_ERRORCODE RecognizeStart(ACTIVATION_TYPE activator, ushort speechExpire, ushort silenceExpire);

        /// <summary>
        /// The optional isQuitSession defaults to false at the call site.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool RecognizeStop(bool isQuitSession = false);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern RECOGNITION_ERRORCODE TranscribeFile(uint transType, string serviceId, string srcLanguage, string dstLanguage, string savingPathname, int userParam);

        /// <summary>
        /// When the device ids are left out, they are passed as empty UTF-16 strings, not as null
        /// pointers.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern RECOGNITION_ERRORCODE TranscribeStart(uint inputSource, uint transType, string serviceId, string srcLanguage, 
            string dstLanguage, string savingPathname, int userParam, string inputDeviceId="", string outputDeviceId="");

        /// <summary>
        /// dialogID is an output buffer. The marshaller lends the StringBuilder's storage to native
        /// code as a wide string, and because of the Out attribute it copies the text back after
        /// the call. dialogIDLen tells the native side how many characters fit, so it should equal
        /// the capacity the caller gave the StringBuilder, for example new StringBuilder(64) paired
        /// with 64.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool TranscribeText( string srcLanguage, string dstLanguage, string translateText, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dialogID, int dialogIDLen);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool TranscribeStop();

        /// <summary>
        /// The TTS callback becomes a native function pointer, so the delegate must stay referenced
        /// from managed code while speech may still report through it.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern RECOGNITION_ERRORCODE SpeechText(string text, TTSCallback callback);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool SpeechStop();

        /// <summary>
        /// The same lifetime rule applies here: the registered delegate must outlive every native
        /// call into it.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool SetSpeechCallback(TTSCallback callback);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool SetVSILocation(string country, string province, string city);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool SetTtsSpeaker(string id);

        /// <summary>
        /// Returns a raw pointer so that the public wrapper below decides how the text is decoded.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetTtsConfigW();

        public static string GetTtsConfig()
        {
            var data = GetTtsConfigW();
            // PtrToStringUni reads UTF-16 characters up to the first null terminator, and a null
            // pointer gives back null instead of throwing.
            return Marshal.PtrToStringUni(data);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetAccountBalance();

        public static string GetVSIAccountBalance()
        {
            var data = GetAccountBalance();
            // Decoded as UTF-16, the same way as GetTtsConfig.
            return Marshal.PtrToStringUni(data);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void NotifySessionChange(uint eventtype,int sessionid);

        /// <summary>
        /// eventData is passed through as a raw pointer, so whatever it points to must stay valid
        /// until the call returns.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool NotifyPowerEvent(uint eventType, IntPtr eventData);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetVoiceToTextConfig();
        public static string GetVoiceToTextConfiguration()
        {
            var data = GetVoiceToTextConfig();
            // Decoded as UTF-16, like the other Unicode string results.
            return Marshal.PtrToStringUni(data);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetVSICommodityList();
        public static string GetCommodityList()
        {
            var pData = GetVSICommodityList();
            return Marshal.PtrToStringUni(pData);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr CreateVSICommodityOrder(string request);
        public static string CreateCommodityOrder(string request)
        {
            var pData = CreateVSICommodityOrder(request);
            // The request goes out as UTF-16 and the reply is decoded as UTF-16.
            // GetCommodityOrderStatus below follows the same pattern.
            return Marshal.PtrToStringUni(pData);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetVSICommodityOrderStatus(string request);
        public static string GetCommodityOrderStatus(string request)
        {
            var pData = GetVSICommodityOrderStatus(request);
            return Marshal.PtrToStringUni(pData);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr AccountCharge(string code);
        public static string VSICodeCharge(string code)
        {
            var pData = AccountCharge(code);
            // AccountCharge is declared with CharSet.Unicode, so code is sent as UTF-16. The
            // result, however, is decoded as ANSI, so the argument and the result use different
            // encodings.
            return Marshal.PtrToStringAnsi(pData);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetCurrentEvritraId();
        public static string GetVSICurrentEvritraIdUserId()
        {
            var data = GetCurrentEvritraId();
            // PtrToStringAnsi reads single-byte characters in the system code page up to the first
            // zero byte, and it returns null for a null pointer.
            return Marshal.PtrToStringAnsi(data);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern IntPtr GetPaymentAddress();

        public static string GetVoicePaymentAddress()
        {
            var data = GetPaymentAddress();
            // Decoded as ANSI, like the user id above.
            return Marshal.PtrToStringAnsi(data);
        }

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern int OnMvaSampleData(IntPtr buffer, int length);

        /// <summary>
        /// Copies the whole array into an unmanaged block of buffer.Length bytes and passes the
        /// block and that length to OnMvaSampleData. It then frees the block and returns the native
        /// result. For example, a 3200-byte array is copied into 3200 unmanaged bytes and passed
        /// with length 3200. A null array throws before anything is allocated.
        /// </summary>
        public static int SendSampleData(byte[] buffer)
        {
            IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, ptr, buffer.Length);
            int len = OnMvaSampleData(ptr, buffer.Length);
            // The block is released as soon as the native call returns, so native code cannot use
            // the pointer after this method ends.
            Marshal.FreeHGlobal(ptr);
            return len;
        }

        /// <summary>
        /// The context calls send their text as ANSI, unlike UpdateShortcuts, which sends UTF-16.
        /// Characters outside the system code page can be changed during the ANSI conversion.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool SetContext(string content);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool DeleteRootContext(string content);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void CleanContext();

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool UpdateShortcuts(string content);

        /// <summary>
        /// The template tokens and JSON are also sent as ANSI strings.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void TemplateSwitch(string fromToken, string toToken);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void TemplateElementSelect(string tempToken, string elmToken);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void TemplateElementSelect_MetaData(string tempToken, string elmType, string elmJson);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern void TemplateElementSelect_Query(string tempToken, string query);

        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        private static extern int UpdateCertSymbolList(IntPtr buffer, int length);

        /// <summary>
        /// Follows the same copy, call, free sequence as SendSampleData, with the block's length
        /// passed alongside its pointer.
        /// </summary>
        public static int UpdateCertSymbol(byte[] buffer)
        {
            IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, ptr, buffer.Length);
            int len = UpdateCertSymbolList(ptr, buffer.Length);
            Marshal.FreeHGlobal(ptr);
            return len;
        }

        /// <summary>
        /// device_id is sent as UTF-16.
        /// </summary>
        [DllImport("VoiceCore.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.SafeDirectories)]
        public static extern bool ChangeDevice(uint device_type, string device_id);
    }
}
