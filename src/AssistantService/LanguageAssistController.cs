/*
 * Reports whether a language assist app is installed and how to launch it. It checks two sources:
 * RegistryManager for a Win32 install, and the Windows PackageManager for a packaged app found by
 * a fixed package family name. The combined properties query both sources on every read and cache
 * nothing. The UWP queries log and swallow any exception, then report false or null.
 */
using Evritra.Voice.Common;
using System;
using System.Linq;


namespace Evritra.Voice.AssistantService
{
    class LanguageAssistController
    {
        static readonly string ClassName = "LanguageAssistController";
        static readonly object _sLock = new object();
        static LanguageAssistController _instance;

        private readonly string _packageFamilyName = "B5504E89.UWP_x4jnea0mfqbwc";

        public static LanguageAssistController Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_sLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new LanguageAssistController();
                        }
                    }
                }
                return _instance;
            }
        }

        private LanguageAssistController() { }


        public bool IsLanguageAssistInstalled_Win32
        {
            get
            {
                return RegistryManager.IsLanguageAssistInstalled();
            }
        }

        public bool IsLanguageAssistInstalled_UWP
        {
            get
            {
                try
                {
                    // Any package returned under the family name counts as installed; an exception
                    // from the query is logged and treated as not installed.
                    var packages = new Windows.Management.Deployment.PackageManager().FindPackages(_packageFamilyName);
                    if (packages != null && packages.Count() > 0)
                    {
                        return true;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Instance.Error(ClassName, "IsLanguageAssistInstalled_UWP", $"Get ExecStr failed, excepiton={e.Message}");
                }
                return false;
            }
        }

        public bool IsLanguageAssistInstalled
        {
            get
            {
                // Reading both properties for the log runs both lookups; the return below runs
                // them again, and because of || it skips the package query when the registry check
                // is true.
                Logger.Instance.Info(ClassName, "IsLanguageAssistInstalled", $"Win32={IsLanguageAssistInstalled_Win32}, UWP={IsLanguageAssistInstalled_UWP}.");
                return IsLanguageAssistInstalled_Win32 || IsLanguageAssistInstalled_UWP;
            }
        }


        public string LanguageAssistExecStr_Win32
        {
            get
            {
                return RegistryManager.GetLanguageAssistExecPath();
            }
        }

        public string LanguageAssistExecStr_UWP
        {
            get
            {
                try
                {
                    var packages = new Windows.Management.Deployment.PackageManager().FindPackages(_packageFamilyName);
                    if (packages != null && packages.Count() > 0)
                    {
                        // Takes the first package and that package's first app list entry and
                        // returns its AppUserModelId. The async call is blocked on with Result. A
                        // package with no entries makes First throw, which lands in the catch and
                        // gives a null return.
                        var id = packages.First().GetAppListEntriesAsync().AsTask().Result.First().AppUserModelId;
                        return id;
                    }
                }
                catch (System.Exception e)
                {
                    Logger.Instance.Error(ClassName, "LanguageAssistExecStr_UWP", $"Get ExecStr failed, excepiton={e.Message}");
                }
                return null;
            }
        }

        public string[] LanguageAssistExecStr
        {
            get
            {
                // The array always has two elements: index 0 holds the registry path and index 1
                // the package app id, which is null when the package lookup fails.
                return new string[] { LanguageAssistExecStr_Win32, LanguageAssistExecStr_UWP };
            }
        }
    }
}
