using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// Finds the servers to play on instead of one fixed address. It asks the account
// server for the list, pings each, and follows the owner's instruction on which
// one to choose.
//
// Two rules matter here. A server running another game version is shown but can never
// be picked, because the two builds could not share a world. And when someone is
// waiting to move into a server that was full, the game takes that server the moment
// it opens a slot, even for a moment, so a waiting player is not passed by.
public class ServerBrowser : MonoBehaviour
{
    public readonly List<Row> Rows = new List<Row>();

    // True when the owner's instruction is to take the best server automatically.
    public bool Auto { get; private set; } = true;

    // Set when this player is waiting for room on a particular server.
    public string WaitingFor { get; private set; } = string.Empty;

    // The row the player was on before going to change the setting, so leaving that
    // page without picking puts them back where they were.
    string preferredHost = string.Empty;

    // The server the connect attempt should be sent to.
    public Row Selected { get; private set; }

    // Servers running another game version: shown, but never chosen.
    public int OtherVersionCount
    {
        // Counted from all rows, including ones the view hides under Compatible versions only.
        get { int n = 0; foreach (Row r in Rows) if (r.OtherVersion) n++; return n; }
    }

    // True when the account server gave no list and the classic server stands in.
    public bool UsingFallback { get; private set; }

    // The server the connect attempt should go to.
    public string SelectedHost
    {
        // With nothing selected, connects go to the classic server.
        get { return Selected != null ? Selected.Info.host : LegacyHost; }
    }

    public string SelectedName
    {
        get { return Selected != null ? Selected.Info.name : "Official server"; }
    }

    // True once a list has been fetched, even an empty one.
    public bool Loaded { get; private set; }

    // The classic server, used when there is no account server or its list is empty.
    public const string LegacyHost = "play.legacy.example";

    const float ListRefreshSeconds = 10f;
    const float WaitPollSeconds = 5f;
    const float PingRefreshSeconds = 30f;
    public const int PingUnknown = -2;

    AccountClient account;
    ServerPinger pinger;
    bool fetching;
    float nextListAt;

    // Fires after anything that changes what the picker shows.
    public event Action Changed;

    // Fires when a slot opened on the server a player was waiting for, so the screen
    // can offer to join at once.
    public event Action<Row> SlotOpened;

    void Awake()
    {
        account = GetComponent<AccountClient>();
        if (account == null) account = gameObject.AddComponent<AccountClient>();
        pinger = GetComponent<ServerPinger>();
        if (pinger == null) pinger = gameObject.AddComponent<ServerPinger>();
    }

    // Called when the Play screen opens.
    public void Begin(string returnHost = null)
    {
        // Opening the Play screen always drops an earlier wait.
        WaitingFor = string.Empty;

        // Coming back from the server page should show the server that was on offer,
        // not jump to another one. A remembered address does the same at the start.
        if (!string.IsNullOrEmpty(returnHost))
        {
            preferredHost = returnHost;
            // With a preferred host, Auto starts off. ApplySelection turns it back on if that host
            // cannot be played.
            Auto = false;
        }
        else if (OnlineSettings.StartWithLastServer && !string.IsNullOrEmpty(OnlineSettings.LastServerHost))
        {
            preferredHost = OnlineSettings.LastServerHost;
            Auto = false;
        }
        else
        {
            preferredHost = string.Empty;
            Auto = true;
        }
        // Zero makes the next Tick refresh at once as well, unless a fetch is still in flight.
        nextListAt = 0f;
        Refresh();
    }

    // Called every frame while the picker may be on screen.
    public void Tick(bool visible)
    {
        // Nothing is polled while the picker is hidden.
        if (!visible) return;
        if (Time.realtimeSinceStartup < nextListAt) return;
        Refresh();
    }

    public void Refresh()
    {
        // The next poll is scheduled before the in-flight check, so repeated calls while a fetch
        // is pending still push the timer forward. While waiting, the list is polled every 5 s
        // instead of every 10 s so an opened slot is noticed sooner.
        nextListAt = Time.realtimeSinceStartup + (WaitingFor.Length > 0 ? WaitPollSeconds : ListRefreshSeconds);
        // Only one fetch runs at a time; a call made meanwhile is dropped rather than queued.
        if (fetching) return;
        fetching = true;
        account.GetServers(entries =>
        {
            fetching = false;
            Merge(entries);
            // Rows are pinged only when their ping is unknown or older than 30 s, so a list
            // refresh every 10 s does not ping every server again.
            PingStaleRows(false);
            ApplySelection();
            Changed?.Invoke();
        });
    }

    // The player asked to test ping again.
    public void RefreshPings()
    {
        PingStaleRows(true);
        Changed?.Invoke();
    }

    // The player clicked a row in the expanded picker.
    public string Pick(Row row)
    {
        switch (row.Status)
        {
            case State.NeedsUpdate:
            {
                string held = row.Held ? " It is held there on purpose: "
                    + row.Info.held.reason + "." : string.Empty;
                // A newer server needs a game update. For an older one, a client download may be
                // on file.
                if (row.Info.protocol > GameVersion.Protocol)
                {
                    return "That server runs a newer game version (" + row.Info.protocol
                        + "; yours is " + GameVersion.Protocol + "). "
                        + "Update the game to play there." + held;
                }
                return "That server runs an older game version (" + row.Info.protocol
                    + "; yours is " + GameVersion.Protocol + "). "
                    + (string.IsNullOrEmpty(row.Info.client)
                        ? "No copy of that client is on file." :
                        "Use Get game version " + row.Info.protocol + " to play there.") + held;
            }

            case State.NoResponse:
                return "That server isn't answering right now.";

            case State.Full:
            case State.Closed:
            {
                // Waiting toggles: pressing it again on the same row stops the wait.
                var same = string.Equals(WaitingFor, row.Info.host, StringComparison.OrdinalIgnoreCase);
                // Host compare ignores case, matching every other host lookup in this class.
                WaitingFor = same ? string.Empty : row.Info.host;
                Changed?.Invoke();
                return null;
            }

            default:
                Select(row, true);
                return null;
        }
    }

    // The game said a server had no room even though the menu still showed a slot
    // (the listing simply lagged the server). The server is treated as full for a
    // while and the player is handed to automatic or waiting, exactly as if the
    // listing had already shown it full.
    public void ReportFull(string host)
    {
        var row = Rows.Find(r => string.Equals(r.Info.host, host, StringComparison.OrdinalIgnoreCase));
        if (row == null) return;
        // The forced-full window reuses the 30 s ping interval. For example, a refusal at 100 s
        // keeps the row Full until 130 s, even if the listing still shows an open slot.
        row.ForcedFullUntil = Time.realtimeSinceStartup + PingRefreshSeconds;
        if (Auto)
        {
            // Clearing Selected first lets ApplySelection land on a different row. BestRow already
            // skips this row because it now reads as Full.
            if (Selected == row) Selected = null;
            ApplySelection();
        }
        else
        {
            // A player who chose this server by hand is put into waiting on it, and not moved
            // elsewhere.
            WaitingFor = row.Info.host;
        }
        Changed?.Invoke();
    }

    // The player chose the automatic row.
    public void PickAuto()
    {
        Auto = true;
        WaitingFor = string.Empty;
        ApplySelection();
        Changed?.Invoke();
    }

    // The player stopped waiting without leaving the expanded list.
    public void CancelWaiting()
    {
        if (WaitingFor.Length == 0) return;
        WaitingFor = string.Empty;
        Changed?.Invoke();
    }

    // The best server to choose automatically: lowest ping among the ones with room.
    // Ties go to the one with fewer people.
    public Row BestRow()
    {
        Row best = null;
        Row unmeasured = null;
        foreach (Row r in Rows)
        {
            if (r.Status != State.Ok) continue;
            if (r.PingMs < 0) { if (unmeasured == null) unmeasured = r; continue; }
            // Equal pings go to the server with fewer players; if those are equal too, the earlier
            // row in list order wins.
            if (best == null || r.PingMs < best.PingMs
                || (r.PingMs == best.PingMs && r.Info.players < best.Info.players)) best = r;
        }
        // Until anything has been measured, still prefer a real server over an empty list.
        return best ?? unmeasured;
    }

    void Select(Row row, bool byHand)
    {
        Selected = row;
        WaitingFor = string.Empty;
        if (byHand)
        {
            Auto = false;
            // Only choices made by hand are remembered for the start-with-last-server option.
            OnlineSettings.LastServerHost = row.Info.host;
        }
        Changed?.Invoke();
    }

    void Merge(AccountClient.ServerEntry[] entries)
    {
        // Both a null list and an empty list fall back to the single classic entry, so Rows is
        // never empty after a merge.
        UsingFallback = entries == null || entries.Length == 0;
        if (UsingFallback)
        {
            // The classic server, on the port it always listened on, stands in for an
            // empty list so the Play screen still works without the account server.
            entries = new[]
            {
                new AccountClient.ServerEntry
                {
                    id = 0, name = "Official server", region = "", host = LegacyHost,
                    port = 7777, official = true, accepting = true, capacity = 0
                }
            };
        }

        var next = new List<Row>();
        foreach (var e in entries)
        {
            // Rows are matched by host, ignoring case, and the existing object is reused. That
            // keeps the ping, the measuring flag and any forced-full time across refreshes, and
            // keeps Selected pointing at the same object.
            var row = Rows.Find(r => string.Equals(r.Info.host, e.host, StringComparison.OrdinalIgnoreCase)) ?? new Row();
            row.Info = e;
            // Every listed host's port is registered on each merge, so a port change in the
            // listing takes effect on the next refresh.
            NetworkAddress.SetDirectoryPort(e.host, e.port);
            next.Add(row);
        }
        Rows.Clear();
        Rows.AddRange(next);
        // Because rows are reused by host, Selected normally survives the merge. If its host is
        // gone from the new list, the lookup finds nothing and Selected becomes null.
        if (Selected != null && !Rows.Contains(Selected))
        {
            Selected = Rows.Find(r => string.Equals(r.Info.host, Selected.Info.host, StringComparison.OrdinalIgnoreCase));
        }
        if (Selected != null && !Rows.Contains(Selected)) Selected = null;
        Loaded = true;
    }

    void PingStaleRows(bool force)
    {
        foreach (var row in Rows)
        {
            // A row already being measured is skipped, even when forced, so one row never has two
            // pings in flight.
            if (row.Measuring) continue;
            if (!force && row.PingMs != PingUnknown
                && Time.realtimeSinceStartup - row.PingedAt < PingRefreshSeconds) continue;
            row.Measuring = true;
            // Copy for the callback, so each ping result lands on its own row.
            var target = row;
            pinger.Ping(target.Info.host, ms =>
            {
                target.Measuring = false;
                target.PingMs = ms;
                target.PingedAt = Time.realtimeSinceStartup;
                // Each ping result can change the best server, so the selection is worked out
                // again per result, not once at the end.
                ApplySelection();
                Changed?.Invoke();
            });
        }
    }

    /// <summary>
    /// Order matters here: a waited-for server that has room wins first, then a remembered
    /// preferred host, then the automatic best row. A preferred host is only taken once it is open
    /// and has at least one ping result, so a row that has not been measured yet does not get
    /// picked and then drop out a moment later.
    /// </summary>
    void ApplySelection()
    {
        // A waiting player gets the server the moment a slot opens there, so it beats
        // every preference. A server that turns out to have no slot goes back on hold.
        if (WaitingFor.Length > 0)
        {
            // If the waited-for server drops off the list, the wait is cleared so polling returns
            // to the slower list interval.
            var waited = Rows.Find(r => string.Equals(r.Info.host, WaitingFor, StringComparison.OrdinalIgnoreCase));
            if (waited == null)
            {
                WaitingFor = string.Empty;
            }
            else if (waited.Status == State.Ok)
            {
                // This counts as a choice by hand, so it turns Auto off and stores the host as the
                // last server, the same as a click would.
                Select(waited, true);
                SlotOpened?.Invoke(waited);
                return;
            }
        }

        if (preferredHost.Length > 0)
        {
            var preferred = Rows.Find(r => string.Equals(r.Info.host, preferredHost, StringComparison.OrdinalIgnoreCase));
            if (preferred != null && preferred.Status == State.Ok && preferred.PingMs != PingUnknown)
            {
                Selected = preferred;
                preferredHost = string.Empty;
                Auto = false;
                return;
            }
            // A preferred server that is missing, on another version or not answering can never
            // become pickable, so the preference is dropped and automatic choice takes over. A
            // full or closed one keeps the preference, and Auto stays as it was until a later
            // pass.
            if (preferred == null || preferred.Status == State.NeedsUpdate
                || preferred.Status == State.NoResponse)
            {
                preferredHost = string.Empty;
                Auto = true;
            }
        }

        if (Auto)
        {
            var best = BestRow();
            if (best != null) Selected = best;
        }
    }

    public enum State { Ok, Full, Closed, NeedsUpdate, NoResponse }

    // One server as the picker shows it.
    public class Row
    {
        public AccountClient.ServerEntry Info;
        public int PingMs = PingUnknown;
        public float PingedAt = -999f;
        public bool Measuring;

        // Until this moment the row counts as full even though the listing still says
        // it is open.
        public float ForcedFullUntil;

        public bool Held
        {
            get { return Info.held != null && !string.IsNullOrEmpty(Info.held.reason); }
        }

        public bool OtherVersion
        {
            get { return Info.protocol != 0 && Info.protocol != GameVersion.Protocol; }
        }

        public State Status
        {
            get
            {
                // A server reporting no version at all predates the check and is
                // assumed to run the same build; the game's own check still catches it.
                if (Info.protocol != 0 && Info.protocol != GameVersion.Protocol) return State.NeedsUpdate;
                // -1 is the pinger's no-answer result, while -2 (PingUnknown) means not yet
                // measured. Only -1 counts as NoResponse, so an unmeasured row can still be Ok.
                if (PingMs == -1) return State.NoResponse;
                // The forced-full window is checked before accepting and capacity, so it overrides
                // a listing that still says open.
                if (Time.realtimeSinceStartup < ForcedFullUntil) return State.Full;
                if (!Info.accepting) return State.Closed;
                // A capacity of 0 means no limit; the fallback entry relies on this to stay Ok.
                if (Info.capacity > 0 && Info.games >= Info.capacity) return State.Full;
                return State.Ok;
            }
        }
    }
}

// The server cards on the Play screen and the page a player gets there from:
// one card at the bottom of the menu, and the full list under the setting.
public class ServerPickerView
{
    readonly ServerBrowser browser;
    readonly Label cardName;
    readonly Label cardSub;
    readonly Label cardPing;
    readonly ScrollView list;
    readonly Label note;
    readonly Toggle compatToggle;

    string listSignature = string.Empty;

    public ServerPickerView(ServerBrowser browser, VisualElement root)
    {
        this.browser = browser;
        cardName = root.Q<Label>("ServerCardName");
        cardSub = root.Q<Label>("ServerCardSub");
        cardPing = root.Q<Label>("ServerCardPing");
        list = root.Q<ScrollView>("ServerPickerList");
        note = root.Q<Label>("ServerPickerNote");
        compatToggle = root.Q<Toggle>("ServerCompatToggle");
        if (compatToggle != null)
        {
            compatToggle.SetValueWithoutNotify(OnlineSettings.CompatibleOnly);
            compatToggle.RegisterValueChangedCallback(e =>
            {
                OnlineSettings.CompatibleOnly = e.newValue;
                SetNote(string.Empty);
                RebuildList(true);
                UpdateCard();
            });
        }
    }

    public void SetNote(string text)
    {
        if (note != null) note.text = text ?? string.Empty;
    }

    // The one-line card on the Play screen.
    public void UpdateCard()
    {
        if (cardName == null) return;
        var row = browser.Selected;
        cardName.text = browser.Auto ? "Best server (auto)"
            : row != null ? row.Info.name : "Choosing a server...";

        if (browser.WaitingFor.Length > 0)
        {
            var waited = browser.Rows.Find(r => string.Equals(r.Info.host, browser.WaitingFor, StringComparison.OrdinalIgnoreCase));
            cardSub.text = "Waiting for room on " + (waited != null ? waited.Info.name : "that server") + "... (open Change to pick another)";
        }
        else if (row == null)
        {
            cardSub.text = !browser.Loaded ? "Looking for servers..."
                : (browser.OtherVersionCount > 0 && OnlineSettings.CompatibleOnly)
                    ? "No server runs your game version (" + GameVersion.Protocol + "). "
                      + browser.OtherVersionCount + " run another one: open Change and turn off "
                      + "Compatible versions only to see them."
                    : "No server is available right now.";
        }
        else
        {
            cardSub.text = browser.Auto
                ? (row.Info.region.Length > 0 ? row.Info.name + " - " + row.Info.region : row.Info.name)
                : (row.Info.region.Length > 0 ? row.Info.region + " - " + PlayersText(row) : PlayersText(row));
        }
        SetPing(cardPing, row != null ? row.PingMs : ServerBrowser.PingUnknown);
    }

    // The expanded list. It only rebuilds when something a row shows has changed, so
    // it does not flicker every tick of the list refresh.
    public void RebuildList(bool force = false)
    {
        if (list == null) return;
        bool hideOther = OnlineSettings.CompatibleOnly;

        var sig = new System.Text.StringBuilder();
        // The signature covers everything a row draws from: mode, filter, waited host, and per row
        // the status, ping bucket, player count and whether it is selected. If any of these
        // changes, the list is rebuilt.
        sig.Append(browser.Auto ? 'A' : 'M').Append(hideOther ? 'C' : 'a').Append(browser.WaitingFor).Append('#');
        foreach (var r in browser.Rows)
        {
            sig.Append(r.Info.host).Append(':').Append((int)r.Status).Append(':')
               .Append(PingBucket(r.PingMs)).Append(':').Append(r.Info.players).Append(':')
               .Append(r == browser.Selected ? 's' : '-').Append('|');
        }
        string sigText = sig.ToString();
        // An empty list is always rebuilt, even when the signature matches.
        if (!force && sigText == listSignature && list.childCount > 0) return;
        listSignature = sigText;

        list.Clear();
        // The automatic row is always first and always there: it is the simple choice.
        list.Add(MakeRow(null));

        var sorted = new List<ServerBrowser.Row>();
        foreach (var r in browser.Rows)
        {
            // Hidden rows are still counted in the note below.
            if (hideOther && r.OtherVersion) continue;
            sorted.Add(r);
        }
        sorted.Sort((a, b) =>
        {
            // Servers that can take the player come first, lowest ping first; the ones
            // which cannot (full, closed, another version or not answering) sink to the bottom.
            bool aDim = a.Status != ServerBrowser.State.Ok;
            bool bDim = b.Status != ServerBrowser.State.Ok;
            // false sorts before true, so rows that can take the player come first.
            if (aDim != bDim) return aDim.CompareTo(bDim);
            // Unknown or unanswering pings sort last within their group.
            int ap = a.PingMs < 0 ? int.MaxValue : a.PingMs;
            int bp = b.PingMs < 0 ? int.MaxValue : b.PingMs;
            return ap.CompareTo(bp);
        });
        foreach (var r in sorted) list.Add(MakeRow(r));

        int hidden = browser.OtherVersionCount;
        if (hideOther && hidden > 0)
        {
            var note = new Label(hidden == 1
                ? "1 server is hidden because it runs another game version. Turn off "
                  + "Compatible versions only to see it."
                : hidden + " servers are hidden because they run another game version. Turn off "
                  + "Compatible versions only to see them.");
            note.AddToClassList("server-row-sub");
            note.style.whiteSpace = WhiteSpace.Normal;
            note.style.marginTop = 6f;
            note.style.marginLeft = 8f;
            list.Add(note);
        }
    }

    VisualElement MakeRow(ServerBrowser.Row row)
    {
        var rowButton = MakeRowButton(row);

        // A server running another game version is still shown, dimmed, with a one
        // tap way to get that build.
        if (row == null || !row.OtherVersion || string.IsNullOrEmpty(row.Info.client)) return rowButton;

        var wrapper = new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center }
        };
        rowButton.style.flexGrow = 1f;
        wrapper.Add(rowButton);

        string url = AccountClient.BaseUrl + row.Info.client;
        var get = new Button(() => Application.OpenURL(url))
        {
            text = "Get game version " + row.Info.protocol
        };
        get.AddToClassList("main-menu-button");
        get.style.marginLeft = 6f;
        get.style.marginTop = 0f;
        get.style.marginBottom = 0f;
        get.style.minWidth = 150f;
        wrapper.Add(get);
        return wrapper;
    }

    VisualElement MakeRowButton(ServerBrowser.Row row)
    {
        var button = new Button(() => OnRowClicked(row));
        button.AddToClassList("server-row");

        bool dim = row != null && row.Status != ServerBrowser.State.Ok;
        bool waiting = row != null && string.Equals(row.Info.host, browser.WaitingFor, StringComparison.OrdinalIgnoreCase);
        // The automatic row is highlighted only in Auto mode. A server row is highlighted only
        // when it was chosen outside Auto, even though Auto also sets Selected.
        if (row == null ? browser.Auto : (!browser.Auto && row == browser.Selected))
            button.AddToClassList("server-row-selected");
        // A dimmed row the player is waiting on stays undimmed, so the wait shows.
        if (dim && !waiting) button.AddToClassList("server-row-dim");

        var dot = new VisualElement { pickingMode = PickingMode.Ignore };
        dot.AddToClassList("server-row-dot");
        button.Add(dot);

        var text = new VisualElement { pickingMode = PickingMode.Ignore };
        text.AddToClassList("server-row-text");
        var name = new Label(row == null ? "Best server (auto)" : row.Info.name) { pickingMode = PickingMode.Ignore };
        name.AddToClassList("server-row-name");
        text.Add(name);
        var sub = new Label(row == null ? "Lowest ping with room" : RowSub(row)) { pickingMode = PickingMode.Ignore };
        sub.AddToClassList("server-row-sub");
        text.Add(sub);
        button.Add(text);

        if (row != null)
        {
            string tag = waiting ? "Waiting..." : TagFor(row);
            if (tag.Length > 0)
            {
                var tagLabel = new Label(tag) { pickingMode = PickingMode.Ignore };
                tagLabel.AddToClassList("server-row-tag");
                button.Add(tagLabel);
            }
            var ping = new Label { pickingMode = PickingMode.Ignore };
            ping.AddToClassList("server-row-ping");
            SetPing(ping, row.PingMs);
            button.Add(ping);
        }
        return button;
    }

    void OnRowClicked(ServerBrowser.Row row)
    {
        string warning = null;
        if (row == null) browser.PickAuto();
        else warning = browser.Pick(row);
        // A message from Pick takes priority over the waiting note.
        SetNote(warning ?? (browser.WaitingFor.Length > 0
            ? "You'll move to that server as soon as it has room." : string.Empty));
        RebuildList(true);
        UpdateCard();
    }

    static string PlayersText(ServerBrowser.Row row)
    {
        return row.Info.players == 1 ? "1 player" : row.Info.players + " players";
    }

    static string RowSub(ServerBrowser.Row row)
    {
        string region = row.Info.region.Length > 0 ? row.Info.region + " - " : string.Empty;
        string held = row.Held
            ? " - held for: " + row.Info.held.reason
              + (row.Info.held.until > 0 ? ", until " + UntilText(row.Info.held.until) : string.Empty)
            : string.Empty;
        if (row.Status == ServerBrowser.State.NeedsUpdate)
        {
            return region + (row.Info.protocol > 0
                ? "game version " + row.Info.protocol + " (you have " + GameVersion.Protocol + ")"
                : "other game version") + held
                + (string.IsNullOrEmpty(row.Info.client) ? " - no client on file" : string.Empty);
        }
        return region + PlayersText(row) + held;
    }

    static string UntilText(long unixSeconds)
    {
        var local = System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime();
        // Only month and day are shown, in local time.
        return local.ToString("MMM d");
    }

    static string TagFor(ServerBrowser.Row row)
    {
        // Held is shown only for Ok or NeedsUpdate rows. Full, closed and unanswering rows show
        // their own state instead.
        if (row.Held && (row.Status == ServerBrowser.State.Ok || row.Status == ServerBrowser.State.NeedsUpdate))
            return "Held";
        switch (row.Status)
        {
            case ServerBrowser.State.Full: return "Full";
            case ServerBrowser.State.Closed: return "Updating";
            case ServerBrowser.State.NeedsUpdate: return "Other version";
            case ServerBrowser.State.NoResponse: return "No response";
            default: return string.Empty;
        }
    }

    /// <summary>
    /// Pings are grouped into 5 ms steps, so 42 and 44 both give 8 and do not cause a rebuild.
    /// Negative codes pass through unchanged, so -1 and -2 stay distinct.
    /// </summary>
    static int PingBucket(int ms) { return ms >= 0 ? ms / 5 : ms; }

    static void SetPing(Label label, int ms)
    {
        label.RemoveFromClassList("ping-good");
        label.RemoveFromClassList("ping-ok");
        label.RemoveFromClassList("ping-bad");
        // -2 shows as still measuring and -1 as no answer. Colour bands are below 60 ms, below 120
        // ms, and 120 ms or more.
        if (ms == ServerBrowser.PingUnknown) { label.text = "..."; return; }
        if (ms < 0) { label.text = "-"; return; }
        label.text = ms + " ms";
        label.AddToClassList(ms < 60 ? "ping-good" : ms < 120 ? "ping-ok" : "ping-bad");
    }
}
