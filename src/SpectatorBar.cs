/*
 * Builds the spectator playback bar under the HUD and refreshes it from the LockstepClient each
 * time Tick is called. Offline, the buttons write ReplayPaused and ReplaySpeed straight onto the
 * client, and Tick mirrors that state back into the labels and highlights. Online, those buttons
 * are hidden, and Tick instead reads watch progress from the client and the MatchState singleton
 * to set the title, the elapsed time and the catch-up bar. The auto camera toggle keeps its state
 * locally and reports changes through AutoCamChanged.
 */
using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Playback for a match that is watched rather than played.
///
/// Leaving goes through MatchSession.ReturnToMenu.
///
/// Watching an online match hides pause and the speed buttons, and instead shows the match status
/// and, while the picture is catching up to the game, how far along it is.
/// </summary>
public class SpectatorBar
{
    /// <summary>
    /// One button per entry, in this order; Tick highlights the one equal to client.ReplaySpeed.
    /// </summary>
    static readonly float[] Speeds = { 0.5f, 1f, 2f, 4f, 8f, 16f };

    readonly VisualElement bar;
    readonly Label title;
    readonly Label time;
    readonly Button pause;
    readonly Button[] speedButtons = new Button[Speeds.Length];
    readonly LockstepClient client;

    /// <summary>The bar's root element.</summary>
    public VisualElement Element => bar;

    /// <summary>Fires when the player changes it, so the camera does not have to be polled each frame.</summary>
    public Action<bool> AutoCamChanged;

    /// <summary>
    /// Whether the eye is letting the game decide what to look at, or stays where the player left it.
    /// </summary>
    public bool AutoCam { get; private set; }

    readonly Button autoCamButton;
    readonly VisualElement catchTrack;
    readonly VisualElement catchFill;
    /// <summary>
    /// Read once at construction; the bar does not switch modes afterwards.
    /// </summary>
    readonly bool online;

    public SpectatorBar(VisualElement hudRoot, LockstepClient client)
    {
        this.client = client;

        bar = new VisualElement();
        bar.AddToClassList("replay-bar");

        title = new Label("SPECTATOR");
        title.AddToClassList("replay-title");
        time = new Label("");
        time.AddToClassList("replay-time");

        var row = new VisualElement();
        row.AddToClassList("replay-row");

        pause = new Button(() => client.ReplayPaused = !client.ReplayPaused) { text = "Pause" };
        pause.AddToClassList("replay-button");
        row.Add(pause);

        for (int i = 0; i < Speeds.Length; i++)
        {
            // Copied into a per-iteration local so each lambda captures its own speed; capturing i
            // would leave every button reading i after the loop has finished.
            float speed = Speeds[i];
            speedButtons[i] = new Button(() => client.ReplaySpeed = speed)
            {
                text = speed < 1f ? "0.5x" : $"{speed:0}x"
            };
            speedButtons[i].AddToClassList("replay-button");
            row.Add(speedButtons[i]);
        }

        online = client.IsWatchingOnline;
        var leave = new Button(() => MatchSession.ReturnToMenu()) { text = online ? "Leave" : "Stop" };
        leave.AddToClassList("replay-button");
        leave.tooltip = online ? "Stop watching and go back to the main menu" : "Stop watching and go back to the main menu";
        row.Add(leave);

        // Online, the row keeps only the leave and auto cam buttons.
        if (online)
        {
            pause.style.display = DisplayStyle.None;
            foreach (var b in speedButtons) b.style.display = DisplayStyle.None;
        }

        // Shows how far behind the game the picture is running while the watcher is still
        // catching up to it.
        catchTrack = new VisualElement();
        catchTrack.style.height = 6f;
        catchTrack.style.marginTop = 4f;
        catchTrack.style.marginBottom = 2f;
        catchTrack.style.backgroundColor = new Color(0.09f, 0.15f, 0.23f, 1f);
        catchTrack.style.borderTopLeftRadius = catchTrack.style.borderTopRightRadius =
            catchTrack.style.borderBottomLeftRadius = catchTrack.style.borderBottomRightRadius = 3f;
        // Clips the fill to the track's rounded corners.
        catchTrack.style.overflow = Overflow.Hidden;
        catchTrack.style.display = DisplayStyle.None;

        catchFill = new VisualElement();
        catchFill.style.height = Length.Percent(100f);
        catchFill.style.width = Length.Percent(0f);
        catchFill.style.backgroundColor = new Color(0.24f, 0.60f, 0.84f, 1f);
        catchTrack.Add(catchFill);

        autoCamButton = new Button(() => SetAutoCam(!AutoCam)) { text = "Auto cam" };
        autoCamButton.AddToClassList("replay-button");
        autoCamButton.tooltip = "Let the game cut between the fights, the bases and a unit's eyes for you";

        bar.Add(title);
        bar.Add(time);
        bar.Add(catchTrack);
        row.Add(autoCamButton);
        bar.Add(row);
        hudRoot.Add(bar);
    }

    /// <summary>
    /// The only place AutoCam changes, keeping the property, the highlight class and listeners in
    /// step.
    /// </summary>
    void SetAutoCam(bool on)
    {
        AutoCam = on;
        autoCamButton.EnableInClassList("replay-button-on", on);
        AutoCamChanged?.Invoke(on);
    }

    public void Tick()
    {
        int seconds = client.SpectatorSeconds;
        // Minutes and zero-padded seconds, so 125 shows as 2:05.
        time.text = $"{seconds / 60}:{seconds % 60:00}";

        if (online)
        {
            int behind = client.WatchBehindTicks;
            // Adding how far behind the picture runs to the tick it shows gives the tick the game
            // itself has reached.
            var viewing = client.WatchViewTick + behind;
            bool catchingUp = behind > 180;

            bool over = false;
            byte winner = 255;
            var world = World.DefaultGameObjectInjectionWorld;
            if (world != null && world.IsCreated)
            {
                var group = world.EntityManager.CreateEntityQuery(typeof(MatchState));
                // GetSingleton requires exactly one match, so with none or several the status
                // falls back to a match that is not over.
                if (group.CalculateEntityCount() == 1)
                {
                    var state = group.GetSingleton<MatchState>();
                    over = state.MatchOver;
                    winner = (byte)state.Winner;
                }
                group.Dispose();
            }

            // Checked in order: a finished match beats everything, ended shows only once the
            // picture is within 60 ticks of the game, then catching up, then a fixed delay, else
            // live. Any winner other than 0 reads as team B.
            string why = over ? "MATCH OVER - TEAM " + (winner == 0 ? "A" : "B") + " WINS"
                       : client.WatchEnded && behind <= 60 ? "MATCH ENDED"
                       : catchingUp ? "CATCHING UP"
                       : client.WatchDelaySeconds > 0 ? $"WATCHING - {client.WatchDelaySeconds} s BEHIND"
                       : "WATCHING LIVE";
            title.text = why;

            if (catchingUp)
            {
                // Treats 60 ticks as one second. Example: view tick 3300 and 300 behind give
                // viewing 3600, so of = 60, shown as 1:00, and the fill below is 3300 / 3600,
                // about 92%.
                int of = viewing / 60;
                time.text = $"{seconds / 60}:{seconds % 60:00} of {of / 60}:{of % 60:00}";
            }

            catchTrack.style.display = catchingUp ? DisplayStyle.Flex : DisplayStyle.None;
            if (catchingUp) catchFill.style.width = Length.Percent(100f * Mathf.Clamp01(
                viewing > 0 ? (float)client.WatchViewTick / viewing : 0));
            return;
        }

        // Offline, the labels follow the client's state each tick rather than the last click.
        pause.text = client.ReplayPaused ? "Play" : "Pause";
        for (int i = 0; i < speedButtons.Length; i++)
            speedButtons[i].EnableInClassList("replay-button-on",
                Mathf.Approximately(client.ReplaySpeed, Speeds[i]));
    }
}
