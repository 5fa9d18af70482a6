// Part of the stand-in for the Unity engine (not Unity): Debug writes the log to stdout and to the -logFile file,
// and raises Application.logMessageReceived.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        static readonly object s_WriteLock = new object();
        static readonly ConcurrentQueue<Tuple<string, string, LogType>> s_Queued = new ConcurrentQueue<Tuple<string, string, LogType>>();
        static bool s_LogFileResolved;
        static StreamWriter s_LogFile;

        public static void Log(object message) { Write(LogType.Log, message, null); }
        public static void Log(object message, Object context) { Write(LogType.Log, message, context); }
        public static void LogWarning(object message) { Write(LogType.Warning, message, null); }
        public static void LogWarning(object message, Object context) { Write(LogType.Warning, message, context); }
        public static void LogError(object message) { Write(LogType.Error, message, null); }
        public static void LogError(object message, Object context) { Write(LogType.Error, message, context); }

        public static void LogException(Exception exception) { LogException(exception, null); }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) { Write(LogType.Exception, "Exception: null", context); return; }
            List<Exception> chain = new List<Exception>();
            for (Exception e = exception; e != null; e = e.InnerException) chain.Add(e);
            // Innermost first, then each exception that wrapped it, as Unity writes a chain.
            string condition = "", stackTrace = "";
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                string line = chain[i].GetType().Name + ": " + chain[i].Message;
                condition += i == chain.Count - 1 ? line : "\nRethrow as " + line;
                if (!string.IsNullOrEmpty(chain[i].StackTrace)) stackTrace += chain[i].StackTrace + "\n";
            }
            Emit(condition, stackTrace, LogType.Exception);
        }

        static void Write(LogType type, object message, Object context)
        {
            string condition = message == null ? "Null" : (message is Object o && o == null ? "null" : message.ToString());
            // Unity captures stack traces according to its per-log-type stack trace settings; this
            // stub captures one only while something listens on Application.logMessageReceived,
            // and Emit prints it only for errors, asserts and exceptions.
            string stackTrace = Application.HasLogSubscribers ? new System.Diagnostics.StackTrace(2, false).ToString() : "";
            Emit(condition, stackTrace, type);
        }

        static void Emit(string condition, string stackTrace, LogType type)
        {
            string text = condition;
            if ((type == LogType.Exception || type == LogType.Error || type == LogType.Assert) && !string.IsNullOrEmpty(stackTrace))
                text += Environment.NewLine + stackTrace.TrimEnd();
            lock (s_WriteLock)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
                StreamWriter file = LogFile();
                if (file != null) { file.WriteLine(text); file.Flush(); }
            }
            if (PlayerLoop.s_InFrame && !ReferenceEquals(Thread.CurrentThread, PlayerLoop.s_FrameThread))
                s_Queued.Enqueue(Tuple.Create(condition, stackTrace, type));
            else
                Application.Raise(condition, stackTrace, type);
        }

        internal static void DispatchQueued()
        {
            Tuple<string, string, LogType> entry;
            while (s_Queued.TryDequeue(out entry)) Application.Raise(entry.Item1, entry.Item2, entry.Item3);
        }

        static StreamWriter LogFile()
        {
            if (s_LogFileResolved) return s_LogFile;
            s_LogFileResolved = true;
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (!string.Equals(args[i], "-logFile", StringComparison.OrdinalIgnoreCase)) continue;
                string path = args[i + 1];
                if (path == "-" || path.Length == 0) break;
                try
                {
                    string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    s_LogFile = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), new UTF8Encoding(false));
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Could not open the log file " + path + ": " + e.Message);
                }
                break;
            }
            return s_LogFile;
        }

        internal static void Reset()
        {
            Tuple<string, string, LogType> entry;
            while (s_Queued.TryDequeue(out entry)) { }
        }
    }
}
