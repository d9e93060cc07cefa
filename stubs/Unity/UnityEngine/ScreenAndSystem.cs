// Stands in for UnityEngine.Screen, FullScreenMode, Cursor, SystemInfo and QualitySettings (display and device facts).
namespace UnityEngine
{
    /// <summary>The display: a fixed 1920x1080 window, since nothing is shown.</summary>
    public static class Screen
    {
        /// <summary>Width in pixels.</summary>
        public static int width { get; internal set; } = 1920;

        /// <summary>Height in pixels.</summary>
        public static int height { get; internal set; } = 1080;

        /// <summary>The desktop's size.</summary>
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        /// <summary>The window mode; kept as set.</summary>
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// <summary>Resizes the (absent) window: the size becomes Screen.width/height.</summary>
        public static void SetResolution(int width, int height, FullScreenMode mode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = mode;
        }
    }

    /// <summary>A display size.</summary>
    public struct Resolution
    {
        public int width;
        public int height;
    }

    /// <summary>Window modes (the game compares stored settings with FullScreenWindow, Unity's borderless mode).</summary>
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3
    }

    /// <summary>How the mouse cursor is held.</summary>
    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    /// <summary>The mouse cursor; its state is only kept.</summary>
    public static class Cursor
    {
        /// <summary>How the cursor is held.</summary>
        public static CursorLockMode lockState { get; set; }
    }

    /// <summary>Facts about the device.</summary>
    public static class SystemInfo
    {
        /// <summary>The graphics API: always Null, there is no GPU behind the stand-in.</summary>
        public static UnityEngine.Rendering.GraphicsDeviceType graphicsDeviceType => UnityEngine.Rendering.GraphicsDeviceType.Null;
    }

    /// <summary>Quality settings; kept as set.</summary>
    public static class QualitySettings
    {
        /// <summary>Vertical syncs per frame; the loop is paced by Application.targetFrameRate only.</summary>
        public static int vSyncCount { get; set; }
    }
}
