// Stand-in for UnityEngine.Debug: log lines printed to the console (errors and exceptions to stderr), also
// handed to Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object gate = new object();

        public static void Log(object message) => Write(LogType.Log, message);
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
            Emit(type, text, "");
        }

        static void Emit(LogType type, string text, string stackTrace)
        {
            lock (gate)
            {
                if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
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
