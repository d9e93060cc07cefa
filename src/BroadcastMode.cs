using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UIElements;

// Autonomous spectator mode (for streaming the game untouched, no commentary):
// -broadcast (or env CYBERSTRIKE_BROADCAST=1) switches it on. Tunables:
// -bspeed= start speed 1..16 (default 1.5), -bteam= team size 0..3 (default 3,
// 0 = random), -bshot= seconds per exchange 4..60 (14), -bresults= results
// pause in seconds 3..120 (8), -bmax= match limit in minutes 5..90 (25).
public static class BroadcastMode
{
    /// <summary>
    /// Read once in the static constructor; set only by the environment switch or the -broadcast
    /// flag.
    /// </summary>
    public static readonly bool Active;
    public static readonly float StartSpeed;
    public static readonly int TeamSize;
    public static readonly float ShotSeconds;
    public static readonly float ResultsSeconds;
    // The broadcast's full-screen curtain texture, drawn by BroadcastCurtain.
    public static Texture2D Curtain;
    // When the curtain shows (0 = hidden).
    public static float CurtainSince;
    public const float CurtainMaxSeconds = 75f;

    public static readonly float MaxMatchMinutes;

    public static int MatchNumber;

    /// <summary>True while a finished match's results are on screen (the chyron steps aside).</summary>
    public static bool ShowingResults;

    static BroadcastMode()
    {
        string[] argv = Environment.GetCommandLineArgs();
        // The environment switch is checked first; a -broadcast argument can still turn the mode
        // on, but nothing turns it off.
        Active = Environment.GetEnvironmentVariable("CYBERSTRIKE_BROADCAST") == "1";
        StartSpeed = 1.5f;
        TeamSize = 3;
        ShotSeconds = 14f;
        ResultsSeconds = 8f;
        MaxMatchMinutes = 25f;
        // Later arguments overwrite earlier ones, so repeating a flag keeps the last valid value.
        // Unparsable values are skipped and the default stays.
        foreach (string a in argv)
        {
            if (a == "-broadcast") { Active = true; continue; }
            float f; int k;
            // The invariant culture makes "-bspeed=2.5" parse as 2.5 on any system locale. The
            // substring offset equals the prefix length, here 8 for "-bspeed=".
            if (a.StartsWith("-bspeed=") && float.TryParse(a.Substring(8), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) StartSpeed = Mathf.Clamp(f, 1f, 16f);
            else if (a.StartsWith("-bteam=") && int.TryParse(a.Substring(7), out k)) TeamSize = Mathf.Clamp(k, 0, 3);
            else if (a.StartsWith("-bshot=") && float.TryParse(a.Substring(7), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) ShotSeconds = Mathf.Clamp(f, 4f, 60f);
            else if (a.StartsWith("-bresults=") && float.TryParse(a.Substring(10), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) ResultsSeconds = Mathf.Clamp(f, 3f, 120f);
            else if (a.StartsWith("-bmax=") && float.TryParse(a.Substring(6), NumberStyles.Float, CultureInfo.InvariantCulture, out f)) MaxMatchMinutes = Mathf.Clamp(f, 5f, 90f);
        }
    }

    // Random match shape: the configured team size, or with -bteam=0 a roll
    // (1v1 20%, 2v2 30%, 3v3 50%); each of the six seats gets a random race
    // among the implemented ones in RaceCatalog.All, styled "Random".
    public static void RandomMatch(out int perTeam, out int[] seatRaces, out string[] seatStyles)
    {
        float roll = UnityEngine.Random.value;
        // One roll covers all three bands: below 0.2 gives 1, 0.2 to 0.5 gives 2, the rest gives
        // 3.
        perTeam = TeamSize > 0 ? TeamSize : roll < 0.2f ? 1 : roll < 0.5f ? 2 : 3;
        List<int> mixable = RaceCatalog.Playable();
        // With no implemented race, every seat falls back to index 0 so the seats are still
        // filled.
        if (mixable.Count == 0) mixable.Add(0);
        seatRaces = new int[6];
        seatStyles = new string[6];
        for (int i = 0; i < 6; i++)
        {
            // The int overload of Range excludes the maximum, so the index stays within mixable.
            seatRaces[i] = mixable[UnityEngine.Random.Range(0, mixable.Count)];
            seatStyles[i] = "Random";
        }
    }
}

// Renders the broadcast's full-screen curtain texture from OnGUI. Created on
// demand and kept across scene loads; Drop() destroys the texture.
public class BroadcastCurtain : MonoBehaviour
{
    static BroadcastCurtain instance;

    public static void Ensure()
    {
        // Only one curtain object exists per process.
        if (instance != null) return;
        GameObject go = new GameObject("BroadcastCurtain");
        UnityEngine.Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<BroadcastCurtain>();
    }

    void OnGUI()
    {
        if (BroadcastMode.Curtain == null) return;
        // A lower depth draws on top, so the curtain covers other OnGUI output.
        GUI.depth = -10000;
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), BroadcastMode.Curtain, ScaleMode.StretchToFill, false);
    }

    public static void Drop()
    {
        if (BroadcastMode.Curtain != null) UnityEngine.Object.Destroy(BroadcastMode.Curtain);
        // Cleared so that OnGUI stops drawing at once, even though Destroy runs later.
        BroadcastMode.Curtain = null;
    }
}

/// <summary>
/// Runs the broadcast under -broadcast: each time the main menu loads it starts the next spectated
/// AI match (a random shape at StartSpeed), shows the results for ResultsSeconds once it is over
/// (or ends it at MaxMatchMinutes), then reloads the scene behind the curtain for the next one.
/// </summary>
public class BroadcastDirector : MonoBehaviour
{
    LockstepClient client;
    VisualElement hudRoot;
    bool begun;
    // Unscaled time at which the next match is due; negative while this one runs.
    float nextAt = -1f;

    /// <summary>Called from the main menu's HUD reload; does nothing unless broadcast mode is on.</summary>
    public static void Join(VisualElement hudRoot, LockstepClient client)
    {
        if (!BroadcastMode.Active || client == null) return;
        BroadcastDirector director = client.GetComponent<BroadcastDirector>();
        if (director == null) director = client.gameObject.AddComponent<BroadcastDirector>();
        director.hudRoot = hudRoot;
        director.client = client;
    }

    void Update()
    {
        if (client == null || MatchSession.Resetting) return;
        if (!begun) { begun = true; Begin(); return; }
        // The curtain lifts once the new match has ticked (or after CurtainMaxSeconds at most).
        if (BroadcastMode.Curtain != null && (client.SpectatorSeconds > 0
            || Time.unscaledTime - BroadcastMode.CurtainSince > BroadcastMode.CurtainMaxSeconds))
        {
            BroadcastCurtain.Drop();
            BroadcastMode.CurtainSince = 0f;
        }
        if (nextAt < 0f)
        {
            if (Over())
            {
                BroadcastMode.ShowingResults = true;
                nextAt = Time.unscaledTime + BroadcastMode.ResultsSeconds;
                Debug.Log($"[BroadcastMode] match {BroadcastMode.MatchNumber} over after {client.SpectatorSeconds} s; results for {BroadcastMode.ResultsSeconds} s");
            }
            else if (client.SpectatorSeconds >= BroadcastMode.MaxMatchMinutes * 60f)
            {
                nextAt = Time.unscaledTime;
                Debug.Log($"[BroadcastMode] match {BroadcastMode.MatchNumber} reached the {BroadcastMode.MaxMatchMinutes} minute limit");
            }
            return;
        }
        if (Time.unscaledTime < nextAt) return;
        // A black curtain covers the menu while the scene reloads; the next load starts the next match.
        var black = new Texture2D(1, 1);
        black.SetPixel(0, 0, Color.black);
        black.Apply();
        BroadcastMode.Curtain = black;
        BroadcastMode.CurtainSince = Mathf.Max(0.001f, Time.unscaledTime);
        BroadcastCurtain.Ensure();
        MatchSession.ReturnToMenu();
        enabled = false;
    }

    /// <summary>Starts the next match: a random shape, every seat a computer, the menu hidden.</summary>
    void Begin()
    {
        BroadcastMode.MatchNumber++;
        BroadcastMode.ShowingResults = false;
        BroadcastMode.RandomMatch(out int perTeam, out int[] races, out string[] styles);
        VisualElement menu = hudRoot?.Q<VisualElement>("MainMenuRoot");
        if (menu != null) menu.style.display = DisplayStyle.None;
        Debug.Log($"[BroadcastMode] match {BroadcastMode.MatchNumber}: {perTeam}v{perTeam} at {BroadcastMode.StartSpeed}x");
        client.StartSpectator(perTeam, races, styles, BroadcastMode.StartSpeed);
    }

    /// <summary>Whether the simulation's MatchState says the match is over.</summary>
    static bool Over()
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return false;
        EntityQuery query = world.EntityManager.CreateEntityQuery(typeof(MatchState));
        bool over = query.CalculateEntityCount() == 1 && query.GetSingleton<MatchState>().MatchOver;
        query.Dispose();
        return over;
    }
}
