using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

// The Replays panel. It lists every replay this machine has saved, newest first, and two ways of getting one:
// click a line to play a file you already have, or type a game's eight-symbol ID and, if it is not on this
// machine yet, download the replay from the server first.
//
// A replay recorded on another version of the game cannot be played here; for one with a game ID the panel
// offers to download that version of the game with the replay already in it.
public class ReplayMenu
{
    // The replay protocol this build plays.
    const int BuildProtocol = GameVersion.Protocol;

    readonly VisualElement menuRoot;
    readonly VisualElement mainPanel;
    readonly VisualElement panel;
    readonly TextField idField;
    readonly ScrollView list;
    readonly Label status;

    readonly Button packButton;
    readonly Button packNoButton;
    /// <summary>
    /// Zero is never read while the offer is off screen; Load sets it before the offer shows.
    /// </summary>
    int packProtocol;         // the replay's game version, while the offer to fetch it is on screen
    bool packDownloading;
    UnityWebRequest packRequest;
    PackHandler packHandler;
    /// <summary>
    /// Null means the request ended by itself; FinishPackDownload prefers this text over the HTTP
    /// result.
    /// </summary>
    string packAbortReason;   // set by the progress watchdog before it aborts a stalled or silent server
    readonly Action<ReplayData> onStart;

    string packId = "";       // the game the replay is of, while the offer to fetch its game is on screen
    string packTempPath = ""; // where it is being written while it downloads
    bool downloading;         // a replay is being fetched from the server

    public bool Built { get; }

    public ReplayMenu(VisualElement hudRoot, Action<ReplayData> onStart)
    {
        this.onStart = onStart;
        menuRoot = hudRoot.Q<VisualElement>("MainMenuRoot");
        mainPanel = hudRoot.Q<VisualElement>("MainMenuPanel");
        // Without the main menu elements the panel is never built and Built stays false; the other
        // methods assume it was built.
        if (menuRoot == null || mainPanel == null) return;

        panel = new VisualElement();
        panel.AddToClassList("browse-games-panel");
        panel.style.display = DisplayStyle.None;

        var title = new Label("Replays");
        title.AddToClassList("main-menu-title");

        var add = new VisualElement();
        add.AddToClassList("main-menu-join-row");
        idField = new TextField { value = "" };
        idField.AddToClassList("main-menu-ip-field");
        idField.tooltip = "A game ID such as K7QM-2XPD. One you have not got yet is downloaded from the server.";
        var load = new Button(OnLoadTyped) { text = "Load" };
        load.AddToClassList("main-menu-button");
        load.AddToClassList("main-menu-join-button");
        add.Add(idField);
        add.Add(load);

        list = new ScrollView();
        list.AddToClassList("game-list-scroll");
        status = new Label("");
        status.AddToClassList("browse-status");

        packButton = new Button(StartPackDownload) { text = "Yes, download that version with the replay" };
        packButton.AddToClassList("main-menu-button");
        packButton.style.display = DisplayStyle.None;
        packNoButton = new Button(() => { if (!packDownloading) { HidePackButtons(); status.text = "Pick another replay, or type a game ID."; } })
            { text = "No" };
        packNoButton.AddToClassList("main-menu-button");
        packNoButton.style.display = DisplayStyle.None;

        var back = new Button(Close) { text = "Back" };
        back.AddToClassList("main-menu-button");

        panel.Add(title);
        panel.Add(add);
        panel.Add(list);
        panel.Add(status);
        panel.Add(packButton);
        panel.Add(packNoButton);
        panel.Add(back);
        menuRoot.Add(panel);
        Built = true;
    }

    public void HideMenu()
    {
        if (menuRoot != null) menuRoot.style.display = DisplayStyle.None;
    }

    public void OpenPanel() => Open();

    void Open()
    {
        mainPanel.style.display = DisplayStyle.None;
        panel.style.display = DisplayStyle.Flex;
        Refresh();
    }

    void Close()
    {
        panel.style.display = DisplayStyle.None;
        mainPanel.style.display = DisplayStyle.Flex;
    }

    // Every replay on this machine, newest first; downloaded and saved ones sit in one list.
    void Refresh()
    {
        list.Clear();
        // An offer whose download is already running stays on screen so its progress and result
        // are still visible.
        if (!packDownloading) HidePackButtons();

        string folder = ReplayFile.ClientFolder;
        string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.csreplay") : Array.Empty<string>();
        // Ordering by the file's own write time keeps the newest first without opening every file just to sort it.
        Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));

        int shown = 0;
        foreach (string file in files)
        {
            // Files whose header cannot be read are left out of the list rather than failing the
            // whole refresh.
            if (!ReplayFile.TryReadHeader(file, out ReplayHeader head)) continue;

            string path = file;
            // A start time of 0 or less means none was recorded, and the date column is left
            // blank.
            string when = head.StartedUnix > 0
                ? DateTimeOffset.FromUnixTimeSeconds(head.StartedUnix).ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : "";
            // Any team number other than 0 or 1 reads as no result.
            string winner = head.WinnerTeam == 0 ? "Team A won" : head.WinnerTeam == 1 ? "Team B won" : "no result";
            int minutes = head.TickCount / 60;
            string version = head.Protocol == BuildProtocol ? "" : "   (" + GameVersion.NameOf(head.Protocol) + " version)";
            var row = new Button(() => Load(path))
            {
                text = $"{head.GameId}   {when}   {head.PlayersPerTeam}v{head.PlayersPerTeam}   {winner}   " +
                       $"{minutes / 60}:{minutes % 60:00}{version}",
            };
            row.AddToClassList("main-menu-button");
            row.AddToClassList("replay-file-row");
            list.Add(row);
            shown++;
        }

        status.text = shown > 0
            ? "Pick a replay, or type a game ID to download it."
            : $"No replays saved here yet. Type a game ID (such as K7QM-2XPD) and press Load to download it.";
    }

    // "K7QM-2XPD": reuse a copy already on this machine, otherwise fetch it.
    void OnLoadTyped()
    {
        // Null means the text is not a valid game ID.
        string id = GameIdCode.Normalize(idField.value);
        if (id == null)
        {
            status.text = "A game ID looks like K7QM-2XPD (8 letters and numbers).";
            return;
        }
        string existing = Path.Combine(ReplayFile.ClientFolder, ReplayFile.FileNameFor(id));
        // A copy already on disk is played without contacting the server.
        if (File.Exists(existing)) { Load(existing); return; }
        Download(id, existing);
    }

    // Server -> client: GET /replay/{ID}, which answers with the replay file.
    // The download is kept on disk, so it is also there in the list the next time the menu opens.
    void Download(string id, string path)
    {
        // One replay download at a time; a second Load press while one runs is ignored.
        if (downloading) return;
        downloading = true;
        status.text = $"Downloading {id} ...";
        var request = UnityWebRequest.Get(AccountClient.BaseUrl + "/replay/" + id);
        request.timeout = 30;
        request.SendWebRequest().completed += _ =>
        {
            // Cleared before anything else so a failure below still lets the next download start.
            downloading = false;
            try
            {
                if (request.result != UnityWebRequest.Result.Success)
                {
                    status.text = request.responseCode == 404
                        ? $"The server has no replay for {id}. Check the ID, or that game may not have been recorded (only games on the game server are)."
                        : $"Could not download {id}: {request.error}";
                    return;
                }
                Directory.CreateDirectory(ReplayFile.ClientFolder);
                // The file is written before it is checked, so an invalid download must be deleted
                // again below.
                File.WriteAllBytes(path, request.downloadHandler.data);

                // Make sure it reads before listing it, then play it straight away.
                if (!ReplayFile.TryRead(path, out ReplayData data, out string why))
                {
                    File.Delete(path);
                    status.text = $"The download of {id} was not a valid replay: {why}";
                    return;
                }
                Refresh();
                Load(path);
            }
            finally { request.Dispose(); }
        };
    }

    // Plays a replay file, or says why it cannot. One recorded on another version offers to download that version
    // of the game with the replay in it.
    void Load(string path)
    {
        if (!ReplayFile.TryRead(path, out ReplayData data, out string why))
        {
            status.text = why;
            return;
        }
        if (data.Header.Protocol != BuildProtocol)
        {
            packProtocol = data.Header.Protocol;
            // A missing ID becomes empty, which hides the offer since there is nothing to ask the
            // server for.
            packId = data.Header.GameId ?? "";
            status.text =
                $"Version mismatch. That game was recorded on the {GameVersion.NameOf(data.Header.Protocol)} version " +
                $"(version {data.Header.Protocol}); this build is the {GameVersion.Name} version " +
                $"(version {BuildProtocol}), so it cannot be watched or taken over here.\n" +
                (packId.Length > 0
                    ? $"Download the {GameVersion.NameOf(data.Header.Protocol)} version of the game, with this replay already in it, from the server? (about 120 MB)"
                    : "It has no game ID, so there is nothing to fetch from the server.");
            packButton.style.display = packId.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            packNoButton.style.display = packId.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            packButton.SetEnabled(true);
            // A click downloads the game version that can play it, or declines.
            return;
        }
        menuRoot.style.display = DisplayStyle.None;   // appear as the live match, not over the top of it
        onStart(data);
    }

    // Takes the offer to download another version off screen.
    void HidePackButtons()
    {
        packButton.style.display = DisplayStyle.None;
        packNoButton.style.display = DisplayStyle.None;
    }

    // The folder a download lands in: the Downloads folder in the user's profile, falling back to the app's
    // data folder where there is none.
    static string DownloadsFolder()
    {
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string downloads = string.IsNullOrEmpty(docs) ? "" : Path.Combine(docs, "Downloads");
        return string.IsNullOrEmpty(downloads) || !Directory.Exists(downloads) ? Application.persistentDataPath : downloads;
    }

    // A download is a zip that can run 100 MB, so it is not buffered in memory: the PackHandler below writes each
    // chunk to a file as it arrives, so the download is held on disk instead.
    void StartPackDownload()
    {
        // Guards against a double click and against an offer for a replay with no game ID.
        if (packDownloading || packId.Length == 0) return;
        packDownloading = true;
        packButton.SetEnabled(false);
        packNoButton.SetEnabled(false);
        status.text = $"Checking the server for the {GameVersion.NameOf(packProtocol)} version ...";

        string folder = DownloadsFolder();
        // A failure here surfaces later when the handler cannot open the file, as a failed
        // download.
        try { Directory.CreateDirectory(folder); } catch (Exception) { }
        packTempPath = Path.Combine(folder, "CyberStrike-Replay-" + packId + ".part");

        // The server names the zip in its Content-Disposition header when it answers.
        packRequest = new UnityWebRequest(AccountClient.BaseUrl + "/replay-pack/" + packId, "GET");
        packHandler = new PackHandler(packTempPath) { Request = packRequest };
        packRequest.downloadHandler = packHandler;
        // If the server or the connection goes quiet, the request would otherwise sit open forever with the
        // status stuck on "0%". A watchdog aborts it once the server has shown no sign of life within the limits
        // below, so the failure surfaces as a message instead of stalling the game.
        packRequest.SendWebRequest().completed += _ => FinishPackDownload();
        packAbortReason = null;
        float startedAt = Time.realtimeSinceStartup;
        float lastChange = startedAt;     // last time received bytes moved
        // -1 so the first watchdog pass always counts as a change and sets lastChange.
        long lastBytes = -1;
        menuRoot.schedule.Execute(() =>
        {
            // FinishPackDownload clears packRequest, so a pass that runs after it finishes does
            // nothing.
            if (packRequest == null) return;
            float now = Time.realtimeSinceStartup;
            long bytes = (long)packRequest.downloadedBytes;
            if (bytes != lastBytes) { lastBytes = bytes; lastChange = now; }
            int percent = Mathf.RoundToInt(packRequest.downloadProgress * 100f);
            if (packRequest.responseCode == 200)
                status.text = $"Downloading the {GameVersion.NameOf(packProtocol)} version with the replay ... {bytes / (1024 * 1024)} MB ({percent}%)";
            // 25s with no answer at all, or 20s with no byte after the answer has started.
            if (packRequest.responseCode == 0 && now - startedAt > 25f)
            { packAbortReason = "The server did not answer within 25 seconds. The download site may be down; try again later."; packRequest.Abort(); }
            else if (packRequest.responseCode != 0 && now - lastChange > 20f)
            { packAbortReason = $"The download stalled at {percent}% (nothing received for 20 seconds). Try again; if it keeps happening the download site may be down."; packRequest.Abort(); }
        }).Every(400).Until(() => !packDownloading);
    }

    void FinishPackDownload()
    {
        // Taken into a local and cleared first so the watchdog stops touching it while this runs.
        UnityWebRequest request = packRequest;
        packRequest = null;
        packDownloading = false;
        packNoButton.SetEnabled(true);
        try
        {
            if (request.result != UnityWebRequest.Result.Success)
            {
                // The body of an error response is an {"error"} JSON line, so the message is shown, not the status alone.
                string serverError = null;
                try
                {
                    string body = packHandler?.Error.ToString() ?? "";
                    int key = body.IndexOf("\"error\"", StringComparison.Ordinal);
                    if (key >= 0)
                    {
                        // Pulls the first quoted string after "error": in {"error":"no build"} it
                        // yields no build. If any index is missing, serverError stays null.
                        int open = body.IndexOf('"', body.IndexOf(':', key) + 1);
                        int close = open >= 0 ? body.IndexOf('\"', open + 1) : -1;
                        if (open >= 0 && close > open) serverError = body.Substring(open + 1, close - open - 1);
                    }
                }
                catch (System.Exception) { }
                packHandler?.Close();
                // The partial file is removed so a failed download leaves nothing behind.
                try { if (File.Exists(packTempPath)) File.Delete(packTempPath); } catch (System.Exception) { }
                status.text = packAbortReason != null ? packAbortReason
                    : request.responseCode == 0
                    // No HTTP answer at all -- distinct from "the server has no build", which only applies to a 404.
                    ? $"Could not reach the server ({request.error}). The download site may be down; try again later."
                    : request.responseCode == 404
                    ? "The server cannot supply that: " + (serverError ?? "it has no replay or game build for it.")
                    : request.responseCode == 429
                    ? "Too many downloads from this connection. Try again later."
                    : "The download failed: " + (serverError ?? request.error);
                packButton.SetEnabled(true);
                return;
            }
            string fileName = "CyberStrike-Replay-" + packId + ".zip";
            string disposition = request.GetResponseHeader("Content-Disposition") ?? "";
            // Offset 10 is the length of filename=" so the name starts right after the quote.
            int named = disposition.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
            if (named >= 0)
            {
                int end = disposition.IndexOf('"', named + 10);
                // GetFileName drops any folder part the server sends, so the file stays in the
                // download folder.
                string serverName = end > named ? Path.GetFileName(disposition.Substring(named + 10, end - named - 10)) : "";
                if (!string.IsNullOrEmpty(serverName)) fileName = serverName;
            }
            string path = Path.Combine(Path.GetDirectoryName(packTempPath), fileName);
            try
            {
                // File.Move fails on an existing target, so an earlier copy with the same name is
                // removed first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(packTempPath, path);
            }
            catch (Exception e)
            {
                status.text = "Downloaded, but the file could not be renamed: " + e.Message;
                return;
            }
            HidePackButtons();
            status.text =
                $"Downloaded to {path}\n" +
                $"Unzip it, run CyberStrike.exe from inside, and open Solo Modes > Sandbox and Replay > From a replay: {packId} is already in its list.";
            try
            {
                if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{path.Replace('/', '\\')}\"");
                else
                    Application.OpenURL("file://" + Path.GetDirectoryName(path));
            }
            catch (Exception) { }
        }
        finally
        {
            packHandler?.Close();
            request.Dispose();
        }
    }

    // Writes a successful download straight to a file as it arrives; the body of an error answer is kept in
    // Error (up to about 4 KB) so its message can be shown.
    class PackHandler : DownloadHandlerScript
    {
        public UnityWebRequest Request;
        readonly string path;
        FileStream file;
        public readonly System.Text.StringBuilder Error = new System.Text.StringBuilder();

        /// <summary>
        /// The 256 KB buffer sets the largest chunk ReceiveData is handed at once.
        /// </summary>
        public PackHandler(string path) : base(new byte[256 * 1024])
        {
            this.path = path;
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (data == null || dataLength < 1) return true;
            // Only a 200 answer is written to disk; any other status is treated as an error body.
            if (Request != null && Request.responseCode == 200)
            {
                // The file is opened on the first byte, so a download that never starts creates no
                // file.
                if (file == null) file = new FileStream(path, FileMode.Create, FileAccess.Write);
                file.Write(data, 0, dataLength);
            }
            else if (Error.Length < 4096)
            {
                Error.Append(System.Text.Encoding.UTF8.GetString(data, 0, dataLength));
            }
            return true;
        }

        protected override void CompleteContent()
        {
            Close();
        }

        public void Close()
        {
            // Safe to call more than once; both CompleteContent and FinishPackDownload close it.
            if (file == null) return;
            file.Dispose();
            file = null;
        }
    }
}
