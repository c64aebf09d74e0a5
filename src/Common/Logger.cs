using System;
using System.IO;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Levels in rising order; calls below the configured level are dropped.
    /// </summary>
    public enum LogLevel
    {
        Debug = 0,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Process-wide log. Each call writes one line (time, level, class, method, text) to
    /// &lt;data folder&gt;/&lt;name&gt;.log once NativeWrapper.InitNativeConfig has named it, and to
    /// standard error before that.
    /// </summary>
    public class Logger
    {
        private static Logger _sInstance = null;
        private static readonly object _sLock = new object();
        private readonly object _writeLock = new object();

        private Logger()
        {
        }

        public static Logger Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new Logger();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Full path of the log file; null until the native configuration names it.
        /// </summary>
        public string LogFile { get; internal set; }

        public LogLevel Level { get; internal set; } = LogLevel.Info;

        public void Info(string className, string message)
        {
            Write(LogLevel.Info, className, null, message, null);
        }

        public void Debug(string className, string method, string format, params object[] args)
        {
            Write(LogLevel.Debug, className, method, format, args);
        }

        public void Info(string className, string method, string format, params object[] args)
        {
            Write(LogLevel.Info, className, method, format, args);
        }

        public void Warn(string className, string method, string format, params object[] args)
        {
            Write(LogLevel.Warn, className, method, format, args);
        }

        public void Error(string className, string method, string format, params object[] args)
        {
            Write(LogLevel.Error, className, method, format, args);
        }

        /// <summary>
        /// The text is formatted only when arguments are given, so messages that carry JSON braces
        /// are written as they are; a format that does not fit its arguments is written raw.
        /// </summary>
        private void Write(LogLevel level, string className, string method, string format, object[] args)
        {
            if (level < Level)
            {
                return;
            }
            string text = format ?? string.Empty;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(format, args);
                }
                catch (FormatException)
                {
                    text = format + " " + string.Join(", ", args);
                }
            }
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}::{3} {4}", DateTime.Now, level, className, method, text);
            lock (_writeLock)
            {
                try
                {
                    if (LogFile != null)
                    {
                        File.AppendAllText(LogFile, line + Environment.NewLine);
                        return;
                    }
                }
                catch (Exception)
                {
                }
                Console.Error.WriteLine(line);
            }
        }
    }
}
