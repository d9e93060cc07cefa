// Stands in for Unity (UnityEngine: Screen, FullScreenMode, Application's log event) -- a request from "cards", not code yet.
//
// src/DisplaySettings.cs and src/CrashReporter.cs call these (Screen and Application are static
// and not partial, so they cannot be added from this file; the two new types are left here as
// text too, so they never clash with ScreenAndSystem.cs / Application.cs):
//
// ScreenAndSystem.cs
//   enum FullScreenMode:   ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3
//   struct Resolution:     public int width; public int height;   (a plain value: the monitor's size)
//   Screen:                public static Resolution currentResolution   -> the desktop size (1920x1080 here)
//                          public static FullScreenMode fullScreenMode { get; set; }   (kept as set; start FullScreenWindow)
//                          public static void SetResolution(int width, int height, FullScreenMode mode)
//                              -> width/height become the new Screen.width/height (borderless and exclusive
//                                 may still be asked for any size), fullScreenMode = mode
//
// Application.cs / Debug.cs
//   enum LogType:          Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4
//   Application:           public delegate void LogCallback(string condition, string stackTrace, LogType type);
//                          public static event LogCallback logMessageReceived;
//                              -> raised for every Debug.Log/LogWarning/LogError/LogException line
//                                 (EngineHost.RaiseLog is the natural place; the stack trace may be "" for
//                                 plain logs, the exception's StackTrace for LogException), cleared by Reset
//
// Delete this file once they are in.
