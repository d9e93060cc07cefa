using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// The core part of the computer player: its state, constants and constructor, what its callers
/// read and call (Says, Thought, StyleName, Looks, the match stats, ReceiveOrder), the player's
/// orders, the Digital Wipe and the style selector.
/// </summary>
public partial class VersusAiBrain
{
    // ---- constants -------------------------------------------------------------------------

    /// <summary>Ticks from the base tick before the first look (and the style intro).</summary>
    const int FirstThinkTicks = 60;

    /// <summary>Seconds a one-shot unit is priced as living; also the floor of a unit's value in
    /// the enemy census and the scale of the enemy hit feature.</summary>
    const float ConsumableLife = 20f;

    /// <summary>A unit this many times the median attacker speed counts as fast.</summary>
    const float FastRatio = 1.3f;

    /// <summary>Seconds a spawner's throws are counted over, the floor of the miner payback
    /// horizon, and the wave count the wave feature is scaled by.</summary>
    const float SpawnWindow = 30f;

    /// <summary>Ticks between two reviews of the rule formation, and the moves one review may
    /// send.</summary>
    const int FormReviewTicks = 120;
    const int FormMovesPerReview = 4;

    /// <summary>Counters per unit in the why-not table (index 22 is the last one used).</summary>
    const int WhyFields = 23;

    /// <summary>Reason codes per unit and upgrade slot in the why-upgrade table (codes 0..9);
    /// also the count of unit tags and the last zone edge index.</summary>
    const int WhyUpgFields = 10;

    /// <summary>Main-base loss, as a fraction of its hull and shield per minute, that counts as
    /// doom (the base would fall within two minutes); also the top of the own speed boost.</summary>
    const float WipeDoomMinDrain = 0.5f;

    /// <summary>Enemy army value below which a Digital Wipe is not worth spending.</summary>
    const float WipeMinArmy = 60f;

    /// <summary>Ticks between two readings of the own main base.</summary>
    const int MainSampleTicks = 30;

    /// <summary>Chat lines queued at most; further lines are dropped.</summary>
    const int MaxSays = 4;

    // ---- public surface --------------------------------------------------------------------

    /// <summary>Lines for team chat. The caller sends them and clears the list.</summary>
    public List<string> Says = new List<string>();

    /// <summary>A one-line summary of the last full look, for logs.</summary>
    public string Thought = "";

    /// <summary>The style this brain plays ("" for none). Set by the constructor when it picks a
    /// style itself, by the caller for a chosen style, and by the style selector.</summary>
    public string StyleName { get; set; } = "";

    /// <summary>When set, every look is kept in <see cref="Looks"/> for the thoughts file.</summary>
    public bool RecordLooks;
    public List<AiLook> Looks = new List<AiLook>();

    /// <summary>A bit for every seat played by a computer brain.</summary>
    public int AiSeatMask;

    /// <summary>Whether this brain may fire its Digital Wipe (the tuning's digitalWipe also
    /// allows it).</summary>
    public bool UseWipe;

    /// <summary>How the match opened, for the self-play result.</summary>
    public string StatOpening = "(none: buys by score from the first bit)";
    public int StatPlaced;
    public int StatMiners;
    public int StatUpgrades;
    public int StatTiers;
    public int StatHoldUnlocks;
    public float StatSpent;
    public float StatUpgradeSpent;

    /// <summary>The look tick of the first and second tier and miner, -1 when never bought.</summary>
    public int FirstTierRel = -1;
    public int SecondTierRel = -1;
    public int FirstMinerRel = -1;
    public int SecondMinerRel = -1;

    /// <summary>The display names of the units this brain buys from, in pool order; empty until
    /// the catalog has been read.</summary>
    public string[] PoolNames
    {
        get
        {
            var list = new string[pool.Count];
            for (int i = 0; i < pool.Count; i++)
                list[i] = names != null && pool[i] < names.Length ? names[pool[i]] : "";
            return list;
        }
    }

    // ---- identity and tuning ----------------------------------------------------------------

    readonly int raceIndex;
    readonly int seat;
    readonly int slot;
    readonly TeamID team;
    readonly System.Random rng;
    /// <summary>The tuning in use (the base tuning with the current style overlay on it).</summary>
    AiTuning t;
    /// <summary>The tuning as given or picked at the start; overlays are laid on copies of it.</summary>
    readonly AiTuning baseTuning;
    /// <summary>The style name before the selector first switched (the caller may set it after
    /// the constructor).</summary>
    string baseStyleName = "";
    /// <summary>The opponent's race told at the start (-1 when blind) and the one known now.</summary>
    readonly int startEnemyRace;
    int enemyRace = -1;

    // Derived from the tuning by ApplyTuning.
    int thinkTicks;
    int maxBuysPerLook;
    int maxMiners;
    int upgradeGapTicks;
    int maxUpgradeLevel;
    int laneStep;
    int tierMaxWanted;

    // ---- world --------------------------------------------------------------------------------

    bool ready;
    EntityManager em;
    EntityQuery catalogQuery, economyQuery, configQuery, waveQuery, markerQuery, zoneQuery, econZoneQuery,
        tierZoneQuery, upgradeDefQuery, ownedQuery, matchQuery, enemyQuery, defenseQuery, cloakValueQuery,
        statusQuery, baseQuery, zoneControlQuery, matchConfigQuery, disconnectedQuery;

    // ---- per-unit tables (catalog order, filled by Prepare) ------------------------------------

    int catalogLength;
    string[] names;
    float[] costs, ranges, hp, armor, speed, damage, perHit, shotsPerSec;
    float[] bonusExtra1, bonusExtra2;
    UnitTag[] bonusTag1, bonusTag2;
    bool[] bornCloaked, fastUnit, known, canAir, canGround, flying, splash, swarmish, armored, shielded;
    bool[] consumable, marker, popper, tier1Placeable, explained, frontLine, backLine;
    bool[] hasHeal, healPaysShields;
    float[] healPower;
    float maxHealPower = 1f;
    ushort[] tags;
    int[] role, tableRole, subId, tierOf, raceOf;
    string[] subRole;
    float[] depthFrac, rowOverride, spawnWorth, spentOn;
    /// <summary>Enemy sightings per unit (fading) and the race prior's weight per unit.</summary>
    float[] seenW, priorW;
    float priorLeft;
    /// <summary>The upgrade levels seen on the enemy's units, per unit.</summary>
    float[] upHealth, upAttack, upArmor, upFlavor;
    /// <summary>Sub-role name to id, in order of first appearance.</summary>
    readonly Dictionary<string, int> subIds = new Dictionary<string, int>();
    /// <summary>The units of this race the income can buy, ordered by tier.</summary>
    readonly List<byte> pool = new List<byte>();
    readonly HashSet<byte> armySet = new HashSet<byte>();
    int healerUnit = -1;
    readonly bool[] roleAvailable = new bool[4];
    float[] unitBiasArr, upgBiasArr;

    // ---- playbook ------------------------------------------------------------------------------

    int playbookReserve = 30;
    int baseReserve;
    readonly List<byte> opening = new List<byte>();
    int openingIndex;
    string detectorUnitName = "", detectorUpgradeName = "", cloakUnitName = "", cloakUpgradeName = "";
    int detectorUnit = -1, detectorIndex = -1, cloakUnit = -1, cloakIndex = -1;
    float detectorCost, cloakCost;
    readonly List<AiFlavorJson> flavorNames = new List<AiFlavorJson>();
    readonly List<FlavorPick> flavors = new List<FlavorPick>();

    // ---- look state ------------------------------------------------------------------------------

    int nextThinkRel = FirstThinkTicks;
    int lastRel;
    bool looked;
    bool styleSaid;
    bool zoneLogged;
    bool featureLengthChecked;
    float lastBank;
    int lastWave;
    int lastMiners;
    int lastDotted;
    int lastPosture;
    int lastTerritoryNet = int.MinValue;
    Profile lastProfile = EmptyProfile();
    float[] lastScores;
    readonly List<string> decisions = new List<string>();
    readonly List<int> lookBought = new List<int>();
    Situation sit;
    int unlockedTier = 1;
    int reserve;
    int reserveBase;
    float spanNow;
    int laneStepNow = 1;
    bool mySpawnKnown;
    float mySpawnX;
    float detectorMemory;
    bool cloakPlanned;

    // Buying.
    readonly HashSet<int> boughtThisLook = new HashSet<int>();
    bool minerThisLook;
    int minerRolledWave = -1;
    int savingFor = -1;
    string savingText = "";
    string commitText = "";
    int commitUntil;
    int lastInvestRel = -1;
    int nextUpgradeRel;
    int nextFeatureRel;
    int nextFlavorRel;
    float scoreRaw, scoreFade, scoreBias, scoreVariety;
    /// <summary>Per-unit why-not counters (WhyFields each) and per unit-and-slot upgrade reason
    /// tallies (WhyUpgFields each, at unit * 3 + slot).</summary>
    float[][] whyNot;
    float[][] whyUpg;
    int[] upgWhyCode;
    int[] upgWhyRel;

    // Own army, worked out by ComputeOwn.
    readonly float[] roleShare = new float[4];
    readonly float[] teamRoleShare = new float[4];
    readonly float[] allyRoleValue = new float[4];
    readonly float[] allySubValue = new float[16];
    readonly float[] teamSubShare = new float[16];
    readonly float[] traitShare = new float[5];
    readonly float[] ownUnitShare = new float[8];
    float allyValue, ownValue, teamValue;
    float markerValue, popperValue, consumableShare;
    float ownAntiAir, ownFlying, ownArmoredShare, ownRange, ownArmor, ownHpTotal, ownDpsEff;

    // Situation.
    readonly List<Vector2> ownDist = new List<Vector2>();
    float ownFrontD;
    float aheadEma;
    bool aheadStarted;
    bool myMainShieldDown;
    bool myMiniSeen;
    bool myMiniAlive;
    readonly float[] placedBySlot = new float[3];

    // Tiers and investing.
    bool tierMode;
    bool tierNoted;
    float tierHold;
    int tierModeSince;
    int tierCooldownUntil;
    int tierOrderedRel = -100000;
    bool tierWantsMiner;
    bool allyTeching;
    bool investSafe;
    int lastFundRel = -1;
    int staggerSince = -1;
    string lastBlockNote = "";
    /// <summary>The hold-formation state last sent: the economy starts with it on.</summary>
    int holdSent = 1;

    // Formation.
    List<MarkerInfo> formMarkers;
    List<int2>[] formationCells;
    readonly List<int> formCenter = new List<int>();
    readonly List<int> formGapped = new List<int>();
    int formLanes = -1;
    readonly Dictionary<int, int> formReserved = new Dictionary<int, int>();
    bool formSwapPending;
    int2 formSwapFrom, formSwapTo;
    int nextMoveRel;
    int nextFormDumpRel;
    int pushedTier = 1;
    int pushPasses;

    // The player's order.
    int orderKind = -1;
    float orderStrength;
    int orderUntilRel;
    int orderMinersAtStart;
    int orderTierAtStart;
    int orderFlyersBought;

    // The Digital Wipe.
    int wipeDueRel = -1;
    int wipeHoldUntil = -1;
    bool wipeSent;
    bool wipePush;
    string wipeReason = "";
    int wipeSeenMask;
    int allyWipeRel = -1;
    int mainSampleRel = -1;
    float mainSampleFrac = -1f;
    float mainDrain;
    bool mainHasShield;

    // The style selector.
    int styleIndex = -1;
    int styleSince = -1;

    /// <summary>
    /// A brain for one seat. <paramref name="race"/> is the RaceCatalog row it plays,
    /// <paramref name="seat"/> 0-5 (0-2 side A), <paramref name="tuning"/> null to pick one of the
    /// race's styles (weighted by win rate, against <paramref name="opposingRace"/> when known),
    /// <paramref name="opposingRace"/> -1 when the opponent's race is not told.
    /// </summary>
    public VersusAiBrain(int race, int seed, int seat, AiTuning tuning, int opposingRace)
    {
        raceIndex = race;
        rng = new System.Random(seed);
        this.seat = seat;
        team = seat < 3 ? TeamID.A : TeamID.B;
        slot = ((seat % 3) + 3) % 3;
        startEnemyRace = opposingRace;
        string raceId = race >= 0 && race < RaceCatalog.All.Length ? RaceCatalog.All[race].id : "";
        if (tuning == null)
        {
            tuning = AiTuning.ForMatch(raceId, opposingRace, rng, out string picked);
            StyleName = picked ?? "";
        }
        baseTuning = tuning;
        t = tuning;
        ApplyTuning();
        ReadReserve();
        reserve = baseReserve;
        spanNow = t.rowSpan;
        // The catalog is read now when the world already holds it; otherwise the first look does.
        Prepare();
    }

    /// <summary>Works out the whole-number settings from the tuning in use.</summary>
    void ApplyTuning()
    {
        thinkTicks = Mathf.Max(1, Mathf.RoundToInt(t.thinkSeconds * 60f));
        maxBuysPerLook = Mathf.Max(1, Mathf.RoundToInt(t.buysPerLook));
        maxMiners = Mathf.Clamp(Mathf.RoundToInt(t.maxMiners), 0, 3);
        upgradeGapTicks = Mathf.Max(0, Mathf.RoundToInt(t.upgradeGapSeconds * 60f));
        maxUpgradeLevel = Mathf.Max(0, Mathf.RoundToInt(t.maxUpgradeLevel));
        laneStep = Mathf.Clamp(Mathf.RoundToInt(t.laneStep), 1, 4);
        tierMaxWanted = Mathf.Clamp(Mathf.RoundToInt(t.tierMax), 1, 3);
    }

    /// <summary>A profile of nothing seen, with its share arrays in place (a default Profile has
    /// none, which BuildFeatures cannot read).</summary>
    static Profile EmptyProfile()
    {
        return new Profile { tagShare = new float[WhyUpgFields], role = new float[4], race = new float[6] };
    }

    /// <summary>Queues a chat line unless MaxSays are already waiting.</summary>
    void Say(string line)
    {
        if (!string.IsNullOrEmpty(line) && Says.Count < MaxSays)
            Says.Add(line);
    }

    /// <summary>The line said once at the start about the style, null when there is none.</summary>
    string StyleIntro(string style)
    {
        if (string.IsNullOrEmpty(style)) return null;
        return "I'm playing " + style + " this match.";
    }

    /// <summary>Plain words for a flavor's situation, for notes.</summary>
    string WhenText(FlavorWhen when)
    {
        switch (when)
        {
            case FlavorWhen.CloakedEnemy: return "the enemy has cloaked units";
            case FlavorWhen.NoDetection: return "the enemy has no detection";
            case FlavorWhen.Shielded: return "the enemy is shielded";
            case FlavorWhen.Unshielded: return "the enemy has no shields";
            case FlavorWhen.Armored: return "the enemy is armored";
            case FlavorWhen.Swarm: return "the enemy is a swarm";
            default: return "its usual pick";
        }
    }

    /// <summary>
    /// Records why an upgrade slot (0 unit upgrades, 1 features, 2 flavors) of a unit did or did
    /// not buy. Each look counts one reason per unit and slot: a later reason in the same look
    /// replaces the earlier one.
    /// </summary>
    void UpgWhy(byte u, int slot, int code)
    {
        if (u >= catalogLength || slot < 0 || slot > 2 || code < 0 || code >= WhyUpgFields) return;
        if (whyUpg == null)
        {
            whyUpg = new float[catalogLength * 3][];
            upgWhyCode = new int[catalogLength * 3];
            upgWhyRel = new int[catalogLength * 3];
            for (int i = 0; i < upgWhyRel.Length; i++) upgWhyRel[i] = int.MinValue;
        }
        int k = u * 3 + slot;
        float[] tally = whyUpg[k] ?? (whyUpg[k] = new float[WhyUpgFields]);
        if (upgWhyRel[k] == lastRel)
            tally[upgWhyCode[k]]--;
        tally[code]++;
        upgWhyCode[k] = code;
        upgWhyRel[k] = lastRel;
    }

    // ---- the player's orders ------------------------------------------------------------------

    /// <summary>Whether the running order is of this kind.</summary>
    bool OrderIs(PingKind kind)
    {
        return orderKind == (int)kind;
    }

    /// <summary>An Attack order, or a Wipe order once the teammate's wipe has gone off.</summary>
    bool OrderAttackOn()
    {
        return OrderIs(PingKind.Attack) || (OrderIs(PingKind.Wipe) && wipePush);
    }

    /// <summary>A Bits order given over this seat's own squares (full strength).</summary>
    bool OrderBitsDirect
    {
        get { return OrderIs(PingKind.Bits) && orderStrength >= 1f; }
    }

    /// <summary>
    /// A teammate's order from the outer ping ring. Aimed (over this seat's squares) it counts at
    /// full strength and time, otherwise at half. It is refused, with the reason, when it cannot be
    /// done; only the first-hand brain answers in chat.
    /// </summary>
    public void ReceiveOrder(PingKind kind, bool aimed, int rel, bool firstHand)
    {
        string refusal = ready ? OrderRefusal(kind) : null;
        if (refusal != null)
        {
            if (firstHand) Say("Can't do " + kind + ": " + refusal + ".");
            return;
        }
        int ticks;
        switch (kind)
        {
            case PingKind.Wipe: ticks = 1800; break;      // 30 s
            case PingKind.Danger: ticks = 2700; break;    // 45 s
            case PingKind.TierUp: ticks = 5400; break;    // 90 s to save for the tier
            default: ticks = 3600; break;                 // about a minute
        }
        float strength = aimed ? 1f : 0.5f;
        if (!aimed) ticks /= 2;
        orderKind = (int)kind;
        orderStrength = strength;
        orderUntilRel = rel + ticks;
        orderMinersAtStart = lastMiners;
        orderTierAtStart = unlockedTier;
        orderFlyersBought = 0;
        wipePush = false;
        if (kind == PingKind.Wipe)
        {
            wipeHoldUntil = rel + ticks;
            if (wipeDueRel >= 0 && wipeDueRel < wipeHoldUntil) wipeDueRel = wipeHoldUntil;
        }
        // Commitments and savings of the old plan give way to the order.
        commitText = "";
        savingFor = -1;
        savingText = "";
        // The next look comes at once, so the order changes what is bought without waiting.
        nextThinkRel = Mathf.Min(nextThinkRel, rel);
        if (firstHand) Say(OrderAnswer(kind, aimed));
    }

    /// <summary>Why this seat cannot follow an order, or null when it can.</summary>
    string OrderRefusal(PingKind kind)
    {
        bool miniDanger = sit.myMini < 0.5f;
        switch (kind)
        {
            case PingKind.Attack:
                return miniDanger ? "my mini-base is in danger" : null;
            case PingKind.Flying:
                return AnyFlyerAvailable() ? null : "I have no flying unit I can buy yet";
            case PingKind.Bits:
                if (lastMiners >= 3) return "I already have all my bit miners";
                return miniDanger ? "my mini-base is in danger" : null;
            case PingKind.TierUp:
                if (unlockedTier >= Mathf.Min(3, tierMaxWanted) || !NextTierHasUnits(unlockedTier + 1))
                    return "I am at my top tier";
                return miniDanger ? "my mini-base is in danger" : null;
            case PingKind.Cloak:
                if (detectorIndex < 0) return "I have no detector";
                return HasUpgrade(detectorUnit, detectorIndex) ? "I already have detection" : null;
            case PingKind.Wipe:
                return wipeSent || MyWipeUsed() ? "my Digital Wipe is already used" : null;
            default:
                return null;
        }
    }

    /// <summary>The chat answer to an order that is taken.</summary>
    string OrderAnswer(PingKind kind, bool aimed)
    {
        string half = aimed ? "" : " (for a while)";
        switch (kind)
        {
            case PingKind.Attack: return "On it: pushing with damage units" + half + ".";
            case PingKind.Defend: return "Holding the line: sturdy units first" + half + ".";
            case PingKind.Flying: return "Going air: my next buys fly.";
            case PingKind.Bits: return "Buying a bit miner as soon as I can.";
            case PingKind.TierUp: return "Saving for Tier " + (unlockedTier + 1) + " now.";
            case PingKind.Cloak: return "Getting detection" + (detectorUnit >= 0 && names != null ? " on " + names[detectorUnit] : "") + ".";
            case PingKind.Wipe: return "Holding my Digital Wipe; I push once yours goes off.";
            case PingKind.Danger: return "Spending everything on sturdy units!";
            default: return "OK.";
        }
    }

    // ---- the Digital Wipe ----------------------------------------------------------------------

    /// <summary>Whether this brain may use its wipe at all.</summary>
    bool WipeOn
    {
        get { return UseWipe || t.digitalWipe >= 0.5f; }
    }

    /// <summary>Whether this seat's wipe has gone off (read from the economy).</summary>
    bool MyWipeUsed()
    {
        if (!ready || economyQuery.IsEmptyIgnoreFilter) return false;
        DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        return seat < economies.Length && economies[seat].DigitalWipeUsed;
    }

    /// <summary>
    /// Computer teammates take turns: only the first computer seat of this side that still holds
    /// its wipe and is connected may plan one.
    /// </summary>
    bool MyTurnToWipe(DynamicBuffer<PlayerEconomy> economies)
    {
        byte gone = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0 : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
        int baseIdx = team == TeamID.A ? 0 : 3;
        for (int i = baseIdx; i < seat; i++)
        {
            if ((AiSeatMask & (1 << i)) == 0 || (gone & (1 << i)) != 0 || i >= economies.Length) continue;
            if (!economies[i].DigitalWipeUsed) return false;
        }
        return true;
    }

    /// <summary>Sets the tick the wipe goes off: now, or when the player's hold ends.</summary>
    void ScheduleWipe(int rel, string reason)
    {
        wipeDueRel = Mathf.Max(rel, wipeHoldUntil);
        wipeReason = reason;
        Note("Digital Wipe planned: " + reason + (wipeDueRel > rel ? " (held " + Mathf.RoundToInt((wipeDueRel - rel) / 60f) + " s as ordered)" : ""));
    }

    /// <summary>
    /// Reads the own main base every MainSampleTicks and keeps how fast it is falling (a share of
    /// its hull and shield per minute). A base falling at WipeDoomMinDrain or faster plans the wipe
    /// at once, between looks too.
    /// </summary>
    void WatchMainBase(int rel)
    {
        if (!ready || wipeSent || (mainSampleRel >= 0 && rel - mainSampleRel < MainSampleTicks)) return;
        float now = -1f;
        using (NativeArray<Objective> info = baseQuery.ToComponentDataArray<Objective>(Allocator.Temp))
        using (NativeArray<UnitHealth> health = baseQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = baseQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        {
            for (int i = 0; i < info.Length; i++)
            {
                if (!info[i].IsMainBase || teams[i].Id != team) continue;
                float total = health[i].Max.ToFloat() + health[i].ShieldMax.ToFloat();
                if (total <= 0f) continue;
                now = health[i].IsDead ? 0f : Mathf.Clamp01((health[i].Current.ToFloat() + health[i].ShieldCurrent.ToFloat()) / total);
                mainHasShield = health[i].ShieldMax.Raw > 0;
                break;
            }
        }
        if (now < 0f)
        {
            mainSampleRel = rel;
            return;
        }
        if (mainSampleRel >= 0 && mainSampleFrac >= 0f && rel > mainSampleRel)
        {
            float minutes = (rel - mainSampleRel) / 3600f;
            float drainNow = Mathf.Max(0f, (mainSampleFrac - now) / minutes);
            // Smoothed half and half, so one big hit alone does not read as doom.
            mainDrain = mainDrain * 0.5f + drainNow * 0.5f;
        }
        mainSampleRel = rel;
        mainSampleFrac = now;

        if (now <= 0f || mainDrain < WipeDoomMinDrain || now >= t.wipeMainBelow) return;
        if (!WipeOn || wipeSent || wipeDueRel >= 0 || economyQuery.IsEmptyIgnoreFilter) return;
        DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        if (seat >= economies.Length || economies[seat].DigitalWipeUsed || !MyTurnToWipe(economies)) return;
        if (sit.enemy < WipeMinArmy) return;
        ScheduleWipe(rel, "my main base is falling fast (" + Mathf.RoundToInt(mainDrain * 100f) + "% a minute, "
            + Mathf.RoundToInt(now * 100f) + "% left)");
    }

    /// <summary>
    /// Once a look: notes the teammates' wipes (a Wipe order turns into a push once one has gone
    /// off), then plans this seat's wipe when the last line is reached: no mini-base of ours stands,
    /// the main base is hurt (and its shield down when the tuning asks), it is at least wipeMainGap
    /// below the enemy's, and the enemy army is worth it (wipeArmyRatio times ours or more).
    /// </summary>
    void CheckWipe(int rel, DynamicBuffer<PlayerEconomy> economies)
    {
        int baseIdx = team == TeamID.A ? 0 : 3;
        for (int i = baseIdx; i < baseIdx + 3 && i < economies.Length; i++)
        {
            int bit = 1 << i;
            if (!economies[i].DigitalWipeUsed || (wipeSeenMask & bit) != 0) continue;
            wipeSeenMask |= bit;
            if (i == seat) continue;
            allyWipeRel = rel;
            if (OrderIs(PingKind.Wipe) && !wipePush)
            {
                wipePush = true;
                Note("A teammate's Digital Wipe went off: pushing while their army is gone");
                Say("Your wipe is down: pushing!");
            }
        }

        if (!WipeOn || wipeSent || wipeDueRel >= 0) return;
        if (seat >= economies.Length || economies[seat].DigitalWipeUsed)
        {
            wipeSent = true;
            return;
        }
        if (!MyTurnToWipe(economies)) return;
        // A teammate's wipe in the last ten seconds has already cleared the field.
        if (allyWipeRel >= 0 && rel - allyWipeRel < 600) return;

        bool lastLine = !myMiniSeen || !myMiniAlive;
        bool hurt = sit.myMain < t.wipeMainBelow;
        bool shieldOk = t.wipeNeedShield < 0.5f || myMainShieldDown || !mainHasShield;
        bool behind = sit.enemyMain - sit.myMain >= t.wipeMainGap;
        bool armyOk = sit.enemy >= WipeMinArmy && sit.enemy >= Mathf.Max(0f, t.wipeArmyRatio) * sit.mine;
        if (lastLine && hurt && shieldOk && behind && armyOk)
        {
            ScheduleWipe(rel, "my main base is down to " + Mathf.RoundToInt(sit.myMain * 100f) + "% and the enemy army is worth "
                + Mathf.RoundToInt(sit.enemy) + " bits against my " + Mathf.RoundToInt(sit.mine));
        }
    }

    /// <summary>Sends the Digital Wipe that came due, unless it has gone off already.</summary>
    void FireWipe(List<InputCommand> output)
    {
        wipeDueRel = -1;
        if (wipeSent || MyWipeUsed())
        {
            wipeSent = true;
            return;
        }
        output.Add(new InputCommand { Team = team, Type = CommandType.DigitalWipe });
        wipeSent = true;
        Note("Fired the Digital Wipe: " + wipeReason);
        Debug.Log("[VersusAI] seat " + seat + " fires its Digital Wipe: " + wipeReason);
        Say("Digital Wipe!");
    }

    // ---- the style selector ----------------------------------------------------------------------

    /// <summary>Whether the tuning switches between its style overlays during the match.</summary>
    bool SelectorOn
    {
        get { return baseTuning.styleSelector >= 0.5f && baseTuning.overlays != null && baseTuning.overlays.Length > 0; }
    }

    /// <summary>The selector's readings, in StyleInputs order.</summary>
    float[] StyleInputValues(Profile p, int rel)
    {
        float side = allyValue + ownValue;
        return new float[]
        {
            p.air * p.conf, p.antiAir * p.conf, p.swarm * p.conf, p.armored * p.conf, p.melee * p.conf, p.ranged * p.conf,
            Mathf.Clamp01(p.cloakedNow / 5f), Mathf.Clamp01(p.detectorsNow / 3f),
            sit.ahead, sit.momentum,
            1f - sit.myMini, 1f - sit.enemyMini,
            side > 0f ? allyValue / side : 0f,
            Mathf.Clamp01(rel / 36000f),
            Mathf.Clamp(TerritoryNet() / 5f, -1f, 1f),
        };
    }

    /// <summary>
    /// Scores every overlay: selectorW holds one row of StyleInputs.Length weights per overlay
    /// (missing weights count 0), and the base style scores 0. The best style takes over when it
    /// beats the current one by selectorMargin and the current one has been held for
    /// selectorHoldSeconds.
    /// </summary>
    void UpdateStyle(Profile p, int rel)
    {
        if (!SelectorOn) return;
        AiTuning b = baseTuning;
        float[] inputs = StyleInputValues(p, rel);
        int n = StyleInputs.Length;
        float[] w = b.selectorW ?? new float[0];
        int best = -1;
        float bestScore = 0f;
        float current = 0f;
        for (int o = 0; o < b.overlays.Length; o++)
        {
            float score = 0f;
            for (int i = 0; i < n; i++)
            {
                int k = o * n + i;
                if (k < w.Length) score += w[k] * inputs[i];
            }
            if (o == styleIndex) current = score;
            if (score > bestScore)
            {
                bestScore = score;
                best = o;
            }
        }
        if (best == styleIndex || bestScore < current + b.selectorMargin) return;
        if (styleSince >= 0 && rel - styleSince < Mathf.RoundToInt(b.selectorHoldSeconds * 60f)) return;

        // The two readings that pushed the new style most, for the note.
        var why = new List<KeyValuePair<string, float>>();
        if (best >= 0)
            for (int i = 0; i < n; i++)
            {
                int k = best * n + i;
                if (k < w.Length) why.Add(new KeyValuePair<string, float>(StyleInputs[i], w[k] * inputs[i]));
            }
        why.Sort((x, y) => y.Value.CompareTo(x.Value));
        var reasons = new StringBuilder();
        for (int i = 0; i < why.Count && i < 2; i++)
            if (why[i].Value > 0f) reasons.Append(reasons.Length > 0 ? ", " : "").Append(why[i].Key);
        SwitchStyle(best, rel, reasons.ToString());
    }

    /// <summary>Lays an overlay (or none, for -1) on a fresh copy of the base tuning and puts it in use.</summary>
    void SwitchStyle(int index, int rel, string reasons)
    {
        if (styleIndex < 0) baseStyleName = StyleName;
        AiTuning next = new AiTuning();
        JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(baseTuning), next);
        string name = string.IsNullOrEmpty(baseStyleName) ? "my usual style" : baseStyleName;
        if (index >= 0)
        {
            AiStyleOverlay overlay = baseTuning.overlays[index];
            if (!string.IsNullOrEmpty(overlay.json)) JsonUtility.FromJsonOverwrite(overlay.json, next);
            name = string.IsNullOrEmpty(overlay.name) ? "style " + index : overlay.name;
        }
        t = next;
        ApplyTuning();
        unitBiasArr = null;
        upgBiasArr = null;
        ReadReserve();
        if (ready) ComputeRows();
        spanNow = t.rowSpan;
        styleIndex = index;
        styleSince = rel;
        StyleName = index >= 0 ? name : baseStyleName;
        Note("Switched to " + name + (reasons.Length > 0 ? " (" + reasons + ")" : ""));
        Say("Switching to " + name + ".");
    }
}
