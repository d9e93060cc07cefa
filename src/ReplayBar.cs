/*
 * Builds the replay controls and ties each one to the LockstepClient's replay properties: clicks
 * only set values on the client, and Tick, which has to be called again and again, reads them back
 * to redraw the clock, the timeline fill, the button labels and highlights and the AI thinking
 * panel. The thinkingOn flag is set by the button and by the panel's close, and only Tick passes
 * it to the panel. Tick also reloads the AI thoughts whenever the client's Replay object changes.
 */
using UnityEngine;
using UnityEngine.UIElements;

// The controls along the bottom of the screen when the client is playing a replay: a timeline you click to jump
// to that point, pause, speed, "Take over", which hands the match to you so you can play out different decisions,
// and "AI thinking" when the replay has the AIs' thoughts beside it.
public class ReplayBar
{
    readonly LockstepClient client;
    readonly UnityEngine.UIElements.VisualElement bar;
    readonly UnityEngine.UIElements.Label title;
    readonly UnityEngine.UIElements.Label time;
    readonly UnityEngine.UIElements.VisualElement track;   // the clickable timeline
    readonly UnityEngine.UIElements.VisualElement fill;    // how far we have played
    readonly UnityEngine.UIElements.Button pause;
    readonly UnityEngine.UIElements.Button thinkButton;
    readonly AiThinkingPanel thinking;

    /// <summary>
    /// Each entry has the speedButtons button at the same index; the label is "0.5x" below 1,
    /// otherwise the whole number, so 16 becomes "16x".
    /// </summary>
    static readonly float[] Speeds = { 0.5f, 1f, 2f, 4f, 8f, 16f };
    readonly UnityEngine.UIElements.Button[] speedButtons = new UnityEngine.UIElements.Button[Speeds.Length];

    // The ai-thoughts file next to the replay, if there is one; without one the button does not show. Read once
    // per replay.
    ReplayData thoughtsFor;
    /// <summary>
    /// Changing it does nothing by itself; the next Tick shows or hides the panel to match it.
    /// </summary>
    bool thinkingOn;

    public ReplayBar(UnityEngine.UIElements.VisualElement hudRoot, LockstepClient client)
    {
        this.client = client;

        bar = new UnityEngine.UIElements.VisualElement();
        bar.AddToClassList("replay-bar");

        title = new UnityEngine.UIElements.Label("REPLAY  " + client.GameId);
        title.AddToClassList("replay-title");
        time = new UnityEngine.UIElements.Label("");
        time.AddToClassList("replay-time");

        track = new UnityEngine.UIElements.VisualElement();
        track.AddToClassList("replay-track");
        track.tooltip = "Click to jump to that point";
        fill = new UnityEngine.UIElements.VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
        fill.AddToClassList("replay-fill");
        track.Add(fill);
        track.RegisterCallback<UnityEngine.UIElements.PointerDownEvent>(evt =>
        {
            // Before layout the width is not resolved yet, and a replay with no ticks has nothing
            // to seek into; the width and tick guard below ignores clicks in either case.
            float width = track.resolvedStyle.width;
            if (width <= 1f || client.ReplayTotalTicks <= 0) return;
            // For example, a click 100 px into a 400 px track of 36000 ticks seeks to round(0.25 ×
            // 36000) = 9000; clamping keeps clicks at the edges within 0 and the total.
            client.ReplaySeek(Mathf.RoundToInt(Mathf.Clamp01(evt.localPosition.x / width) * client.ReplayTotalTicks));
        });

        var row = new UnityEngine.UIElements.VisualElement();
        row.AddToClassList("replay-row");

        // Only the paused flag is flipped here; Tick changes the text between "Pause" and "Play".
        pause = new UnityEngine.UIElements.Button(() => client.ReplayPaused = !client.ReplayPaused) { text = "Pause" };
        pause.AddToClassList("replay-button");
        row.Add(pause);

        for (int i = 0; i < Speeds.Length; i++)
        {
            // Copying into a local gives each lambda its own speed; capturing i would leave every
            // button reading Speeds[Speeds.Length] after the loop.
            float speed = Speeds[i];
            speedButtons[i] = new UnityEngine.UIElements.Button(() => client.ReplaySpeed = speed)
                { text = speed < 1f ? "0.5x" : $"{speed:0}x" };
            speedButtons[i].AddToClassList("replay-button");
            row.Add(speedButtons[i]);
        }

        var takeOver = new UnityEngine.UIElements.Button(() => client.ReplayTakeOver()) { text = "Take over" };
        takeOver.AddToClassList("replay-button");
        takeOver.tooltip = "Carry on from here yourself in Sandbox and Replay: you play every seat and see what could have happened";
        row.Add(takeOver);

        thinkButton = new UnityEngine.UIElements.Button(() => thinkingOn = !thinkingOn) { text = "AI thinking" };
        thinkButton.AddToClassList("replay-button");
        thinkButton.tooltip = "Show what each AI saw of the enemy and why it bought what it bought";
        // Hidden until Tick finds an ai-thoughts file for the current replay.
        thinkButton.style.display = UnityEngine.UIElements.DisplayStyle.None;
        row.Add(thinkButton);

        thinking = new AiThinkingPanel(hudRoot);
        thinking.OnClose = () => thinkingOn = false;    // closing the panel turns the button off as well

        bar.Add(title);
        bar.Add(time);
        bar.Add(track);
        bar.Add(row);
        hudRoot.Add(bar);
    }

    public UnityEngine.UIElements.VisualElement Element => bar;

    public void Hide()
    {
        bar.style.display = UnityEngine.UIElements.DisplayStyle.None;
        thinking.Hide();
    }

    // The AI thinking panel's element while it is showing, otherwise null.
    public UnityEngine.UIElements.VisualElement ThinkingElement =>
        thinking != null && thinking.Visible ? thinking.Element : null;

    public void Tick()
    {
        // At least 1 so the percentage never divides by zero; the current tick is capped at the
        // total so the fill never passes 100%.
        int total = Mathf.Max(1, client.ReplayTotalTicks);
        int at = Mathf.Min(client.ReplayCurrentTick, total);
        // Ticks are divided by 60 for seconds, then seconds by 60 for minutes; 5430 ticks give 90
        // s, shown as "1:30".
        int atSeconds = at / 60;
        int totalSeconds = total / 60;
        time.text = $"{atSeconds / 60}:{atSeconds % 60:00} / {totalSeconds / 60}:{totalSeconds % 60:00}" +
                    (client.ReplaySeeking ? "   jumping..." : "");
        fill.style.width = UnityEngine.UIElements.Length.Percent(100f * at / total);
        title.text = client.ReplayFinished ? "REPLAY  " + client.GameId + "  -  finished" : "REPLAY  " + client.GameId;
        pause.text = client.ReplayPaused ? "Play" : "Pause";
        for (int i = 0; i < speedButtons.Length; i++)
            speedButtons[i].EnableInClassList("replay-button-on",
                Mathf.Approximately(client.ReplaySpeed, Speeds[i]));

        // A reference compare runs the file load once per replay object rather than every call;
        // while both are null nothing loads and the button stays hidden.
        if (!ReferenceEquals(client.Replay, thoughtsFor))
        {
            thoughtsFor = client.Replay;
            var file = AiThoughtsIO.TryLoad(thoughtsFor?.SourcePath);
            thinking.SetData(file);
            thinkButton.style.display = file != null
                ? UnityEngine.UIElements.DisplayStyle.Flex
                : UnityEngine.UIElements.DisplayStyle.None;
        }
        thinkButton.EnableInClassList("replay-button-on", thinkingOn);
        // Applied every call, so a click on the button or the panel's own close takes effect here.
        thinking.SetShown(thinkingOn);
        thinking.Tick(client.ReplayCurrentTick);
    }
}
