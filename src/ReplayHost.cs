using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Joins replays to the rest of the game. The main menu's owner makes the Replays panel through
/// <see cref="MakeMenu"/> and, once the HUD and the client are up after a scene load, calls
/// <see cref="ResumePending"/> so a replay restarted by <see cref="MatchSession.RestartReplay"/>
/// (a backward seek, "Watch the best fight", snap back) carries on at its tick. While a replay
/// plays, the host object ticks its <see cref="ReplayBar"/> every frame and hides it once the
/// replay is taken over or left.
/// </summary>
public class ReplayHost : MonoBehaviour
{
    /// <summary>The host of the replay being watched, or null when none has started in this scene.</summary>
    public static ReplayHost Current { get; private set; }

    LockstepClient client;
    ReplayBar bar;

    /// <summary>
    /// Makes the main menu's Replays panel; picking a replay in it starts watching that replay
    /// from its first tick. Open it with <see cref="ReplayMenu.OpenPanel"/> (the Solo Modes
    /// "From a replay" choice).
    /// </summary>
    public static ReplayMenu MakeMenu(VisualElement hudRoot, LockstepClient client)
    {
        return new ReplayMenu(hudRoot, data => Play(hudRoot, client, data, 0, 1f, false));
    }

    /// <summary>
    /// Starts watching a replay with the same systems that played it, jumps to seekTick (0 or
    /// less is the start) and shows the replay bar.
    /// </summary>
    public static void Play(VisualElement hudRoot, LockstepClient client, ReplayData data, int seekTick, float speed, bool paused)
    {
        if (client == null || data == null) return;
        client.StartReplay(data);
        client.ReplaySpeed = speed > 0f ? speed : 1f;
        client.ReplayPaused = paused;
        if (seekTick > 0) client.ReplaySeek(seekTick);

        ReplayHost host = Current;
        if (host == null)
        {
            host = new GameObject("ReplayHost").AddComponent<ReplayHost>();
            Current = host;
        }
        host.client = client;
        if (host.bar == null && hudRoot != null) host.bar = new ReplayBar(hudRoot, client);
        Debug.Log($"[ReplayHost] Playing {data.Header?.GameId} from tick {Mathf.Max(0, seekTick)} at {client.ReplaySpeed}x" +
            (paused ? ", paused." : "."));
    }

    /// <summary>
    /// Plays the replay <see cref="MatchSession.RestartReplay"/> left for after the reload, at its
    /// tick, speed and paused state, and hides the main menu. False when none is waiting.
    /// </summary>
    public static bool ResumePending(VisualElement hudRoot, LockstepClient client)
    {
        ReplayData data = MatchSession.PendingReplay;
        if (data == null || client == null) return false;
        int seek = MatchSession.PendingReplaySeek;
        float speed = MatchSession.PendingReplaySpeed;
        bool paused = MatchSession.PendingReplayPaused;
        // Consumed once, so the next return to the menu opens the menu again.
        MatchSession.PendingReplay = null;
        MatchSession.PendingReplaySeek = 0;
        MatchSession.PendingReplaySpeed = 1f;
        MatchSession.PendingReplayPaused = false;

        VisualElement menuRoot = hudRoot?.Q<VisualElement>("MainMenuRoot");
        if (menuRoot != null) menuRoot.style.display = DisplayStyle.None;
        Play(hudRoot, client, data, seek, speed, paused);
        return true;
    }

    void Update()
    {
        if (client == null || bar == null) return;
        if (client.IsReplay)
        {
            bar.Element.style.display = DisplayStyle.Flex;
            bar.Tick();
        }
        else
        {
            // Taken over (the sandbox has its own bar) or left: the replay bar goes away.
            bar.Hide();
        }
    }

    void OnDestroy()
    {
        if (Current == this) Current = null;
    }
}
