/*
 * Runs one update check after the first scene loads and, for packaged Windows builds whose player
 * agrees, takes the update through download, hash check, extraction and a handoff batch file, then
 * quits. Run is a coroutine that moves the stage field forward, and Update reads stage, progress
 * and the flags each frame to draw a modal overlay and a menu readout on the HUD panel. The
 * buttons only set offerAccepted, offerDismissed or cancelled, which Run polls between frames.
 * Hashing and unpacking run on worker tasks that the coroutine polls. OnHudReload drops cached
 * elements so they are rebuilt on a reloaded panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

/// <summary>
/// Checks for a newer build of the game and, once the player agrees, downloads it, verifies
/// its SHA-256, unpacks it and hands over to a small batch file. That file waits for the game
/// to exit, copies the new files over the install and starts the game again.
///
/// A single-line readout at the bottom of the main menu shows this build and what the check
/// found. Not started in batch mode, outside Windows players, or with any of the -noUpdate,
/// -noMenu, -selfplay, -host and -client command-line switches.
/// </summary>
public partial class AutoUpdater : MonoBehaviour
{
    // Status colours of the build readout.
    readonly static Color Good = new Color(0.43f, 0.86f, 0.55f);
    readonly static Color Warn = new Color(1f, 0.74f, 0.25f);
    readonly static Color Quiet = new Color(0.56f, 0.64f, 0.72f);
    readonly static Color Info = new Color(0.3f, 0.8f, 1f);

    /// <summary>
    /// Field names must match the build.json keys, since JsonUtility maps keys to public fields by
    /// name; keys missing from the file leave null or 0.
    /// </summary>
    [Serializable]
    class BuildInfo
    {
        public string build_id;
        public int protocol;
        public string version_name;
        public string built_at;
    }

    /// <summary>
    /// Parsed from the check response: path is handed to UnityWebRequest as the download address,
    /// sha256 is compared as text with Sha256Of's output, and filename only names the temp zip.
    /// </summary>
    [Serializable]
    class LatestInfo
    {
        public bool available;
        public string build;
        public int protocol;
        public string version;
        public string filename;
        public string sha256;
        public long bytes;
        public string path;
    }

    /// <summary>
    /// Run moves forward through these in order; Failed can follow Downloading, Verifying or
    /// Unpacking, and Done is set just before quitting.
    /// </summary>
    enum Stage { Checking, Offer, Downloading, Verifying, Unpacking, Installing, Failed, Done }

    BuildInfo installed;
    LatestInfo latest;
    Stage stage = Stage.Checking;
    /// <summary>
    /// Set from MakesMultiplayerMatch before the offer; it selects the longer explanation in the
    /// overlay and the wording of the menu button.
    /// </summary>
    bool required;
    /// <summary>
    /// These three flags are written by button callbacks and polled by Run and Update, all on the
    /// main thread.
    /// </summary>
    bool offerAccepted;
    bool offerDismissed;
    bool cancelled;
    /// <summary>
    /// Fraction from 0 to 1; Update turns it into a percent width for the bar.
    /// </summary>
    float progress;
    string failure = "";
    string status = "";
    /// <summary>
    /// True only when TryReadInstalledBuild found a usable build.json; without it the check still
    /// updates the readout, but Run stops before offering.
    /// </summary>
    bool packaged;

    // The always-on build readout on MainMenuRoot, and what the check found. It is dropped
    // whenever the HUD panel reloads and rebuilt on the next frame.
    Label buildLabel;
    string buildStatus = "checking";
    Color buildStatusColor = Quiet;

    // The HUD panel the readout and the overlay are built on.
    float nextRendererCheck;
    /// <summary>
    /// -1 is the starting value OnHudReload compares incoming versions against.
    /// </summary>
    int hudPanelVersion = -1;
    PanelRenderer hudPanelRenderer;
    VisualElement overlay, barFill;
    Label titleLabel, versionLabel, statusLabel;
    Button updateButton, laterButton, pageButton;
    VisualElement menuUpdateRow;
    VisualElement hudRoot;
    /// <summary>
    /// Limit on the whole check in unscaled time, longer than the request's own 5-second timeout.
    /// </summary>
    const float CheckTimeoutSeconds = 8f;

    /// <summary>Creates the updater once the first scene has loaded.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Parsed as batch mode OR (not the editor AND not a Windows player), so the editor passes
        // this test while other standalone platforms stop here.
        if (Application.isBatchMode || !Application.isEditor && Application.platform != RuntimePlatform.WindowsPlayer) return;
        // Any one of these switches skips the updater for the session, since Boot runs once.
        foreach (string arg in Environment.GetCommandLineArgs())
            if (arg == "-noUpdate" || arg == "-noMenu" || arg == "-selfplay" || arg == "-host" || arg == "-client") return;

        var go = new GameObject("AutoUpdater");
        // Keeping the object across scene loads keeps the coroutine and the flags alive.
        DontDestroyOnLoad(go);
        var updater = go.AddComponent<AutoUpdater>();
        // In the editor this returns false, so the editor gets the readout but never the offer.
        updater.packaged = TryReadInstalledBuild(out BuildInfo build);
        updater.installed = build;
    }

    /// <summary>The build.json that sits beside the files this game was loaded from.</summary>
    static bool TryReadInstalledBuild(out BuildInfo info)
    {
        info = null;
        if (Application.isEditor || Application.platform != RuntimePlatform.WindowsPlayer) return false;
        // The data folder must be named CyberStrike_Data; build.json is read from its parent, the
        // install folder.
        if (Path.GetFileName(Application.dataPath) != "CyberStrike_Data") return false;
        try
        {
            string path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "build.json"));
            if (!File.Exists(path)) return false;
            info = JsonUtility.FromJson<BuildInfo>(File.ReadAllText(path));
            // A file that parses but has no build_id counts as not packaged, even though info is
            // then non-null.
            return info != null && !string.IsNullOrEmpty(info.build_id);
        }
        catch (Exception e)
        {
            // Read and parse errors are treated like a missing file.
            Debug.LogWarning("[AutoUpdater] could not read build.json: " + e.Message);
            return false;
        }
    }

    void Start()
    {
        // One attempt now; Update retries every half second until a renderer turns up.
        EnsureRenderer();
        StartCoroutine(Run());
    }

    /// <summary>The HUD's PanelRenderer may not exist yet; keep looking until it does.</summary>
    void EnsureRenderer()
    {
        if (hudPanelRenderer != null) return;
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer == null) return;
        // Resetting the version lets the new renderer's first reload be accepted even if its
        // number matches one seen before.
        hudPanelVersion = -1;
        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    void OnDestroy()
    {
        // Unregistering keeps the renderer from calling into a destroyed component.
        if (hudPanelRenderer != null) hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
    }

    /// <summary>
    /// Only stores text and colour; UpdateBuildLabel writes them into the label on a later frame.
    /// </summary>
    void SetBuild(string text, Color color)
    {
        buildStatus = text;
        buildStatusColor = color;
    }

    IEnumerator Run()
    {
        latest = null;
        // Unscaled time keeps a paused timeScale from stretching the check.
        float deadline = Time.unscaledTime + CheckTimeoutSeconds;
        string url = CheckUrl;
        if (string.IsNullOrEmpty(url))
        {
            // With no address the readout keeps showing the check as pending, and latest stays
            // null so Run ends below.
            SetBuild("checking…", Quiet);
        }
        else using (var req = UnityWebRequest.Get(url))
        {
            req.timeout = 5;
            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                // Cancelling ends the coroutine; the using block still disposes the request.
                if (cancelled) yield break;
                // Abort stops the transfer and break leaves the loop with the operation
                // unfinished.
                if (Time.unscaledTime >= deadline) { req.Abort(); break; }
                yield return null;
            }
            // Re-testing the deadline separates a timeout from a finished request; a timed-out
            // check shows the same text as having no address.
            if (Time.unscaledTime >= deadline) { SetBuild("checking…", Quiet); }
            else if (req.result != UnityWebRequest.Result.Success || string.IsNullOrWhiteSpace(req.downloadHandler.text))
            {
                Debug.LogWarning("[AutoUpdater] " + req.error);
                SetBuild("couldn't check", Quiet);
            }
            else
            {
                // A malformed body is logged and leaves latest null, which the next branch reports
                // as up to date.
                try { latest = JsonUtility.FromJson<LatestInfo>(req.downloadHandler.text); }
                catch (Exception e) { Debug.LogWarning("[AutoUpdater] bad latest.json: " + e.Message); }

                // For example, available false gives "up to date"; available with protocol 7
                // against a local protocol of 6 gives the "(new version)" text.
                if (latest == null || !latest.available)
                    SetBuild("up to date", Good);
                else if (latest.protocol != GameVersion.Protocol)
                    SetBuild("update available (new version)", Warn);
                else
                    SetBuild("update available", Warn);
            }
        }

        // Only packaged builds reach the offer, and SameGameVersion must also pass; otherwise only
        // the readout reflects the result.
        if (!packaged || latest == null || !latest.available || !SameGameVersion(latest))
            yield break;

        // Made non-null here because Update dereferences installed once the stage leaves Checking.
        installed = installed ?? new BuildInfo();
        required = MakesMultiplayerMatch(latest);
        // Later during the offer only sets offerDismissed, so the wait below continues and the
        // menu-row button can still accept; Later sets cancelled only outside the Offer stage.
        stage = Stage.Offer;
        while (!offerAccepted && !cancelled) yield return null;
        if (cancelled)
            yield break;

        bool accepted = offerAccepted = false;
        while (!accepted && !cancelled)
        {
            accepted = true;
            stage = Stage.Downloading;
            progress = 0f;
            // GetFileName drops any folder part, so "builds/win/cs.zip" becomes "cs.zip" and the
            // zip lands directly in the temp folder; an empty, "." or ".." name falls back to a
            // fixed name on the next line.
            string zipName = string.IsNullOrEmpty(latest.filename) ? "" : Path.GetFileName(latest.filename);
            if (string.IsNullOrEmpty(zipName) || zipName == "." || zipName == "..") zipName = "CyberStrike-update.zip";
            string zipPath = Path.Combine(Path.GetTempPath(), zipName);
            using (var req = UnityWebRequest.Get(latest.path))
            {
                req.timeout = 30;
                // DownloadHandlerFile writes the body straight to zipPath instead of keeping it in
                // memory.
                req.downloadHandler = new DownloadHandlerFile(zipPath);
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    // Later during Downloading sets cancelled; the abort ends the transfer and the
                    // partial file is deleted below.
                    if (cancelled) { req.Abort(); break; }
                    progress = req.downloadProgress;
                    yield return null;
                }
                if (cancelled)
                {
                    TryDelete(zipPath);
                    yield break;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Fail("couldn't download the update: " + req.error);
                    TryDelete(zipPath);
                    yield break;
                }
            }
            stage = Stage.Verifying;
            // A new GUID in "N" format, 32 hex digits without dashes, gives each attempt its own
            // staging folder.
            string staged = Path.Combine(Path.GetTempPath(), "CyberStrike-staged-" + Guid.NewGuid().ToString("N"));
            // Hashing runs on a pool thread so frames keep rendering while the coroutine polls
            // IsCompleted once per frame.
            var hashing = Task.Run(() => Sha256Of(zipPath));
            while (!hashing.IsCompleted) yield return null;
            if (hashing.IsFaulted)
            {
                // GetBaseException unwraps the task's AggregateException so the message names the
                // underlying error.
                Fail("couldn't verify the download: " + hashing.Exception.GetBaseException().Message);
                TryDelete(zipPath);
                yield break;
            }
            // Plain string equality: latest.sha256 has to be the 64-character lowercase hex that
            // Sha256Of returns, or the update fails.
            if (hashing.Result != latest.sha256)
            {
                Fail("hash mismatch. Try again in a moment.");
                TryDelete(zipPath);
                yield break;
            }
            stage = Stage.Unpacking;
            progress = 0f;
            int done = 0, count = 0;
            // The worker's callback writes the captured done and count, and the coroutine reads
            // them each frame; 30 of 120 entries gives progress 0.25. count stays 0 until the
            // first entry finishes, so the bar holds at 0 until then.
            var unpacking = Task.Run(() => ExtractSafely(zipPath, staged, (d, c) => { done = d; count = c; }));
            while (!unpacking.IsCompleted)
            {
                if (count > 0) progress = (float)done / count;
                yield return null;
            }
            if (unpacking.IsFaulted)
            {
                Fail("couldn't unpack the update: " + unpacking.Exception.GetBaseException().Message);
                TryDelete(zipPath);
                // Both the zip and the partly filled staging folder are removed.
                TryDeleteTree(staged);
                yield break;
            }
            stage = Stage.Installing;
            // The parent of the data folder, the same folder build.json was read from.
            string installDir = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
            // The current process id lets the batch file wait for this game to exit before
            // copying.
            string batch = BuildBatch(FindStagedRoot(staged), installDir, GameVersion.InstallFolder + ".exe", Path.Combine(Path.GetTempPath(), GameVersion.InstallFolder + "-update"), Process.GetCurrentProcess().Id);
            string batchPath = Path.Combine(Path.GetTempPath(), GameVersion.InstallFolder + "-update.bat");
            // Written under a fixed name in the temp folder, replacing any earlier copy.
            File.WriteAllText(batchPath, batch);
            // cmd /c runs the batch without a visible window; UseShellExecute must be false for
            // CreateNoWindow to apply.
            var psi = new ProcessStartInfo("cmd.exe", "/c \"" + batchPath + "\"")
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath(),
            };
            // The zip is no longer needed once unpacked; the staged folder stays for the batch to
            // copy from.
            TryDelete(zipPath);
            Process.Start(psi);
            stage = Stage.Done;
            // Quitting lets the batch's wait loop see the process gone and begin copying.
            Application.Quit();
            yield break;
        }
    }

    /// <summary>
    /// Paths are substituted into the script text; SRC and DST sit inside quoted set commands, so
    /// paths with spaces survive.
    /// </summary>
    static string BuildBatch(string newRoot, string installDir, string exeName, string workDir, int pid)
    {
        var b = new StringBuilder();
        b.AppendLine("@echo off");
        b.AppendLine("rem CyberStrike self-update: wait for the game to exit, copy the new files over the install, start the game again.");
        // System tools are called by full System32 path, and the script runs from %TEMP%.
        b.AppendLine("set \"SYS=%SystemRoot%\\System32\"");
        b.AppendLine("cd /d \"%TEMP%\"");
        b.AppendLine("set \"SRC=" + newRoot + "\"");
        b.AppendLine("set \"DST=" + installDir + "\"");
        b.AppendLine("set /a tries=0");
        b.AppendLine(":wait");
        // tasklist lists the process while it lives; find sets errorlevel 1 when the PID text is
        // absent, which means the game has exited.
        b.AppendLine(string.Format("%SYS%\\tasklist.exe /FI \"PID eq {0}\" 2>nul | %SYS%\\find.exe \"{1}\" >nul", pid, pid));
        b.AppendLine("if errorlevel 1 goto copy");
        b.AppendLine("set /a tries+=1");
        // Each round pauses about one second through two loopback pings, so after 90 rounds, about
        // a minute and a half, the copy starts anyway.
        b.AppendLine("if %tries% GEQ 90 goto copy");
        b.AppendLine("%SYS%\\ping.exe -n 2 127.0.0.1 >nul");
        b.AppendLine("goto wait");
        b.AppendLine(":copy");
        // /LEV:1 copies only the top-level files; /R:5 /W:1 retries a locked file five times, one
        // second apart.
        b.AppendLine("%SYS%\\robocopy.exe \"%SRC%\" \"%DST%\" /LEV:1 /R:5 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
        // Each subfolder is mirrored into the same-named folder under DST; /MIR also removes files
        // there that the new build lacks, and %%~nxD is the folder's name with batch-file
        // escaping.
        b.AppendLine("for /d %%D in (\"%SRC%\\*\") do %SYS%\\robocopy.exe \"%%D\" \"%DST%\\%%~nxD\" /MIR /R:5 /W:1 /NFL /NDL /NJH /NJS /NP >nul");
        // The empty title lets start launch the game without waiting for it.
        b.AppendLine("start \"\" \"%DST%\\" + exeName + "\"");
        b.AppendLine("rmdir /s /q \"" + workDir + "\" & exit");
        // Every line ending becomes CRLF: a "\r\n" first collapses to "\n" and then expands again,
        // so mixed endings end up uniform.
        return b.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    static string Sha256Of(string path)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(path))
        {
            byte[] hash = sha.ComputeHash(stream);
            var sb = new StringBuilder(hash.Length * 2);
            // Each byte becomes two lowercase hex digits, so a 32-byte hash gives 64 characters.
            foreach (var b in hash) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    static void ExtractSafely(string zipPath, string destination, Action<int, int> progress)
    {
        // The trailing separator makes the prefix test exact: with destination C:\T\s, an entry
        // resolving to C:\T\s2\x doesn't start with "C:\T\s\" and is rejected.
        string fullDest = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            int total = zip.Entries.Count, done = 0;
            foreach (var entry in zip.Entries)
            {
                // GetFullPath resolves ".." segments, so an entry such as "../../x.dll" ends up
                // above the folder and fails the test; case is ignored, as in Windows paths.
                string target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
                if (!target.StartsWith(fullDest, System.StringComparison.OrdinalIgnoreCase))
                    throw new IOException("blocked an entry that points outside the update folder: " + entry.FullName);
                // A name ending in a separator is a folder entry with no data.
                if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    Directory.CreateDirectory(target);
                else
                {
                    // Parent folders are created first because an archive need not contain folder
                    // entries; overwrite is on, so a repeated name replaces the earlier file.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
                // Called on the worker thread after each entry.
                progress(++done, total);
            }
        }
    }

    /// <summary>
    /// Run returns right after this; Update then shows the message with the Later and download-page
    /// buttons.
    /// </summary>
    void Fail(string message)
    {
        Debug.LogWarning("[AutoUpdater] " + message);
        failure = message;
        stage = Stage.Failed;
    }

    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        // Only a new version clears the cached overlay and label, so Update rebuilds them under
        // the new root.
        if (version == hudPanelVersion) return;
        hudPanelVersion = version;
        overlay = null;
        buildLabel = null;
        hudRoot = root;
    }

    /// <summary>Full-panel modal built from inline UI Toolkit styles.</summary>
    void BuildOverlay()
    {
        overlay = new VisualElement { name = "AutoUpdateOverlay" };
        // Position picking plus zero insets on every side makes the overlay cover the panel and
        // take the clicks meant for the menu beneath.
        overlay.pickingMode = PickingMode.Position;
        overlay.style.position = Position.Absolute;
        overlay.style.left = overlay.style.top = overlay.style.right = overlay.style.bottom = 0;
        overlay.style.backgroundColor = new Color(0.01f, 0.025f, 0.05f, 0.94f);
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;

        var card = new VisualElement();
        card.style.width = 520;
        card.style.paddingLeft = card.style.paddingRight = 28;
        card.style.paddingTop = card.style.paddingBottom = 24;
        card.style.backgroundColor = new Color(0.02f, 0.04f, 0.08f, 0.98f);
        card.style.borderLeftWidth = card.style.borderRightWidth = card.style.borderTopWidth = card.style.borderBottomWidth = 2;
        card.style.borderLeftColor = card.style.borderRightColor = card.style.borderTopColor = card.style.borderBottomColor = Info;
        card.style.borderTopLeftRadius = card.style.borderTopRightRadius = card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 8;

        titleLabel = new Label("UPDATING CYBERSTRIKE");
        titleLabel.style.fontSize = 22;
        titleLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        titleLabel.style.color = new Color(0.75f, 0.94f, 1f);
        card.Add(titleLabel);

        versionLabel = new Label("");
        versionLabel.style.fontSize = 13;
        versionLabel.style.color = new Color(0.59f, 0.73f, 0.8f);
        versionLabel.style.marginTop = 6;
        versionLabel.style.whiteSpace = WhiteSpace.Normal;
        card.Add(versionLabel);

        var track = new VisualElement();
        track.style.height = 14;
        track.style.marginTop = 22;
        track.style.backgroundColor = new Color(1f, 1f, 1f, 0.08f);
        track.style.borderTopLeftRadius = track.style.borderTopRightRadius = track.style.borderBottomLeftRadius = track.style.borderBottomRightRadius = 7;
        // Hidden overflow clips the fill to the rounded track.
        track.style.overflow = Overflow.Hidden;
        barFill = new VisualElement();
        barFill.style.height = Length.Percent(100);
        barFill.style.width = Length.Percent(0);
        barFill.style.backgroundColor = Info;
        track.Add(barFill);
        card.Add(track);

        statusLabel = new Label("");
        statusLabel.style.fontSize = 13;
        statusLabel.style.color = new Color(0.75f, 0.94f, 1f);
        statusLabel.style.marginTop = 10;
        statusLabel.style.whiteSpace = WhiteSpace.Normal;
        card.Add(statusLabel);

        var buttons = new VisualElement();
        buttons.style.flexDirection = FlexDirection.Row;
        buttons.style.justifyContent = Justify.FlexEnd;
        buttons.style.marginTop = 18;
        // Also clears offerDismissed so a deferred offer stops showing the menu button.
        updateButton = MakeButton("Update now", () => { offerAccepted = true; offerDismissed = false; });
        // In the Offer stage Later only defers and Run keeps waiting; in other stages it sets
        // cancelled, which aborts a download and stops Update from drawing the overlay.
        laterButton = MakeButton("Later", () => { if (stage == Stage.Offer) offerDismissed = true; else cancelled = true; HideOverlay(); });
        pageButton = MakeButton("What's new", () => Application.OpenURL("https://downloads.example/CyberStrike"));
        buttons.Add(pageButton);
        buttons.Add(laterButton);
        // With the row justified to its end the buttons sit right-aligned, Update now last.
        buttons.Add(updateButton);
        card.Add(buttons);

        overlay.Add(card);
        hudRoot.Add(overlay);
        // Puts the overlay above siblings added to the root earlier.
        overlay.BringToFront();
    }

    static Button MakeButton(string text, Action onClick)
    {
        // The left margin spaces buttons in a row; the menu button resets it to stay centred.
        var b = new Button(onClick) { text = text };
        b.style.marginLeft = 10;
        b.style.paddingLeft = b.style.paddingRight = 14;
        b.style.height = 30;
        b.style.color = new Color(0.75f, 0.94f, 1f);
        b.style.backgroundColor = new Color(0.3f, 0.8f, 1f, 0.16f);
        b.style.borderLeftColor = b.style.borderRightColor = b.style.borderTopColor = b.style.borderBottomColor = new Color(0.3f, 0.8f, 1f);
        b.style.borderLeftWidth = b.style.borderRightWidth = b.style.borderTopWidth = b.style.borderBottomWidth = 1;
        return b;
    }

    void HideOverlay()
    {
        // Hiding keeps the overlay attached, so Update can show it again by switching display
        // back.
        if (overlay != null) overlay.style.display = DisplayStyle.None;
    }

    /// <summary>The game's name, followed by the build date from build.json when there is one.</summary>
    string BuildName()
    {
        // A built_at of "abc" gives "<name> version · build abc"; without it only "<name>
        // version".
        string built = installed != null && !string.IsNullOrEmpty(installed.built_at) ? " · build " + installed.built_at : "";
        return GameVersion.Name + " version" + built;
    }

    /// <summary>Always-on and single-line: this build, and whether an update is waiting. The
    /// label is recreated whenever it is no longer attached to MainMenuRoot; after a deferred
    /// offer an "Update now" button sits above it.</summary>
    void UpdateBuildLabel()
    {
        // Until an element named MainMenuRoot exists nothing is drawn.
        var menu = hudRoot?.Q<VisualElement>("MainMenuRoot");
        if (menu == null) return;
        // A rebuilt menu leaves the old label under another parent, so a new one is added to the
        // current menu.
        if (buildLabel == null || buildLabel.parent != menu)
        {
            // Ignoring picks lets clicks pass through the label to the menu.
            buildLabel = new Label { pickingMode = PickingMode.Ignore };
            buildLabel.enableRichText = true;
            buildLabel.style.position = Position.Absolute;
            buildLabel.style.left = 0;
            buildLabel.style.right = 0;
            buildLabel.style.bottom = 10;
            buildLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
            buildLabel.style.fontSize = 12;
            menu.Add(buildLabel);
        }
        // ToHtmlStringRGB yields six hex digits without "#", which the tag below adds.
        var colorHex = ColorUtility.ToHtmlStringRGB(buildStatusColor);
        // The menu row appears only for an offer the player put off with Later and hasn't yet
        // accepted.
        bool deferred = stage == Stage.Offer && offerDismissed && !offerAccepted;
        if (deferred)
        {
            if (menuUpdateRow == null || menuUpdateRow.parent != menu)
            {
                // Placed 32 units from the bottom, above the label at 10.
                menuUpdateRow = new VisualElement { pickingMode = PickingMode.Ignore };
                menuUpdateRow.style.position = Position.Absolute;
                menuUpdateRow.style.left = 0;
                menuUpdateRow.style.right = 0;
                menuUpdateRow.style.bottom = 32;
                menuUpdateRow.style.flexDirection = FlexDirection.Row;
                menuUpdateRow.style.justifyContent = Justify.Center;
                var button = MakeButton(required ? "A newer game version is available: Update now" : "An update is available: Update now", () => { offerAccepted = true; offerDismissed = false; });
                button.style.marginLeft = 0;
                menuUpdateRow.Add(button);
                menu.Add(menuUpdateRow);
            }
        }
        // Hidden rather than removed, so accepting from the row just hides it.
        if (menuUpdateRow != null) menuUpdateRow.style.display = deferred ? DisplayStyle.Flex : DisplayStyle.None;
        // While an update is in progress the readout says so instead of the check result.
        var statusText = stage == Stage.Downloading || stage == Stage.Verifying || stage == Stage.Unpacking || stage == Stage.Installing ? "updating…" : buildStatus;
        buildLabel.text = "<color=#8FA3B8>" + BuildName() + "</color>  <color=#" + colorHex + ">(" + statusText + ")</color>";
    }

    void Update()
    {
        if (Time.unscaledTime >= nextRendererCheck) { nextRendererCheck = Time.unscaledTime + 0.5f; EnsureRenderer(); }
        if (hudRoot != null) UpdateBuildLabel();
        // installed is non-null past this line because the stage leaves Checking only after Run
        // fills it; a cancelled run stops redrawing.
        if (stage == Stage.Checking || latest == null || hudRoot == null || cancelled) return;
        if (stage == Stage.Offer && offerDismissed) { HideOverlay(); return; }
        // Rebuilt when missing or detached from the panel.
        if (overlay == null || overlay.parent == null) BuildOverlay();
        overlay.style.display = DisplayStyle.Flex;
        bool offering = stage == Stage.Offer;
        titleLabel.text = stage == Stage.Failed ? "UPDATE FAILED" : offering ? "A NEW VERSION IS AVAILABLE" : "UPDATING CYBERSTRIKE";
        // Without version_name only the build date is shown.
        string installedBy = string.IsNullOrEmpty(installed.version_name) ? installed.built_at : installed.version_name + " version, build " + installed.built_at;
        versionLabel.text = "You have: " + installedBy + "\nLatest:   " + latest.version +
            (offering && required ? string.Format("\nThe newest version is a different game version ({0}; yours is {1}), so it plays on servers running that version and not on yours. You can keep playing on your own version: in Play Online, the Compatible versions only switch shows the servers that match it.", latest.protocol, GameVersion.Protocol) : string.Empty);
        statusLabel.text = stage == Stage.Failed ? failure : offering ? "Nothing is downloaded until you choose Update now." : status;
        // Progress 0.42 gives a 42% fill; Failed and Offer force it to 0.
        barFill.style.width = Length.Percent(stage == Stage.Failed || offering ? 0f : progress * 100f);
        updateButton.style.display = offering ? DisplayStyle.Flex : DisplayStyle.None;
        // Later stays available during download so it can cancel, and after a failure so it can
        // close the overlay.
        laterButton.style.display = offering || stage == Stage.Downloading || stage == Stage.Failed ? DisplayStyle.Flex : DisplayStyle.None;
        pageButton.style.display = offering || stage == Stage.Failed ? DisplayStyle.Flex : DisplayStyle.None;
        pageButton.text = offering ? "What's new" : "Open download page";
    }
}
