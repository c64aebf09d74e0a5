using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// The service's native configuration: data folder, profile INI file, log, lifecycle marker,
    /// current-user registry and program launch.
    /// </summary>
    public static class NativeWrapper
    {
        private static readonly string ClassName = typeof(NativeWrapper).Name;
        private static readonly object _profileLock = new object();
        private static string _lifeCycleFile;

        /// <summary>
        /// Folder of the profile, the log and the lifecycle marker; the program's folder until
        /// InitNativeConfig names another.
        /// </summary>
        public static string DataFolder { get; private set; } = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Full path of the profile, &lt;data folder&gt;/&lt;name&gt;.ini.
        /// </summary>
        private static string ProfilePath { get; set; }

        /// <summary>
        /// Fixes the data folder (appdatapath, or the program's folder when null), the profile and
        /// log names and the log level. The channel only names the caller in the log.
        /// </summary>
        public static void InitNativeConfig(string appdatapath, string name, LogLevel level, string channel)
        {
            DataFolder = Path.GetFullPath(appdatapath ?? AppDomain.CurrentDomain.BaseDirectory);
            Directory.CreateDirectory(DataFolder);
            ProfilePath = Path.Combine(DataFolder, name + ".ini");
            Logger.Instance.Level = level;
            Logger.Instance.LogFile = Path.Combine(DataFolder, name + ".log");
            Logger.Instance.Info(ClassName, "InitNativeConfig", "DataFolder={0}, channel={1}", DataFolder, channel);
        }

        /// <summary>
        /// Returns the value of key in section, cut to size characters; null when the profile,
        /// the section or the key is absent.
        /// </summary>
        public static string ReadProfile(string section, string key, int size)
        {
            lock (_profileLock)
            {
                string value = null;
                string current = null;
                foreach (var line in ReadProfileLines())
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        current = trimmed.Substring(1, trimmed.Length - 2).Trim();
                        continue;
                    }
                    int eq = trimmed.IndexOf('=');
                    if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(trimmed.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = trimmed.Substring(eq + 1).Trim();
                        break;
                    }
                }
                return value != null && value.Length > size ? value.Substring(0, size) : value;
            }
        }

        /// <summary>
        /// Sets key in section, adding the section or the key when absent; other lines stay.
        /// </summary>
        public static bool WriteProfile(string section, string key, string value)
        {
            lock (_profileLock)
            {
                try
                {
                    var lines = ReadProfileLines();
                    string current = null;
                    int sectionEnd = -1;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        string trimmed = lines[i].Trim();
                        if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                        {
                            current = trimmed.Substring(1, trimmed.Length - 2).Trim();
                            if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                            {
                                sectionEnd = i + 1;
                            }
                            continue;
                        }
                        if (!string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        int eq = trimmed.IndexOf('=');
                        if (eq > 0 && string.Equals(trimmed.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                        {
                            lines[i] = key + "=" + value;
                            File.WriteAllLines(ProfilePath, lines, new UTF8Encoding(false));
                            return true;
                        }
                        if (trimmed.Length > 0)
                        {
                            sectionEnd = i + 1;
                        }
                    }
                    if (sectionEnd < 0)
                    {
                        lines.Add("[" + section + "]");
                        sectionEnd = lines.Count;
                    }
                    lines.Insert(sectionEnd, key + "=" + value);
                    File.WriteAllLines(ProfilePath, lines, new UTF8Encoding(false));
                    return true;
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ClassName, "WriteProfile", "Exception={0}", ex.Message);
                    return false;
                }
            }
        }

        private static List<string> ReadProfileLines()
        {
            if (ProfilePath == null || !File.Exists(ProfilePath))
            {
                return new List<string>();
            }
            return new List<string>(File.ReadAllLines(ProfilePath, Encoding.UTF8));
        }

        /// <summary>
        /// Leaves a marker that other processes can see while the service runs: a file in the data
        /// folder named after the event (without its kernel namespace prefix), holding the
        /// process id.
        /// </summary>
        public static bool CreateLifeCycleEvent(string name, bool initialState)
        {
            try
            {
                _lifeCycleFile = Path.Combine(DataFolder, name.Substring(name.LastIndexOf('\\') + 1));
                File.WriteAllText(_lifeCycleFile, Process.GetCurrentProcess().Id.ToString());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "CreateLifeCycleEvent", "Exception={0}", ex.Message);
                return false;
            }
        }

        public static void ReleaseLifeCycleEvent()
        {
            if (_lifeCycleFile != null && File.Exists(_lifeCycleFile))
            {
                File.Delete(_lifeCycleFile);
            }
            _lifeCycleFile = null;
        }

        public static bool SetRegistryIntForCurrentUser(string subKey, string name, int value)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(subKey))
                {
                    key.SetValue(name, value, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "SetRegistryIntForCurrentUser", "Exception={0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when the key was removed, 2 (file not found) when it is absent, 5 (access
        /// denied) when it could not be removed.
        /// </summary>
        public static int RemoveRegistryKeyForCurrentUser(string subKey)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key == null)
                    {
                        return 2;
                    }
                }
                Registry.CurrentUser.DeleteSubKeyTree(subKey);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "RemoveRegistryKeyForCurrentUser", "Exception={0}", ex.Message);
                return 5;
            }
        }

        public static bool LaunchAdminAppInUser(string exe, string args)
        {
            return LaunchAppInUser(exe, args, true);
        }

        /// <summary>
        /// Starts the program with its path separators normalised; returns whether it started.
        /// The service runs in the user's session here, so elevation changes nothing.
        /// </summary>
        public static bool LaunchAppInUser(string exe, string args, bool isElevated)
        {
            try
            {
                string path = exe.Replace('\\', Path.DirectorySeparatorChar);
                Logger.Instance.Info(ClassName, "LaunchAppInUser", "path={0}, args={1}, isElevated={2}", path, args, isElevated);
                var startInfo = new ProcessStartInfo(path, args ?? string.Empty) { UseShellExecute = false };
                using (Process.Start(startInfo))
                {
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "LaunchAppInUser", "Exception={0}", ex.Message);
                return false;
            }
        }
    }
}
