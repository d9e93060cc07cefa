/*
 * Draws a lockstep match's zone overlays from ECS data and keeps them in step with purchases.
 * Update waits until a single MatchConfig reports LayoutReady and the local PlayerId is not 255.
 * It then builds everything once: for each placement, economy and tier zone a dark floor, glowing
 * grid lines and one raised pad per cell, plus a flat inset grid for each spawn strip. After that,
 * each frame RefreshOccupiedCells reads every zone's OccupiedCell buffer. Free placement pads
 * flicker and taken ones hide, while bought economy and tier pads light up and gain an upgrade
 * model. RefreshMinerBoot and RefreshAllyMinerBoot dim and freeze the newest pump of each seat
 * while that seat's PlayerEconomy boot ticks are positive. All tracking collections are shared
 * state that RebuildAllZones clears together before the next build.
 */
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections;
using System.Collections.Generic;
using System;

/// <summary>
/// Needs unlitShader set in the Inspector, because every material here is built from it; without it
/// the first layout-ready Update logs an error and nothing is drawn.
/// </summary>
public class ZoneGridRenderer : MonoBehaviour
{
    [SerializeField] private Shader unlitShader;
    /// <summary>
    /// Found once in Start; its PlayerId and LocalTeam decide which zones count as own, ally or
    /// hidden.
    /// </summary>
    private LockstepClient lockstepClient;

    /// <summary>
    /// Placement tints are faint (alpha 0.08) for the pads; grid lines use GlowVariant of them, so
    /// team A's lines become (1.5, 0.375, 0.375, 1).
    /// </summary>
    private static readonly Color PlacementColorA = new Color(1f, 0.25f, 0.25f, 0.08f);
    private static readonly Color PlacementColorB = new Color(0.25f, 0.55f, 1f, 0.08f);
    private static readonly Color EconomyColor = new Color(1f, 0f, 0.5f, 0.1f);
    private static readonly Color TierColor = new Color(1f, 0.5f, 0f, 0.1f);
    private static readonly Color SpawnColor = new Color(0.2f, 0.9f, 0.3f, 0.25f);
    private static readonly Color PurchasedColor = new Color(1f, 0.84f, 0f, 0.85f);
    private static readonly Color FloorColor = new Color(0.04f, 0.04f, 0.07f, 1f);

    /// <summary>
    /// Fraction of the cell size trimmed from every side of a pad: a 1x1 cell gives a pad from 0.08
    /// to 0.92, leaving a 0.16 gap of floor between neighbouring pads.
    /// </summary>
    private const float CellInset = 0.08f;
    /// <summary>
    /// Pads span GroundHeight 0.02 to 0.17 (GroundHeight + TileThickness), and upgrade models stand
    /// at 0.17 on top of them; the floor sits lower at FloorHeight.
    /// </summary>
    private const float GroundHeight = 0.02f;
    private const float FloorHeight = 0f;
    private const float TileThickness = 0.15f;
    private const float GlowBrightness = 1.5f;
    /// <summary>
    /// Width of each of the four edge strips drawn by AddBorderFrame.
    /// </summary>
    private const float BorderThickness = 0.06f;
    private const float CrossArmHalfLength = 0.14f;
    private const float CrossArmThickness = 0.035f;
    /// <summary>
    /// Height of all grid-line quads; BuildUpgradeZoneOfType also uses it as the minimum zone width
    /// and depth for a zone to be drawn.
    /// </summary>
    private const float GridLineHeight = 0.01f;

    /// <summary>
    /// Switches Update between the one-time build and the per-frame refresh; RebuildAllZones resets
    /// it to trigger a new build.
    /// </summary>
    private bool built;
    /// <summary>
    /// Set on each build attempt; when true every seat's zones are drawn in own-zone style and no
    /// zone is treated as an ally's.
    /// </summary>
    private bool showAllZones;

    // Bought economy / tier cells show an upgrade model loaded from Resources/UpgradeModels/
    // (BitGenerator / TierChip).
    private const string ModelFolder = "UpgradeModels/";
    // Glow colour of the models' glow material slots.
    private static readonly Color EconomyModelGlow = new Color(1f, 0.25f, 0.62f, 1f);
    private static readonly Color TierModelGlow = new Color(1f, 0.82f, 0.2f, 1f);
    // Dark steel body for every non-glow part.
    private static readonly Color EconomyModelBody = new Color(0.16f, 0.16f, 0.18f, 1f);
    private static readonly Color TierModelBody = new Color(0.12f, 0.12f, 0.13f, 1f);
    private const float EconomyGlowIntensity = 2.2f;
    private const float TierGlowIntensity = 1.2f;
    private static readonly Color AllyPadColor = new Color(0.42f, 0.44f, 0.48f, 0.16f); // someone else's zone: plain pad, no team tint
    private const float PadAlpha = 0.35f;

    /// <summary>
    /// One entry per cell pad, holding what the refresh needs to restyle it. Entries leave when
    /// their zone entity is gone, when the index is past the zone's buffer, or when a non-hiding
    /// cell is bought.
    /// </summary>
    private readonly List<(Unity.Entities.Entity zone, int cellIdx, MeshRenderer renderer, bool hideOnOccupied, Color unclaimedColor, string kind, Vector3 center)> trackedCells = new List<(Unity.Entities.Entity, int, MeshRenderer, bool, Color, string, Vector3)>();
    /// <summary>
    /// Per-model cache filled on first spawn; an entry of (null, null) records a failed load so it
    /// is not retried.
    /// </summary>
    private readonly Dictionary<string, (Mesh mesh, Material[] materials)> modelTemplates = new Dictionary<string, (Mesh, Material[])>();
    // Separately-authored rotor/fan parts the pumps animate, keyed by model name.
    private readonly Dictionary<string, Dictionary<string, Mesh>> modelParts = new Dictionary<string, Dictionary<string, Mesh>>();
    /// <summary>
    /// Free placement pads scale their alpha by 1 ± 0.35, so a 0.08 alpha swings between 0.052 and
    /// 0.108.
    /// </summary>
    private const float FlickerSpeed = 3f; // radians per second
    private const float FlickerAmount = 0.35f;
    /// <summary>
    /// While booting, the glow level swings between 0.1 and 0.28 with a period of 2π/1.6, about 3.9
    /// seconds.
    /// </summary>
    private const float BootGlowFloor = 0.1f;
    private const float BootGlowCeiling = 0.28f;
    private const float BootPulseSpeed = 1.6f; // radians per second

    // Grey state of an unpurchased economy pad's pump.
    private const float PumpGreyIntensity = 0.5f;
    /// <summary>
    /// Unpurchased pumps use this grey on their glow slot, with emission at half of it
    /// (PumpGreyIntensity).
    /// </summary>
    private static readonly Color PumpGreyGlow = new Color(0.36f, 0.38f, 0.43f, 1f);

    /// <summary> Income boot / calibrate ticks of the local seat. </summary>
    public int MinerBootTicks { get; private set; }
    public int MinerCalibrateTicks { get; private set; }

    /// <summary> Centres of the tracked economy cells that don't belong to an ally's zone. </summary>
    public List<Vector3> FreeEconomyCells
    {
        // Reuses one list, so each read overwrites the previous result. Bought cells leave
        // trackedCells, so only unbought economy cells appear here.
        get
        {
            freeEconomyCells.Clear();
            foreach (var cell in trackedCells)
            {
                if (cell.kind == "Economy" && !allySeatOfZone.ContainsKey(cell.zone))
                    freeEconomyCells.Add(cell.center);
            }
            return freeEconomyCells;
        }
    }
    /// <summary>
    /// Maps an ally's zone entity to a seat number (team A gives 0..2, team B gives 3..5, plus the
    /// slot); it is only filled when showAllZones is false.
    /// </summary>
    private readonly Dictionary<Unity.Entities.Entity, int> allySeatOfZone = new Dictionary<Unity.Entities.Entity, int>();
    /// <summary>
    /// For ally pads, the zone kind's colour to light them with once bought, in place of the grey
    /// AllyPadColor they start with.
    /// </summary>
    private readonly Dictionary<MeshRenderer, Color> allyLitColor = new Dictionary<MeshRenderer, Color>();
    /// <summary>
    /// Seat number to the latest pump bought in that ally's zone; each new purchase overwrites the
    /// entry.
    /// </summary>
    private readonly Dictionary<int, PumpState> allyNewestPump = new Dictionary<int, PumpState>();
    /// <summary>
    /// Boot state seen last frame per ally seat, so that full glow is restored once when booting
    /// ends.
    /// </summary>
    private readonly Dictionary<int, bool> allyPumpBooting = new Dictionary<int, bool>();
    private readonly List<Vector3> freeEconomyCells = new List<Vector3>();

    /// <summary> Where the newest activated miner is. </summary>
    public bool TryGetNewestMinerPosition(out Vector3 position)
    {
        position = newestMiner != null ? newestMiner.transform.position : default;
        return newestMiner != null;
    }
    /// <summary>
    /// The pump currently driven by RefreshMinerBoot; ActivatePump replaces it on each local
    /// economy purchase.
    /// </summary>
    private GameObject newestMiner;
    private Material newestMinerGlow;
    /// <summary>
    /// Whether the last refresh showed the newest miner booting, used to restore full glow once on
    /// the booting-to-done transition.
    /// </summary>
    private bool minerShownBooting;
    /// <summary> One pump: root + animator + the glow material its highlight uses. </summary>
    private sealed class PumpState { public GameObject Go; public PumpjackAnimator Animator; public Material Glow; }

    private PumpjackAnimator newestMinerAnimator;
    /// <summary>
    /// Grey pumps spawned in advance under own economy cells, keyed by (zone, cell index); an entry
    /// is removed when its cell is bought.
    /// </summary>
    private readonly Dictionary<(Unity.Entities.Entity, int), PumpState> pumps = new Dictionary<(Unity.Entities.Entity, int), PumpState>();
    /// <summary>
    /// Created lazily and recreated whenever the default world differs from economyQueryWorld; both
    /// refresh methods share it.
    /// </summary>
    private EntityQuery economyQuery;
    private World economyQueryWorld;

    /// <summary>
    /// Publishes the local seat's boot and calibrate ticks, then shows the newest miner pulsing dim
    /// with rotors stopped while boot ticks are above 0.
    /// </summary>
    private void RefreshMinerBoot()
    {
        MinerBootTicks = MinerCalibrateTicks = 0;
        // Returns with both tick counts left at 0 when there is no client or its PlayerId is 255.
        if (lockstepClient == null || lockstepClient.PlayerId == 255) return;
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return;
        if (economyQueryWorld != world)
        {
            economyQuery = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PlayerEconomy>());
            economyQueryWorld = world;
        }
        // Without a PlayerEconomy entity there is nothing to read; once one exists,
        // GetSingletonEntity expects exactly one, and its buffer holds one element per seat.
        if (economyQuery.IsEmptyIgnoreFilter) return;
        var economies = world.EntityManager.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        int seat = lockstepClient.PlayerId;
        // A seat past the buffer's end leaves the ticks at 0.
        if (seat >= economies.Length) return;
        MinerBootTicks = economies[seat].IncomeBootTicks;
        MinerCalibrateTicks = economies[seat].IncomeCalibrateTicks;
        // Ticks are published even when no miner has been bought yet; only the visual part needs
        // one.
        if (newestMiner == null) return;
        bool booting = MinerBootTicks > 0;
        if (booting)
        {
            // The sine is mapped to 0..1 before lerping, so at sin = 0 the level is 0.1 + 0.5 ×
            // 0.18 = 0.19.
            float boot = Mathf.Lerp(BootGlowFloor, BootGlowCeiling,
                0.5f + 0.5f * Mathf.Sin(Time.time * BootPulseSpeed));
            SetMinerGlow(boot); // dim glow pulse + rotors frozen while the pump spins up
        }
        else if (minerShownBooting)
        {
            // Runs only on the frame booting ends, so the full-glow colours are written once
            // instead of every frame.
            SetMinerGlow(1f); // booting just finished -> back to full glow
        }
        // The animator is enabled exactly when not booting, so rotors resume as soon as boot ticks
        // reach 0.
        if (newestMinerAnimator != null) newestMinerAnimator.enabled = !booting;
        minerShownBooting = booting;
    }

    /// <summary> Same boot state for each ally seat's newest pump, driven by that seat's own
    /// boot ticks. </summary>
    private void RefreshAllyMinerBoot()
    {
        // Applies the same pulse and freeze as RefreshMinerBoot to each ally seat's newest pump,
        // reading boot ticks from the buffer element at that seat's index.
        if (allyNewestPump.Count == 0) return;
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return;
        if (economyQueryWorld != world)
        {
            economyQuery = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<PlayerEconomy>());
            economyQueryWorld = world;
        }
        if (economyQuery.IsEmptyIgnoreFilter) return;
        var economies = world.EntityManager.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        foreach (var pair in allyNewestPump)
        {
            var pump = pair.Value;
            // Skips entries whose pump object or glow material has been destroyed, and seats past
            // the buffer's end.
            if (pump == null || pump.Go == null || pump.Glow == null) continue;
            if (pair.Key >= economies.Length) continue;
            bool booting = economies[pair.Key].IncomeBootTicks > 0;
            // A seat seen for the first time counts as not having been booting.
            bool was = allyPumpBooting.TryGetValue(pair.Key, out bool w) && w;
            if (booting)
            {
                float boot = Mathf.Lerp(BootGlowFloor, BootGlowCeiling,
                    0.5f + 0.5f * Mathf.Sin(Time.time * BootPulseSpeed));
                SetGlowLevel(pump.Glow, boot);
            }
            else if (was) SetGlowLevel(pump.Glow, 1f); // boot just ended -> full glow
            if (pump.Animator != null) pump.Animator.enabled = !booting;
            allyPumpBooting[pair.Key] = booting;
        }
    }

    /// <summary> Glow level directly (0..1) on a given glow material. </summary>
    private static void SetGlowLevel(Material glow, float level)
    {
        // Always tints with the economy glow colour: a level of 0.19 gives rgb (0.19, 0.0475,
        // 0.118), and emission is that times 2.2.
        Color lit = EconomyModelGlow * level;
        lit.a = 1f;
        glow.SetColor("_BaseColor", lit);
        glow.SetColor("_Color", lit);
        glow.SetColor("_EmissionColor", lit * EconomyGlowIntensity);
    }

    /// <summary> Dim, frozen-looking pump for an unpurchased spot. </summary>
    private static void SetPumpGrey(PumpState pump)
    {
        // Expects pump.Glow to be set; the animator may be missing, in which case only the colours
        // change.
        if (pump.Animator != null) pump.Animator.enabled = false; // rotors frozen
        pump.Glow.SetColor("_BaseColor", PumpGreyGlow);
        pump.Glow.SetColor("_Color", PumpGreyGlow);
        pump.Glow.SetColor("_EmissionColor", PumpGreyGlow * PumpGreyIntensity);
    }

    /// <summary> Bring a (grey) pump to life in place - it spins up on its own. </summary>
    private void ActivatePump(PumpState pump)
    {
        // The activated pump becomes the one RefreshMinerBoot drives; earlier pumps are no longer
        // updated by it.
        newestMiner = pump.Go;
        newestMinerAnimator = pump.Animator;
        newestMinerGlow = pump.Glow;
        minerShownBooting = false;
        // Sets full glow first, then RefreshMinerBoot dims and freezes it right away if boot ticks
        // are already positive. Because minerShownBooting was cleared, the later end of booting
        // restores full glow.
        SetMinerGlow(1f);
        RefreshMinerBoot();
    }

    /// <summary> Glow material: its base colour is the economy glow scaled by level (no
    /// team tint). 0..1 scales it for the income-boot pulse. </summary>
    private void SetMinerGlow(float level)
    {
        // Does nothing until some pump has been activated.
        if (newestMinerGlow == null) return;
        Color lit = EconomyModelGlow * level;
        lit.a = 1f;
        newestMinerGlow.SetColor("_BaseColor", lit);
        newestMinerGlow.SetColor("_Color", lit);
        newestMinerGlow.SetColor("_EmissionColor", lit * EconomyGlowIntensity);
    }

    void Start()
    {
        lockstepClient = UnityEngine.Object.FindAnyObjectByType<LockstepClient>();
    }

    /// <summary>
    /// Before building, each frame checks the client, world and match layout; after building it
    /// only runs the three refresh steps.
    /// </summary>
    void Update()
    {
        if (built)
        {
            RefreshOccupiedCells();
            RefreshMinerBoot();
            RefreshAllyMinerBoot();
            return;
        }
        if (lockstepClient == null || lockstepClient.PlayerId == 255) return;

        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;
        EntityManager em = world.EntityManager;

        // A new query is created on each frame spent waiting for the layout.
        EntityQuery mcQuery = em.CreateEntityQuery(ComponentType.ReadOnly<MatchConfig>());
        // Waits until exactly one MatchConfig entity exists and reports LayoutReady.
        if (mcQuery.CalculateEntityCount() != 1) return;
        Entity e = mcQuery.GetSingletonEntity();
        var cfg = em.GetComponentData<MatchConfig>(e);
        if (!cfg.LayoutReady) return;
        TeamID localTeam = lockstepClient.LocalTeam;
        // Slot within the team is the player id modulo 3: player 4 is slot 1.
        int localSlot = lockstepClient.PlayerId % 3;
        // Sandbox and spectators see every seat's zones.
        showAllZones = lockstepClient.IsSandbox || lockstepClient.IsSpectator;

        if (unlitShader == null)
        {
            Debug.LogError("[ZoneGridRenderer] unlitShader is not assigned in the Inspector -- drag the URP Unlit shader asset onto this field. Zone overlays will not render until that's fixed.");
            // Marking the grid as built keeps the error from being logged every frame.
            built = true;
            return;
        }

        Color myTeamColor = (localTeam == TeamID.A) ? PlacementColorA : PlacementColorB;
        // Only placement pads hide when occupied; economy and tier pads stay visible and light up
        // when bought.
        BuildUpgradeZoneOfType<PlacementZone>(em, unlitShader, myTeamColor, "Placement", localTeam, localSlot, true,
            (z) => (z.Team, z.PlayerSlot, z.Origin, z.Size, z.GridSize));

        BuildUpgradeZoneOfType<EconomyZone>(em, unlitShader, EconomyColor, "Economy", localTeam, localSlot, false,
            (z) => (z.Team, z.PlayerSlot, z.Origin, z.Size, z.GridSize));

        BuildUpgradeZoneOfType<TierZone>(em, unlitShader, TierColor, "Tier", localTeam, localSlot, false,
            (z) => (z.Team, z.PlayerSlot, z.Origin, z.Size, z.GridSize));

        // Spawn strips only need the team to match (matchPlayerSlot false), so every strip of the
        // local team is drawn; their slot is fixed at 0 and their origin and size are converted
        // with ToFloat2.
        BuildAllOfType<SpawnStrip>(em, unlitShader, SpawnColor, "Spawn", localTeam, localSlot, false,
            (z) => (z.Team, 0, z.Origin.ToFloat2(), z.Size.ToFloat2(), z.GridSize));

        built = true;
    }

    /// <summary>
    /// Walks trackedCells against each zone's OccupiedCell buffer, where an element's Value of true
    /// means the cell is taken.
    /// </summary>
    private void RefreshOccupiedCells()
    {
        if (trackedCells.Count == 0) return;
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;
        EntityManager em = world.EntityManager;

        // Iterates backwards so RemoveAt does not shift entries that are still to be visited.
        for (int i = trackedCells.Count - 1; i >= 0; i--)
        {
            var (zone, cellIdx, renderer, hideOnOccupied, unclaimedColor, kind, center) = trackedCells[i];
            if (!em.Exists(zone))
            {
                trackedCells.RemoveAt(i);
                continue;
            }
            var cells = em.GetBuffer<OccupiedCell>(zone);
            // A cell index past the buffer's current length is dropped from tracking.
            if (cellIdx >= cells.Length) { trackedCells.RemoveAt(i); continue; }

            if (!cells[cellIdx].Value)
            {
                if (hideOnOccupied)
                {
                    if (!renderer.gameObject.activeSelf) renderer.gameObject.SetActive(true);
                    // Phase shifts by 0.7 rad per index, so neighbouring cells flicker out of
                    // step; cell 3 is 2.1 rad ahead of cell 0.
                    float phaseOffset = cellIdx * 0.7f;
                    float flicker = 1f + FlickerAmount * Mathf.Sin(Time.time * FlickerSpeed + phaseOffset);
                    // Each pad has its own material from BuildUpgradeCells, so this write affects
                    // only this cell; only alpha flickers.
                    renderer.sharedMaterial.SetColor("_BaseColor", new Color(unclaimedColor.r, unclaimedColor.g, unclaimedColor.b, unclaimedColor.a * flicker));
                }
            }
            else
            {
                if (hideOnOccupied)
                {
                    // A taken placement cell stays tracked, so it reappears and flickers again if
                    // its buffer value turns false.
                    if (renderer.gameObject.activeSelf) renderer.gameObject.SetActive(false);
                }
                else
                {
                    // Ally pads light with their zone kind's colour, own pads with their tracked
                    // colour; either way the alpha becomes PadAlpha, so an economy pad turns (1,
                    // 0, 0.5, 0.35).
                    Color lit = allyLitColor.TryGetValue(renderer, out var l) ? l : unclaimedColor;
                    renderer.sharedMaterial = MakeTransparentMaterial(unlitShader,
                        new Color(lit.r, lit.g, lit.b, PadAlpha));
                    // Own economy cells already have a grey pump underneath, which is woken in
                    // place rather than spawning a second one.
                    if (kind == "Economy" && pumps.TryGetValue((zone, cellIdx), out PumpState tracked))
                    {
                        ActivatePump(tracked);
                        pumps.Remove((zone, cellIdx));
                    }
                    else
                    {
                        // Tier cells, ally economy cells and economy cells without a pre-spawned
                        // pump get their model now. Only animated economy pumps return a state, so
                        // only they are stored per ally seat.
                        PumpState spawned = SpawnUpgradeModel(kind, center);
                        if (spawned != null && allySeatOfZone.TryGetValue(zone, out int key))
                            allyNewestPump[key] = spawned; // newest placed pump per teammate
                    }
                    // Bought non-hiding cells stop being tracked, so their look is fixed from here
                    // on.
                    trackedCells.RemoveAt(i);
                }
            }
        }
    }

    /// <summary> Glow-material slots get the lit glow colour; everything else the dark
    /// body colour so it reads as metal. </summary>
    private static bool IsGlowMaterial(Material m)
    {
        // Matches "glow" anywhere in the material name, ignoring case.
        return m != null && m.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary> Spawn the cell's upgrade model on top of the elevated pad (Economy:
    /// the BitGenerator pumpjack; Tier: the TierChip), at the prefab's scale. Returns
    /// the pump state for an animated economy pump, otherwise null. </summary>
    private PumpState SpawnUpgradeModel(string kind, Vector3 center)
    {
        // Any kind other than Economy or Tier has no model, and the cell keeps just its pad.
        string model = kind == "Economy" ? "BitGenerator" : kind == "Tier" ? "TierChip" : null;
        if (model == null) return null;
        // The first spawn of a model loads the prefab and builds recoloured material copies; later
        // spawns reuse them from modelTemplates.
        if (!modelTemplates.TryGetValue(model, out var template))
        {
            GameObject prefab = Resources.Load<GameObject>(ModelFolder + model);
            var mf = prefab != null ? prefab.GetComponentInChildren<MeshFilter>() : null;
            // Rotor/fan parts for the pump's spin.
            var builtParts = PumpjackAnimator.CollectParts(prefab);
            if (builtParts != null) modelParts[model] = builtParts;
            var mr = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>() : null;
            // The prefab needs a MeshFilter, a MeshRenderer and at least two material slots in its
            // children.
            if (mf == null || mr == null || mr.sharedMaterials.Length < 2)
            {
                // Cache the failure so the next buy doesn't re-attempt the same failing load and
                // re-emit this warning.
                Debug.LogWarning($"[ZoneGridRenderer] Resources/{ModelFolder}{model} is missing or has no mesh + 2 materials -- the bought cell keeps just its pad.");
                modelTemplates[model] = (null, null);
                return null;
            }
            // Detect glow materials by name (robust to slot ordering); if no material
            // carries a Glow* name, fall back to the last-slot convention.
            var sources = mr.sharedMaterials;
            var materials = new Material[sources.Length];
            bool anyByName = false;
            // First checks whether any slot is named as glow; only if none is does the last slot
            // count as glow.
            foreach (var m in sources) anyByName |= IsGlowMaterial(m);
            var glowColor = kind == "Economy" ? EconomyModelGlow : TierModelGlow;
            float glowIntensity = kind == "Economy" ? EconomyGlowIntensity : TierGlowIntensity;
            var bodyColor = kind == "Economy" ? EconomyModelBody : TierModelBody;
            for (int i = 0; i < sources.Length; i++)
            {
                // For example, three slots with no glow name make slot 2 the glow slot.
                bool glow = anyByName ? IsGlowMaterial(sources[i]) : (i == sources.Length - 1);
                // Copies each source material, so recolouring never touches the prefab's assets.
                var cell = new Material(sources[i]);
                if (glow)
                {
                    // Glow material: the kind's glow colour, with its emission scaled
                    // so it blooms like the rest of the scene.
                    cell.SetColor("_BaseColor", glowColor);
                    cell.SetColor("_Color", glowColor);
                    cell.EnableKeyword("_EMISSION");
                    cell.SetColor("_EmissionColor", glowColor * glowIntensity);
                }
                else
                {
                    // Every non-glow part gets the dark body colour regardless of its
                    // authored colour, with no emission.
                    cell.SetColor("_BaseColor", bodyColor);
                    cell.SetColor("_Color", bodyColor);
                    cell.SetColor("_EmissionColor", Color.black);
                }
                materials[i] = cell;
            }
            template = (mf.sharedMesh, materials);
            modelTemplates[model] = template;
        }
        // A cached failure (null mesh) returns at once without warning again.
        if (template.mesh == null) return null;
        var model3d = new GameObject("UpgradeModel_" + kind);
        // Parented under this renderer so RebuildAllZones destroys it with the rest.
        model3d.transform.SetParent(transform, false);
        // Sits on top of the elevated pad.
        model3d.transform.position = new Vector3(center.x, GroundHeight + TileThickness, center.z);
        // Economy models are turned -90° about the vertical axis.
        if (kind == "Economy") model3d.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
        // Economy pads: animated pumpjack (Tier chips don't spin).
        if (kind == "Economy" && modelParts.TryGetValue(model, out var parts))
        {
            var cells = new Material[template.materials.Length];
            int glowSlot = -1;
            for (int i = 0; i < cells.Length; i++)
            {
                cells[i] = new Material(template.materials[i]);
                // If several slots are named as glow, the last one becomes the pump's controllable
                // glow; with none, the last slot is used.
                if (IsGlowMaterial(template.materials[i])) glowSlot = i;
            }
            if (glowSlot < 0) glowSlot = cells.Length - 1;
            PumpjackAnimator.Build(model3d, parts, cells);
            // Returns the state read back from the root after PumpjackAnimator.Build; Animator is
            // null if Build added no PumpjackAnimator there.
            return new PumpState { Go = model3d, Animator = model3d.GetComponent<PumpjackAnimator>(), Glow = cells[glowSlot] };
        }
        // Static path for tier chips and for economy models without parts; every instance shares
        // the template materials and returns no pump state.
        model3d.AddComponent<MeshFilter>().sharedMesh = template.mesh;
        var meshRenderer = model3d.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterials = template.materials;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        meshRenderer.receiveShadows = false;
        return null;
    }

    /// <summary>
    /// Clears every visual and all tracking state so the next Update builds again from current ECS
    /// data. Destroy takes effect at the end of the frame, and the model cache and economy query
    /// are kept.
    /// </summary>
    public void RebuildAllZones()
    {
        for (int i = transform.childCount - 1; i >= 0; i--)
            Destroy(transform.GetChild(i).gameObject);
        trackedCells.Clear();
        freeEconomyCells.Clear();
        pumps.Clear();
        allySeatOfZone.Clear();
        allyLitColor.Clear();
        allyNewestPump.Clear();
        allyPumpBooting.Clear();
        newestMiner = null;
        newestMinerAnimator = null;
        newestMinerGlow = null;
        minerShownBooting = false;
        built = false;
    }

    /// <summary>
    /// Builds the floor, grid lines and per-cell pads for each zone of type T that passes the
    /// visibility rules; select pulls the shared fields out of each component.
    /// </summary>
    private void BuildUpgradeZoneOfType<T>(
        EntityManager em,
        Shader shader,
        Color color,
        string namePrefix,
        TeamID localTeam,
        int localSlot,
        bool hideOnOccupied,
        Func<T, (TeamID team, int playerSlot, float2 origin, float2 size, int2 gridSize)> select)
        where T : unmanaged, IComponentData
    {
        EntityQuery query = em.CreateEntityQuery(ComponentType.ReadOnly<T>());
        NativeArray<T> all = query.ToComponentDataArray<T>(Allocator.Temp);
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);
        for (int i = 0; i < all.Length; i++)
        {
            var (team, playerSlot, origin, size, gridSize) = select(all[i]);
            // Without showAllZones, a zone is own when both team and slot match, an ally's when
            // only the team matches, and skipped otherwise. With showAllZones every zone is built
            // as non-ally.
            bool ownZone = team == localTeam && playerSlot == localSlot;
            bool allyZone = !showAllZones && team == localTeam && !ownZone;
            if (!showAllZones && !ownZone && !allyZone) continue;
            // Skip zones with a (near) zero size - they weren't placed.
            if (size.x < GridLineHeight || size.y < GridLineHeight) continue;
            // Ally zones use the grey ally pad; with showAllZones, placement zones take their own
            // team's tint (a team B zone gets PlacementColorB); otherwise the kind's colour is
            // used.
            Color cellColor = allyZone ? AllyPadColor
                : (showAllZones && namePrefix == "Placement")
                    ? ((team == TeamID.A) ? PlacementColorA : PlacementColorB)
                    : color;
            BuildZoneFloor(origin, size, gridSize, namePrefix);
            BuildZoneGridLines(origin, size, gridSize, namePrefix,
                allyZone ? new Color(0.32f, 0.34f, 0.38f, 1f) : GlowVariant(cellColor));
            BuildUpgradeCells(entities[i], origin, size, gridSize, shader, cellColor, namePrefix, team, playerSlot, hideOnOccupied,
                allyZone ? ((team == TeamID.A ? 0 : 3) + playerSlot) : -1, color);
            // Only own placement zones, or all placement zones with showAllZones, get the front
            // label.
            if (namePrefix == "Placement" && !allyZone) BuildFrontLabel(origin, size);
        }
        // The Temp arrays are disposed before the method returns.
        all.Dispose();
        entities.Dispose();
    }

    /// <summary> "FRONT TOWARDS ENEMY" slab beside a placement zone (a zone centred on
    /// +X points its arrow left, otherwise right). Lies flat just above the floor, in
    /// front of the zone's near (-Z) edge. </summary>
    private void BuildFrontLabel(float2 origin, float2 size)
    {
        // A zone whose centre lies at x > 0 gets the left-pointing arrow.
        string text = (origin.x + size.x * 0.5f) > 0f ? "<< FRONT TOWARDS ENEMY" : "FRONT TOWARDS ENEMY >>";
        float aspect = PixelText.AspectRatio(text);
        // Height follows the zone's width, clamped to 0.55..0.9.
        float height = Mathf.Clamp(size.x / aspect, 0.55f, 0.9f);
        float width = height * aspect;
        float centerX = origin.x + size.x * 0.5f;
        // The label ends 0.4 before the zone's near edge and extends height further in -Z.
        float z1 = origin.y - 0.4f;
        float z0 = z1 - height;
        var mesh = new Mesh { name = "FrontLabelQuad" };
        mesh.SetVertices(new List<Vector3>
        {
            new Vector3(centerX - width * 0.5f, 0.03f, z0),
            new Vector3(centerX + width * 0.5f, 0.03f, z0),
            new Vector3(centerX + width * 0.5f, 0.03f, z1),
            new Vector3(centerX - width * 0.5f, 0.03f, z1),
        });
        mesh.SetUVs(0, new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
        // Wound to face upward with UVs running 0..1 across the quad, so the text texture fills
        // the label once.
        mesh.SetTriangles(new List<int> { 0, 2, 1, 0, 3, 2 }, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();

        var material = MakeTransparentMaterial(unlitShader, new Color(1.07f, 1.21f, 1.3f, 1f));
        material.SetTexture("_BaseMap", PixelText.Make(text, 6));

        var go = new GameObject("ZoneGrid_FrontLabel");
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = material;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.allowOcclusionWhenDynamic = false;
    }

    /// <summary>
    /// Creates one raised pad object per cell, each with its own mesh and material, and records it
    /// in trackedCells. For own economy zones it also places a grey pump on every cell.
    /// </summary>
    private void BuildUpgradeCells(Unity.Entities.Entity zoneEntity, float2 origin, float2 size, int2 gridSize, Shader shader, Color color,
        string namePrefix, TeamID team, int playerSlot, bool hideOnOccupied, int allySeat = -1, Color litColor = default)
    {
        // Cell size is the zone size divided by the grid count per axis.
        float2 cellSize = size / gridSize;
        if (allySeat >= 0) allySeatOfZone[zoneEntity] = allySeat;
        for (int r = 0; r < gridSize.y; r++)
        {
            for (int c = 0; c < gridSize.x; c++)
            {
                // Row-major index, so with gridSize (4, 3) the cell at c = 2, r = 1 is index 6;
                // this must match the OccupiedCell buffer's order.
                int cellIdx = c + r * gridSize.x;
                float2 cellOrigin = origin + new float2(c, r) * cellSize;

                GameObject go = new GameObject($"ZoneGrid_{namePrefix}_Team{team}_Slot{playerSlot}_Cell{cellIdx}");
                go.transform.SetParent(transform, false);
                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = BuildSingleCellMesh(cellOrigin, cellSize);
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                // A separate material per pad lets RefreshOccupiedCells flicker or recolour one
                // cell alone.
                mr.sharedMaterial = MakeTransparentMaterial(shader, color);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.allowOcclusionWhenDynamic = false;

                // The centre is stored at floor height; SpawnUpgradeModel lifts models to the pad
                // top itself.
                Vector3 center = new Vector3(cellOrigin.x + cellSize.x * 0.5f, FloorHeight, cellOrigin.y + cellSize.y * 0.5f);
                trackedCells.Add((zoneEntity, cellIdx, mr, hideOnOccupied, color, namePrefix, center));
                if (allySeat >= 0) allyLitColor[mr] = litColor; // once bought: lit with the zone kind's colour
                // Ally zones get no pre-spawned pumps; their pumps are spawned when bought.
                if (namePrefix == "Economy" && allySeat < 0)
                {
                    PumpState pump = SpawnUpgradeModel("Economy", center);
                    if (pump != null)
                    {
                        SetPumpGrey(pump); // the spot's pump holds off until bought
                        pumps[(zoneEntity, cellIdx)] = pump;
                    }
                }
            }
        }
    }

    // A single floor mesh per zone (not per-cell object) -- one draw call per zone rather
    // than one per cell. Rides underneath the cell pads; the pads' 8% inset (CellInset)
    // intentionally leaves a visible perimeter ring of this floor between adjacent pads.
    private void BuildZoneFloor(float2 origin, float2 size, int2 gridSize, string namePrefix)
    {
        GameObject go = new GameObject("ZoneFloor_" + namePrefix);
        go.transform.SetParent(transform, false);
        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = BuildFloorMesh(origin, size, gridSize);
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = MakeOpaqueMaterial(unlitShader, FloorColor);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.allowOcclusionWhenDynamic = false;
    }

    /// <summary>
    /// Tiles the zone with uninset cell quads, so together they cover it edge to edge at
    /// FloorHeight.
    /// </summary>
    private Mesh BuildFloorMesh(float2 origin, float2 size, int2 gridSize)
    {
        float2 cellSize = size / gridSize;
        int cellCount = gridSize.x * gridSize.y;
        var vertices = new List<Vector3>(cellCount * 4);
        var triangles = new List<int>(cellCount * 6);
        for (int r = 0; r < gridSize.y; r++)
        {
            for (int c = 0; c < gridSize.x; c++)
            {
                AddFullCellQuad(vertices, triangles, origin + new float2(c, r) * cellSize, cellSize);
            }
        }
        var mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Full (uninset) cell-sized quad at floor height -- used for the per-zone floor mesh.
    // The inset-quad path in AddCellQuad is still used by BuildZoneVisual.
    private static void AddFullCellQuad(List<Vector3> vertices, List<int> triangles, float2 cellOrigin, float2 cellSize)
    {
        float x0 = cellOrigin.x;
        float x1 = cellOrigin.x + cellSize.x;
        float z0 = cellOrigin.y;
        float z1 = cellOrigin.y + cellSize.y;
        int start = vertices.Count;
        vertices.Add(new Vector3(x0, FloorHeight, z0));
        vertices.Add(new Vector3(x0, FloorHeight, z1));
        vertices.Add(new Vector3(x1, FloorHeight, z1));
        vertices.Add(new Vector3(x1, FloorHeight, z0));
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }

    // Glow variant of a zone's base color: the authored color itself is deliberately quiet
    // (alpha 0.08-0.10 over a dark floor), so scale brightness up for the opaque line mesh.
    private static Color GlowVariant(Color baseColor)
    {
        // Alpha is forced to 1 and rgb may exceed 1: the economy colour becomes (1.5, 0, 0.75, 1).
        return new Color(
            baseColor.r * GlowBrightness,
            baseColor.g * GlowBrightness,
            baseColor.b * GlowBrightness,
            1f);
    }

    // Always-visible "this is a big build plot" border: a border frame hugging the zone's
    // outline plus a small cross on each cell-grid intersection so every cell reads as one
    // block rather than adjacent cells blending into a continuous-looking plane.
    private void BuildZoneGridLines(float2 origin, float2 size, int2 gridSize, string namePrefix, Color glowColor)
    {
        GameObject go = new GameObject("ZoneGridLines_" + namePrefix);
        go.transform.SetParent(transform, false);
        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = BuildGridLinesMesh(origin, size, gridSize);
        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = MakeOpaqueMaterial(unlitShader, glowColor);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.allowOcclusionWhenDynamic = false;
    }

    /// <summary>
    /// Places a cross at every grid intersection, outer corners included: a 3x2 grid gets 4 × 3 =
    /// 12 crosses, and those on the edge overlap the border strips.
    /// </summary>
    private Mesh BuildGridLinesMesh(float2 origin, float2 size, int2 gridSize)
    {
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        AddBorderFrame(vertices, triangles, origin, size);
        float2 cellSize = size / gridSize;
        for (int r = 0; r <= gridSize.y; r++)
        {
            for (int c = 0; c <= gridSize.x; c++)
            {
                AddCornerCross(vertices, triangles, origin + new float2(c, r) * cellSize);
            }
        }
        var mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // BorderThickness strip on each of the four sides, hugging the zone's outline.
    private static void AddBorderFrame(List<Vector3> vertices, List<int> triangles, float2 origin, float2 size)
    {
        // The bottom and top strips run the full width and the side strips the full depth, so they
        // overlap at the four corners.
        float x0 = origin.x;
        float x1 = origin.x + size.x;
        float z0 = origin.y;
        float z1 = origin.y + size.y;
        AddFlatQuad(vertices, triangles, x0, z0, x1, z0 + BorderThickness);
        AddFlatQuad(vertices, triangles, x0, z1 - BorderThickness, x1, z1);
        AddFlatQuad(vertices, triangles, x0, z0, x0 + BorderThickness, z1);
        AddFlatQuad(vertices, triangles, x1 - BorderThickness, z0, x1, z1);
    }

    // A plus-shaped mark centered on a cell-grid line intersection: a horizontal bar and a
    // vertical bar, each CrossArmHalfLength wide on each side of the crossing, each
    // CrossArmThickness tall/wide (so the whole cross is 2 bars overlapping at the center).
    private static void AddCornerCross(List<Vector3> vertices, List<int> triangles, float2 center)
    {
        // Each cross is 0.28 long and 0.035 thick on both axes.
        float half = CrossArmThickness * 0.5f;
        AddFlatQuad(vertices, triangles, center.x - CrossArmHalfLength, center.y - half, center.x + CrossArmHalfLength, center.y + half);
        AddFlatQuad(vertices, triangles, center.x - half, center.y - CrossArmHalfLength, center.x + half, center.y + CrossArmHalfLength);
    }

    private static void AddFlatQuad(List<Vector3> vertices, List<int> triangles, float x0, float z0, float x1, float z1)
    {
        // Vertices go (x0,z0), (x0,z1), (x1,z1), (x1,z0), which winds clockwise seen from above,
        // so the quad faces up.
        int start = vertices.Count;
        vertices.Add(new Vector3(x0, GridLineHeight, z0));
        vertices.Add(new Vector3(x0, GridLineHeight, z1));
        vertices.Add(new Vector3(x1, GridLineHeight, z1));
        vertices.Add(new Vector3(x1, GridLineHeight, z0));
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }

    /// <summary>
    /// Draws one flat inset grid per zone of type T. Only team, and optionally slot, filter the
    /// zones, and there is no size check or cell tracking.
    /// </summary>
    private void BuildAllOfType<T>(
        EntityManager em,
        Shader shader,
        Color color,
        string namePrefix,
        TeamID localTeam,
        int localSlot,
        bool matchPlayerSlot,
        Func<T, (TeamID team, int playerSlot, float2 origin, float2 size, int2 gridSize)> select)
        where T : unmanaged, IComponentData
    {
        EntityQuery query = em.CreateEntityQuery(ComponentType.ReadOnly<T>());
        NativeArray<T> all = query.ToComponentDataArray<T>(Allocator.Temp);
        for (int i = 0; i < all.Length; i++)
        {
            var (team, playerSlot, origin, size, gridSize) = select(all[i]);
            // With showAllZones neither filter applies and every zone of the type is drawn.
            if (!showAllZones && team != localTeam) continue;
            if (!showAllZones && matchPlayerSlot && playerSlot != localSlot) continue;
            BuildZoneVisual(team, playerSlot, origin, size, gridSize, shader, color, namePrefix);
        }
        all.Dispose();
    }

    /// <summary>
    /// One transparent object per zone, named by kind, team and slot.
    /// </summary>
    private void BuildZoneVisual(TeamID team, int playerSlot, float2 origin, float2 size, int2 gridSize, Shader shader, Color color, string namePrefix)
    {
        GameObject go = new GameObject($"ZoneGrid_{namePrefix}_Team{team}_Slot{playerSlot}");
        go.transform.SetParent(transform, false);

        MeshFilter mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = BuildGridMesh(origin, size, gridSize);

        MeshRenderer mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = MakeTransparentMaterial(shader, color);
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
        mr.allowOcclusionWhenDynamic = false;
    }

    /// <summary>
    /// Same tiling as BuildFloorMesh, but each quad is inset by CellInset and raised to
    /// GroundHeight.
    /// </summary>
    private Mesh BuildGridMesh(float2 origin, float2 size, int2 gridSize)
    {
        float2 cellSize = size / gridSize;
        int cellCount = gridSize.x * gridSize.y;
        var vertices = new List<Vector3>(cellCount * 4);
        var triangles = new List<int>(cellCount * 6);

        for (int r = 0; r < gridSize.y; r++)
        {
            for (int c = 0; c < gridSize.x; c++)
            {
                AddCellQuad(vertices, triangles, origin + new float2(c, r) * cellSize, cellSize);
            }
        }
        var mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A pad box has a top and four sides (20 vertices, 30 indices) and no bottom face.
    /// </summary>
    private Mesh BuildSingleCellMesh(float2 cellOrigin, float2 cellSize)
    {
        var vertices = new List<Vector3>(20);
        var triangles = new List<int>(30);
        AddCellBox(vertices, triangles, cellOrigin, cellSize);
        var mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void AddCellQuad(List<Vector3> vertices, List<int> triangles, float2 cellOrigin, float2 cellSize)
    {
        float2 innerInset = cellSize * CellInset;
        float x0 = cellOrigin.x + innerInset.x;
        float x1 = cellOrigin.x + cellSize.x - innerInset.x;
        float z0 = cellOrigin.y + innerInset.y;
        float z1 = cellOrigin.y + cellSize.y - innerInset.y;

        int start = vertices.Count;
        vertices.Add(new Vector3(x0, GroundHeight, z0));
        vertices.Add(new Vector3(x0, GroundHeight, z1));
        vertices.Add(new Vector3(x1, GroundHeight, z1));
        vertices.Add(new Vector3(x1, GroundHeight, z0));
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }

    private static void AddCellBox(List<Vector3> v, List<int> tris, float2 cellOrigin, float2 cellSize)
    {
        float2 innerInset = cellSize * CellInset;
        float x0 = cellOrigin.x + innerInset.x;
        float x1 = cellOrigin.x + cellSize.x - innerInset.x;
        float z0 = cellOrigin.y + innerInset.y;
        float z1 = cellOrigin.y + cellSize.y - innerInset.y;
        float bot = GroundHeight;
        // Side quads run from bot to top on each inset edge, wound to face outward.
        float top = GroundHeight + TileThickness; // elevated pad rising from the ground

        AddQuad(v, tris, new Vector3(x0, top, z0), new Vector3(x0, top, z1), new Vector3(x1, top, z1), new Vector3(x1, top, z0));
        AddQuad(v, tris, new Vector3(x0, bot, z0), new Vector3(x0, top, z0), new Vector3(x0, top, z1), new Vector3(x0, bot, z1));
        AddQuad(v, tris, new Vector3(x1, bot, z1), new Vector3(x1, top, z1), new Vector3(x1, top, z0), new Vector3(x1, bot, z0));
        AddQuad(v, tris, new Vector3(x0, bot, z1), new Vector3(x0, top, z1), new Vector3(x1, top, z1), new Vector3(x1, bot, z1));
        AddQuad(v, tris, new Vector3(x1, bot, z0), new Vector3(x1, top, z0), new Vector3(x0, top, z0), new Vector3(x0, bot, z0));
    }

    /// <summary>
    /// Adds a quad as triangles (a, b, c) and (a, c, d), so the corners must be given in winding
    /// order.
    /// </summary>
    private static void AddQuad(List<Vector3> vertices, List<int> triangles, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        int start = vertices.Count;
        vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
        triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
        triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
    }

    /// <summary>
    /// Returns null until unlitShader is assigned, so callers must handle a missing material.
    /// </summary>
    public Material MakeGhostMaterial(Color color)
    {
        if (unlitShader == null) return null;
        return MakeTransparentMaterial(unlitShader, color);
    }

    /// <summary>
    /// Sets up URP's alpha-blended transparent surface through its material properties.
    /// </summary>
    private UnityEngine.Material MakeTransparentMaterial(Shader shader, Color color)
    {
        var mat = new UnityEngine.Material(shader);
        // URP's Lit/Unlit shaders read "_Surface" (0=Opaque, 1=Transparent).
        mat.SetFloat("_Surface", 1f);
        mat.SetFloat("_Blend", 0f);                     // 0 = Alpha blend mode
        mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);  // 5
        mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);  // 10
        mat.SetFloat("_SrcBlendAlpha", (float)UnityEngine.Rendering.BlendMode.One);   // 1
        mat.SetFloat("_DstBlendAlpha", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);  // 10
        // Depth writes are off so overlapping transparent pads don't hide each other, and culling
        // is off so both faces draw.
        mat.SetFloat("_ZWrite", 0f);
        mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        mat.SetColor("_BaseColor", color);
        mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        return mat;
    }

    /// <summary>
    /// Only sets the colour and keeps the shader's default surface settings, which leaves it
    /// opaque.
    /// </summary>
    private UnityEngine.Material MakeOpaqueMaterial(Shader shader, Color color)
    {
        var mat = new UnityEngine.Material(shader);
        mat.SetColor("_BaseColor", color);
        return mat;
    }
}
