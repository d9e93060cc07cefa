/*
 * Each frame checks whether the match is over, and when it is, runs the end-of-match work once,
 * guarded by the shown flag. It first needs the HUD banner to be bound, the client to have a
 * player, and a single MatchState that reports MatchOver. The HUD elements are looked up in the
 * PanelRenderer reload callback, which also creates the copy and report buttons. At match end it
 * shows the stats screen, plays a result sound for players and saves a local replay. Unless the
 * client is only watching online, it then sends the result and a telemetry log.
 */
using System;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// End-of-match banner on the UI Toolkit HUD (Hud.uxml): shows the match stats, adds the
/// "Copy Game ID" and "Report a problem" actions and reports the outcome once the match is over.
/// </summary>
public class MatchEndUI : MonoBehaviour
{
    private LockstepClient lockstepClient;
    /// <summary>
    /// The reload callback skips a version equal to this one, so a repeated callback does not
    /// subscribe the return handler or insert the extra buttons a second time.
    /// </summary>
    private int hudPanelVersion = -1;

    /// <summary>
    /// The report button reads this when clicked, so a report sent before the match ends says "in
    /// progress" and one sent after says won, lost or forfeit.
    /// </summary>
    private string resultWord = "in progress";
    private UnityEngine.UIElements.PanelRenderer hudPanelRenderer;
    private VisualElement bannerElement;
    private Label resultLabel;
    private Label subLabel;
    private Button returnButton;
    private Button reportButton;
    private VisualElement hudRoot;
    private Button copyIdButton;
    /// <summary>
    /// Nothing in this class clears this flag, so the result, replay and telemetry go out at most
    /// once per instance.
    /// </summary>
    private bool shown;
    private MatchStatsScreen statsScreen;

    private static readonly Color VictoryColor = new(0.3f, 1f, 0.4f);
    private static readonly Color DefeatColor = new(1f, 0.3f, 0.3f);

    private void Start()
    {
        lockstepClient = FindAnyObjectByType<LockstepClient>();
    }

    private void OnEnable()
    {
        hudPanelRenderer = FindAnyObjectByType<UnityEngine.UIElements.PanelRenderer>();
        if (hudPanelRenderer == null)
        {
            Debug.LogError("[MatchEndUI] No PanelRenderer found in the scene -- see Assets/UI/Hud.uxml. The end-of-match banner will not render.");
            return;
        }

        // The callback hands over the rebuilt HUD root, and all element lookups happen there.
        hudPanelRenderer.RegisterUIReloadCallback(OnHudReload);
    }

    private void OnDisable()
    {
        if (hudPanelRenderer != null)
        {
            // Unregistering keeps a disabled component from being called on later HUD reloads.
            hudPanelRenderer.UnregisterUIReloadCallback(OnHudReload);
        }
    }

    private void OnHudReload(UnityEngine.UIElements.PanelRenderer renderer, VisualElement root, int version)
    {
        if (version == hudPanelVersion)
        {
            return;
        }

        hudPanelVersion = version;
        hudRoot = root;
        // Q returns null when no element has that name and type, and while bannerElement is null,
        // Update never runs the end-of-match work.
        bannerElement = root.Q<VisualElement>("MatchEndBanner");
        resultLabel = root.Q<Label>("ResultLabel");
        subLabel = root.Q<Label>("SubLabel");
        returnButton = root.Q<Button>("ReturnToLobbyButton");
        if (returnButton != null)
        {
            returnButton.clicked += OnReturnClicked;
        }

        if (bannerElement != null)
        {
            // Both extra buttons start hidden with display None and use the same style classes as
            // the return button.
            copyIdButton = new Button(OnCopyIdClicked) { text = "Copy Game ID" };
            copyIdButton.AddToClassList("main-menu-button");
            copyIdButton.AddToClassList("return-lobby-button");
            copyIdButton.style.marginTop = 12f;
            copyIdButton.style.display = DisplayStyle.None;

            // The lambda reads lockstepClient and resultWord at click time, so it sees the values
            // current at that moment.
            reportButton = new Button(() => ReportForm.Show(hudRoot, ReportForm.Capture(lockstepClient, resultWord)))
            {
                text = "Report a problem"
            };
            reportButton.AddToClassList("main-menu-button");
            reportButton.AddToClassList("return-lobby-button");
            reportButton.style.marginTop = 12f;
            reportButton.style.display = DisplayStyle.None;

            // If the return button is child 2, copy is inserted at 2 and report at 3, which moves
            // return to 4, so the order is copy, report, return.
            int returnIndex = returnButton != null ? bannerElement.IndexOf(returnButton) : -1;
            if (returnIndex >= 0)
            {
                // Keep both actions above the return button when the banner has one.
                bannerElement.Insert(returnIndex, copyIdButton);
                bannerElement.Insert(returnIndex + 1, reportButton);
            }
            else
            {
                bannerElement.Add(copyIdButton);
                bannerElement.Add(reportButton);
            }
        }
    }

    private void OnCopyIdClicked()
    {
        // Nothing is copied until the client exists and has a game id.
        if (lockstepClient == null || string.IsNullOrEmpty(lockstepClient.GameId))
        {
            return;
        }

        GUIUtility.systemCopyBuffer = lockstepClient.GameId;
        // The label goes back to its normal text after 2000 ms, through the button's own
        // scheduler.
        copyIdButton.text = "Copied!";
        copyIdButton.schedule.Execute(() =>
        {
            if (copyIdButton != null)
            {
                copyIdButton.text = "Copy Game ID";
            }
        }).StartingIn(2000);
    }

    private void OnReturnClicked()
    {
        if (returnButton != null)
        {
            // Disabling the button blocks a second click, and ReturnToMenu also ignores calls
            // while a reset is running.
            returnButton.SetEnabled(false);
        }

        MatchSession.ReturnToMenu();
    }

    private void Update()
    {
        if (bannerElement == null || shown)
        {
            return;
        }

        // PlayerId stays 255 until the server has assigned this client a player.
        if (lockstepClient == null || lockstepClient.PlayerId == 255)
        {
            return;
        }

        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null)
        {
            return;
        }

        var entityManager = world.EntityManager;
        // A singleton read needs exactly one MatchState, so zero or several matching entities mean
        // waiting another frame.
        var query = entityManager.CreateEntityQuery(typeof(MatchState));
        if (query.CalculateEntityCount() != 1)
        {
            return;
        }

        var matchState = query.GetSingleton<MatchState>();
        if (!matchState.MatchOver)
        {
            return;
        }

        // A forfeit takes priority over won or lost in resultWord, but playerWon still picks the
        // sound.
        bool playerWon = matchState.Winner == lockstepClient.LocalTeam;
        resultWord = matchState.Forfeit
            ? "forfeit"
            : playerWon ? "won" : "lost";

        // ??= keeps the first instance, built on the HUD root current at that time, even if the
        // HUD reloads later.
        statsScreen ??= new MatchStatsScreen(hudRoot);
        statsScreen.Show(lockstepClient, matchState, resultWord);

        // The flag is set before the replay and sends, so an exception from those later calls
        // cannot make Update repeat the work next frame.
        shown = true;

        if (!lockstepClient.IsSpectator)
        {
            // Local-only result sounds.
            Sfx.Play(playerWon ? SoundId.Victory : SoundId.Defeat);
        }

        // Saved before the watcher early return below, so every client keeps a local replay.
        lockstepClient.SaveLocalReplay((byte)matchState.Winner, matchState.Forfeit, "match finished");

        if (lockstepClient.IsWatchingOnline)
        {
            // A passive watcher never sends a result or telemetry.
            return;
        }

        // Winner is sent as the simulation reports it, not relative to this client's team.
        lockstepClient.SendMatchResult(matchState.Winner);

        try
        {
            // A failure here is only logged, because the result has already been sent by this
            // point.
            lockstepClient.SendTelemetry(TelemetryExport.Build(entityManager));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Telemetry] Could not build the playtest log: {e.Message}");
        }
    }
}
