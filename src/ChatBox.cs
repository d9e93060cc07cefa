using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// In-match chat history box plus an inline typing row. Pressing the chat key
/// reveals the input under the box; while typing, keys are also read
/// keyboard-direct until the field holds focus.
/// </summary>
public class ChatBox
{
    private struct Line { public string Text; public Color Color; public float Time; }

    const int MaxChars = 200;
    const int MaxKept = 60;
    const int MaxShown = 8;
    const float FadeAfterSeconds = 9f;
    const float FadeSeconds = 2f;

    public static bool IsTyping { get; private set; }

    readonly VisualElement root;
    readonly VisualElement log;
    readonly VisualElement inputRow;
    readonly List<Line> lines = new List<Line>();
    readonly List<Label> labels = new List<Label>();
    readonly Label channelLabel;
    readonly TextField input;
    LockstepClient client;
    ChatChannel channel = ChatChannel.Team;
    int openedFrame = -10;
    int closedFrame = -10;
    int focusTries;
    bool dirty = true;

    public VisualElement Element => root;
    public VisualElement InputRowElement => inputRow;

    /// <summary>True during the frame in which typing ended (Enter/Esc), so
    /// opening menus the same frame are skipped rather than double-handling.</summary>
    public bool JustClosed => Time.frameCount - closedFrame <= 1;

    // Teammate upgrade notices: watch the economy buffer for newer miners /
    // tiers and drop them in the box.
    readonly int[] seenMiners = new int[6];
    readonly int[] seenTier = new int[6];
    bool upgradesSeeded;
    Unity.Entities.EntityQuery economyQuery;
    Unity.Entities.World economyQueryWorld;

    public ChatBox(VisualElement hudRoot)
    {
        // IsTyping is static and shared across instances, so a new box resets any state left over
        // from a previous match.
        IsTyping = false;
        root = new VisualElement();
        root.style.position = Position.Absolute;
        root.style.left = 12;
        root.style.bottom = 270;
        root.style.width = 380;
        root.pickingMode = PickingMode.Ignore;

        log = new VisualElement();
        log.pickingMode = PickingMode.Ignore;
        root.Add(log);

        inputRow = new VisualElement();
        inputRow.style.flexDirection = FlexDirection.Row;
        inputRow.style.alignItems = Align.Center;
        inputRow.style.marginTop = 4;

        channelLabel = new Label("TEAM");
        channelLabel.style.width = 48;
        channelLabel.style.unityTextAlign = TextAnchor.MiddleCenter;
        channelLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
        channelLabel.style.color = Color.white;
        channelLabel.style.marginRight = 4;
        channelLabel.style.paddingTop = channelLabel.style.paddingBottom = 3;
        inputRow.Add(channelLabel);

        input = new TextField();
        input.maxLength = MaxChars;
        input.value = "";
        input.style.flexGrow = 1;
        input.style.marginTop = input.style.marginBottom = 0;
        input.style.marginLeft = input.style.marginRight = 0;
        input.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
        inputRow.Add(input);
        root.Add(inputRow);

        hudRoot.Add(root);
        ApplyChannelLook();
        SetInputShown(false);
    }

    /// <summary>Hide/show the input row without touching display. Hidden =
    /// invisible and unable to capture clicks, for the row and everything inside.</summary>
    private void SetInputShown(bool shown)
    {
        inputRow.style.opacity = shown ? 1f : 0f;
        var pick = shown ? PickingMode.Position : PickingMode.Ignore;
        inputRow.pickingMode = pick;
        // Children are set as well, because the inner text element would otherwise still catch
        // clicks while the row is transparent.
        inputRow.Query<VisualElement>().ForEach(e => e.pickingMode = pick);
    }

    public void Bind(LockstepClient lockstepClient)
    {
        // Rebinding the same client returns early so OnChat is never subscribed twice.
        if (client == lockstepClient) return;
        if (client != null) client.ChatReceived -= OnChat;
        client = lockstepClient;
        if (client != null) client.ChatReceived += OnChat;
    }

    public void Unbind()
    {
        if (client != null) client.ChatReceived -= OnChat;
        client = null;
        if (IsTyping || listenedKeyboard != null) Close();
        IsTyping = false;
    }

    private Color TeamColor(int slot)
    {
        // Slots below 3 get team A's colour and the rest team B's, matching the slot split used
        // for teammates.
        return slot < 3
            ? CommsPanel.TeamAColor : CommsPanel.TeamBColor;
    }

    private void OnChat(int from, ChatChannel ch, string text)
    {
        // With no client the viewer is -1; MatchComms.ShowChat decides visibility for that case.
        int viewer = client != null ? client.PlayerId : -1;
        if (!MatchComms.ShowChat(from, ch, viewer)) return;
        string who = client != null ? client.NameOfPlayer(from) : "?";
        text = ChatFilter.Apply(text);
        var line = new Line
        {
            Text = (ch == ChatChannel.Team ? "[TEAM] " : "[ALL] ") + who + ": " + text,
            Color = ch == ChatChannel.Team ? TeamColor(from) : new Color(1f, 0.85f, 0.4f),
            Time = Time.unscaledTime,
        };
        lines.Add(line);
        // Only the newest MaxKept (60) lines are kept. The oldest is dropped first, and only the
        // last 8 are ever drawn.
        if (lines.Count > MaxKept) lines.RemoveAt(0);
        dirty = true;
    }

    /// <summary>Local-only notice (not sent to the other player).</summary>
    private void Notice(string text)
    {
        lines.Add(new Line { Text = text, Color = new Color(0.65f, 0.72f, 0.8f), Time = Time.unscaledTime });
        if (lines.Count > MaxKept) lines.RemoveAt(0);
        dirty = true;
    }

    private void WatchTeammateUpgrades()
    {
        // 255 is treated here as "no player slot"; upgrade watching is skipped for it and for
        // replay, sandbox and spectator sessions.
        if (client == null || client.PlayerId == 255
            || client.IsReplay || client.IsSandbox || client.IsSpectator) return;
        var world = Unity.Entities.World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return;
        // A new default world (for example a new match) needs a fresh query, and seen counts must
        // be re-seeded against it.
        if (economyQueryWorld != world)
        {
            economyQuery = world.EntityManager.CreateEntityQuery(
                Unity.Entities.ComponentType.ReadWrite<PlayerEconomy>());
            economyQueryWorld = world;
            upgradesSeeded = false;
        }
        if (economyQuery.IsEmptyIgnoreFilter) return;
        var eco = world.EntityManager
            .GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        int mine = client.PlayerId;
        bool mineTop = mine < 3;
        for (int i = 0; i < 6 && i < eco.Length; i++)
        {
            int greater = eco[i].IncomeUpgradesPurchased;
            int tier = eco[i].HighestTierUnlocked;
            // Slots 0-2 form one team and 3-5 the other. A teammate is anyone on the viewer's side
            // other than the viewer.
            bool teammate = i != mine && (i < 3) == mineTop;
            // The first pass after a (re)seed only records current values. Without it, every
            // existing upgrade would be announced when joining or when the world changes.
            if (upgradesSeeded && teammate && MatchComms.View != MatchComms.ChatView.Off)
            {
                string who = client.NameOfPlayer(i);
                if (greater > seenMiners[i])
                    UpgradeNotice(who + " - Bit Miner " + greater + " Booted");
                // Tier notices start at T2, so reaching the first tier is never announced.
                if (tier > seenTier[i] && tier >= 2)
                    UpgradeNotice(who + " - T" + tier + " Booted");
            }
            // Seen values are updated for every slot, including self, enemies and chat-off cases.
            // This way, turning chat back on does not replay the upgrades missed while it was off.
            seenMiners[i] = greater;
            seenTier[i] = tier;
        }
        upgradesSeeded = true;
    }

    private void UpgradeNotice(string text)
    {
        lines.Add(new Line { Text = text, Color = new Color(0.62f, 0.8f, 0.95f), Time = Time.unscaledTime });
        if (lines.Count > MaxKept) lines.RemoveAt(0);
        dirty = true;
    }

    /// <param name="canType">False while a match menu screen is up - chat is
    /// match-only and those menus own Escape/keys.</param>
    public void Update(bool canType, VisualElement minimapPanel, VisualElement statusStack = null)
    {
        WatchTeammateUpgrades();
        if (!canType)
        {
            if (IsTyping) Close();
        }
        else if (!IsTyping && Time.frameCount - closedFrame > 1
            && Keyboard.current != null)
        {
            // The closedFrame check above stops the same Enter/Esc that just closed chat from
            // reopening it on the next frame.
            if (KeyBindings.WasPressedThisFrame(GameAction.Chat))
            {
                // Chat is off: say so instead of failing silently.
                if (MatchComms.View == MatchComms.ChatView.Off) Notice("Chat is turned off (Menu > Chat shows).");
                else Open();
            }
        }

        if (IsTyping)
        {
            EarlyKeys();
            EnsureFocus();
        }
        Reposition(minimapPanel, statusStack);
        Refresh();
    }

    // Until the field holds focus, typed characters go straight into it via
    // the keyboard device's text stream.
    bool earlyTyped;
    Keyboard listenedKeyboard;

    /// <summary>Character stream for the early typing window, used while the
    /// field does not hold focus.</summary>
    private void OnEarlyText(char c)
    {
        // Characters from the opening frame are dropped; they belong to the chat key press itself.
        // The stream is also ignored once the field has focus, so characters are not inserted
        // twice.
        if (!IsTyping || HoldsFocus() || Time.frameCount <= openedFrame) return;
        if (c == '\b')
        {
            if (input.value.Length > 0)
            {
                input.value = input.value.Substring(0, input.value.Length - 1);
                earlyTyped = true;
            }
            return;
        }
        // Mirrors the field's maxLength, because writing to value directly bypasses the input
        // field's own limit.
        if (char.IsControl(c) || input.value.Length >= MaxChars) return;
        input.value += c;
        earlyTyped = true;
    }

    /// <summary>Once the field holds focus, move the caret to the end after
    /// early typing; until then, read Tab and Enter from the keyboard directly.</summary>
    private void EarlyKeys()
    {
        if (!IsTyping) return;

        if (HoldsFocus())
        {
            if (earlyTyped)
            {
                input.cursorIndex = input.selectIndex = input.value.Length;
                earlyTyped = false;
            }
            return;
        }

        var kb = Keyboard.current;
        // Enter/Tab on the opening frame or the one after are ignored, so the key that opened chat
        // cannot immediately send or toggle the channel.
        if (kb == null || Time.frameCount <= openedFrame + 1) return;

        if (kb.tabKey.wasPressedThisFrame)
        {
            channel = channel == ChatChannel.Team ? ChatChannel.All : ChatChannel.Team;
            ApplyChannelLook();
        }
        else if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
        {
            string text = input.value.Trim();
            if (text.Length > 0 && client != null) client.SendChat(channel, text);
            Close();
        }
    }

    /// <summary>A programmatically focused field can lose focus back to "none"
    /// once it's shown the same frame; retry until it sticks (bounded).</summary>
    private void EnsureFocus()
    {
        if (focusTries < 0) return;
        var f = input.panel != null
            ? input.panel.focusController.focusedElement as VisualElement : null;
        if (f != null && (f == input || input.Contains(f))) { focusTries = -1; return; }
        // focusTries = -1 marks focusing as settled or abandoned until the next Open resets the
        // count to 0.
        if (++focusTries > 180) { focusTries = -1; return; } // give up after 180 frames
        FocusInnerInput();
    }

    private void Open()
    {
        IsTyping = true;
        openedFrame = Time.frameCount;
        input.value = "";
        SetInputShown(true);
        focusTries = 0;
        earlyTyped = false;
        // Listen to the keyboard's text stream so characters typed before the
        // field takes focus still land in it.
        if (Keyboard.current != null)
        {
            listenedKeyboard = Keyboard.current;
            listenedKeyboard.onTextInput += OnEarlyText;
        }
        TakeFocusOnReveal();
        dirty = true;
    }

    /// <summary>Take focus now and keep retrying every tick until the field
    /// holds it or typing ends.</summary>
    private void TakeFocusOnReveal()
    {
        FocusInnerInput();
        // This retries every scheduler tick, in addition to EnsureFocus's per-frame retries. It
        // stops once focus sticks or typing ends.
        input.schedule.Execute(() => FocusInnerInput()).Every(0).Until(() => !IsTyping || HoldsFocus());
    }

    /// <summary>Is keyboard focus in this chat's field (the field itself or
    /// one of its children)?</summary>
    private bool HoldsFocus()
    {
        var f = input.panel != null ? input.panel.focusController.focusedElement as VisualElement : null;
        return f != null && (f == input || input.Contains(f));
    }

    /// <summary>Focus the field's inner text input element, falling back to
    /// the field itself.</summary>
    private void FocusInnerInput()
    {
        // Refocusing while the field already has focus could move the caret or reset the
        // selection.
        if (HoldsFocus()) return; // already where we want it; don't re-steal
        var inner = input.Q(null, TextField.inputUssClassName);
        if (inner != null) inner.Focus();
        if (!HoldsFocus()) input.Focus();
    }

    private void Close()
    {
        IsTyping = false;
        // onTextInput is a shared event on the keyboard - always unsubscribe.
        if (listenedKeyboard != null)
        {
            listenedKeyboard.onTextInput -= OnEarlyText;
            listenedKeyboard = null;
        }
        closedFrame = Time.frameCount;
        SetInputShown(false);
        // Blur releases keyboard focus so gameplay keys work again after typing ends.
        input.Blur();
        input.value = "";
        dirty = true;
    }

    private void ApplyChannelLook()
    {
        channelLabel.text = channel == ChatChannel.Team ? "TEAM" : "ALL";
        channelLabel.style.backgroundColor = channel == ChatChannel.Team
            ? new Color(0.15f, 0.45f, 0.65f, 1f)
            : new Color(0.6f, 0.45f, 0.1f, 1f);
    }

    private void OnKeyDown(KeyDownEvent e)
    {
        if (!IsTyping) return;

        if (e.keyCode == KeyCode.Tab)
        {
            channel = channel == ChatChannel.Team ? ChatChannel.All : ChatChannel.Team;
            ApplyChannelLook();
            e.StopImmediatePropagation();
        }
        else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            // Swallow Enter even on the opening frame (you press it while still
            // in gameplay), but only SEND on a later frame or it fires twice.
            e.StopImmediatePropagation();
            // Frames within 1 of opening only swallow Enter. This pairs with the frame guard in
            // EarlyKeys so one press never both opens and sends.
            if (Time.frameCount - openedFrame <= 1) return;
            string text = input.value.Trim();
            if (text.Length > 0 && client != null) client.SendChat(channel, text);
            Close();
        }
        else if (e.keyCode == KeyCode.Escape)
        {
            e.StopImmediatePropagation();
            Close();
        }
    }

    /// <summary>Used by the match controller so Escape closes chat instead
    /// of opening the pause menu.</summary>
    public bool TryCloseWithEscape()
    {
        if (!IsTyping) return false;
        Close();
        return true;
    }

    private int repositionTick;

    private void Reposition(VisualElement minimapPanel, VisualElement statusStack)
    {
        // Layout is re-read only when the counter mod 30 equals 1, i.e. on ticks 1, 31, 61 and so
        // on. The first call after construction therefore positions the box immediately.
        if (++repositionTick % 30 != 1) return;  // re-layout is not per-frame work
        VisualElement hud = root.parent;
        if (hud == null || minimapPanel == null || minimapPanel.panel == null) return;
        float hudHeight = hud.resolvedStyle.height;
        float minimapTop = minimapPanel.worldBound.y;

        // Keep chat above the status stack when it is shown and sits higher
        // than the minimap.
        if (statusStack != null && statusStack.panel != null
            && statusStack.resolvedStyle.display != DisplayStyle.None)
        {
            float stackTop = statusStack.worldBound.y;
            // Only a status stack that sits higher on screen (smaller y) than the minimap replaces
            // it. NaN or near-zero bounds mean layout has not resolved yet and are ignored.
            if (!float.IsNaN(stackTop) && stackTop > 1f && stackTop < minimapTop)
                minimapTop = stackTop;
        }

        // Before the first layout pass, resolved sizes can be NaN or zero. Skipping keeps the
        // constructor's default bottom of 270 rather than writing a bogus offset.
        if (float.IsNaN(hudHeight) || hudHeight <= 1f || float.IsNaN(minimapTop) || minimapTop <= 1f) return;
        // The bottom offset is the distance from the obstacle's top to the HUD bottom plus an 8px
        // gap, never below 8. Example: hud 1080, minimap top 800 gives bottom = 1080 - 800 + 8 =
        // 288.
        root.style.bottom = Mathf.Max(8f, hudHeight - minimapTop + 8f);
    }

    private void Refresh()
    {
        float now = Time.unscaledTime;
        bool anyFading = false;
        if (!dirty)
        {
            // When nothing changed, the box only needs redrawing while a visible line is mid-fade.
            // Otherwise the refresh is skipped to avoid restyling labels every frame.
            for (int i = Mathf.Max(0, lines.Count - MaxShown); i < lines.Count; i++)
            {
                float age0 = now - lines[i].Time;
                // The window starts 0.01s early and runs 0.5s past the 2s fade. This makes sure
                // the final frame that drives alpha to zero still triggers a redraw, so a line is
                // not left stuck at a faint alpha.
                if (age0 > FadeAfterSeconds - 0.01f && age0 < FadeAfterSeconds + 2.5f)
                {
                    anyFading = true;
                    break;
                }
            }
            if (!anyFading) return;
        }
        dirty = false;

        int from = Mathf.Max(0, lines.Count - MaxShown);
        int shown = 0;
        for (int i = from; i < lines.Count; i++)
        {
            float age = now - lines[i].Time;
            // While typing, every shown line is forced fully opaque so old history is readable.
            // After close, alpha is 1 up to 9s, then falls linearly to 0 at 11s. Example: age 10s
            // gives 1 - (10 - 9) / 2 = 0.5.
            float alpha = IsTyping ? 1f
                : age < FadeAfterSeconds ? 1f
                : Mathf.Clamp01(1f - (age - FadeAfterSeconds) / FadeSeconds);
            // Fully faded lines are skipped without consuming a label slot, so the pooled labels
            // stay packed at the top in order.
            if (alpha <= 0.01f) continue;

            Label lab;
            // Labels are pooled and reused by position. At most MaxShown are ever created, since
            // at most that many lines are iterated.
            if (shown < labels.Count)
            {
                lab = labels[shown];
            }
            else
            {
                lab = new Label();
                lab.enableRichText = false;
                lab.pickingMode = PickingMode.Ignore;
                lab.style.whiteSpace = WhiteSpace.Normal;
                lab.style.fontSize = 13;
                lab.style.marginTop = lab.style.marginBottom = 0;
                lab.style.paddingLeft = 6;
                lab.style.paddingRight = 6;
                lab.style.backgroundColor = new Color(0f, 0f, 0f, 0.42f);
                labels.Add(lab);
                log.Add(lab);
            }
            lab.text = lines[i].Text;
            var c = lines[i].Color;
            c.a = alpha;
            lab.style.color = c;
            lab.style.display = DisplayStyle.Flex;
            var bg = new Color(0f, 0f, 0f, 0.42f * alpha);
            lab.style.backgroundColor = bg;
            shown++;
        }

        // Unused pooled labels are hidden rather than removed, so they can be reused later without
        // being recreated.
        for (int i = shown; i < labels.Count; i++)
            labels[i].style.display = DisplayStyle.None;
    }
}
