// Stand-in for UnityEngine.Debug: log lines printed to the console (errors and exceptions to stderr), or all to
// the file the player's command line names with -logFile PATH ("-" or no path: the console); also handed to
// Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();
        static readonly System.IO.TextWriter logFile = OpenLogFile();

        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped in this stub; Unity keeps it with the log entry so that
        /// the message points to that object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            string text = exception.GetType().Name + ": " + exception.Message;
            Emit(LogType.Exception, text, exception.StackTrace ?? "");
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : message.ToString();
            // Plain messages get an empty stack trace in this stub, while Unity by default hands
            // logMessageReceived the calling script's stack trace.
            Emit(type, text, "");
        }

        static System.IO.TextWriter OpenLogFile()
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.FindIndex(args, a => string.Equals(a, "-logFile", StringComparison.OrdinalIgnoreCase));
            if (i < 0 || i + 1 >= args.Length || args[i + 1].StartsWith("-", StringComparison.Ordinal)) return null;
            try { return new System.IO.StreamWriter(args[i + 1], false) { AutoFlush = true }; }
            catch (Exception) { return null; }
        }

        static void Emit(LogType type, string text, string stackTrace)
        {
            lock (gate)
            {
                if (logFile != null)
                {
                    logFile.WriteLine(text);
                    if (stackTrace.Length > 0) logFile.WriteLine(stackTrace);
                }
                else if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
                {
                    Console.Error.WriteLine(text);
                    if (stackTrace.Length > 0) Console.Error.WriteLine(stackTrace);
                }
                else Console.Out.WriteLine(text);
            }
            Application.RaiseLog(text, stackTrace, type);
        }
    }
}
