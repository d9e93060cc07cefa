using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps the report of the last crash until it is sent. While the game runs it remembers the last
/// few error lines; when the game dies of an unhandled exception it writes a report (game version,
/// basic specs, the cause and those error lines; never the password, account name or chat) to a
/// file under Application.persistentDataPath. The next start reads the file back as PendingReport,
/// which CrashPrompt offers to send.
/// </summary>
public static class CrashReporter
{
    private const string KeyAlwaysSend = "cs_crash_always_send";
    private const string FileName = "crash_report.txt";
    /// <summary>How many of the latest error lines a report holds.</summary>
    private const int KeptErrorLines = 10;
    /// <summary>Longest error line kept; a longer one is cut so one huge message can't swamp the report.</summary>
    private const int MaxLineLength = 600;

    private static readonly object gate = new object();
    private static readonly Queue<string> recentErrors = new Queue<string>();
    private static bool hooked;
    private static bool loaded;
    private static string pending;

    /// <summary>
    /// The report left by the last crash, kept until it is sent or declined (Clear); null when the
    /// last session ended normally.
    /// </summary>
    public static string PendingReport
    {
        get
        {
            lock (gate)
            {
                if (!loaded)
                {
                    pending = ReadReportFile();
                    loaded = true;
                }
                return pending;
            }
        }
    }

    /// <summary>Whether reports go out with no prompt; remembered across runs.</summary>
    public static bool AlwaysSend
    {
        get { return PlayerPrefs.GetInt(KeyAlwaysSend, 0) != 0; }
        set
        {
            PlayerPrefs.SetInt(KeyAlwaysSend, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    /// <summary>The file the report is written to and read from.</summary>
    public static string ReportPath => Path.Combine(Application.persistentDataPath, FileName);

    /// <summary>Forgets the pending report and deletes its file, so it is not offered again.</summary>
    public static void Clear()
    {
        lock (gate)
        {
            pending = null;
            loaded = true;
            try
            {
                if (File.Exists(ReportPath))
                {
                    File.Delete(ReportPath);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[CrashReporter] could not delete the crash report: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Writes a report for a crash with the given cause, for the next start to offer. The
    /// unhandled-exception hook calls it; it does not change this session's PendingReport.
    /// </summary>
    public static void WriteReport(string cause)
    {
        string report = BuildReport(cause);
        try
        {
            File.WriteAllText(ReportPath, report);
        }
        catch (Exception e)
        {
            // The process is usually dying here; the console is the last place left to say so.
            Console.Error.WriteLine("[CrashReporter] could not write the crash report: " + e.Message);
        }
    }

    /// <summary>
    /// Installed before the first scene loads: reads the report a crash left behind and hooks the
    /// error log and the unhandled-exception event.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Install()
    {
        lock (gate)
        {
            pending = ReadReportFile();
            loaded = true;
            if (pending != null)
            {
                Debug.Log("[CrashReporter] the last session crashed; its report is waiting to be sent");
            }
            recentErrors.Clear();
        }
        // The engine drops its log handlers when it shuts down, so each start hooks the log again
        // (removed first, so it is never hooked twice); the process-wide event is hooked once.
        Application.logMessageReceived -= OnLog;
        Application.logMessageReceived += OnLog;
        if (!hooked)
        {
            hooked = true;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }
    }

    /// <summary>Keeps the latest error, exception and assert lines, with the first line of their stack.</summary>
    private static void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type != LogType.Error && type != LogType.Exception && type != LogType.Assert)
        {
            return;
        }
        string line = type + ": " + condition;
        if (!string.IsNullOrEmpty(stackTrace))
        {
            string first = stackTrace.Split('\n')[0].Trim();
            if (first.Length > 0)
            {
                line += "  (at " + first + ")";
            }
        }
        if (line.Length > MaxLineLength)
        {
            line = line.Substring(0, MaxLineLength) + "...";
        }
        lock (gate)
        {
            recentErrors.Enqueue(DateTime.UtcNow.ToString("HH:mm:ss") + " " + line);
            while (recentErrors.Count > KeptErrorLines)
            {
                recentErrors.Dequeue();
            }
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        WriteReport(e.ExceptionObject != null ? e.ExceptionObject.ToString() : "unknown exception");
    }

    /// <summary>The report text: version, specs, cause and the latest error lines.</summary>
    private static string BuildReport(string cause)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Application.productName + " crash report");
        sb.AppendLine("Time: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC");
        sb.AppendLine("Version: " + SafeVersionName() + " (protocol " + GameVersion.Protocol + ")");
        sb.AppendLine("Platform: " + Application.platform);
        sb.AppendLine("OS: " + RuntimeInformation.OSDescription + " (" + RuntimeInformation.OSArchitecture + ")");
        sb.AppendLine("CPU: " + Environment.ProcessorCount + " logical cores, " + RuntimeInformation.ProcessArchitecture);
        sb.AppendLine("Memory: " + (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)) + " MB");
        sb.AppendLine("Graphics: " + SystemInfo.graphicsDeviceType);
        sb.AppendLine();
        sb.AppendLine("Cause:");
        sb.AppendLine(Scrub(cause));
        sb.AppendLine();
        sb.AppendLine("Last errors:");
        lock (gate)
        {
            if (recentErrors.Count == 0)
            {
                sb.AppendLine("(none)");
            }
            foreach (string line in recentErrors)
            {
                sb.AppendLine(Scrub(line));
            }
        }
        return sb.ToString();
    }

    /// <summary>The version name, or the protocol number when the names can't be read while dying.</summary>
    private static string SafeVersionName()
    {
        try
        {
            return GameVersion.Name;
        }
        catch (Exception)
        {
            return "version " + GameVersion.Protocol;
        }
    }

    /// <summary>Blanks the signed-in account's name wherever it shows, as the prompt promises.</summary>
    private static string Scrub(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        string user = null;
        try
        {
            user = PlayerPrefs.GetString("cs_account_user", "");
        }
        catch (Exception)
        {
            // Prefs unreadable while dying: nothing to blank.
        }
        return string.IsNullOrEmpty(user) || user.Length < 2 ? text : text.Replace(user, "<account>");
    }

    /// <summary>The report a crash left behind, or null when there is none (or it is empty).</summary>
    private static string ReadReportFile()
    {
        try
        {
            string path = ReportPath;
            if (!File.Exists(path))
            {
                return null;
            }
            string text = File.ReadAllText(path);
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CrashReporter] could not read the crash report: " + e.Message);
            return null;
        }
    }
}
