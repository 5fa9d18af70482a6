// Part of the stand-in for the Unity engine (not Unity): Application. Folders are real, under ~/.local/share/AlbeTec,
// and environment variables move them (ALBETEC_PERSISTENT_DATA_PATH, ALBETEC_DATA_PATH).
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static LogCallback s_LogHandler;
        static string s_CompanyName;
        static string s_ProductName;

        public static event LogCallback logMessageReceived
        {
            add { s_LogHandler += value; }
            remove { s_LogHandler -= value; }
        }

        internal static bool HasLogSubscribers { get { return s_LogHandler != null; } }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            LogCallback handler = s_LogHandler;
            if (handler == null) return;
            foreach (LogCallback one in handler.GetInvocationList())
            {
                try { one(condition, stackTrace, type); }
                catch (Exception e) { Console.Error.WriteLine("Exception in a log callback: " + e); }
            }
        }

        static string Root()
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) home = Path.GetTempPath();
            return Path.Combine(home, ".local", "share", "AlbeTec");
        }

        static string Ensure(string path)
        {
            Directory.CreateDirectory(path);
            return path.Replace('\\', '/');
        }

        public static string persistentDataPath
        {
            get
            {
                string moved = Environment.GetEnvironmentVariable("ALBETEC_PERSISTENT_DATA_PATH");
                return Ensure(!string.IsNullOrEmpty(moved) ? Path.GetFullPath(moved) : Path.Combine(Root(), companyName, productName));
            }
        }

        // As in a player build, the data folder sits four levels below the workspace (…/Build/Player/<product>/<product>_Data),
        // so "../../../../Logs" names the workspace's Logs folder.
        public static string dataPath
        {
            get
            {
                string moved = Environment.GetEnvironmentVariable("ALBETEC_DATA_PATH");
                return Ensure(!string.IsNullOrEmpty(moved) ? Path.GetFullPath(moved) : Path.Combine(Root(), "Build", "Player", productName, productName + "_Data"));
            }
        }

        public static string companyName
        {
            get { return s_CompanyName ?? FromEnvironment("ALBETEC_COMPANY_NAME"); }
            set { s_CompanyName = value; }
        }

        public static string productName
        {
            get { return s_ProductName ?? FromEnvironment("ALBETEC_PRODUCT_NAME"); }
            set { s_ProductName = value; }
        }

        static string FromEnvironment(string variable)
        {
            string value = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(value) ? "AlbeTec" : value;
        }

        /// <summary>
        /// This stub always reports false; Unity returns true when running inside the Editor.
        /// </summary>
        public static bool isEditor { get { return false; } }
        public static bool isFocused { get; internal set; } = true;
        /// <summary>
        /// This stub always reports LinuxPlayer whatever the host, while Unity reports the platform
        /// actually running.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
        public static string unityVersion { get { return "0.0.0-standin"; } }

        public static void Quit() { Quit(0); }

        /// <summary>
        /// This stub only records the first request and its exit code for PlayerLoop and does not
        /// stop anything itself, unlike a Unity player build, which quits.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (PlayerLoop.s_QuitRequested) return;
            PlayerLoop.s_QuitRequested = true;
            PlayerLoop.s_ExitCode = exitCode;
        }

        internal static void Reset()
        {
            s_LogHandler = null;
            s_CompanyName = null;
            s_ProductName = null;
            isFocused = true;
        }
    }
}
