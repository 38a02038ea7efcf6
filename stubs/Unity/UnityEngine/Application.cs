// Stand-in for UnityEngine.Application: the player's paths, flags and Quit. -batchmode sets isBatchMode;
// persistentDataPath is PERSISTENT_DATA_PATH when set, else a folder of this user's; streamingAssetsPath
// lies beside the start's output; Quit(code) ends the player loop with that exit code.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static bool m_QuitRequested;
        internal static int m_ExitCode;
        static string m_PersistentDataPath;

        public static event LogCallback logMessageReceived;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action<string> deepLinkActivated;

        public static bool isBatchMode { get; } = Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version => "1.0";
        public static string productName => "NorvaLor";
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "";
        public static string absoluteURL => "";
        public static string cloudProjectId => "";
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string dataPath => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath
        {
            get
            {
                if (m_PersistentDataPath == null)
                {
                    string dir = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                    if (string.IsNullOrEmpty(dir))
                    {
                        string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                        // The same .config folder is used on every platform here, where Unity uses
                        // per-platform locations such as LocalLow on Windows.
                        if (string.IsNullOrEmpty(config)) config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                        dir = Path.Combine(config, "unity3d", "DefaultCompany", productName);
                    }
                    Directory.CreateDirectory(dir);
                    m_PersistentDataPath = dir;
                }
                return m_PersistentDataPath;
            }
        }

        public static void Quit() => Quit(0);
        /// <summary>
        /// Only records the request and its code, so the player loop must read m_QuitRequested to
        /// stop; quitting is raised through RaiseQuitting, whereas Unity raises it itself.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> ask in wantsToQuit.GetInvocationList())
                    if (!ask()) return;
            m_QuitRequested = true;
            m_ExitCode = exitCode;
        }

        // Nothing to open on this machine: the address is logged.
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
