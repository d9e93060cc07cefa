// Stands in for UnityEngine.Debug (console logging).
using System;

namespace UnityEngine
{
    /// <summary>Logs to the console: messages to stdout, warnings and errors to stderr.</summary>
    public static class Debug
    {
        private static readonly object Gate = new object();

        /// <summary>Logs a message.</summary>
        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        /// <summary>Logs an error.</summary>
        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        /// <summary>Logs an exception with its stack trace (the loop uses it for exceptions thrown by messages).</summary>
        internal static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate)
            {
                switch (type)
                {
                    case LogType.Log:
                        Console.Out.WriteLine(text);
                        break;
                    case LogType.Warning:
                        Console.Error.WriteLine("Warning: " + text);
                        break;
                    default:
                        Console.Error.WriteLine("Error: " + text);
                        break;
                }
            }
            EngineHost.RaiseLog(text, type);
            Application.RaiseLogMessage(text, (message as Exception)?.StackTrace ?? string.Empty, type);
        }
    }

    /// <summary>The kind of a logged line.</summary>
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }
}
