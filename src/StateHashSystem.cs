using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// State-hash helper of the sim, for cross-machine desync detection.
/// Runs first in every fixed step: tick T's hash is the state after ticks 0..T-1, the same on every
/// peer that applied the same commands. Every SimDiag.HashShareEvery ticks the hash goes to
/// SimDiag.ShareHash (which applies -desynctest), and LockstepClient sends it to the relay to
/// compare; inside the -hashfrom/-hashto window it is logged on every tick.
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup), OrderFirst = true)]
public partial struct StateHashSystem : ISystem
{
    /// <summary>The lockstep tick this step processes (0 for the first step).</summary>
    private int tickCount;
    /// <summary>How many entities the previous hash covered, for the window log.</summary>
    private int previousCount;

    /// <summary>
    /// Argument order matters: a is multiplied and shifted while b is only added, so swapping
    /// inputs changes the hash.
    /// </summary>
    private static int Mix(int a, int b)
    {
        // FNV-1a-style mix with a golden-ratio offset.
        unchecked
        {
            // Overflow wraps instead of throwing, and the cast reinterprets the constant's bits as
            // a negative int.
            return (a * 16777619) ^ (b + (int)0x9E3779B9 + (a << 6) + (a >> 2));
        }
    }

    /// <summary>
    /// Publishes the tick number for the other systems' logs, then hashes and shares the state
    /// when this tick is a sharing tick or lies in the logging window.
    /// </summary>
    public void OnUpdate(ref SystemState state)
    {
        int tick = tickCount;
        tickCount++;
        SimDiag.Tick = tick;

        bool share = tick > 0 && tick % SimDiag.HashShareEvery == 0;
        bool fine = SimDiag.InFineWindow(tick);
        if (!share && !fine)
        {
            return;
        }

        int hash = HashState(ref state, out int count);
        if (share)
        {
            SimDiag.ShareHash(tick, hash);
        }
        if (fine)
        {
            Debug.Log($"[StateHash] tick={tick} hash={hash:X8} entities={count} (was {previousCount})");
        }
        previousCount = count;
    }

    /// <summary>
    /// One positioned entity's simulation state. Records are sorted by value before mixing, so the
    /// hash does not depend on entity indices (which presentation code may shift on one machine).
    /// </summary>
    private struct Record : IComparable<Record>
    {
        public int Seq, X, Y, Team, Type, Health, Shield, Dead;

        public int CompareTo(Record o)
        {
            if (Seq != o.Seq) return Seq < o.Seq ? -1 : 1;
            if (X != o.X) return X < o.X ? -1 : 1;
            if (Y != o.Y) return Y < o.Y ? -1 : 1;
            if (Team != o.Team) return Team < o.Team ? -1 : 1;
            if (Type != o.Type) return Type < o.Type ? -1 : 1;
            if (Health != o.Health) return Health < o.Health ? -1 : 1;
            if (Shield != o.Shield) return Shield < o.Shield ? -1 : 1;
            return Dead.CompareTo(o.Dead);
        }
    }

    /// <summary>
    /// Mixes every positioned entity (spawn number, fixed-point position, team, type, health,
    /// shields, death), the players' economies, the zone line and banks, the wave clock and the
    /// match result. Only integer and fixed-point values enter the hash.
    /// </summary>
    private int HashState(ref SystemState state, out int count)
    {
        var seqLookup = SystemAPI.GetComponentLookup<SpawnSequence>(true);
        var teamLookup = SystemAPI.GetComponentLookup<UnitTeam>(true);
        var typeLookup = SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var healthLookup = SystemAPI.GetComponentLookup<UnitHealth>(true);

        var records = new NativeList<Record>(256, Allocator.Temp);
        foreach (var (position, entity) in SystemAPI.Query<RefRO<SimPosition>>().WithEntityAccess())
        {
            var r = new Record
            {
                Seq = seqLookup.HasComponent(entity) ? seqLookup[entity].Value : int.MinValue,
                X = position.ValueRO.Value.x.Raw,
                Y = position.ValueRO.Value.y.Raw,
                Team = teamLookup.HasComponent(entity) ? (int)teamLookup[entity].Id : -1,
                Type = typeLookup.HasComponent(entity) ? typeLookup[entity].Value : -1,
            };
            if (healthLookup.HasComponent(entity))
            {
                UnitHealth h = healthLookup[entity];
                r.Health = h.Current.Raw;
                r.Shield = h.ShieldCurrent.Raw;
                r.Dead = h.IsDead ? 1 : 0;
            }
            records.Add(r);
        }
        records.Sort();

        int hash = unchecked((int)2166136261);
        count = records.Length;
        hash = Mix(hash, count);
        for (int i = 0; i < records.Length; i++)
        {
            Record r = records[i];
            hash = Mix(hash, r.Seq);
            hash = Mix(hash, r.X);
            hash = Mix(hash, r.Y);
            hash = Mix(hash, r.Team);
            hash = Mix(hash, r.Type);
            hash = Mix(hash, r.Health);
            hash = Mix(hash, r.Shield);
            hash = Mix(hash, r.Dead);
        }
        records.Dispose();

        // The economy buffer is kept in seat order.
        if (SystemAPI.TryGetSingletonBuffer<PlayerEconomy>(out DynamicBuffer<PlayerEconomy> economy, true))
        {
            for (int i = 0; i < economy.Length; i++)
            {
                hash = Mix(hash, economy[i].Currency.Raw);
                hash = Mix(hash, economy[i].IncomeUpgradesPurchased);
                hash = Mix(hash, economy[i].HighestTierUnlocked);
            }
        }
        if (SystemAPI.TryGetSingleton(out ZoneControl zones))
        {
            hash = Mix(hash, zones.ZonesOwnedByA);
            for (int i = 0; i < zones.Bank.Length; i++)
            {
                hash = Mix(hash, zones.Bank[i].Raw);
            }
        }
        if (SystemAPI.TryGetSingleton(out WaveTimer wave))
        {
            hash = Mix(hash, wave.WaveIndex);
            hash = Mix(hash, wave.Elapsed.Raw);
        }
        if (SystemAPI.TryGetSingleton(out MatchState match))
        {
            hash = Mix(hash, match.MatchOver ? 1 : 0);
            hash = Mix(hash, (int)match.Winner);
        }
        return hash;
    }
}
