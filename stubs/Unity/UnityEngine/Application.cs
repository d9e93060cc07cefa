// Stands in for UnityEngine.Application (player facts, paths, quitting) and RuntimePlatform.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>Facts about the running player; Quit ends EngineHost's loop.</summary>
    public static class Application
    {
        private static int targetFrameRateValue = -1;
        private static bool? batchModeFromArgs;

        /// <summary>The persistentDataPath folder last made sure of (made again only when the path changes).</summary>
        private static string createdDataDir;

        /// <summary>True when "-batchmode" is on the command line (or EngineHost.BatchModeOverride says so).</summary>
        public static bool isBatchMode
        {
            get
            {
                if (EngineHost.BatchModeOverride.HasValue)
                {
                    return EngineHost.BatchModeOverride.Value;
                }
                if (!batchModeFromArgs.HasValue)
                {
                    batchModeFromArgs = Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));
                }
                return batchModeFromArgs.Value;
            }
        }

        /// <summary>Always false: this is a player, not the editor.</summary>
        public static bool isEditor => false;

        /// <summary>True: the player has focus (there is no window to lose it).</summary>
        public static bool isFocused => true;

        /// <summary>The platform, from the operating system.</summary>
        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return RuntimePlatform.WindowsPlayer;
                }
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return RuntimePlatform.OSXPlayer;
                }
                return RuntimePlatform.LinuxPlayer;
            }
        }

        /// <summary>Folder for files that last between runs: EngineHost.PersistentDataRoot, else $STANDIN_PERSISTENT_DATA, else ~/.config/unity3d/company/product.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = EngineHost.PersistentDataRoot;
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Environment.GetEnvironmentVariable("STANDIN_PERSISTENT_DATA");
                }
                if (string.IsNullOrEmpty(dir))
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    dir = Path.Combine(home, ".config", "unity3d", EngineHost.CompanyName, EngineHost.ProductName);
                }
                if (dir != createdDataDir)
                {
                    Directory.CreateDirectory(dir);
                    createdDataDir = dir;
                }
                return dir;
            }
        }

        /// <summary>The player's data folder: EngineHost.DataPathOverride, else "product_Data" beside the program.</summary>
        public static string dataPath
        {
            get
            {
                if (!string.IsNullOrEmpty(EngineHost.DataPathOverride))
                {
                    return EngineHost.DataPathOverride;
                }
                return Path.Combine(AppContext.BaseDirectory, EngineHost.ProductName + "_Data");
            }
        }

        /// <summary>The product name: EngineHost.ProductName.</summary>
        public static string productName => EngineHost.ProductName;

        /// <summary>Frames per second the loop is paced to; 0 or less runs unpaced.</summary>
        public static int targetFrameRate
        {
            get { return targetFrameRateValue; }
            set { targetFrameRateValue = value; }
        }

        /// <summary>Kept as set; the loop always runs.</summary>
        public static bool runInBackground { get; set; }

        /// <summary>Asked when the player is about to quit; any handler returning false cancels.</summary>
        public static event Func<bool> wantsToQuit;

        /// <summary>Raised when focus changes (never, here: there is no window).</summary>
        public static event Action<bool> focusChanged;

        /// <summary>The handler of logMessageReceived.</summary>
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every line logged through Debug.</summary>
        public static event LogCallback logMessageReceived;

        internal static void RaiseLogMessage(string text, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(text, stackTrace, type);
        }

        /// <summary>Asks the loop to end at the end of this frame with exit code 0.</summary>
        public static void Quit()
        {
            Quit(0);
        }

        /// <summary>Asks the loop to end at the end of this frame; EngineHost.Run returns the code.</summary>
        public static void Quit(int exitCode)
        {
            EngineHost.RequestQuit(exitCode);
        }

        /// <summary>Logs the address: there is no browser to open it in.</summary>
        public static void OpenURL(string url)
        {
            Debug.Log("[Application] OpenURL: " + url);
        }

        /// <summary>Asks every wantsToQuit handler; false when one cancels.</summary>
        internal static bool AskWantsToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null)
            {
                return true;
            }
            foreach (Func<bool> handler in handlers.GetInvocationList())
            {
                try
                {
                    if (!handler())
                    {
                        return false;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return true;
        }

        /// <summary>Clears the events and settings (EngineHost.Shutdown).</summary>
        internal static void Reset()
        {
            wantsToQuit = null;
            logMessageReceived = null;
            focusChanged = null;
            targetFrameRateValue = -1;
            runInBackground = false;
        }
    }

    /// <summary>The platforms the game tells apart.</summary>
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13
    }
}
