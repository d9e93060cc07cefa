using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

// "Report a Problem": the form behind the button on the main menu and at the end of a game
// (which also carries the game's ID and replay). The reply says whether the host could take it in.
public class ReportForm {
    private const string OverlayName = "ReportOverlay";
    public static bool IsOpen { get; private set; }

    // Refuse oversized replays before upload.
    private const long MaxReplayBytes = 1_536_000;

    // Player and chat reports can ask which player (and which of their messages) to show the
    // moderators about; the others are general.
    private static readonly string[] CategoryIds = { "bug", "balance", "player", "chat", "other", "desync" };
    private static readonly string[] CategoryNames = { "A bug or glitch", "Unit balance", "A player's behavior", "Chat abuse", "Something else" };
    private static readonly Color Selected = new Color(0.15f, 0.45f, 0.65f, 1f);
    private static readonly Color Unselected = new Color(0.12f, 0.16f, 0.22f, 1f);

    private static bool IsPlayerKind(int index) => CategoryIds[index] == "player" || CategoryIds[index] == "chat";

    private readonly VisualElement overlay;
    private readonly Label gameIdLabel;
    private readonly Label chatHint;
    private readonly Button[] categoryButtons = new Button[CategoryNames.Length];
    private readonly TextField textField;
    private readonly TextField nameField;
    private readonly DropdownField replayPicker;
    // Replay file per dropdown entry (index 0 is "no replay"); the files live in the client's
    // replays folder (ReplayFile.ClientFolder).
    private readonly List<string> replayPaths = new List<string>();
    // "Who?" checkboxes for player and chat reports, shown when the other player is known.
    private readonly List<Toggle> playerToggles = new List<Toggle>();
    private readonly VisualElement playerPicker;
    private readonly Label status;
    private readonly Button sendButton;

    private ReportContext context;
    private int category;
    private bool sending;

    public static void Show(VisualElement hudRoot, ReportContext ctx) {
        if (hudRoot == null) return;
        // The form is found through the overlay's userData, so one instance is built per HUD root
        // and reused on later opens.
        ReportForm form = hudRoot.Q<VisualElement>(OverlayName)?.userData as ReportForm;
        if (form == null) form = new ReportForm(hudRoot);
        form.Open(ctx);
    }

    // Close only our overlay, leave the menus alone.
    public static void CloseCurrent(VisualElement hudRoot) {
        (hudRoot?.Q<VisualElement>(OverlayName)?.userData as ReportForm)?.Close();
    }

    // The main menu gets its own copy of the button, added once.
    public static void AddMainMenuButton(VisualElement hudRoot) {
        VisualElement panel = hudRoot.Q<VisualElement>("MainMenuPanel");
        if (panel == null || panel.Q<Button>("ReportProblemButton") != null) return;
        Button button = new Button(() => Show(hudRoot, new ReportContext { Result = "menu" })) {
            text = "Report a Problem",
            name = "ReportProblemButton",
        };
        button.AddToClassList("main-menu-button");
        button.AddToClassList("menu-stack-button");
        var column = hudRoot.Q<VisualElement>("MenuColGame") ?? panel;
        GameMenu.AddMainMenuButton(column, button);
    }

    // Build the context for a report about an ended game, from the client and from the ECS world
    // if it is still around. The replay gets saved first, so it can be attached.
    public static ReportContext Capture(LockstepClient client, string result) {
        var ctx = new ReportContext { GameId = "", Race = "", Team = "", Seconds = 0, Result = result };
        if (client == null) return ctx;

        // The replay is saved before the picker lists the folder, so the game just ended can be
        // preselected. Replays being watched are not saved again.
        if (!client.IsReplay) client.SaveLocalReplay(-1, false, "kept for a report");
        ctx.GameId = client.GameId ?? "";
        // Everyone else, so chat and player reports can show who is who.
        var others = new List<string>();
        // Six slots; slots 0–2 are Team A and 3–5 Team B. Labels are 1-based, so slot 3 reads
        // "Player 4, Team B".
        for (int i = 0; i < 6; i++) {
            if (i == client.PlayerId) continue;
            string name = client.PlayerNames[i];
            if (!string.IsNullOrEmpty(name))
                others.Add(name + " - Player " + (i + 1) + ", Team " + (i < 3 ? "A" : "B"));
        }
        ctx.OtherPlayers = others.ToArray();
        // Match time at the last simulated tick (60 ticks to a second)
        ctx.Seconds = Mathf.Max(0, client.CurrentTick / 60);

        // With PlayerId 255, Team and Race stay empty strings.
        if (client.PlayerId == 255) return ctx;
        ctx.Team = client.LocalTeam == 0 ? "A" : "B";

        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return ctx;
        var query = world.EntityManager.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
        if (!query.IsEmptyIgnoreFilter) {
            var races = world.EntityManager.GetBuffer<PlayerRace>(query.GetSingletonEntity());
            var defs = RaceCatalog.All;
            // Race is filled only if the slot exists in the buffer, a race was chosen, and its
            // index lies inside RaceCatalog.All. Otherwise it stays "".
            if (client.PlayerId < races.Length && races[client.PlayerId].Chosen && races[client.PlayerId].Race < defs.Length)
                ctx.Race = defs[races[client.PlayerId].Race].displayName;
        }
        // The query is disposed on both branches; the early return above happens before it is
        // created.
        query.Dispose();
        return ctx;
    }

    private ReportForm(VisualElement hudRoot) {
        // This is reset in the constructor because the flag is static and is shared with any
        // earlier form.
        IsOpen = false;   // set true only while the window is shown, so Escape closes just it
        overlay = new VisualElement { name = OverlayName, userData = this };
        overlay.AddToClassList("game-menu-overlay");
        overlay.style.display = DisplayStyle.None;
        // Escape closes this window only: it stops here, so the Controls and
        // Main Menu panels behind it keep their state.
        overlay.RegisterCallback<KeyDownEvent>(e => {
            // StopPropagation keeps the Escape key from reaching the panels behind this one.
            if (e.keyCode == KeyCode.Escape) { Close(); e.StopPropagation(); }
        }, TrickleDown.NoTrickleDown);

        var panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        panel.style.width = 520;

        var title = new Label("Report a problem");
        title.AddToClassList("game-menu-title");
        panel.Add(title);
        gameIdLabel = new Label("");
        gameIdLabel.AddToClassList("game-menu-id");
        panel.Add(gameIdLabel);
        var categoryHint = new Label("What is it about?");
        categoryHint.AddToClassList("game-menu-hint");
        panel.Add(categoryHint);
        var categoryRow = new VisualElement { style = { flexDirection = FlexDirection.Row, flexWrap = Wrap.Wrap } };
        for (int i = 0; i < CategoryNames.Length; i++) {
            int index = i;
            var b = new Button(() => Pick(index)) { text = CategoryNames[i] };
            b.AddToClassList("game-menu-item");
            b.style.width = Length.Percent(48);
            b.style.marginRight = 4;
            categoryButtons[i] = b;
            categoryRow.Add(b);
        }
        panel.Add(categoryRow);

        chatHint = new Label(
            "Staff get the chat from this game as a file (and the player's recent lobby chat), so you don't need to copy any of it. Say which player it was and what they wrote if you can.");
        chatHint.AddToClassList("game-menu-hint");
        chatHint.style.whiteSpace = WhiteSpace.Normal;
        chatHint.style.marginTop = 6;
        chatHint.style.display = DisplayStyle.None;
        panel.Add(chatHint);

        playerPicker = new VisualElement { style = { marginTop = 8, display = DisplayStyle.None } };
        panel.Add(playerPicker);

        var textHint = new Label("What happened?");
        textHint.AddToClassList("game-menu-hint");
        textHint.style.marginTop = 8;
        panel.Add(textHint);
        textField = new TextField { multiline = true, maxLength = 2000, value = "" };
        textField.style.height = 150;
        textField.style.whiteSpace = WhiteSpace.Normal;
        panel.Add(textField);

        nameField = new TextField("Your name (optional)") { maxLength = 30, value = "" };
        nameField.style.marginTop = 6;
        panel.Add(nameField);

        var replayHint = new Label("Attach a replay (optional)");
        replayHint.AddToClassList("game-menu-hint");
        replayHint.style.marginTop = 6;
        panel.Add(replayHint);
        var choices = new List<string>();
        choices.Add("No replay");
        replayPicker = new DropdownField(choices, 0);
        panel.Add(replayPicker);

        status = new Label("");
        status.AddToClassList("game-menu-hint");
        status.style.marginTop = 6;
        status.style.whiteSpace = WhiteSpace.Normal;
        panel.Add(status);

        var row = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 8 } };
        var cancel = new Button(Close) { text = "Cancel" };
        cancel.AddToClassList("game-menu-item");
        cancel.style.flexGrow = 1;
        sendButton = new Button(Send) { text = "Send" };
        sendButton.AddToClassList("game-menu-item");
        sendButton.style.flexGrow = 1;
        row.Add(cancel);
        row.Add(sendButton);
        panel.Add(row);

        overlay.Add(panel);
        hudRoot.Add(overlay);
    }

    private void Open(ReportContext ctx) {
        context = ctx;
        gameIdLabel.text = string.IsNullOrEmpty(ctx.GameId) ? "Not about a particular game" : "Game ID: " + ctx.GameId + "  (sent with your report)";
        if (!string.IsNullOrEmpty(ctx.TargetName)) gameIdLabel.text = "Reporting " + ctx.TargetName + ".  " + gameIdLabel.text;
        // Logged-in players need no name box.
        var account = UnityEngine.Object.FindAnyObjectByType<AccountClient>();
        nameField.style.display = account != null && account.LoggedIn ? DisplayStyle.None : DisplayStyle.Flex;
        // The replay list is rebuilt on every open, so files saved since the last open appear.
        FillReplayPicker(ctx.GameId);
        status.text = "";
        sendButton.SetEnabled(true);
        // The player picker must be filled before Pick, because Pick shows it only when
        // playerToggles is non-empty.
        FillPlayerPicker(ctx.OtherPlayers);
        // IndexOf returns -1 for an unknown preset, and Max turns that into 0 ("bug"). Buttons
        // exist only for the first CategoryNames.Length ids, so a preset of "desync" (index 5)
        // highlights no button.
        Pick(Mathf.Max(0, Array.IndexOf(CategoryIds, ctx.PresetCategory ?? "bug")));
        if (!string.IsNullOrEmpty(ctx.PresetText)) textField.value = ctx.PresetText;
        if (!string.IsNullOrEmpty(ctx.PresetPlayer)) {
            // A preset is matched against the full toggle label ("name - Player n, Team X"), not
            // the bare name.
            foreach (var t in playerToggles) t.value = t.label == ctx.PresetPlayer;
        }
        IsOpen = true;
        GameMenu.SolidIfOverMainMenu(overlay);
        overlay.style.display = DisplayStyle.Flex;
        // The overlay is shown only after IsOpen is set, so the Escape handling elsewhere sees it
        // as open.
        overlay.BringToFront();   // UI Toolkit draws in tree order, so this puts it over the other panels
        textField.Focus();
    }

    private void Close() {
        IsOpen = false;
        overlay.style.display = DisplayStyle.None;
    }

    // Most recent 30 replays this computer has saved, newest first; pick one to send it with the
    // report. The list comes from the .csreplay files themselves (ReplayFile.ClientFolder), so
    // replays survive a restart.
    private void FillReplayPicker(string gameId) {
        var choices = new List<string>();
        choices.Add("No replay");
        replayPaths.Clear();
        int preselect = 0;
        string dir = ReplayFile.ClientFolder;
        var files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.csreplay") : Array.Empty<string>();
        // Sorting calls File.GetLastWriteTimeUtc inside the comparer, so each file's time is read
        // many times during the sort. Newest first, because the comparison is b against a.
        Array.Sort(files, (a, b) => File.GetLastWriteTimeUtc(b).CompareTo(File.GetLastWriteTimeUtc(a)));
        foreach (string file in files) {
            // The 30-entry cap counts only files whose header could be read; unreadable files are
            // skipped and do not count.
            if (replayPaths.Count >= 30) break;
            if (!ReplayFile.TryReadHeader(file, out ReplayHeader h)) continue;
            // 60 ticks per second, then shown as m:ss. For example, 7265 ticks gives 121 s, shown
            // as "2:01".
            int seconds = h.TickCount / 60;
            string when = h.StartedUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(h.StartedUnix).ToLocalTime().ToString("MM-dd HH:mm") : "";
            // Replays recorded under a protocol other than the one the report sends get their
            // version name appended.
            string version = h.Protocol == GameVersion.Protocol ? "" : "  (" + GameVersion.NameOf(h.Protocol) + ")";
            choices.Add($"{h.GameId}  {when}  {seconds / 60}:{seconds % 60:00}{version}");
            replayPaths.Add(file);
            // Only the first (newest) replay matching the game ID is preselected, compared
            // case-insensitively. The stored index is one past its replayPaths position because of
            // the "No replay" entry.
            if (preselect == 0 && !string.IsNullOrEmpty(gameId) && string.Equals(h.GameId, gameId, StringComparison.OrdinalIgnoreCase))
                preselect = replayPaths.Count;   // the replay of the game being reported, when this computer has it
        }
        replayPicker.choices = choices;
        replayPicker.index = preselect;
    }

    private void FillPlayerPicker(string[] others) {
        playerPicker.Clear();
        playerToggles.Clear();
        if (others == null || others.Length == 0) return;   // nobody to name
        var who = new Label("Which player(s)?");
        who.AddToClassList("game-menu-hint");
        playerPicker.Add(who);
        foreach (string other in others) {
            var toggle = new Toggle(other) { value = false };
            playerPicker.Add(toggle);
            playerToggles.Add(toggle);
        }
    }

    private void Pick(int index) {
        category = index;
        // The player list only makes sense for player and chat reports, and only when there is
        // somebody to list.
        playerPicker.style.display = (IsPlayerKind(index) && playerToggles.Count > 0) ? DisplayStyle.Flex : DisplayStyle.None;
        chatHint.style.display = CategoryIds[index] == "chat" ? DisplayStyle.Flex : DisplayStyle.None;
        for (int i = 0; i < categoryButtons.Length; i++)
            categoryButtons[i].style.backgroundColor = i == index ? Selected : Unselected;
    }

    // Send the report as JSON built by hand; the reply says whether the host stored it.
    private void Send() {
        if (sending) return;
        // Trimming first means whitespace alone does not pass the five-character minimum.
        if (textField.value.Trim().Length < 5) {   // a couple of characters of an answer are not an answer
            status.text = "Please describe what happened (a sentence is plenty).";
            return;
        }
        var account = UnityEngine.Object.FindAnyObjectByType<AccountClient>();
        // The presence check is repeated here because the object can be gone since Open.
        if (account == null) {
            status.text = "This build cannot reach the report server.";
            return;
        }

        // Attached replay, if chosen: one .csreplay file sent as a base64 string.
        string replayField = "";
        // Dropdown index 0 is "No replay", so entry n maps to replayPaths[n - 1]. The range check
        // guards against an index left over from an earlier list.
        int sel = replayPicker.index - 1;
        if (sel >= 0 && sel < replayPaths.Count) {
            try {
                // The size is checked before reading, so an oversized file is never loaded.
                // 1,536,000 bytes is 1500 × 1024, the "1.5 MB" in the message. Base64 grows it by
                // 4/3, so a file at the limit becomes 2,048,000 characters in the body.
                if (new FileInfo(replayPaths[sel]).Length > MaxReplayBytes) {
                    status.text = "That replay is too big to attach (the limit is 1.5 MB). Pick another, or send the report without it.";
                    return;
                }
                // Base64 uses only letters, digits, '+', '/' and '=', so this value needs no Esc.
                replayField = ",\"replay_b64\":\"" + Convert.ToBase64String(File.ReadAllBytes(replayPaths[sel])) + "\"";
            } catch (Exception e) {
                status.text = "Could not read that replay file: " + e.Message;
                return;
            }
        }

        string text = textField.value;
        if (IsPlayerKind(category)) {
            var picked = new List<string>();
            foreach (var t in playerToggles) if (t.value) picked.Add(t.label);
            // Picked names are put at the top of the text as well as sent in target_name.
            if (picked.Count > 0) text = "Players reported: " + string.Join("; ", picked) + "\n\n" + text;
        }

        // Who the report is about: the preset target, or else the first picked player.
        string target = context.TargetName ?? "";
        // target_name falls back to the first ticked toggle, in list order, only for player and
        // chat reports.
        if (string.IsNullOrEmpty(target) && IsPlayerKind(category))
            foreach (var t in playerToggles) if (t.value) { target = t.label; break; }
        // target_id is written unquoted as a raw number, so it must format as a JSON number.
        string ids = $",\"target_id\":{context.TargetId},\"target_name\":\"{Esc(target)}\"";

        // Every free-text value goes through Esc. The category id comes from the fixed CategoryIds
        // table, so it is inserted as is.
        string body = "{" +
            $"\"category\":\"{CategoryIds[category]}\",\"text\":\"{Esc(text)}\",\"game_id\":\"{Esc(context.GameId)}\",\"protocol\":{GameVersion.Protocol}," +
            $"\"race\":\"{Esc(context.Race)}\",\"team\":\"{Esc(context.Team)}\",\"seconds\":{context.Seconds},\"result\":\"{Esc(context.Result)}\",\"name\":\"{Esc(nameField.value)}\"{replayField}{ids}" +
            "}";
        sending = true;
        sendButton.SetEnabled(false);
        status.text = "Sending...";
        // sending is cleared only in the reply callback, so a second Send is ignored until the
        // call answers. Code 0 is treated as "no connection".
        account.Call("POST", "/api/report", body, (code, reply) => {
            sending = false;
            sendButton.SetEnabled(true);
            if (code == 200) {
                // A 200 reply that does not parse leaves r null and falls back to the plain
                // thank-you message.
                Reply r = null; try { r = JsonUtility.FromJson<Reply>(reply); } catch (Exception) { }
                // The report can be stored while the replay is not; say so, with the reason.
                status.text = r != null && r.replay ? "Thank you -- your report and the replay were sent."
                    : r != null && !string.IsNullOrEmpty(r.replay_error) ? "Your report was sent, but the replay was not: " + r.replay_error
                    : "Thank you -- your report was sent.";
                textField.value = "";
                // The button stays disabled after success; only Open enables it again.
                sendButton.SetEnabled(false);   // one report per window, while its status text stays on screen
                // The window stays up longer (4 s rather than 1.5 s) when the replay was refused,
                // so the reason can be read.
                overlay.schedule.Execute(Close).StartingIn(r != null && !string.IsNullOrEmpty(r.replay_error) ? 4000 : 1500);
            } else {
                string err = null; try { err = JsonUtility.FromJson<Reply>(reply)?.error; } catch (Exception) { }
                status.text = !string.IsNullOrEmpty(err) ? err
                            : code == 0 ? "Could not reach the server. Check your connection and try again."
                            : $"The server could not take the report ({code}).";
            }
        });
    }

    [Serializable]
    private class Reply {
        public bool ok;
        public string error;
        public bool replay;   // the report was stored and the replay came with it
        public string replay_error;   // or: stored, but the replay did not make it
    }

    // Escape text for a JSON string value: backslash, quote, and control characters.
    public static string Esc(string value) {
        // Null and empty both give "", so a missing field is sent as an empty JSON string.
        if (string.IsNullOrEmpty(value)) return "";
        var sb = new StringBuilder(value.Length + 8);
        foreach (char c in value) switch (c) {
            // CR is dropped, not escaped.
            case '\r': continue;
            case '"': sb.Append("\\\""); break;
            case '\n': sb.Append("\\n"); break;
            case '\t': sb.Append("\\t"); break;
            case '\\': sb.Append("\\\\"); break;
            default:
                if (c < ' ') sb.Append("\\u" + ((int)c).ToString("x4"));
                else sb.Append(c);
                break;
        }
        return sb.ToString();
    }
}
