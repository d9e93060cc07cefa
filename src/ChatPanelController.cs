/*
 * Binds the lobby chat panel from the HUD document, shows it while the player is signed in and on
 * the browse screen, redraws the current tab from the social client's chat log and routes typed
 * text into commands, whispers or channel lines. Awake finds the sibling components; OnEnable
 * subscribes to the social events and to HUD reloads, and OnHudReload binds the elements. Until
 * binding succeeds, panel stays null, so Update, Send and the tab controls do nothing, and
 * WhisperTo only stores its name. Events and finished requests set the dirty flag, and Update
 * turns it into one Rebuild while the panel is shown. The sending flag allows one outgoing line at
 * a time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The lobby chat beside the Friends &amp; Party sidebar (ChatPanel): the lobby channel, the
/// channel of the server being browsed, and whispers, each on its own tab. Lines come from the
/// SocialClient poll (<see cref="SocialClient.ChatLog"/>); muted players' lines are hidden and
/// every line goes through <see cref="ChatFilter"/>. Lines are sent through
/// <see cref="SocialClient.SendChat"/> (the account server's /api/chat/send). Typed commands:
/// "/w NAME TEXT" whispers, "/r TEXT" answers the last whisper, "/mute NAME" and "/unmute NAME".
/// </summary>
public class ChatPanelController : MonoBehaviour
{
    /// <summary>The tabs, in the order of their buttons.</summary>
    enum Tab { Lobby, Server, Whispers }

    /// <summary>The account server takes lines of up to 300 characters.</summary>
    const int MaxChars = 300;
    /// <summary>The newest lines a tab shows.</summary>
    const int MaxShown = 100;
    /// <summary>Lines older than this when they arrive (the backlog of a first poll) make no sound.</summary>
    const long QuietOlderThanSeconds = 10;

    /// <summary>
    /// Shown when the panel is bound, and appended to the reply for an unknown command.
    /// </summary>
    const string Hint = "Enter sends.  /w NAME TEXT whispers,  /r TEXT answers,  /mute NAME hides a player.";

    AccountClient account;
    SocialClient social;
    OnlineLobbyController lobby;
    PanelRenderer hudPanelRenderer;
    /// <summary>
    /// The HUD document version last bound; a reload with the same version is skipped, so the same
    /// buttons never get their handlers twice.
    /// </summary>
    int hudPanelVersion = -1;

    VisualElement panel;
    readonly Button[] tabButtons = new Button[3];
    Toggle joinedToggle;
    ScrollView logScroll;
    TextField whisperField;
    TextField inputField;
    Button sendButton;
    Label statusLabel;

    Tab tab = Tab.Lobby;
    /// <summary>
    /// Indexed by (int)Tab, like tabButtons, so the enum order must match the button order and both
    /// arrays keep three entries.
    /// </summary>
    readonly bool[] unread = new bool[3];
    bool shown;
    /// <summary>
    /// Set by events and callbacks; Update clears it and rebuilds only while shown, so a hidden
    /// panel owes at most one redraw.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// True from SendLine until SendChat's callback runs; meanwhile Send returns at once and the
    /// send button is disabled.
    /// </summary>
    bool sending;
    /// <summary>Who whispered to this player last, for "/r".</summary>
    string lastWhisperFrom = string.Empty;
    /// <summary>A whisper asked for before the document was bound; applied once it is.</summary>
    string pendingWhisperTo;

    void Awake()
    {
        account = GetComponent<AccountClient>();
        social = GetComponent<SocialClient>();
        lobby = GetComponent<OnlineLobbyController>();
    }

    void OnEnable()
    {
        if (social != null)
        {
            social.ChatReceived += OnChatReceived;
            social.Changed += MarkDirty;
        }
        // Any PanelRenderer in the scene is taken; its reload callback is the only path that binds
        // the panel.
        hudPanelRenderer = FindAnyObjectByType<PanelRenderer>();
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
        }
    }

    void OnDisable()
    {
        if (social != null)
        {
            social.ChatReceived -= OnChatReceived;
            social.Changed -= MarkDirty;
        }
        if (hudPanelRenderer != null)
        {
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
    }

    /// <summary>
    /// Looks up every element again, because a reloaded document holds new elements; if any one is
    /// missing, panel is set to null and chat stays off.
    /// </summary>
    void OnHudReload(PanelRenderer renderer, VisualElement root, int version)
    {
        if (version == hudPanelVersion)
        {
            return;
        }
        hudPanelVersion = version;
        panel = root.Q<VisualElement>("ChatPanel");
        tabButtons[0] = root.Q<Button>("ChatTabLobby");
        tabButtons[1] = root.Q<Button>("ChatTabServer");
        tabButtons[2] = root.Q<Button>("ChatTabWhispers");
        joinedToggle = root.Q<Toggle>("ChatJoinedToggle");
        logScroll = root.Q<ScrollView>("ChatLogScroll");
        whisperField = root.Q<TextField>("ChatWhisperField");
        inputField = root.Q<TextField>("ChatInputField");
        sendButton = root.Q<Button>("ChatSendButton");
        statusLabel = root.Q<Label>("ChatStatusLabel");
        // Array.IndexOf finds a null among the three tab buttons.
        if (panel == null || Array.IndexOf(tabButtons, null) >= 0 || joinedToggle == null || logScroll == null
            || whisperField == null || inputField == null || sendButton == null || statusLabel == null)
        {
            Debug.LogWarning("[ChatPanelController] The chat panel is missing from the HUD document; lobby chat is off.");
            panel = null;
            return;
        }

        for (int i = 0; i < tabButtons.Length; i++)
        {
            // A local copy, so each button selects its own tab rather than the loop's last value.
            Tab selected = (Tab)i;
            tabButtons[i].clicked += () => SelectTab(selected);
        }
        joinedToggle.RegisterValueChangedCallback(e => OnJoinedChanged(e.newValue));
        whisperField.label = "To";
        inputField.label = string.Empty;
        inputField.maxLength = MaxChars;
        // TrickleDown lets OnInputKeyDown see Enter before the text field does.
        inputField.RegisterCallback<KeyDownEvent>(OnInputKeyDown, TrickleDown.TrickleDown);
        sendButton.clicked += Send;
        statusLabel.text = Hint;
        // A new document starts hidden; the next Update shows it again if it should be up.
        shown = false;
        panel.style.display = DisplayStyle.None;
        // Reapplies the tab chosen before the reload, which sets the To field, the Joined toggle
        // and a redraw for the new elements.
        SelectTab(tab);
        if (pendingWhisperTo != null)
        {
            string name = pendingWhisperTo;
            pendingWhisperTo = null;
            WhisperTo(name);
        }
    }

    /// <summary>Opens the Whispers tab addressed to <paramref name="name"/>, ready to type.</summary>
    public void WhisperTo(string name)
    {
        name = (name ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            return;
        }
        // Only the latest name asked for before binding is kept.
        if (panel == null)
        {
            pendingWhisperTo = name;
            return;
        }
        SelectTab(Tab.Whispers);
        whisperField.value = name;
        SetStatus("Whispering to " + name + ".");
        inputField.Focus();
    }

    void Update()
    {
        if (panel == null || account == null || social == null || lobby == null)
        {
            return;
        }
        // Up with the Friends & Party sidebar: signed in and on the game-browsing screen.
        bool visible = account.LoggedIn && lobby.BrowsePanelVisible;
        // Acts only on a change of visibility, not on every frame.
        if (visible != shown)
        {
            shown = visible;
            panel.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (visible)
            {
                dirty = true;
                unread[(int)tab] = false;
                UpdateTabLook();
                // Asks for a poll at once, so the lines come up to date without waiting for the
                // next regular poll.
                social.PollNow();
            }
        }
        if (shown && dirty)
        {
            dirty = false;
            Rebuild();
        }
    }

    void MarkDirty()
    {
        dirty = true;
    }

    void OnChatReceived(SocialClient.ChatLine line)
    {
        // Set even for a null line, since a redraw costs nothing more than rereading the log.
        dirty = true;
        if (line == null)
        {
            return;
        }
        bool mine = line.from_id == social.MyId;
        // The whisperer is recorded before the mute check, so a muted player's whisper still
        // becomes the "/r" target.
        if (!mine && IsWhisper(line))
        {
            lastWhisperFrom = line.from ?? string.Empty;
        }
        if (mine || social.IsMuted(line.from_id))
        {
            return;
        }
        Tab lineTab = TabOf(line);
        // A tab is marked unread when the panel is hidden or another tab is open; the player's own
        // lines and muted lines never mark it.
        if (!shown || lineTab != tab)
        {
            unread[(int)lineTab] = true;
            UpdateTabLook();
        }
        // The backlog a first poll brings is read quietly.
        if (social.ServerNow - line.ts > QuietOlderThanSeconds)
        {
            return;
        }
        // A whisper plays its sound on any tab, even with the panel hidden; other lines sound only
        // on the open tab of a shown panel.
        if (lineTab == Tab.Whispers)
        {
            Sfx.Play(SoundId.ChatWhisper);
        }
        else if (shown && lineTab == tab)
        {
            Sfx.Play(SoundId.ChatMessage);
        }
    }

    static bool IsWhisper(SocialClient.ChatLine line)
    {
        return !string.IsNullOrEmpty(line.to);
    }

    /// <summary>Which tab a line belongs on: whispers by their addressee, the rest by channel
    /// (party lines show with the lobby).</summary>
    static Tab TabOf(SocialClient.ChatLine line)
    {
        if (IsWhisper(line))
        {
            return Tab.Whispers;
        }
        return line.channel == ChatChannels.Server ? Tab.Server : Tab.Lobby;
    }

    static string ChannelOf(Tab t)
    {
        // The Whispers tab maps to the lobby channel; whispers travel there with an addressee.
        return t == Tab.Server ? ChatChannels.Server : ChatChannels.Lobby;
    }

    void SelectTab(Tab selected)
    {
        tab = selected;
        // Clears unread even before binding, so a tab chosen early shows as read.
        unread[(int)tab] = false;
        UpdateTabLook();
        if (panel == null)
        {
            return;
        }
        bool whispers = tab == Tab.Whispers;
        whisperField.style.display = whispers ? DisplayStyle.Flex : DisplayStyle.None;
        joinedToggle.style.display = whispers ? DisplayStyle.None : DisplayStyle.Flex;
        // Without notify, so setting the toggle to the channel's state does not call
        // OnJoinedChanged and rejoin or leave.
        joinedToggle.SetValueWithoutNotify(ChatChannels.IsJoined(ChannelOf(tab)));
        dirty = true;
    }

    void UpdateTabLook()
    {
        for (int i = 0; i < tabButtons.Length; i++)
        {
            if (tabButtons[i] == null)
            {
                continue;
            }
            tabButtons[i].EnableInClassList("chat-tab-on", i == (int)tab);
            tabButtons[i].EnableInClassList("chat-tab-unread", unread[i]);
        }
    }

    void OnJoinedChanged(bool joined)
    {
        // The toggle is hidden on the Whispers tab, which has no channel to join.
        if (tab == Tab.Whispers)
        {
            return;
        }
        string channel = ChannelOf(tab);
        ChatChannels.SetJoined(channel, joined);
        SetStatus(joined ? "Joined the " + channel + " channel." : "Left the " + channel + " channel: its new lines no longer arrive.");
        social.PollNow();
        dirty = true;
    }

    /// <summary>Redraws the current tab from the poll's chat log: the newest lines, muted players left out.</summary>
    void Rebuild()
    {
        // Rebuilt from scratch each time from the whole chat log, not appended to.
        logScroll.Clear();
        List<SocialClient.ChatLine> lines = new List<SocialClient.ChatLine>();
        foreach (SocialClient.ChatLine line in social.ChatLog)
        {
            if (line == null || TabOf(line) != tab)
            {
                continue;
            }
            // The player's own lines stay even if their own id is muted.
            if (line.from_id != social.MyId && social.IsMuted(line.from_id))
            {
                continue;
            }
            lines.Add(line);
        }
        int first = Mathf.Max(0, lines.Count - MaxShown);
        VisualElement last = null;
        for (int i = first; i < lines.Count; i++)
        {
            last = LineRow(lines[i]);
            logScroll.Add(last);
        }
        if (last == null)
        {
            Label empty = new Label(EmptyText());
            empty.AddToClassList("game-list-empty-label");
            logScroll.Add(empty);
            return;
        }
        // Scrolls to the newest row so the latest line is in view.
        logScroll.ScrollTo(last);
    }

    string EmptyText()
    {
        if (tab == Tab.Whispers)
        {
            return "No whispers yet. Press Msg beside a friend, or type /w NAME TEXT.";
        }
        // Checked in order: not joined comes before the missing-server hint, so a player who left
        // the server channel sees the join hint.
        if (!ChatChannels.IsJoined(ChannelOf(tab)))
        {
            return "You are not in this channel. Tick Joined to read it.";
        }
        // ServerId 0 means no server is being browsed.
        if (tab == Tab.Server && social.ServerId == 0)
        {
            return "Pick a server to chat with the players on it.";
        }
        return tab == Tab.Server ? "Nobody has said anything on " + social.ServerName + " yet." : "Nobody has said anything yet.";
    }

    VisualElement LineRow(SocialClient.ChatLine line)
    {
        bool mine = line.from_id == social.MyId;
        VisualElement row = new VisualElement();
        row.AddToClassList("chat-line");
        if (mine)
        {
            row.AddToClassList("chat-line-mine");
        }
        if (IsWhisper(line))
        {
            row.AddToClassList("chat-line-whisper");
        }

        VisualElement badge = new VisualElement();
        badge.AddToClassList("social-badge");
        // Players without a placed badge get an empty badge slot, so the names still line up.
        if (line.from_badge != null && line.from_badge.placed)
        {
            RankStyle.ApplyBadge(badge, line.from_badge);
        }
        else
        {
            badge.AddToClassList("social-badge-empty");
        }
        row.Add(badge);

        string who;
        if (IsWhisper(line))
        {
            who = mine ? "To " + line.to : line.from + " whispers";
        }
        else
        {
            // Party lines carry a prefix because they share the Lobby tab.
            who = (line.channel == "party" ? "[Party] " : string.Empty) + line.from;
        }
        // ChatFilter is applied only to the message text, not to the sender's name.
        Label text = new Label(TimeText(line.ts) + who + ": " + ChatFilter.Apply(line.text ?? string.Empty));
        text.AddToClassList("chat-line-text");
        row.Add(text);
        return row;
    }

    /// <summary>"[HH:mm] " in local time, from the server's Unix seconds; empty without a time.</summary>
    static string TimeText(long unixSeconds)
    {
        // A zero or negative stamp gives no time prefix instead of a 1970 time.
        if (unixSeconds <= 0)
        {
            return string.Empty;
        }
        return "[" + DateTimeOffset.FromUnixTimeSeconds(unixSeconds).ToLocalTime().ToString("HH:mm") + "] ";
    }

    void OnInputKeyDown(KeyDownEvent e)
    {
        if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            // Stops the key here, so Enter only sends and the field does not handle it as well.
            e.StopImmediatePropagation();
            Send();
        }
    }

    /// <summary>Sends what is typed: a command, a whisper on the Whispers tab, or a line on the tab's channel.</summary>
    void Send()
    {
        // Does nothing while a send is in flight or when signed out.
        if (panel == null || sending || !account.LoggedIn)
        {
            return;
        }
        string text = (inputField.value ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return;
        }
        // Any text starting with "/" is run as a command; such text cannot be sent as a plain
        // line.
        if (text.StartsWith("/"))
        {
            RunCommand(text);
            return;
        }
        if (tab == Tab.Whispers)
        {
            string to = (whisperField.value ?? string.Empty).Trim();
            if (to.Length == 0)
            {
                SetStatus("Type who to whisper to in the To box.");
                return;
            }
            SendLine(ChatChannels.Lobby, text, to);
            return;
        }
        if (tab == Tab.Server && social.ServerId == 0)
        {
            SetStatus("Pick a server first: the server channel is the players on it.");
            return;
        }
        string channel = ChannelOf(tab);
        if (!ChatChannels.IsJoined(channel))
        {
            // Talking in a channel joins it, so the player sees the answers.
            ChatChannels.SetJoined(channel, true);
            joinedToggle.SetValueWithoutNotify(true);
        }
        SendLine(channel, text, null);
    }

    void RunCommand(string text)
    {
        // A limit of three keeps the message with its inner spaces: "/w Ann hi there" gives "/w",
        // "Ann" and "hi there". The text is trimmed and not empty, so parts[0] always exists.
        string[] parts = text.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        string command = parts[0].ToLowerInvariant();
        switch (command)
        {
            case "/w":
            case "/whisper":
            case "/msg":
                if (parts.Length < 3)
                {
                    SetStatus("Usage: /w NAME TEXT");
                    return;
                }
                whisperField.value = parts[1];
                SendLine(ChatChannels.Lobby, parts[2], parts[1]);
                return;
            case "/r":
            case "/reply":
            {
                // The reply text is cut from the raw input, so its spacing is kept; "/r" alone
                // leaves it empty and prints the usage.
                string rest = text.Substring(parts[0].Length).Trim();
                if (lastWhisperFrom.Length == 0 || rest.Length == 0)
                {
                    SetStatus(lastWhisperFrom.Length == 0 ? "Nobody has whispered to you yet." : "Usage: /r TEXT");
                    return;
                }
                whisperField.value = lastWhisperFrom;
                SendLine(ChatChannels.Lobby, rest, lastWhisperFrom);
                return;
            }
            case "/mute":
            case "/unmute":
            {
                if (parts.Length < 2)
                {
                    SetStatus("Usage: " + command + " NAME");
                    return;
                }
                string name = parts[1];
                bool mute = command == "/mute";
                // The input is cleared at once; the callback then reports either the error it gets
                // or the success message and asks for a redraw.
                inputField.value = string.Empty;
                Action<string> done = error =>
                {
                    dirty = true;
                    SetStatus(error ?? (mute ? name + " is muted: their lines are hidden." : name + " is no longer muted."));
                };
                if (mute)
                {
                    social.MuteByName(name, done);
                }
                else
                {
                    social.UnmuteByName(name, done);
                }
                return;
            }
            default:
                SetStatus("Unknown command. " + Hint);
                return;
        }
    }

    void SendLine(string channel, string text, string to)
    {
        // Typed text is capped by the field's maxLength, but command and reply text is cut here to
        // the 300 characters the server takes.
        if (text.Length > MaxChars)
        {
            text = text.Substring(0, MaxChars);
        }
        sending = true;
        // Disabled until the callback, matching the sending flag that Send checks.
        sendButton.SetEnabled(false);
        social.SendChat(channel, text, to, error =>
        {
            sending = false;
            sendButton.SetEnabled(true);
            if (error != null)
            {
                Debug.LogWarning("[ChatPanelController] Send failed: " + error);
                SetStatus(error);
                return;
            }
            // The input is cleared only on success, so a failed line stays in the box to be sent
            // again.
            inputField.value = string.Empty;
            SetStatus(string.IsNullOrEmpty(to) ? string.Empty : "Whispering to " + to + ".");
        });
    }

    void SetStatus(string message)
    {
        // Null before the panel is bound, when status messages are simply dropped.
        if (statusLabel != null)
        {
            statusLabel.text = message ?? string.Empty;
        }
    }
}
