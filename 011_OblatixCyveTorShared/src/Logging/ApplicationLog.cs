using System;
using System.Diagnostics;

namespace Oblatix.CyveTor.Shared.Logging
{
    /// <summary>
    /// The application's log; entries go to the trace listeners, so a host decides where they land.
    /// </summary>
    public static partial class ApplicationLog
    {
        public static void WriteInfo(string message)
        {
            Write("INFO", message);
        }

        public static void WriteError(string message)
        {
            Write("ERROR", message);
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteError(string message, Exception exception)
        {
            Write("ERROR", message + Environment.NewLine + ExceptionInfo.Create(exception));
        }

        public static void WriteError(Exception exception)
        {
            Write("ERROR", ExceptionInfo.Create(exception).ToString());
        }

        public static void WriteShutdownInfo()
        {
            Write("INFO", $"Shutdown after {DateTime.Now - Process.GetCurrentProcess().StartTime}.");
        }

        private static void Write(string level, string message)
        {
            Trace.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }
    }
}
