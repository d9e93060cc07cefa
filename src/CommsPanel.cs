/*
 * Builds the in-match player list and chat controls as UI Toolkit elements under Root, and keeps
 * them in step with the shared MatchComms state. Refresh rebuilds every player row from the client
 * it is handed and then restyles the chat view and group mute buttons. Each button writes to
 * MatchComms rather than to this panel. The panel subscribes to MatchComms.Changed and re-runs
 * Refresh with the last client it was given, so nothing updates until Refresh has been called at
 * least once. The race column comes from ReadRaceLabels, which reads the default entity world
 * directly.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

// Player list: one row per occupied slot with mute and report controls, plus the chat view
// selector and the group mute toggles.
public class CommsPanel
{
    /// <summary>
    /// The element to place in a layout; removing it from its panel also drops this panel's
    /// MatchComms.Changed subscription.
    /// </summary>
    public readonly VisualElement Root;
    public VisualElement ReportRoot;                           // report form host; no report buttons while null
    private readonly VisualElement rows;
    /// <summary>
    /// Index v holds the button for (MatchComms.ChatView)v, labelled Team, All and Off in that
    /// order.
    /// </summary>
    private readonly Button[] viewButtons = new Button[3];
    private readonly Button muteTeam;
    private readonly Button muteOpponents;
    private readonly Button muteAll;
    /// <summary>
    /// Set only by Refresh and read by every click handler through LocalPlayer, so handlers see the
    /// newest client, not the one present at construction.
    /// </summary>
    private LockstepClient client;

    public static readonly Color TeamAColor = new Color(1f, 0.32f, 0.32f);
    public static readonly Color TeamBColor = new Color(0.30f, 0.72f, 1f);
    private static readonly Color Dim = new Color(0.55f, 0.62f, 0.70f, 1f);
    private static readonly Color Active = new Color(0.15f, 0.45f, 0.65f, 1f);
    private static readonly Color Idle = new Color(0.12f, 0.16f, 0.22f, 1f);

    public CommsPanel()
    {
        Root = new VisualElement();
        Root.style.flexDirection = FlexDirection.Column;
        rows = new VisualElement();
        Root.Add(rows);

        // Which chat channels are shown; the active choice is highlighted in Refresh.
        var viewRow = new VisualElement();
        viewRow.style.flexDirection = FlexDirection.Row;
        viewRow.style.alignItems = Align.Center;
        viewRow.style.marginTop = 8;
        var viewLabel = new Label("Chat shows");
        viewLabel.style.color = Dim;
        viewLabel.style.marginRight = 6;
        viewRow.Add(viewLabel);
        string[] viewNames = { "Team", "All", "Off" };
        for (int v = 0; v < 3; v++)
        {
            // A fresh local per iteration; capturing the loop variable v instead would leave all
            // three lambdas seeing its final value of 3.
            var view = (MatchComms.ChatView)v;
            var b = new Button(() => MatchComms.SetView(view)) { text = viewNames[v] };
            StyleSmall(b);
            viewButtons[v] = b;
            viewRow.Add(b);
        }
        Root.Add(viewRow);

        var groupRow = new VisualElement();
        groupRow.style.flexDirection = FlexDirection.Row;
        groupRow.style.flexWrap = Wrap.Wrap;
        groupRow.style.marginTop = 6;
        // LocalPlayer is evaluated when the button is clicked, so these handlers pick up a client
        // supplied by a later Refresh.
        muteTeam = new Button(() => MatchComms.ToggleGroup(LocalPlayer, true, false));
        muteOpponents = new Button(() => MatchComms.ToggleGroup(LocalPlayer, false, true));
        muteAll = new Button(() => MatchComms.ToggleGroup(LocalPlayer, true, true));
        foreach (var b in new[] { muteTeam, muteOpponents, muteAll })
        {
            StyleSmall(b);
            groupRow.Add(b);
        }
        Root.Add(groupRow);

        // MatchComms.Changed is static, so without the detach handler below it would keep calling
        // into a discarded panel.
        MatchComms.Changed += OnChanged;
        Root.RegisterCallback<DetachFromPanelEvent>(_ => MatchComms.Changed -= OnChanged);
    }

    /// <summary>
    /// -1 matches no slot from 0 to 5, so a spectator or an unset id (255) sees no "(you)" row and
    /// gets mute controls on every row.
    /// </summary>
    private int LocalPlayer => client != null && client.PlayerId != 255
        && !client.IsWatchingOnline ? client.PlayerId : -1;

    private static void StyleSmall(Button b)
    {
        b.style.height = 24;
        b.style.marginLeft = 0;
        b.style.marginRight = 4;
        b.style.marginTop = b.style.marginBottom = 0;
        b.style.paddingLeft = b.style.paddingRight = 8;
        b.style.fontSize = 12;
        b.style.color = new Color(0.86f, 0.92f, 0.98f);
        b.style.borderTopWidth = b.style.borderBottomWidth =
            b.style.borderLeftWidth = b.style.borderRightWidth = 1;
        b.style.borderTopColor = b.style.borderBottomColor =
            b.style.borderLeftColor = b.style.borderRightColor = new Color(0.27f, 0.59f, 0.86f);
    }

    private void OnChanged()
    {
        // Does nothing until Refresh has supplied a client.
        if (client != null) Refresh(client);
    }

    public void Refresh(LockstepClient lockstepClient)
    {
        client = lockstepClient;
        // Rows are cleared before the guard below, so a null client or id 255 leaves an empty list
        // while the view and group buttons keep their last styling.
        rows.Clear();
        if (client == null || client.PlayerId == 255) return;

        var races = ReadRaceLabels();
        // Slots 0 to 2 are team A and 3 to 5 team B; a slot with a null or empty name gets no row.
        for (int i = 0; i < 6; i++)
        {
            if (string.IsNullOrEmpty(client.PlayerNames[i])) continue;
            rows.Add(BuildRow(i, races[i]));
        }

        for (int v = 0; v < 3; v++)
            viewButtons[v].style.backgroundColor = (int)MatchComms.View == v ? Active : Idle;

        // The label flips between "Mute" and "Unmute" only when the whole group is muted.
        SetGroupLabel(muteTeam, "teammates", MatchComms.GroupFullyMuted(LocalPlayer, true, false));
        SetGroupLabel(muteOpponents, "opponents", MatchComms.GroupFullyMuted(LocalPlayer, false, true));
        SetGroupLabel(muteAll, "everyone", MatchComms.GroupFullyMuted(LocalPlayer, true, true));
    }

    private static void SetGroupLabel(Button b, string who, bool muted)
    {
        b.text = (muted ? "Unmute " : "Mute ") + who;
        b.style.backgroundColor = muted ? new Color(0.45f, 0.18f, 0.18f, 1f) : Idle;
    }

    private VisualElement BuildRow(int slot, string race)
    {
        bool you = slot == LocalPlayer;
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.Center;
        row.style.height = 30;

        var dot = new VisualElement();
        dot.style.width = 10;
        dot.style.height = 10;
        dot.style.borderTopLeftRadius = dot.style.borderTopRightRadius =
            dot.style.borderBottomLeftRadius = dot.style.borderBottomRightRadius = 5;
        dot.style.backgroundColor = slot < 3 ? TeamAColor : TeamBColor;
        dot.style.marginRight = 8;
        row.Add(dot);

        var badge = new VisualElement();
        badge.style.width = 24;
        badge.style.height = 24;
        badge.style.marginRight = 6;
        badge.style.backgroundSize = new BackgroundSize(BackgroundSizeType.Contain);
        badge.style.backgroundPositionX = new BackgroundPosition(BackgroundPositionKeyword.Center);
        badge.style.backgroundPositionY = new BackgroundPosition(BackgroundPositionKeyword.Center);
        // A player without a badge gets an empty outlined square of the same size, so names stay
        // aligned across rows.
        var b = client.BadgeOfPlayer(slot);
        if (b != null) RankStyle.ApplyBadge(badge, b);
        else
        {
            badge.style.borderTopWidth = badge.style.borderBottomWidth =
                badge.style.borderLeftWidth = badge.style.borderRightWidth = 1;
            badge.style.borderTopColor = badge.style.borderBottomColor =
                badge.style.borderLeftColor = badge.style.borderRightColor = new Color(0.35f, 0.42f, 0.48f, 0.7f);
        }
        row.Add(badge);

        // Rich text is disabled so any markup typed into a player name is displayed literally.
        var name = new Label(client.NameOfPlayer(slot) + (you ? "  (you)" : ""));
        name.enableRichText = false;
        name.style.width = 166;
        name.style.overflow = Overflow.Hidden;
        name.style.color = slot < 3 ? TeamAColor : TeamBColor;
        name.style.unityFontStyleAndWeight = FontStyle.Bold;
        row.Add(name);

        var raceLabel = new Label(race);
        raceLabel.style.width = 110;
        raceLabel.style.color = new Color(0.82f, 0.88f, 0.95f);
        row.Add(raceLabel);

        // Your own row carries no mute or report controls.
        if (!you)
        {
            row.Add(MuteButton(PingIcon.Glyph.Chat, MatchComms.ChatMuted[slot],
                "Mute this player's chat", () => MatchComms.ToggleChatMute(slot)));
            row.Add(MuteButton(PingIcon.Glyph.PingPin, MatchComms.PingMuted[slot],
                "Mute this player's pings", () => MatchComms.TogglePingMute(slot)));
            // A report button needs a form host, a name, and a slot that is not a computer player.
            if (ReportRoot != null && client.PlayerNames[slot] != null && !IsComputer(slot))
                row.Add(ReportButton(slot));
        }
        return row;
    }

    /// <summary>
    /// Tests this slot's bit in the lobby mask; slot 4 checks bit 16.
    /// </summary>
    private bool IsComputer(int slot) => (client.LobbyBotMask & (1 << slot)) != 0;

    private Button ReportButton(int slot)
    {
        var b = new Button(() =>
        {
            // The report context is captured at click time, not when the row is built.
            var ctx = ReportForm.Capture(client, "in progress");
            ctx.PresetCategory = "player";
            // For a name N in slot 4 this gives "N - Player 5, Team B".
            ctx.PresetPlayer = $"{client.PlayerNames[slot]} - Player {slot + 1}, Team {(slot < 3 ? "A" : "B")}";
            ReportForm.Show(ReportRoot, ctx);
        })
        { text = "Report", tooltip = "Report this player to the staff" };
        b.style.height = 26;
        b.style.marginLeft = 0; b.style.marginRight = 0;
        b.style.paddingLeft = b.style.paddingRight = 8;
        b.style.paddingTop = b.style.paddingBottom = 0;
        b.style.fontSize = 12;
        b.style.color = new Color(1f, 0.78f, 0.62f);
        b.style.backgroundColor = Idle;
        b.style.borderTopWidth = b.style.borderBottomWidth =
            b.style.borderLeftWidth = b.style.borderRightWidth = 1;
        b.style.borderTopColor = b.style.borderBottomColor =
            b.style.borderLeftColor = b.style.borderRightColor = new Color(0.69f, 0.42f, 0.25f);
        return b;
    }

    // Icon button toggling one mute channel for a player; tinted red and dimmed while muted.
    private static Button MuteButton(PingIcon.Glyph glyph, bool muted, string tooltipText,
        System.Action onClick)
    {
        // The muted flag is read once here, so the button's look changes only when Refresh
        // rebuilds the row.
        var b = new Button(onClick) { tooltip = tooltipText };
        b.style.width = 30;
        b.style.height = 26;
        b.style.marginLeft = 0;
        b.style.marginRight = 6;
        b.style.paddingLeft = b.style.paddingRight = 0;
        b.style.paddingTop = b.style.paddingBottom = 0;
        b.style.backgroundColor = muted ? new Color(0.30f, 0.12f, 0.12f, 1f) : Idle;
        b.style.borderTopWidth = b.style.borderBottomWidth =
            b.style.borderLeftWidth = b.style.borderRightWidth = 1;
        b.style.borderTopColor = b.style.borderBottomColor =
            b.style.borderLeftColor = b.style.borderRightColor =
                muted ? new Color(0.8f, 0.30f, 0.30f) : new Color(0.27f, 0.59f, 0.86f);

        var icon = new PingIcon(glyph, 20f, muted ? Dim : new Color(0.86f, 0.95f, 1f), false);
        icon.Set(glyph, muted ? Dim : new Color(0.86f, 0.95f, 1f), muted, false);
        icon.style.alignSelf = Align.Center;
        b.Add(icon);
        return b;
    }

    // "-" for a slot with no chosen race, "Random" for a hidden pick, otherwise the race's
    // display name.
    public static string[] ReadRaceLabels()
    {
        // "-" stays for any slot with no world, no race entity, no buffer entry or no chosen race.
        var labels = new string[6];
        for (int i = 0; i < labels.Length; i++) labels[i] = "-";
        var world = Unity.Entities.World.DefaultGameObjectInjectionWorld;
        if (world == null) return labels;
        // Looks for the entity that has both MatchPhase and a PlayerRace buffer;
        // GetSingletonEntity below expects exactly one such entity.
        var query = world.EntityManager.CreateEntityQuery(
            typeof(MatchPhase), typeof(PlayerRace));
        if (!query.IsEmptyIgnoreFilter)
        {
            var buf = world.EntityManager.GetBuffer<PlayerRace>(query.GetSingletonEntity());
            var defs = RaceCatalog.All;
            // Bounded by both lengths, so a buffer shorter than six entries leaves the remaining
            // slots as "-", and extra entries are ignored.
            for (int i = 0; i < buf.Length && i < labels.Length; i++)
            {
                if (!buf[i].Chosen) continue;
                // An index past the catalog shows "?"; with four catalog entries, Race 4 or above
                // gives "?".
                labels[i] = buf[i].Hidden ? "Random" : (buf[i].Race < defs.Length ? defs[buf[i].Race].displayName : "?");
            }
        }
        // Disposed on both the empty and non-empty paths so the query does not outlive the call.
        query.Dispose();
        return labels;
    }
}
