using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Determinism diagnostics.
///
/// Start a match with -desynctest 4000 to perturb the shared state hash: from that
/// sim tick on, a fixed bit pattern is flipped into every hash this client shares.
///
/// -hashfrom/-hashto logs the state hash on every tick of the window; without
/// -hashto the window spans 600 ticks.
///
/// -selfplay keeps the diagnostics quiet unless a hash window is asked for.
/// </summary>
public static class SimDiag
{
    public const int HashShareEvery = 150;

    /// <summary>Keep this tick's hash among the recent shared values (64 at most).</summary>
    public static void ShareHash(int tick, int hash)
    {
        // Inclusive from DesyncTestFrom; -1 leaves hashes untouched.
        if (DesyncTestFrom >= 0 && tick >= DesyncTestFrom)   // self-test: perturb the shared hash
            hash ^= unchecked((int)0x5A5A5A5A);
        // Drops the oldest entry so the list stays in insertion order.
        if (SharedHashes.Count >= 64) SharedHashes.RemoveAt(0);
        SharedHashes.Add((tick, hash));
    }

    /// <summary>
    /// Both ends inclusive; off while FineFrom is negative.
    /// </summary>
    public static bool InFineWindow(int tick)
        => FineFrom >= 0 && tick >= FineFrom && tick <= FineTo;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void ReadLaunchOptions()
    {
        var args = Environment.GetCommandLineArgs();
        // A flag given last, with no value, is ignored. A value that fails to parse keeps the
        // default, and a repeated flag keeps the last value.
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "-desynctest" && int.TryParse(args[i + 1], out int t)) DesyncTestFrom = t;
            else if (args[i] == "-hashfrom" && int.TryParse(args[i + 1], out int f)) FineFrom = f;
            else if (args[i] == "-hashto" && int.TryParse(args[i + 1], out int to)) FineTo = to;
        }
        foreach (string a in args) if (a == "-selfplay") Quiet = true;
        // With no -hashto, or one earlier than -hashfrom, -hashfrom 1000 logs ticks 1000 through
        // 1600.
        if (FineFrom >= 0 && FineTo < FineFrom) FineTo = FineFrom + 600;
        if (FineFrom >= 0) Quiet = false;   // an explicit ask overrides any launch preset's quiet
        if (FineFrom >= 0) Debug.Log($"[SimDiag] logging the state hash on every tick from {FineFrom} to {FineTo}");
    }


    public static int Tick;
    public static int FineFrom = -1;                 // inclusive; -1 = off
    public static int FineTo = -1;
    public static bool Quiet;                        // set by -selfplay
    public static readonly List<(int tick, int hash)> SharedHashes = new List<(int, int)>();
    public static int DesyncTestFrom = -1;           // sim tick at which the shared hash perturbation begins
}
