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
            Write(EngineHost.LogKind.Message, message);
        }

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message)
        {
            Write(EngineHost.LogKind.Warning, message);
        }

        /// <summary>Logs an error.</summary>
        public static void LogError(object message)
        {
            Write(EngineHost.LogKind.Error, message);
        }

        /// <summary>Logs an exception with its stack trace (the loop uses it for exceptions thrown by messages).</summary>
        internal static void LogException(Exception exception)
        {
            Write(EngineHost.LogKind.Exception, exception);
        }

        private static void Write(EngineHost.LogKind type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate)
            {
                switch (type)
                {
                    case EngineHost.LogKind.Message:
                        Console.Out.WriteLine(text);
                        break;
                    case EngineHost.LogKind.Warning:
                        Console.Error.WriteLine("Warning: " + text);
                        break;
                    default:
                        Console.Error.WriteLine("Error: " + text);
                        break;
                }
            }
            EngineHost.RaiseLog(text, type);
            LogType logType = type == EngineHost.LogKind.Message ? LogType.Log
                : type == EngineHost.LogKind.Warning ? LogType.Warning
                : type == EngineHost.LogKind.Error ? LogType.Error : LogType.Exception;
            Application.RaiseLogMessage(text, (message as Exception)?.StackTrace ?? string.Empty, logType);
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
