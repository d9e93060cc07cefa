using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Plays matches headless when the game is started with -selfplay, so balance changes can be
/// measured without anybody at the keyboard.
///
/// Both teams either buy a typed list of units or run the Versus AI brain:
///   -spA / -spB  the units Team A and Team B buy, in order. Names come from the shipping
///                UnitCatalog, with normal commas; all of a team's picks must be the same race.
///                "idle:N" makes that team take race N and buy nothing. "AI:N" lets the brain play
///                race N (":blind" keeps the opponent's race from it); "AI2:a,b" and "AI3:a,b,c"
///                play a 2v2 or 3v3 with one brain per seat.
///   -spLayoutA / -spLayoutB  where typed picks go: col puts one pick per column in the middle row,
///                least reach first; rows gives each unit kind a column; revcol and revrows reverse
///                the order.
///
/// -spBatch runs one match per line of a file in the same process. Each match appends one JSON line
/// to the file named by -spOut and writes it to the log as a RESULT line.
/// </summary>
public class SelfPlayRunner : MonoBehaviour
{
    const int PlayerA = 0;
    const int PlayerB = 3;
    const int SnapshotEveryTicks = 600;      // 10 s -- a timeline point for the read-out
    const float SetupTimeoutSeconds = 60f;   // give up if the gameplay scene never comes up

    // --- picks, one team's worth each ---
    string picksAText, picksBText;           // the raw text; resolved to UnitCatalog indices in TrySetup
    string layoutA = "col", layoutB = "col";  // col, rows, revcol or revrows (where a team puts its new units)
    string tuneA = "-", tuneB = "-";  // per-team AI tuning file, "-" = the built-in defaults
    string replayPath = "";           // -spReplay: record the match to a replay file
    string outPath;
    string label;
    int seed;

    // --- match state ---
    bool setupDone, finished, racesSent;
    int tick;
    System.Diagnostics.Stopwatch wall;
    FixedStepSimulationSystemGroup fixedStepGroup;
    EntityManager em;
    EntityQuery disconnectQuery, zoneQuery, economyQuery, catalogQuery, matchStateQuery, unitQuery, baseQuery;

    // Names, prices, races and farthest attacking reach of every catalog unit.
    string[] catalogNames;
    float[] catalogCosts;
    float[] catalogRanges;
    byte[] catalogRaces;

    // The replay: the commands each seat issued this tick, gathered per tick.
    List<ReplayTick> replayTicks;
    readonly List<InputCommand>[] seatCmds =
    {
        new List<InputCommand>(), new List<InputCommand>(), new List<InputCommand>(),
        new List<InputCommand>(), new List<InputCommand>(), new List<InputCommand>(),
    };
    static readonly InputCommand[] NoCommands = new InputCommand[0];

    // What Player A and Player B have asked for, in the ORDER TYPED. Each pick waits until the
    // money is there; nextA/nextB count how many have been bought.
    readonly List<byte> picksA = new List<byte>();
    readonly List<byte> picksB = new List<byte>();
    int nextA, nextB;

    // The formation in effect for a team: one cell per pick.
    Unity.Mathematics.int2[] planA, planB;
    // Everything the log says about the opening, so a result tells you what was bought rather than
    // which unit wasn't.
    readonly List<string> placedA = new List<string>();
    readonly List<string> placedB = new List<string>();

    float spentA, spentB;                    // gold laid out on the placed picks
    // The whole game's purchases, caught in Issue so both buckets carry the same keys:
    // PlaceMarker (key = unit) and BuyUnitUpgrade (key = unit*1000+level). A is seats 0-2, B is
    // seats 3-5 in a 3v3; in a 1v1 A is 0 and B is 3.
    readonly Dictionary<int, int>[] buyTally = { new Dictionary<int, int>(), new Dictionary<int, int>() };
    readonly Dictionary<int, int>[] upgradeTally = { new Dictionary<int, int>(), new Dictionary<int, int>() };

    // --- result ---
    [Serializable] class Snap
    {
        public int tick;
        public int aliveA, aliveB;
        public float valueA, valueB;         // total cost of surviving units
        public float hpA, hpB;               // total current health (shield included)
        public float baseA, baseB;           // main-base health, 0..1
        public int zonesA = -1;              // mining zones held by A (-1 = no zone counter)
    }

    [Serializable] class Result
    {
        public string label;
        public int seed;
        public string raceA, raceB;          // race indices of the first seat of each team
        public string picksA, picksB;        // what was asked for, in the order it was asked
        public string layoutA, layoutB;
        public string placedA, placedB;      // unit and cell of each pick, in order
        public float spentA, spentB;
        public int teamMinersA, teamMinersB;      // Miners bought by ALL of a team's seats
        public int teamTiersA, teamTiersB;        // miner tiers climbed by ALL of a team's seats
        public int teamUpgradesA, teamUpgradesB;  // unit upgrades bought by ALL of a team's seats
        public float teamSpentA, teamSpentB;      // gold laid out by ALL of a team's seats
        public float teamUpgradeSpentA, teamUpgradeSpentB; // gold of those upgrade purchases alone
        public string replay = "";                // the replay file, when one was recorded
        public string whyUpgA = "", whyUpgB = ""; // each AI's Why() counts for its upgrade priority, for the tools' aggregation
        public string whyA = "", whyB = "";  // Why() counts (AI modes only): first rung that ended a buy decision
        public string buysA = "", buysB = "";       // what each team actually BOUGHT, "Name:count;..."
        public string upgradesA = "", upgradesB = ""; // upgrades bought, "Name:Level:count;..."
        public string unitStats = "";              // per-unit fight statistics: A:Name:dealt/.../slow;...
        public string miniDown = "";               // AI mode: the side whose mini-base fell ("" for a match that ended any other way)
        public int miniFallTickA = -1, miniFallTickB = -1; // tick each side's mini-base first fell (-1 = never), so a run that continues to the end still says HOW the game went, not only who won
        public int minerTickA = -1, minerTickB = -1;       // did the Miner column happen, and when -- AI mode only
        public int miner2TickA = -1, miner2TickB = -1;     // the second Miner: -1 = never asked for, -2 = asked but the gold never came, else at this tick
        public int startTick;                    // sim tick when the races were chosen
        public int ticks;                        // ticks played
        public bool matchOver;
        public string winner;                    // A, B or none
        public float leftA, leftB;               // gold still unspent at the end
        public float seenValueA, seenValueB;     // value of every unit that was alive at a look
        public float lostValueA, lostValueB;     // value already destroyed at the end
        public int miniTick;                     // AI mode: the tick a mini base first fell
        public float wallSeconds;                // real time the match took
        public Snap final = new Snap();
        public List<Snap> timeline = new List<Snap>();   // one point every SnapshotEveryTicks ticks
    }

    Result result = new Result();

    // The balance patch mirrors BalancePatcher's hot-reload: it edits the stats AND the catalog
    // prices BEFORE anything is placed, so MarkerPlacementSystem.TryPlace's gold check sees the new
    // price -- which a pure stats patch never did.
    [Serializable] class PatchUnit
    {
        public string name = "";
        public float cost = -1f;
        public float health = -1f;
        public float shields = -1f;
        public float armor = -1f;
        public float speed = -1f;
        public float groundDamage = -1f, airDamage = -1f;
        public float groundRange = -1f, airRange = -1f;
        public float groundCooldown = -1f, airCooldown = -1f;
        public float groundBonus1 = -1f, groundBonus2 = -1f;
        public float airBonus1 = -1f, airBonus2 = -1f;
        public float groundRadius = -1f, airRadius = -1f;
    }
    [Serializable] class PatchFile { public PatchUnit[] units = Array.Empty<PatchUnit>(); }

    // --- AI modes ---
    bool aiMode;              // both teams are played by the brain
    bool teamMatch;           // a 2v2 or 3v3: the two race arguments carry one race per seat ("AI3:a,b,c")
    int perTeam = 1;          // seats per team
    VersusAiBrain brainA, brainB;
    readonly VersusAiBrain[] seatBrain = new VersusAiBrain[6];
    readonly byte[] seatRace = new byte[6];
    byte raceAIndex, raceBIndex;
    int miniStartA = -1, miniStartB = -1;   // the most live mini bases seen per side; fewer than that is a fall
    string miniDown = "";                   // the side that lost a mini base — the match is over ON THIS
    int miniTick;                           // the tick it fell
    bool toMain;                            // -spToMain: a 1v1 AI match runs on to the main base instead
    readonly List<InputCommand> aiScratch = new List<InputCommand>();

    // How often the living units are sampled for the seen and lost value.
    const int SampleEveryTicks = 30;

    // unit -> first look: team and price only, captured while it is ALIVE, so a unit that died
    // between two looks still counts.
    readonly Dictionary<int, Seen> seen = new Dictionary<int, Seen>();
    struct Seen { public TeamID Team; public float Cost; public bool Dead; }

    int gateStartA = -1, gateStartB = -1;   // live mini bases at the first count: minis already beaten by then are not counted as falls
    int miniFallA = -1, miniFallB = -1;     // per team: the tick it first lost a mini base

    /// <summary>
    /// Create one hidden GameObject carrying this script; Awake keeps it across scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Bootstrap()
    {
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg == "-selfplay")
            {
                var go = new GameObject("SelfPlayRunner");
                go.AddComponent<SelfPlayRunner>();
                return;
            }
        }
    }

    static string Arg(string name, string fallback)
    {
        string[] a = Environment.GetCommandLineArgs();
        // The loop stops one short of the end, so a flag given last has no value and returns the
        // fallback.
        for (int i = 0; i < a.Length - 1; i++)
        {
            if (a[i] == name)
            {
                // A value that starts with '-' is taken to be the next flag, so the fallback is
                // used instead. A negative number cannot be passed this way.
                return a[i + 1].StartsWith("-") ? fallback : a[i + 1];
            }
        }
        return fallback;
    }

    int maxTicks = 7200;             // default 2 minutes of match
    int perFrame = 120;              // fixed steps per rendered frame; the match ends on the same tick however many
    float deadlineSeconds = 15f;     // how long typed picks may still be placed, in seconds of MATCH time
    int startTick = -1;

    void Awake()
    {
        DontDestroyOnLoad(gameObject);
        picksAText = Arg("-spA", "");
        picksBText = Arg("-spB", "");
        outPath = Arg("-spOut", "selfplay_results.jsonl");
        layoutA = Arg("-spLayoutA", "col").ToLowerInvariant();
        layoutB = Arg("-spLayoutB", "col").ToLowerInvariant();
        label = Arg("-spLabel", "");
        tuneA = Arg("-spTuneA", "-");
        tuneB = Arg("-spTuneB", "-");
        replayPath = Arg("-spReplay", "");
        // A value that does not parse leaves 0, because TryParse writes its default on failure.
        int.TryParse(Arg("-spSeed", "0"), out seed);
        toMain = Arg("-spToMain", "0") == "1";   // 1 = AI mode checks 'main base fell' instead of mini-fall
        float.TryParse(Arg("-spBaseMult", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out baseMult);
        stopAtMini = Arg("-spStopAtMini", "0") == "1";   // 1 = end the match the instant a mini-base falls
        noZones = Arg("-spNoZones", "0") == "1";       // 1 = no mining zones feed the gold economy
        noBounty = Arg("-spNoBounty", "0") == "1";     // 1 = no mini-base-kill gold bonus
        float.TryParse(Arg("-spMiniArmor", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out miniArmor);  // override mini-base armor (0=default)
        float.TryParse(Arg("-spMiniMult", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out miniMult);      // mini-base health scale (1=default)
        // The same holds here: a tick count that does not parse becomes 0 and ends the match on
        // its first counted tick.
        int.TryParse(Arg("-spTicks", "7200"), out maxTicks);
        int.TryParse(Arg("-spPerFrame", "120"), out perFrame);
        float.TryParse(Arg("-spDeadline", "15"), NumberStyles.Float, CultureInfo.InvariantCulture, out deadlineSeconds);

        // Rendering runs uncapped and without vsync, and the fixed step is 60 Hz, so 60 ticks are
        // one second of match time no matter how fast the frames come.
        Application.targetFrameRate = -1;
        QualitySettings.vSyncCount = 0;
        Time.fixedDeltaTime = 1f / 60f;
        wall = System.Diagnostics.Stopwatch.StartNew();

        // Batch mode: run many matches in ONE Unity process. Each line of the file is
        // "picksA|picksB|layoutA|layoutB|tuneA|tuneB|label|replay" and gets its own result record,
        // so the start-up is paid once rather than once per match.
        string batch = Arg("-spBatch", "");
        if (batch.Length > 0)
        {
            try
            {
                foreach (string raw in File.ReadAllLines(batch))
                {
                    string[] f = raw.Split('|');
                    // A line with fewer than the four required fields (both picks and both
                    // layouts) is skipped without a message.
                    if (f.Length >= 4) { jobs.Add(f); }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("[SelfPlay] could not read the batch file " + batch + ": " + e.Message);
            }
            if (jobs.Count == 0)
            {
                Debug.LogError("[SelfPlay] the batch file has no jobs");
                Application.Quit(2);
                // This stops Update, which would otherwise try to set up a match that has no job
                // to run.
                finished = true;   // kills Update below, which would otherwise throw this frame
                return;
            }
            LoadJob(0);
            Debug.Log("[SelfPlay] batch mode: " + jobs.Count + " matches in this process");
        }

        jobStartedAt = Time.realtimeSinceStartup;
    }

    // Per-job state, reset between matches. The first job is loaded in Awake; the rest come
    // through ReloadRoutine.
    int jobIndex;
    readonly List<string[]> jobs = new List<string[]>();
    bool reloading;
    float jobStartedAt;

    void LoadJob(int i)
    {
        jobIndex = i;
        picksAText = jobs[i][0];
        picksBText = jobs[i][1];
        layoutA = jobs[i][2].ToLowerInvariant();
        layoutB = jobs[i][3].ToLowerInvariant();
        // An empty tune field means the built-in defaults, the same as "-".
        tuneA = jobs[i].Length > 4 && jobs[i][4].Length > 0 ? jobs[i][4] : "-";
        tuneB = jobs[i].Length > 5 && jobs[i][5].Length > 0 ? jobs[i][5] : "-";
        // With no label field the previous job's label, or -spLabel, is kept.
        if (jobs[i].Length > 6) { label = jobs[i][6]; }
        // Each job chooses its own replay file; an empty one records nothing.
        replayPath = jobs[i].Length > 7 ? jobs[i][7] : "";
    }

    void ResetMatchState()
    {
        setupDone = finished = racesSent = false;
        tick = 0;
        startTick = -1;
        picksA.Clear(); picksB.Clear();
        placedA.Clear(); placedB.Clear();
        for (int s = 0; s < 2; s++) { buyTally[s].Clear(); upgradeTally[s].Clear(); }
        nextA = nextB = 0;
        planA = planB = null;
        spentA = spentB = 0f;
        seen.Clear();
        brainA = brainB = null;
        for (int s = 0; s < 6; s++) { seatBrain[s] = null; }
        teamMatch = false;
        perTeam = 1;
        aiMode = false;
        miniStartA = miniStartB = -1;
        gateStartA = gateStartB = miniFallA = miniFallB = -1;
        miniDown = "";
        miniTick = 0;
        replayTicks = null;
        for (int s = 0; s < seatCmds.Length; s++) { seatCmds[s].Clear(); }
        result = new Result();
        wall = System.Diagnostics.Stopwatch.StartNew();
        jobStartedAt = Time.realtimeSinceStartup;
    }

    IEnumerator ReloadRoutine()
    {
        reloading = true;
        Scene gameScene = SceneManager.GetActiveScene();
        int buildIndex = gameScene.buildIndex;
        // Preload with display OFF. The old version switched to the menu and back, which paid for
        // the scene-activation hitch (a first-frame Culled Update + Render pair) before every single
        // match -- the very spike this exists to remove.
        AsyncOperation load = buildIndex >= 0 ? SceneManager.LoadSceneAsync(buildIndex) : SceneManager.LoadSceneAsync(gameScene.name);
        // With activation held back, Unity stops an async load at 0.9 progress. That point means
        // the scene is loaded but not yet shown.
        load.allowSceneActivation = false;
        while (load.progress < 0.9f) { yield return null; }

        // Tear the whole ECS world down and rebuild it, with ZERO rendered frames in between.
        // A time-scale-based full reset crashed (ProfilerStats): destroying the first world left
        // Unity's native AsyncReadManager job in a semaphore that the second, concurrent world's
        // code then hung behind, freezing Unity until the watchdog fired.
        foreach (GameObject go in gameScene.GetRootGameObjects()) { go.SetActive(false); }
        yield return null;   // let the frame finish and the async readback drain before anything dies
        yield return null;

        var worlds = new List<World>();
        // World.All is copied first because disposing a world removes it from that list.
        for (int i = 0; i < World.All.Count; i++) { worlds.Add(World.All[i]); }
        foreach (World world in worlds)
        {
            // Each world is taken out of the player loop before it is disposed, so nothing updates
            // a dead world.
            if (world.IsCreated) { ScriptBehaviourUpdateOrder.RemoveWorldFromCurrentPlayerLoop(world); world.Dispose(); }
        }
        yield return null;
        // The fresh default world must exist before the scene activates, so the SubScene streams
        // into it.
        DefaultWorldInitialization.Initialize("Default World", false);

        load.allowSceneActivation = true;   // re-applies the baked entities (SubScene stream)
        while (!load.isDone) { yield return null; }

        // The state is reset only after the new scene is up, and the next job is loaded after
        // that. TrySetup then runs against the new world on a later frame.
        ResetMatchState();
        LoadJob(jobIndex + 1);
        reloading = false;
    }

    void Update()
    {
        if (finished || reloading) { return; }
        // The timeout is measured from the start of each job, not from the start of the process.
        if (!setupDone && Time.realtimeSinceStartup - jobStartedAt > SetupTimeoutSeconds)
        {
            Debug.LogError("[SelfPlay] the gameplay scene did not finish loading within " + SetupTimeoutSeconds.ToString("0") +
                " s -- look for 'Cannot find TypeIndex' or another scene-load error above (a stale SubScene bake: reimport the SubScene and rebuild). Giving up.");
            Finish(true);
            return;
        }
        if (!setupDone && !TrySetup()) { return; }

        // Up to perFrame ticks run in each rendered frame. The loop stops mid-frame once Finish
        // has run.
        for (int i = 0; i < perFrame && !finished; i++) { StepOnce(); }
    }

    /// <summary>Apply the balance+prices file, if -spPatch gives one. Runs once, during setup.</summary>
    void ApplyBalancePatch()
    {
        string patchPath = Arg("-spPatch", "");
        if (patchPath.Length == 0) { return; }

        PatchFile file;
        try { file = JsonUtility.FromJson<PatchFile>(File.ReadAllText(patchPath)); }
        catch (Exception e) { Debug.LogError("[SelfPlay] could not read the balance patch " + patchPath + ": " + e.Message); return; }
        if (file == null || file.units == null) { return; }

        Entity catalogEntity = catalogQuery.GetSingletonEntity();
        DynamicBuffer<UnitCatalogEntry> entries = em.GetBuffer<UnitCatalogEntry>(catalogEntity);
        DynamicBuffer<UnitStatOverride> stats = em.GetBuffer<UnitStatOverride>(catalogEntity);
        int applied = 0;
        for (int p = 0; p < file.units.Length; p++)
        {
            PatchUnit u = file.units[p];
            int unit = -1;
            for (int candidate = 0; candidate < entries.Length; candidate++)
            {
                // Patch names must match the catalog's display name exactly. The loose Norm match
                // used for picks is not applied here.
                if (entries[candidate].DisplayName.ToString() == u.name) { unit = candidate; break; }
            }
            // Only catalog units that carry a stat override can be patched.
            if (unit < 0 || unit >= stats.Length || !stats[unit].HasOverride)
            {
                Debug.LogWarning("[SelfPlay] patch: no unit called \"" + u.name + "\""); continue;
            }
            if (u.cost >= 0f)
            {
                UnitCatalogEntry entry = entries[unit];
                entry.Cost = fp.FromFloat(u.cost);
                entries[unit] = entry;
            }
            UnitStatOverride stat = stats[unit];
            // A new max health also refills current health to the new max.
            if (u.health >= 0f) { stat.Health.Max = fp.FromFloat(u.health); stat.Health.Current = stat.Health.Max; }
            if (u.shields >= 0f)
            {
                // A full shield stays full at its new max; any other shield starts at zero.
                bool full = stat.Health.ShieldCurrent == stat.Health.ShieldMax;
                stat.Health.ShieldMax = fp.FromFloat(u.shields);
                stat.Health.ShieldCurrent = full ? stat.Health.ShieldMax : fp.zero;
            }
            if (u.armor >= 0f) { stat.Defense.Armor = fp.FromFloat(u.armor); }
            if (u.speed >= 0f) { stat.Movement.Value = u.speed; }

            UnitAttackStats atk = stat.Attack;
            AttackProfile ground = atk.Ground, air = atk.Air;
            if (u.groundDamage >= 0f) ground.Damage = fp.FromFloat(u.groundDamage);
            if (u.groundRange >= 0f) ground.Range = fp.FromFloat(u.groundRange);
            if (u.groundCooldown >= 0f) ground.Cooldown = fp.FromFloat(u.groundCooldown);
            if (u.airDamage >= 0f) air.Damage = fp.FromFloat(u.airDamage);
            if (u.airRange >= 0f) air.Range = fp.FromFloat(u.airRange);
            if (u.airCooldown >= 0f) air.Cooldown = fp.FromFloat(u.airCooldown);
            if (u.groundRadius >= 0f) ground.AoeRadius = fp.FromFloat(u.groundRadius);
            if (u.airRadius >= 0f) air.AoeRadius = fp.FromFloat(u.airRadius);

            DamageBonuses gb = ground.Bonuses;
            DamageBonuses ab = air.Bonuses;
            // A bonus value is written only where that bonus slot has a tag. An untagged slot
            // keeps its value.
            if (u.groundBonus1 >= 0f && (ushort)gb.Tag1 != 0) gb.Extra1 = fp.FromFloat(u.groundBonus1);
            if (u.groundBonus2 >= 0f && (ushort)gb.Tag2 != 0) gb.Extra2 = fp.FromFloat(u.groundBonus2);
            if (u.airBonus1 >= 0f && (ushort)ab.Tag1 != 0) ab.Extra1 = fp.FromFloat(u.airBonus1);
            if (u.airBonus2 >= 0f && (ushort)ab.Tag2 != 0) ab.Extra2 = fp.FromFloat(u.airBonus2);
            ground.Bonuses = gb;
            air.Bonuses = ab;
            atk.Ground = ground;
            atk.Air = air;
            stat.Attack = atk;
            // The nested structs are copies, so each level is written back from the inside out.
            stats[unit] = stat;
            applied++;
        }
        Debug.Log("[SelfPlay] balance patch: " + applied + " unit(s) changed from " + patchPath);
    }

    /// <summary>
    /// Once the gameplay scene is up: take the fixed-step group over and fix the races.
    /// </summary>
    bool TrySetup()
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) { return false; }
        em = world.EntityManager;

        // The scene is ready once the unit catalog's stat overrides exist.
        var probe = em.CreateEntityQuery(ComponentType.ReadWrite<UnitStatOverride>());
        // Setup waits until the catalog's stat overrides exist, so the patch and catalog reads
        // below see the baked data.
        bool ready = !probe.IsEmptyIgnoreFilter;
        probe.Dispose();
        if (!ready) { return false; }

        fixedStepGroup = world.GetExistingSystemManaged<FixedStepSimulationSystemGroup>();
        // The fixed-step group is taken out of the normal update and its rate manager is removed.
        // From now on it ticks exactly once per StepOnce call, as often as the frame loop asks.
        world.GetExistingSystemManaged<SimulationSystemGroup>().RemoveSystemFromUpdateList(fixedStepGroup);
        fixedStepGroup.RateManager = null;

        disconnectQuery = em.CreateEntityQuery(ComponentType.ReadWrite<DisconnectedPlayers>());
        zoneQuery = em.CreateEntityQuery(ComponentType.ReadWrite<PlacementZone>());
        economyQuery = em.CreateEntityQuery(ComponentType.ReadWrite<PlayerEconomy>());
        catalogQuery = em.CreateEntityQuery(ComponentType.ReadWrite<UnitCatalogEntry>());
        matchStateQuery = em.CreateEntityQuery(ComponentType.ReadWrite<MatchState>());
        unitQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<UnitTeam>(),
            ComponentType.ReadOnly<UnitTypeId>(), ComponentType.ReadOnly<SpawnSequence>(), ComponentType.Exclude<Objective>());
        baseQuery = em.CreateEntityQuery(ComponentType.ReadOnly<Objective>(), ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<UnitTeam>());
        ApplyBalancePatch();

        // Per-unit names, costs and attacking reach from the shipping catalog (read after the
        // patch, so the values a stat patch set are the ones used).
        DynamicBuffer<UnitCatalogEntry> entries = em.GetBuffer<UnitCatalogEntry>(catalogQuery.GetSingletonEntity(), true);
        catalogNames = new string[entries.Length];
        catalogCosts = new float[entries.Length];
        catalogRaces = new byte[entries.Length];
        catalogRanges = new float[entries.Length];
        DynamicBuffer<UnitStatOverride> statOverrides = em.GetBuffer<UnitStatOverride>(catalogQuery.GetSingletonEntity(), true);
        for (int i = 0; i < entries.Length; i++)
        {
            catalogNames[i] = entries[i].DisplayName.ToString();
            catalogCosts[i] = entries[i].Cost.ToFloat();
            catalogRaces[i] = entries[i].Race;
            // This reads the catalog after the patch, so the new prices are the ones TryPlace
            // compares against gold.
            if (i < statOverrides.Length && statOverrides[i].HasOverride)
            {
                // A weapon that cannot attack adds no reach. A unit with no override keeps a reach
                // of 0 and sorts first.
                float ground = statOverrides[i].Attack.Ground.CanAttack ? statOverrides[i].Attack.Ground.Range.ToFloat() : 0f;
                float air = statOverrides[i].Attack.Air.CanAttack ? statOverrides[i].Attack.Air.Range.ToFloat() : 0f;
                catalogRanges[i] = Mathf.Max(ground, air);
            }
        }

        byte aRace = 0;
        byte bRace = 0;
        // 3v3 announces itself through the team strings: "AI3:a,b,c" for each team. AI2 is the same
        // machinery with two seats per team.
        teamMatch = (picksAText.StartsWith("AI3:") && picksBText.StartsWith("AI3:")) || (picksAText.StartsWith("AI2:") && picksBText.StartsWith("AI2:"));
        // The seat count is the digit after "AI": "AI3:..." gives '3' - '0' = 3 and "AI2:..."
        // gives 2. This only holds because teamMatch was just set from those two prefixes.
        perTeam = teamMatch ? picksAText[2] - '0' : 1;
        aiMode = teamMatch || (picksAText.StartsWith("AI:") && picksBText.StartsWith("AI:"));
        if (teamMatch)
        {
            string[] rA = picksAText.Substring(4).Split(',');
            string[] rB = picksBText.Substring(4).Split(',');
            if (rA.Length != perTeam || rB.Length != perTeam)
            {
                Debug.LogError("[SelfPlay] a " + perTeam + "v" + perTeam + " needs " + perTeam + " races per team (AI" + perTeam + ":a,b..): \"" + picksAText + "\" / \"" + picksBText + "\"");
                Finish(true);
                return false;
            }
            for (int s = 0; s < perTeam; s++)
            {
                if (!byte.TryParse(rA[s], out seatRace[s]) || !byte.TryParse(rB[s], out seatRace[3 + s])) { Debug.LogError("[SelfPlay] bad race in a 3v3 job"); Finish(true); return false; }
            }
            string[] tunesA = tuneA.Split(',');
            string[] tunesB = tuneB.Split(',');
            // Every brain's seed comes from the run seed and the job's place in the batch, so each
            // batch line plays differently but repeatably. For example, seed 0 and job 2 give 0 +
            // 2018 + 17 = 2035, and seat s then adds s * 7.
            int seedBase = seed * 31 + jobIndex * 1009 + 17;
            for (int s = 0; s < 6; s++)
            {
                // Only seats whose place in the team (s % 3) is below perTeam are played. A 2v2
                // therefore fills seats 0, 1, 3 and 4 and leaves 2 and 5 empty.
                if (s % 3 >= perTeam) { continue; }
                string[] tunes = s < 3 ? tunesA : tunesB;
                // A team with fewer tuning files than seats gives the remaining seats its first
                // file. "-" still means the built-in defaults.
                string f = tunes.Length > s % 3 ? tunes[s % 3] : tunes[0];
                // The opponent race passed to each brain is the facing seat on the other team: (s
                // + 3) % 6 pairs 0 with 3, 1 with 4 and 2 with 5.
                seatBrain[s] = new VersusAiBrain(seatRace[s], seedBase + s * 7, s, AiTuning.FromFile(f), seatRace[(s + 3) % 6]);
            }
            int mask = 0;
            // A bit is set for each seat that has a brain. A 2v2 gives bits 0, 1, 3 and 4, so the
            // mask is 27; every brain gets the same mask.
            for (int s = 0; s < 6; s++) { if (seatBrain[s] != null) { mask |= 1 << s; } }
            foreach (VersusAiBrain b in seatBrain) { if (b != null) { b.AiSeatMask = mask; } }
            brainA = seatBrain[0]; brainB = seatBrain[3];
            aRace = seatRace[0]; bRace = seatRace[3];
            // a recorded match keeps every seat's decisions for the replay's thoughts file
            if (!string.IsNullOrEmpty(replayPath)) { replayTicks = new List<ReplayTick>(); foreach (VersusAiBrain b in seatBrain) { if (b != null) { b.RecordLooks = true; } } }
        }
        else if (aiMode)
        {
            // both sides driven by the same brain code; MarkerPlacementSystem runs the placements.
            // ':blind' keeps the opponent's race from that side's brain.
            bool aBlind = picksAText.EndsWith(":blind");
            bool bBlind = picksBText.EndsWith(":blind");
            // Skip the three characters of "AI:" and, when blind, also the six of ":blind". For
            // example, "AI:2:blind" has length 10, so this is Substring(3, 1) = "2".
            string aBase = aBlind ? picksAText.Substring(3, picksAText.Length - (3 + 6)) : picksAText.Substring(3);
            string bBase = bBlind ? picksBText.Substring(3, picksBText.Length - (3 + 6)) : picksBText.Substring(3);
            if (!byte.TryParse(aBase, out aRace) || !byte.TryParse(bBase, out bRace))
            {
                Debug.LogError("[SelfPlay] bad AI race in \"" + picksAText + "\" / \"" + picksBText + "\" (use AI:<race index>)");
                Finish(true);
                return false;
            }
            int seedBase = seed * 31 + jobIndex * 1009 + 17;
            brainA = new VersusAiBrain(aRace, seedBase, PlayerA, AiTuning.FromFile(tuneA),
                aBlind ? -1 : bRace);
            brainB = new VersusAiBrain(bRace, seedBase + 7, PlayerB, AiTuning.FromFile(tuneB),
                bBlind ? -1 : aRace);
            if (!string.IsNullOrEmpty(replayPath)) { replayTicks = new List<ReplayTick>(); brainA.RecordLooks = brainB.RecordLooks = true; }
        }
        else
        {
            if (!Resolve(picksAText, picksA, out aRace) || !Resolve(picksBText, picksB, out bRace)) { Finish(true); return false; }
        }
        result.raceA = aRace.ToString();
        result.raceB = bRace.ToString();

        // The race picks are what start the countdown (MarkerPlacementSystem: LayoutReady stays
        // false until both MatchRace buffers hold one entry), and a real match never sends them
        // from here -- RaceAssignmentSystem expects a MatchConfig entity first.
        // Remember them so StepOnce can send them on its first step.
        raceAIndex = aRace;
        raceBIndex = bRace;
        var configQuery = em.CreateEntityQuery(ComponentType.ReadWrite<MatchConfig>());
        bool hasConfig = !configQuery.IsEmptyIgnoreFilter;
        configQuery.Dispose();
        if (!hasConfig)
        {
            Entity configEntity = em.CreateEntity(ComponentType.ReadWrite<MatchConfig>());
            em.SetComponentData(configEntity, new MatchConfig { PlayersPerTeam = teamMatch ? perTeam : 1, LayoutReady = false });
        }

        setupDone = true;
        Debug.Log("[SelfPlay] setup ok: A=[" + picksAText + "] (race " + aRace + ") vs B=[" + picksBText + "] (race " + bRace +
            ") maxTicks=" + maxTicks + " deadline=" + deadlineSeconds + "s out=" + outPath);
        return true;
    }

    // -------------------------------------------------------------------------------------
    // Picks: names from the shipping UnitCatalog. All of one team's names must be one race --
    // a team buys from a single race, and MarkerPlacementSystem drops anything else.
    // -------------------------------------------------------------------------------------

    /// <summary>Letters and digits only, lower-cased, "the" dropped: "TheVanguard" and "the vanguard" meet.</summary>
    static string Norm(string text)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c)) { sb.Append(char.ToLowerInvariant(c)); }
        }
        string n = sb.ToString();
        // A leading "the" is dropped only when something follows it, so a name that is just "the"
        // stays "the".
        return n.StartsWith("the") && n.Length > 3 ? n.Substring(3) : n;
    }

    /// <summary>Resolve one typed name through THE SHIPPING CATALOG. -1 = unknown or ambiguous.</summary>
    int FindUnit(string typed)
    {
        string want = Norm(typed);
        // An empty or all-symbol name matches nothing.
        if (want.Length == 0) { return -1; }
        // exact, then prefix, then substring; ties are ambiguous: "Servant" must not silently become "Servant IV" rather than "Servant I"
        for (int stage = 0; stage < 3; stage++)
        {
            int found = -1, hits = 0;
            for (int i = 0; i < catalogNames.Length; i++)
            {
                string full = Norm(catalogNames[i]);
                // An exact match wins before a prefix, and a prefix before a substring. Two hits
                // at the same stage make the name ambiguous, and the search stops there.
                bool hit = stage == 0 ? full == want : stage == 1 ? full.StartsWith(want) : full.Contains(want);
                if (hit) { found = i; hits++; }
            }
            if (hits == 1) { return found; }
            if (hits > 1) { return -1; }
        }
        return -1;
    }

    /// <summary>Resolve a team's comma separated picks into its buy queue. False = error, already logged.</summary>
    bool Resolve(string text, List<byte> into, out byte race)
    {
        race = 0;
        // 'idle:N' -- take race N and buy nothing.
        if (text.StartsWith("idle:"))
        {
            // "idle:N" leaves the queue empty on purpose. A race that does not parse is an error.
            return byte.TryParse(text.Substring(5), out race);
        }
        // Empty entries are dropped, so "a,,b" and a trailing comma both work.
        string[] parts = text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        bool first = true;
        foreach (string part in parts)
        {
            string name = part.Trim();
            int unit = FindUnit(name);
            if (unit < 0)
            {
                Debug.LogError("[SelfPlay] unknown or ambiguous unit \"" + name + "\" -- catalog has: " + string.Join(", ", catalogNames));
                return false;
            }
            // The first pick fixes the race, and every later pick must match it.
            if (first) { race = catalogRaces[unit]; first = false; }
            else if (catalogRaces[unit] != race)
            {
                Debug.LogError("[SelfPlay] \"" + name + "\" is not the same race as the first pick of \"" + text + "\"");
                return false;
            }
            into.Add((byte)unit);
        }
        // A team with no typed picks is an error; "idle:N" is the only way to buy nothing.
        if (into.Count == 0) { Debug.LogError("[SelfPlay] a team has no picks (-spA / -spB)"); return false; }
        return true;
    }

    // -------------------------------------------------------------------------------------
    // Game clock
    // -------------------------------------------------------------------------------------

    // In a 1v1 only seats 0 and 3 are played; the other seats are reported as disconnected.
    // The mask is per player SLOT: a 2v2 or 3v3 marks only the seats it does not use.
    const byte EmptySlotMask1v1 = (1 << 1) | (1 << 2) | (1 << 4) | (1 << 5);
    byte EmptySlotMask
    {
        get
        {
            if (!teamMatch) { return EmptySlotMask1v1; }
            byte mask = 0;
            // A team seat is marked empty when its place in the team is not played. A 2v2 marks
            // seats 2 and 5, which gives 4 + 32 = 36.
            for (int seat = 0; seat < 6; seat++) { if (seat % 3 >= perTeam) { mask |= (byte)(1 << seat); } }
            return mask;
        }
    }

    /// <summary>Stop the match the instant a mini-base falls.</summary>
    bool stopAtMini = false;
    /// <summary>Switch off the mining-zone income.</summary>
    bool noZones = false;
    /// <summary>Switch off the mini-base kill gold bonus.</summary>
    bool noBounty = false;
    float miniArmor = 0f;   // mini-base armor override (0 = unchanged)
    float miniMult = 1f;    // mini-base health scale (1 = unchanged)
    float baseMult = 1f;    // main-base health scale (1 = unchanged)

    /// <summary>
    /// At the match start: apply the economy switches, then scale the bases' health and the mini
    /// bases' armor as the command line asks.
    /// </summary>
    void ScaleBases()
    {
        // Flip the singleton flags the two income paths read. Runs even when bases are unscaled.
        if (noZones || noBounty)
        {
            using (EntityQuery cfg = em.CreateEntityQuery(ComponentType.ReadWrite<EconomyConfig>()))
            {
                // The switches are written only when exactly one economy config exists.
                if (cfg.CalculateEntityCount() == 1)
                {
                    Entity c = cfg.GetSingletonEntity();
                    EconomyConfig config = em.GetComponentData<EconomyConfig>(c);
                    config.NoZoneBonus = noZones;
                    config.NoMiniBounty = noBounty;
                    em.SetComponentData(c, config);
                }
            }
        }
        // Nothing is scaled or armoured when every value is unchanged. A multiplier of 0 or below
        // also counts as unchanged.
        if ((baseMult <= 0f || Mathf.Approximately(baseMult, 1f)) && (miniMult <= 0f || Mathf.Approximately(miniMult, 1f)) && miniArmor <= 0f) { return; }
        using (NativeArray<Entity> bases = baseQuery.ToEntityArray(Allocator.Temp))
        {
            for (int i = 0; i < bases.Length; i++)
            {
                bool main = em.GetComponentData<Objective>(bases[i]).IsMainBase;
                // The armour override applies to mini bases only, and only to those that have a
                // defence component.
                if (!main && miniArmor > 0f && em.HasComponent<UnitDefense>(bases[i]))
                {
                    UnitDefense d = em.GetComponentData<UnitDefense>(bases[i]);
                    d.Armor = fp.FromFloat(miniArmor);
                    em.SetComponentData(bases[i], d);
                }
                float mult = main ? baseMult : miniMult;
                if (mult <= 0f || Mathf.Approximately(mult, 1f)) { continue; }
                fp factor = fp.FromFloat(mult);
                UnitHealth h = em.GetComponentData<UnitHealth>(bases[i]);
                // Current and max are scaled together, so a base keeps its health fraction.
                h.Max = h.Max * factor;
                h.Current = h.Current * factor;
                h.ShieldMax = h.ShieldMax * factor;
                h.ShieldCurrent = h.ShieldCurrent * factor;
                em.SetComponentData(bases[i], h);
            }
        }
    }

    void StepOnce()
    {
        // This is written on every step, before the simulation updates, so the unused seats are
        // always reported as disconnected for that tick.
        em.SetComponentData(disconnectQuery.GetSingletonEntity(), new DisconnectedPlayers { Mask = EmptySlotMask });

        if (!racesSent)
        {
            // both match players pick a race, which is what releases both formations
            if (teamMatch)
            {
                // one race pick per seat: seat index 0-2 is team A, 3-5 is team B; the 2v2 empties seats 2 and 5
                for (int s = 0; s < 6; s++) { if (s % 3 < perTeam) { Issue(new InputCommand { Team = s < 3 ? TeamID.A : TeamID.B, Type = CommandType.SelectRace, ParamA = seatRace[s] }, s); } }
            }
            else
            {
                Issue(new InputCommand { Team = TeamID.A, Type = CommandType.SelectRace, ParamA = raceAIndex }, PlayerA);
                Issue(new InputCommand { Team = TeamID.B, Type = CommandType.SelectRace, ParamA = raceBIndex }, PlayerB);
            }
            racesSent = true;
        }

        // Bases are scaled once, on the tick the match starts, because startTick is set on that
        // same tick.
        if (startTick < 0 && SimCommands.MatchStarted())
        {
            startTick = tick;
            ScaleBases();
        }

        if (aiMode) { if (startTick >= 0) { StepAi(); } }
        else
        {
            // Autoplace every pick in the order it was typed. Each pick waits until the
            // money is there (TryPlace), and the deadline closes the rest.
            if (startTick >= 0 && tick - startTick <= Mathf.RoundToInt(deadlineSeconds * 60f))
            {
                TryPlace(PlayerA, TeamID.A, picksA, layoutA, ref planA, ref nextA, ref spentA, placedA);
                TryPlace(PlayerB, TeamID.B, picksB, layoutB, ref planB, ref nextB, ref spentB, placedB);
            }
        }

        // Commands from this tick are issued before the simulation runs, so they take effect on
        // this step.
        fixedStepGroup.Update();

        if (replayTicks != null)
        {
            // Every tick records six seats. A seat with no commands shares the empty array.
            var bundle = new InputCommand[6][];
            for (int s = 0; s < bundle.Length; s++) { bundle[s] = NoCommands; }
            for (int s = 0; s < bundle.Length && s < seatCmds.Length; s++)
            {
                if (seatCmds[s].Count > 0) { bundle[s] = seatCmds[s].ToArray(); }
                seatCmds[s].Clear();
            }
            // A replay tick is recorded for every step, including those before the match starts.
            replayTicks.Add(new ReplayTick { DisconnectMask = EmptySlotMask, Bundle = bundle });
        }
        tick++;

        // Before the start no sampling, snapshot or end check runs.
        if (startTick < 0)
        {
            // The 600 in the message is SnapshotEveryTicks, which is 10 s at 60 ticks a second.
            // The races must lock in within that time or the job fails.
            if (tick > SnapshotEveryTicks) { Debug.LogError("[SelfPlay] races never locked in after 600 ticks"); Finish(true); }
            return;
        }

        int since = tick - startTick;
        // Living units are sampled every 30 ticks after the start, which is half a second.
        if (since % SampleEveryTicks == 0) { SampleUnits(); }

        if (since % SnapshotEveryTicks == 0) { result.timeline.Add(TakeSnapshot(since)); }

        TeamID winner;
        bool over = MatchOver(out winner);
        // typed picks: mini-base falls are tracked every tick; with -spStopAtMini the first one ends the match
        if (!aiMode && TrackMiniFall(since) && stopAtMini) { over = true; }
        // 1v1 AI mode: the first mini-base fall ends the match, and the result names the side that lost it
        if (aiMode && !over && !toMain && !teamMatch && since % SampleEveryTicks == 0 && CheckMiniBases(since)) { over = true; }
        // 2v2 / 3v3 AI mode only records when each team first lost a mini base
        if (aiMode && teamMatch && since % SampleEveryTicks == 0) { TrackMiniFall(since); }
        // The match ends on the game's own end, a mini-base stop, or maxTicks counted from the
        // start tick. Ticks spent before the races locked in are not counted.
        if (over || since >= maxTicks) { Finish(false); }
    }

    /// <summary>The AI drives every played seat. Its commands go through Issue.</summary>
    void StepAi()
    {
        int since = tick - startTick;
        if (teamMatch)
        {
            for (int s = 0; s < 6; s++)
            {
                if (seatBrain[s] == null) { continue; }
                aiScratch.Clear();
                seatBrain[s].Think(since, aiScratch);
                foreach (InputCommand cmd in aiScratch) { Issue(cmd, s); }
                LogSays(seatBrain[s], s);
            }
            return;
        }
        aiScratch.Clear();
        brainA.Think(since, aiScratch);
        foreach (InputCommand cmd in aiScratch) { Issue(cmd, PlayerA); }
        LogSays(brainA, PlayerA);
        aiScratch.Clear();
        brainB.Think(since, aiScratch);
        foreach (InputCommand cmd in aiScratch) { Issue(cmd, PlayerB); }
        LogSays(brainB, PlayerB);
    }

    /// <summary>There is no chat here: a brain's lines go to the log, and the list is cleared as a chat sender would.</summary>
    static void LogSays(VersusAiBrain brain, int seat)
    {
        foreach (string line in brain.Says) { Debug.Log("[SelfPlay] seat " + seat + " says: " + line); }
        brain.Says.Clear();
    }

    /// <summary>Apply one command, and tally what it places so the result can say what was bought.</summary>
    void Issue(InputCommand cmd, int player)
    {
        if (player >= 0 && player < 6)
        {
            // Seats 0-2 count toward bucket 0 (team A) and seats 3-5 toward bucket 1 (team B).
            int side = player >= PlayerB ? 1 : 0;
            if (cmd.Type == CommandType.PlaceMarker)
            {
                buyTally[side].TryGetValue((int)cmd.UnitType, out int c);
                buyTally[side][(int)cmd.UnitType] = c + 1;
            }
            else if (cmd.Type == CommandType.BuyUnitUpgrade)
            {
                // The upgrade key packs the unit and the level together. Unit 12 at level 3
                // becomes 12003, and TallyText splits it again with / 1000 and % 1000, so a level
                // must stay below 1000.
                int key = cmd.UnitType * 1000 + cmd.ParamA;
                upgradeTally[side].TryGetValue(key, out int c);
                upgradeTally[side][key] = c + 1;
            }
        }
        SimCommands.Apply(cmd, player);
        if (replayTicks != null && player >= 0 && player < seatCmds.Length) { seatCmds[player].Add(cmd); }
    }

    /// <summary>
    /// Place the next pick, if its money is there and its cell is free. The whole queue therefore
    /// waits on the first unaffordable pick; a list written most-wanted-first can never build something
    /// late and skip something earlier, and whatever is still unaffordable at the deadline simply never
    /// happens and SHOWS in the placed and spent columns.
    /// </summary>
    void TryPlace(int playerId, TeamID team, List<byte> picks, string layout, ref Unity.Mathematics.int2[] plan, ref int next, ref float spent, List<string> placed)
    {
        if (next >= picks.Count) { return; }
        byte unit = picks[next];
        DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        // An unaffordable pick returns here without advancing next, which is how one pick holds
        // back the whole queue.
        if (playerId >= economies.Length || economies[playerId].Currency.ToFloat() < catalogCosts[unit]) { return; }

        // The formation is made the first time there is money for a pick and the team's zone is known;
        // a planned cell that is taken falls back to the first free one.
        if (plan == null && ZoneGrid(team, playerId % 3, out int2 grid)) { plan = PlanCells(team, layout, picks, grid); }
        int2 cell = default;
        bool hasCell = false;
        // Only the planned cell for this exact pick is tried. If it is out of the grid or taken,
        // the pick goes to the first free cell instead.
        if (plan != null && IsFree(team, playerId % 3, plan[next], out bool _)) { cell = plan[next]; hasCell = true; }
        if (!hasCell && !FindFreeCell(team, playerId % 3, out cell)) { Debug.LogWarning("[SelfPlay] no free cell for team " + team); return; }

        // This goes to SimCommands directly rather than through Issue, so typed placements are not
        // counted in buyTally.
        SimCommands.Apply(new InputCommand { Team = team, Type = CommandType.PlaceMarker, TargetMarkerId = cell, UnitType = unit }, playerId);
        placed.Add(catalogNames[unit] + "@" + cell.x + "," + cell.y);
        spent += catalogCosts[unit];
        next++;
    }

    /// <summary>This team's own zone grid, read from its placement zone.</summary>
    bool ZoneGrid(TeamID team, int slot, out int2 grid)
    {
        grid = default;
        using (NativeArray<PlacementZone> zones = zoneQuery.ToComponentDataArray<PlacementZone>(Allocator.Temp))
        {
            for (int i = 0; i < zones.Length; i++)
            {
                if (zones[i].Team == team && zones[i].PlayerSlot == slot) { grid = zones[i].GridSize; return true; }
            }
        }
        return false;
    }

    /// <summary>layout = col, rows, revcol or revrows.</summary>
    Unity.Mathematics.int2[] PlanCells(TeamID team, string layout, List<byte> picks, Unity.Mathematics.int2 grid)
    {
        int count = picks.Count;
        var plan = new Unity.Mathematics.int2[count];
        int middleRow = grid.y / 2;
        // "rev" reverses the order: farthest reach first.
        bool reversed = layout == "revcol" || layout == "revrows";
        if (layout != "col" && layout != "rows" && !reversed)
        {
            Debug.LogWarning("[SelfPlay] unknown layout '" + layout + "' (the old wide, row and classrows formations were removed) -- using col. Valid: col, rows, revcol, revrows.");
        }
        if (layout == "rows" || layout == "revrows") { return PlanRangeRows(team, picks, grid, reversed); }
        // col: one column per pick, all in the middle row, least reach first. Team A's columns are
        // counted from the other edge.

        // least reach first, ties in the order that names them
        var spaces = new List<int>();
        for (int i = 0; i < count; i++) { spaces.Add(i); }
        // The sort is made stable by hand: equal reach keeps the typed order. List.Sort on its own
        // is not stable.
        spaces.Sort((a, b) => { int c = catalogRanges[picks[a]].CompareTo(catalogRanges[picks[b]]); return c != 0 ? c : a.CompareTo(b); });
        if (reversed) { spaces.Reverse(); }

        for (int i = 0; i < count; i++)
        {
            int p = spaces[i];
            int col = i;
            int row = middleRow;
            // With more picks than columns, the extra picks clamp to the last column. That shares
            // one cell, and the later picks fall back to a free cell.
            col = Mathf.Clamp(col, 0, grid.x - 1);
            row = Mathf.Clamp(row, 0, grid.y - 1);
            // Team A counts columns from the far edge. With grid.x = 8, column 0 becomes x = 7, so
            // both teams put their least reach first on the same side relative to the enemy.
            plan[p] = new Unity.Mathematics.int2(team == TeamID.A ? grid.x - 1 - col : col, row);
        }
        return plan;
    }

    /// <summary>
    /// rows: one column per unit kind, kinds ordered by their farthest attacking reach (least first,
    /// reversed for revrows, ties in the order first picked), every copy of a kind stacked in its
    /// column around the middle row.
    /// </summary>
    Unity.Mathematics.int2[] PlanRangeRows(TeamID team, List<byte> picks, Unity.Mathematics.int2 grid, bool reverse)
    {
        // kind -> when it was first picked
        var firstIndex = new Dictionary<byte, int>();
        foreach (byte k in picks) { if (!firstIndex.ContainsKey(k)) { firstIndex[k] = firstIndex.Count; } }
        var kinds = new List<byte>(firstIndex.Keys);
        kinds.Sort((a, b) => { int c = catalogRanges[a].CompareTo(catalogRanges[b]); return c != 0 ? c : firstIndex[a].CompareTo(firstIndex[b]); });
        if (reverse) { kinds.Reverse(); }

        var plan = new Unity.Mathematics.int2[picks.Count];
        for (int k = 0; k < kinds.Count; k++)
        {
            var members = new List<int>();
            for (int i = 0; i < picks.Count; i++) { if (picks[i] == kinds[k]) { members.Add(i); } }
            // More kinds than columns all land in the last column. Their cells then collide, and
            // TryPlace falls back to the first free cell.
            int col = Mathf.Clamp(k, 0, grid.x - 1);
            for (int m = 0; m < members.Count; m++)
            {
                // Copies of one kind are centred on the middle row. With grid.y = 5 and 3 copies
                // the rows are 5/2 - 3/2 + m = 1, 2 and 3. Rows past the edge clamp onto the edge
                // and so can repeat a cell.
                int row = Mathf.Clamp(grid.y / 2 - members.Count / 2 + m, 0, grid.y - 1);
                plan[members[m]] = new Unity.Mathematics.int2(team == TeamID.A ? grid.x - 1 - col : col, row);
            }
        }
        return plan;
    }

    /// <summary>Is this cell inside the team's grid and open?</summary>
    bool IsFree(TeamID team, int slot, Unity.Mathematics.int2 cell, out bool found)
    {
        found = false;
        using (NativeArray<Entity> zones = zoneQuery.ToEntityArray(Allocator.Temp))
        using (NativeArray<PlacementZone> parents = zoneQuery.ToComponentDataArray<PlacementZone>(Allocator.Temp))
        {
            for (int i = 0; i < parents.Length; i++)
            {
                if (parents[i].Team != team || parents[i].PlayerSlot != slot) { continue; }
                found = true;
                // Cells are stored row by row. With x = 2, y = 1 and a width of 8, the index is 2
                // + 1 * 8 = 10.
                int index = cell.x + cell.y * parents[i].GridSize.x;
                DynamicBuffer<OccupiedCell> buffer = em.GetBuffer<OccupiedCell>(zones[i], true);
                // A negative cell or one beyond the buffer counts as not free.
                return index >= 0 && index < buffer.Length && !buffer[index].Value;
            }
        }
        return false;
    }

    bool FindFreeCell(TeamID team, int slot, out Unity.Mathematics.int2 cell)
    {
        cell = default;
        using (NativeArray<Entity> zones = zoneQuery.ToEntityArray(Allocator.Temp))
        using (NativeArray<PlacementZone> parents = zoneQuery.ToComponentDataArray<PlacementZone>(Allocator.Temp))
        {
            for (int i = 0; i < parents.Length; i++)
            {
                if (parents[i].Team != team || parents[i].PlayerSlot != slot) { continue; }
                DynamicBuffer<OccupiedCell> buffer = em.GetBuffer<OccupiedCell>(zones[i], true);
                for (int c = 0; c < buffer.Length; c++)
                {
                    if (buffer[c].Value) { continue; }
                    // This is the inverse of IsFree's index: with c = 10 and a width of 8, the
                    // cell is (2, 1).
                    cell = new int2(c % parents[i].GridSize.x, c / parents[i].GridSize.x);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Record the tick each team first lost a mini base. The live count at the first call is the
    /// baseline, so minis already beaten by then do not count. True once either team has lost one.
    /// </summary>
    bool TrackMiniFall(int since)
    {
        int liveA = 0, liveB = 0;
        using (NativeArray<Objective> objectives = baseQuery.ToComponentDataArray<Objective>(Allocator.Temp))
        using (NativeArray<UnitHealth> health = baseQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = baseQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        {
            for (int i = 0; i < objectives.Length; i++)
            {
                if (objectives[i].IsMainBase || health[i].IsDead) { continue; }
                if (teams[i].Id == TeamID.A) { liveA++; }
                else { liveB++; }
            }
        }
        // The first call only takes the baseline and can never report a fall.
        if (gateStartA < 0)
        {
            gateStartA = liveA;
            gateStartB = liveB;
            return false;
        }
        // Each team keeps the tick of its first fall. Later falls never overwrite it.
        if (miniFallA < 0 && liveA < gateStartA) { miniFallA = since; }
        if (miniFallB < 0 && liveB < gateStartB) { miniFallB = since; }
        return miniFallA >= 0 || miniFallB >= 0;
    }

    /// <summary>
    /// 1v1 AI mode: true the first time a side has fewer live mini bases than the most it has had,
    /// recording that side in miniDown and the tick in miniTick.
    /// </summary>
    bool CheckMiniBases(int since)
    {
        int liveA = 0, liveB = 0;
        using (NativeArray<Objective> objectives = baseQuery.ToComponentDataArray<Objective>(Allocator.Temp))
        using (NativeArray<UnitHealth> health = baseQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = baseQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        {
            for (int i = 0; i < objectives.Length; i++)
            {
                if (objectives[i].IsMainBase || health[i].IsDead) { continue; }
                if (teams[i].Id == TeamID.A) { liveA++; }
                else { liveB++; }
            }
        }
        // The first call starts both peaks at 0. After that each peak only rises, so a mini base
        // that appears later raises the count a fall is measured against.
        if (miniStartA < 0) { miniStartA = miniStartB = 0; }
        if (liveA > miniStartA) { miniStartA = liveA; }
        if (liveB > miniStartB) { miniStartB = liveB; }
        // Team A is checked first, so if both sides drop on the same sample, A is recorded as the
        // side that went down.
        if (liveA < miniStartA) { miniDown = "A"; miniTick = since; return true; }
        if (liveB < miniStartB) { miniDown = "B"; miniTick = since; return true; }
        return false;
    }

    void SaveReplay()
    {
        try
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(replayPath));
            if (!string.IsNullOrEmpty(folder)) { Directory.CreateDirectory(folder); }
            long unix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string id = Path.GetFileNameWithoutExtension(replayPath);
            string race = raceAIndex < RaceCatalog.All.Length ? RaceCatalog.All[raceAIndex].displayName : "?";
            string raceB = raceBIndex < RaceCatalog.All.Length ? RaceCatalog.All[raceBIndex].displayName : "?";
            var header = new ReplayHeader
            {
                GameId = id, MatchId = string.IsNullOrEmpty(label) ? id : label,
                Protocol = GameVersion.Protocol,
                StartedUnix = unix - replayTicks.Count / 60, EndedUnix = unix,
                PlayersPerTeam = teamMatch ? perTeam : 1,   // read back by the verifier's team mapping
                WinnerTeam = result.winner == "A" ? 0 : result.winner == "B" ? 1 : -1,
                Reason = "Versus AI self-play" + (miniDown.Length > 0 ? " (ended when a mini-base fell)" : ""),
            };
            if (teamMatch)
            {
                // one synthetic player per played seat
                for (int s = 0; s < 6; s++)
                {
                    if (s % 3 >= perTeam) { continue; }
                    string raceName = seatRace[s] < RaceCatalog.All.Length ? RaceCatalog.All[seatRace[s]].displayName : "?";
                    header.Players.Add(new PlayerRecord { Slot = s, Team = s >= 3 ? 1 : 0, Username = "AI " + (s < 3 ? "A" : "B") + (s % 3 + 1) + " (" + raceName + ")", Race = raceName, ReportedResult = true });
                }
            }
            else
            {
                header.Players.Add(new PlayerRecord { Slot = 0, Team = 0, Username = "AI A (" + race + ")", Race = race, ReportedResult = true });
                header.Players.Add(new PlayerRecord { Slot = PlayerB, Team = 1, Username = "AI B (" + raceB + ")", Race = raceB, ReportedResult = true });
            }
            ReplayFile.Write(replayPath, header, replayTicks);
            result.replay = replayPath;
            // the decision log: what every rung of every kind's ladder SAW on every assessment, so a
            // replay can answer WHY as well as WHAT. 1v1, 2v2 and 3v3 all fill the same file.
            if (brainA != null && brainA.RecordLooks)
            {
                // The pool names come from seats 0 and 3, even in a 2v2 or 3v3.
                var file = new AiThoughtFile { startTick = startTick, raceA = race, raceB = raceB, poolA = brainA.PoolNames, poolB = brainB.PoolNames, featureNames = AiFeatures.Names };
                if (teamMatch)
                {
                    // Each seat's looks are appended in seat order, team A's seats first.
                    foreach (VersusAiBrain b in seatBrain) { if (b != null) { file.looks.AddRange(b.Looks); } }
                }
                else { file.looks.AddRange(brainA.Looks); file.looks.AddRange(brainB.Looks); }
                AiThoughtsIO.Save(replayPath, file);
            }
        }
        catch (Exception e) { Debug.LogError("[SelfPlay] could not save the replay " + replayPath + ": " + e.Message); }
    }

    bool MatchOver(out TeamID winner)
    {
        winner = TeamID.A;
        // Without a match-state entity the match never counts as over.
        if (matchStateQuery.IsEmptyIgnoreFilter) { return false; }
        MatchState state = matchStateQuery.GetSingleton<MatchState>();
        winner = state.Winner;
        return state.MatchOver;
    }

    /// <summary>Record every unit that is now alive and not yet seen. Called on a timer, because a unit's
    /// health and cost are gone for good once it has died and despawned.</summary>
    void SampleUnits()
    {
        using (NativeArray<UnitHealth> health = unitQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = unitQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (NativeArray<UnitTypeId> types = unitQuery.ToComponentDataArray<UnitTypeId>(Allocator.Temp))
        using (NativeArray<SpawnSequence> spawns = unitQuery.ToComponentDataArray<SpawnSequence>(Allocator.Temp))
        {
            // An entity's index is REUSED for the next unit that spawns, but SpawnSequence is
            // assigned once per spawned unit and never reused, so the record is keyed on it.
            var alive = new HashSet<int>();
            for (int i = 0; i < health.Length; i++)
            {
                // The record is keyed on SpawnSequence because entity indices are reused, as the
                // comment above says.
                int id = spawns[i].Value;
                if (health[i].IsDead)
                {
                    // A death sticks: once Dead, nothing may clear it.
                    if (seen.TryGetValue(id, out Seen s) && !s.Dead) { s.Dead = true; seen[id] = s; }
                    continue;
                }
                alive.Add(id);
                if (!seen.ContainsKey(id))
                {
                    seen[id] = new Seen
                    {
                        Team = teams[i].Id,
                        Cost = types[i].Value < catalogCosts.Length ? catalogCosts[types[i].Value] : 0f,
                    };
                }
            }
            // Anything that was seen and is no longer among the living died between two
            // samples; catalogued from the spawn record, not from its entity.
            var gone = new List<int>();
            foreach (KeyValuePair<int, Seen> e in seen) { if (!e.Value.Dead && !alive.Contains(e.Key)) { gone.Add(e.Key); } }
            foreach (int id in gone) { Seen s = seen[id]; s.Dead = true; seen[id] = s; }
        }
    }

    Snap TakeSnapshot(int sinceStart)
    {
        var snap = new Snap { tick = sinceStart };
        using (EntityQuery zoneCounter = em.CreateEntityQuery(ComponentType.ReadWrite<ZoneControl>()))
        {
            if (zoneCounter.CalculateEntityCount() == 1)
            {
                // zonesA stays -1 when there is not exactly one zone counter.
                snap.zonesA = em.GetComponentData<ZoneControl>(zoneCounter.GetSingletonEntity()).ZonesOwnedByA;
            }
        }
        using (NativeArray<UnitHealth> health = unitQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = unitQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        using (NativeArray<UnitTypeId> types = unitQuery.ToComponentDataArray<UnitTypeId>(Allocator.Temp))
        {
            for (int i = 0; i < health.Length; i++)
            {
                if (health[i].IsDead) { continue; }
                // A unit type outside the catalog is valued at 0.
                float cost = types[i].Value < catalogCosts.Length ? catalogCosts[types[i].Value] : 0f;
                // The health figure adds shield to hull, as the Snap field says.
                float hp = health[i].Current.ToFloat() + health[i].ShieldCurrent.ToFloat();
                if (teams[i].Id == TeamID.A) { snap.aliveA++; snap.valueA += cost; snap.hpA += hp; }
                else { snap.aliveB++; snap.valueB += cost; snap.hpB += hp; }
            }
        }
        using (NativeArray<Objective> objectives = baseQuery.ToComponentDataArray<Objective>(Allocator.Temp))
        using (NativeArray<UnitHealth> health = baseQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
        using (NativeArray<UnitTeam> teams = baseQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
        {
            for (int i = 0; i < objectives.Length; i++)
            {
                // Mini bases are skipped here. A main base whose max health is zero is also
                // skipped, which keeps the division below from dividing by zero.
                if (!objectives[i].IsMainBase || health[i].Max.Raw <= 0) { continue; }
                float frac = Mathf.Clamp01(health[i].Current.ToFloat() / health[i].Max.ToFloat());
                if (teams[i].Id == TeamID.A) { snap.baseA = frac; }
                else { snap.baseB = frac; }
            }
        }
        return snap;
    }

    /// <summary>Compact one tally for the result line: "Name:count;Name:count".</summary>
    string TallyText(Dictionary<int, int> tally, bool upgrades)
    {
        var sb = new System.Text.StringBuilder();
        foreach (KeyValuePair<int, int> pair in tally)
        {
            // An upgrade key splits back into unit and level: 12003 gives unit 12 and level 3.
            int unit = upgrades ? pair.Key / 1000 : pair.Key;
            // Spaces become underscores, so ':' and ';' stay the only separators in the line.
            string name = catalogNames != null && unit < catalogNames.Length ? catalogNames[unit].Replace(' ', '_') : "unit" + unit;
            if (sb.Length > 0) { sb.Append(';'); }
            sb.Append(name).Append(':');
            if (upgrades) { sb.Append(pair.Key % 1000).Append(':'); }
            sb.Append(pair.Value);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Per UNIT fight statistics from the singleton UnitStatCell buffer (damage dealt and its
    /// breakdown, kills, deaths, alive time, damage taken, healing, root, disarm and slow time),
    /// index team*256+kind.
    /// "A:Name:dealt/weapon/poison/derez/other/kills/deaths/alive/taken/heal/root/disarm/slow;..."
    /// </summary>
    string BuildUnitStats()
    {
        try
        {
            using (EntityQuery q = em.CreateEntityQuery(ComponentType.ReadWrite<UnitStatCell>()))
            {
                if (q.CalculateEntityCount() != 1) { return ""; }
                DynamicBuffer<UnitStatCell> cells = em.GetBuffer<UnitStatCell>(q.GetSingletonEntity(), true);
                var sb = new System.Text.StringBuilder();
                CultureInfo inv = CultureInfo.InvariantCulture;
                for (int i = 0; i < cells.Length; i++)
                {
                    UnitStatCell c = cells[i];
                    // Cells with no activity at all are left out of the line.
                    if (c.AliveTicks == 0 && c.DealtApplied == 0 && c.TakenApplied == 0 && c.Deaths == 0 && c.RootTicks == 0 && c.DisarmTicks == 0) { continue; }
                    // The cell index is team * 256 + kind. For example, 261 is team B, kind 5.
                    int id = i % 256;
                    string name = catalogNames != null && id < catalogNames.Length ? catalogNames[id].Replace(' ', '_') : "unit" + id;
                    if (sb.Length > 0) { sb.Append(';'); }
                    // Amount counters are divided by 65536 and tick counters by 60, each printed
                    // as a whole number. For example, 131072 prints as 2 and 600 ticks print as 10
                    // s.
                    sb.Append(i < 256 ? 'A' : 'B').Append(':').Append(name).Append(':')
                      .Append((c.DealtApplied / 65536.0).ToString("0", inv)).Append('/')
                      .Append((c.AppliedWeapon / 65536.0).ToString("0", inv)).Append('/')
                      .Append((c.AppliedPoison / 65536.0).ToString("0", inv)).Append('/')
                      .Append((c.AppliedDerez / 65536.0).ToString("0", inv)).Append('/')
                      .Append(((c.AppliedBurn + c.AppliedOther) / 65536.0).ToString("0", inv)).Append('/')
                      .Append(c.Kills).Append('/').Append(c.Deaths).Append('/')
                      .Append((c.AliveTicks / 60.0).ToString("0", inv)).Append('/')
                      .Append((c.TakenApplied / 65536.0).ToString("0", inv)).Append('/')
                      .Append((c.HealDone / 65536.0).ToString("0", inv)).Append('/')
                      .Append((c.RootTicks / 60.0).ToString("0", inv)).Append('/')
                      .Append((c.DisarmTicks / 60.0).ToString("0", inv)).Append('/')
                      .Append((c.SlowTicks / 60.0).ToString("0", inv));
                }
                return sb.ToString();
            }
        }
        catch (Exception e) { Debug.LogWarning("[SelfPlay] could not read the fight statistics: " + e.Message); return ""; }
    }
    void Finish(bool error)
    {
        // Finish may be reached from several paths in the same frame, and only the first call does
        // anything.
        if (finished) { return; }
        finished = true;

        if (!error)
        {
            TeamID winner;
            bool over = MatchOver(out winner);

            result.label = label;
            result.seed = seed;
            result.miniFallTickA = miniFallA; result.miniFallTickB = miniFallB;
            result.layoutA = layoutA;
            result.layoutB = layoutB;
            result.picksA = picksAText;
            result.picksB = picksBText;
            result.placedA = string.Join(";", placedA);
            result.placedB = string.Join(";", placedB);
            result.spentA = spentA;
            result.spentB = spentB;
            result.buysA = TallyText(buyTally[0], false);
            result.buysB = TallyText(buyTally[1], false);
            result.upgradesA = TallyText(upgradeTally[0], true);
            result.upgradesB = TallyText(upgradeTally[1], true);
            if (aiMode)
            {
                // AI mode replaces the typed-pick columns with the brains' own opening and
                // counters. These are those of seats 0 and 3 only; the team fields below sum every
                // seat.
                result.placedA = brainA.StatOpening + "|placed=" + brainA.StatPlaced + "|miners=" + brainA.StatMiners + "|upgrades=" + brainA.StatUpgrades + "|tiers=" + brainA.StatTiers; result.placedB = brainB.StatOpening + "|placed=" + brainB.StatPlaced + "|miners=" + brainB.StatMiners + "|upgrades=" + brainB.StatUpgrades + "|tiers=" + brainB.StatTiers; result.spentA = brainA.StatSpent; result.spentB = brainB.StatSpent;
                // which reasons ended each AI's buy and upgrade decisions, summed per team
                var whyA = new Dictionary<string, float[]>();
                var whyB = new Dictionary<string, float[]>();
                var whyUpA = new Dictionary<string, float[]>();
                var whyUpB = new Dictionary<string, float[]>();
                for (int s = 0; s < 6; s++)
                {
                    // In a 1v1 only seats 0 and 3 have a brain, so every other seat is skipped.
                    VersusAiBrain bSeat = teamMatch ? seatBrain[s] : (s == PlayerA ? brainA : null);
                    if (!teamMatch && s == PlayerB) { bSeat = brainB; }
                    if (bSeat == null) { continue; }
                    bSeat.AddWhyNotTo(s < 3 ? whyA : whyB);
                    bSeat.AddWhyUpgTo(s < 3 ? whyUpA : whyUpB);
                    if (s < 3) { result.teamMinersA += bSeat.StatMiners; result.teamTiersA += bSeat.StatTiers; result.teamUpgradesA += bSeat.StatUpgrades; result.teamSpentA += bSeat.StatSpent; result.teamUpgradeSpentA += bSeat.StatUpgradeSpent; }
                    else { result.teamMinersB += bSeat.StatMiners; result.teamTiersB += bSeat.StatTiers; result.teamUpgradesB += bSeat.StatUpgrades; result.teamSpentB += bSeat.StatSpent; result.teamUpgradeSpentB += bSeat.StatUpgradeSpent; }
                }
                result.whyA = VersusAiBrain.WhyNotText(whyA);
                result.whyB = VersusAiBrain.WhyNotText(whyB);
                result.whyUpgA = VersusAiBrain.WhyNotText(whyUpA);
                result.whyUpgB = VersusAiBrain.WhyNotText(whyUpB);
                result.minerTickA = brainA.FirstMinerRel; result.miner2TickA = brainA.SecondMinerRel;
                result.minerTickB = brainB.FirstMinerRel; result.miner2TickB = brainB.SecondMinerRel;
            }
            // The unspent gold is read only for slots 0 and 3. In a 2v2 or 3v3 the other seats'
            // gold is not included.
            DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
            result.leftA = economies[PlayerA].Currency.ToFloat();
            result.leftB = economies[PlayerB].Currency.ToFloat();

            // One last sample runs before the totals, so units that died since the previous sample
            // are counted as lost.
            SampleUnits();
            foreach (KeyValuePair<int, Seen> entry in seen)
            {
                if (entry.Value.Team == TeamID.A)
                {
                    result.seenValueA += entry.Value.Cost;
                    if (entry.Value.Dead) { result.lostValueA += entry.Value.Cost; }
                }
                else
                {
                    result.seenValueB += entry.Value.Cost;
                    if (entry.Value.Dead) { result.lostValueB += entry.Value.Cost; }
                }
            }

            result.startTick = startTick;
            result.ticks = tick - startTick;
            result.matchOver = over;
            // The winner is "none" unless the game reported the match over.
            result.winner = over ? winner.ToString() : "none";
            // In AI mode a fallen mini base overrides the game's own result: the match counts as
            // over and the other side wins.
            if (aiMode && miniDown.Length > 0) { result.miniDown = miniDown; result.miniTick = miniTick; result.matchOver = true; result.winner = miniDown == "A" ? "B" : "A"; }
            result.unitStats = BuildUnitStats();
            result.final = TakeSnapshot(result.ticks);
            result.wallSeconds = (float)wall.Elapsed.TotalSeconds;

            if (replayTicks != null) { SaveReplay(); }

            string json = JsonUtility.ToJson(result);
            try { File.AppendAllText(outPath, json + "\n"); }
            catch (Exception e) { Debug.LogError("[SelfPlay] could not write " + outPath + ": " + e.Message); }
            Debug.Log("[SelfPlay] RESULT " + json);
        }

        // In batch mode the next job starts by reloading the scene. The process quits only after
        // the last job, with exit code 2 for an error and 0 otherwise.
        if (jobs.Count > 0 && jobIndex + 1 < jobs.Count) { StartCoroutine(ReloadRoutine()); return; }
        Application.Quit(error ? 2 : 0);
    }
}
