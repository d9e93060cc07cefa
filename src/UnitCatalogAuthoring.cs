/*
 * Bakes one catalog entity from authoring data: hand-placed entries come first, then unit
 * definitions parsed from JSON text assets, taken from a manifest or from Resources/Units and
 * sorted by id so every machine assigns the same catalog indices. Each definition adds one
 * UnitCatalogEntry and one UnitStatOverride at the same buffer index, and appends its upgrades
 * (unit-specific, generated stat tiers, flavor) to a UnitUpgradeDef buffer. References between
 * units by id are stored as "wires" during the main loop and resolved only after every entry
 * exists, because a referenced unit may sort later. The ground-weapon reach rule also needs every
 * radius, so it runs after the loop. The static bakeTier field carries the current unit's tier
 * into DotCeiling while that unit's status effects are converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Inspector data read by the nested Baker: hand-authored catalog rows plus an optional manifest
/// that selects the JSON, model, race and upgrade-library assets.
/// </summary>
public class UnitCatalogAuthoring : MonoBehaviour
{
    /// <summary>
    /// One hand-authored catalog row; it is baked with a placeholder stat override (HasOverride
    /// false) and no cost, race or icon key.
    /// </summary>
    [Serializable]
    public struct UnitEntry
    {
        /// <summary>
        /// Converted with Dynamic transform usage and stored as the entry's spawn prefab.
        /// </summary>
        public GameObject prefab;
        /// <summary>
        /// Copied straight into the entry's Tier byte with no range check.
        /// </summary>
        public byte tier;
        /// <summary>
        /// Copied straight into the entry's SlotInTier byte.
        /// </summary>
        public byte slotInTier;
        /// <summary>
        /// Passed through SafeFixedString32, so over-long names are cut and null or empty gives an
        /// empty string.
        /// </summary>
        public string displayName;
    }

    /// <summary>
    /// Baked before any JSON unit, so these rows hold catalog indices 0 to units.Length - 1.
    /// </summary>
    public UnitEntry[] units;

    /// <summary>
    /// Its modelPrefabs, racesFile and upgradeLibraryFiles are read only when unitFiles is
    /// non-empty; otherwise the Resources folders are used.
    /// </summary>
    public UnitContentManifest manifest;

    /// <summary>
    /// Converts a UnitCatalogAuthoring into the catalog buffers; its helpers are static and run in
    /// a fixed order per unit inside Bake.
    /// </summary>
    class Baker : Baker<UnitCatalogAuthoring>
    {
        /// <summary>
        /// Default armor tier costs, indexed by level - 1 for levels 1 to 3; TierCost falls back to
        /// these.
        /// </summary>
        static readonly int[] ArmorTierCosts = { 100, 175, 250 };
        /// <summary>
        /// Default attack tier costs, indexed the same way as the armor table.
        /// </summary>
        static readonly int[] AttackTierCosts = { 100, 175, 250 };
        /// <summary>
        /// Suffixes for generated tier names: level 2 gives "Armor II".
        /// </summary>
        static readonly string[] Roman = { "I", "II", "III" };
        /// <summary>
        /// Static and mutable: Bake sets it to each definition's tier before that unit's effects
        /// are converted, and DotCeiling reads it for the tier ceiling; it keeps its value across
        /// bakes.
        /// </summary>
        static int bakeTier = 1;

        /// <summary>
        /// FNV-1a over the id's UTF-16 code units: the same number in every process, unlike
        /// string.GetHashCode, so lockstep peers bake the same debuff ids.
        /// </summary>
        static int StableHash(string text)
        {
            // FNV-1a offset basis; the per-character prime follows on the next line.
            uint hash = 2166136261;
            // Each 16-bit char is XORed in whole, then the product wraps modulo 2^32 inside
            // unchecked.
            foreach (char c in text) hash = unchecked((hash ^ c) * 16777619);
            // Reinterprets the bits as signed, so the result can be negative; callers take
            // Mathf.Abs after the modulo.
            return unchecked((int)hash);
        }

        /// <summary>
        /// Returns the position of the first race whose id equals the unit's race string, cast to
        /// byte; no match logs a warning and gives 0.
        /// </summary>
        static byte ResolveRace(UnitDefinition def, RaceDef[] races)
        {
            // Linear search; the index found becomes the entry's Race value, so races.json order
            // decides these numbers.
            for (int i = 0; i < races.Length; i++)
            {
                if (races[i].id == def.race) return (byte)i;
            }
            // The warning names the fallback; index 0 is the race returned.
            Debug.LogWarning($"[UnitCatalog] unit id={def.id} race \"{def.race}\" isn't in races.json -- treating it as Earthlings.");
            // Also used when races is empty, since the loop then never runs.
            return 0;
        }

        /// <summary>
        /// Runs in phases: hand entries, asset resolution and dependency registration, parsing and
        /// sorting, one pass per definition that fills entries, overrides and upgrades, sorting the
        /// debuff table, resolving wires, the reach rule, and finally the per-player rows.
        /// Resolution has to follow the main pass because targets are looked up in indexById, which
        /// is complete only then.
        /// </summary>
        public override void Bake(UnitCatalogAuthoring authoring)
        {
            // The catalog is pure data, so the entity gets no transform components.
            var catalogEntity = GetEntity(TransformUsageFlags.None);
            // Catalog rows; every Add here is matched by one Add to statOverrides, so an entry's
            // index also indexes its override.
            var entries = AddBuffer<UnitCatalogEntry>(catalogEntity);
            // Parallel to entries; wires and the reach rule index it with catalog indices.
            var statOverrides = AddBuffer<UnitStatOverride>(catalogEntity);
            // Flat list of every unit's upgrades; each row names its unit through UnitType and its
            // bit through Index.
            var upgrades = AddBuffer<UnitUpgradeDef>(catalogEntity);
            // Filled only at the end, from the sorted list below.
            var debuffSources = AddBuffer<DebuffSource>(catalogEntity);
            // Pairs of (negative innate debuff id, catalog index), gathered per unit and written
            // after sorting.
            var debuffIndexBySourceAndType = new List<(int, byte)>();

            // Hand rows first, in array order, before any JSON unit.
            foreach (var hard in authoring.units)
            {
                // Cost, Race, SpawnOnly and IconKey stay at their defaults for hand rows.
                entries.Add(new UnitCatalogEntry
                {
                    Prefab = GetEntity(hard.prefab, TransformUsageFlags.Dynamic),
                    Tier = hard.tier,
                    SlotInTier = hard.slotInTier,
                    DisplayName = SafeFixedString32(hard.displayName, "hand-authored displayName"),
                });
                // Placeholder that keeps statOverrides aligned with entries; HasOverride false
                // also makes the reach pass skip this row.
                statOverrides.Add(new UnitStatOverride { HasOverride = false });
            }

            // Resolve the data to bake. Without a manifest (or with an empty unit list)
            // every JSON under Resources/Units is used.
            var manifest = authoring.manifest;
            // Needs a manifest with at least one unit file; a manifest whose unitFiles is empty
            // still registers a dependency but the scan falls back to Resources.
            bool fromManifest = manifest != null && manifest.unitFiles != null
                                && manifest.unitFiles.Length > 0;
            // Registered even when the manifest's unit list is empty, so filling it in later
            // triggers a rebake.
            if (manifest != null) DependsOn(manifest);           // edit the asset -> rebake
            // Either the manifest's list, null slots included, or every TextAsset loaded from
            // Resources/Units.
            var jsons = fromManifest
                ? manifest.unitFiles
                : Resources.LoadAll<TextAsset>("Units");
            // Manifest models keyed by GameObject name; a later prefab with the same name replaces
            // the earlier one.
            var modelsByName = new Dictionary<string, GameObject>();
            // Without a manifest this map stays empty and every model comes from UnitModelLookup.
            if (fromManifest && manifest.modelPrefabs != null)
            {
                // Each model is registered as a dependency before it is indexed by name.
                foreach (var candidate in manifest.modelPrefabs)
                {
                    // Empty manifest slots are skipped rather than failing the bake.
                    if (candidate == null) continue;
                    // Registered even if no definition ends up using this model.
                    DependsOn(candidate);                        // a new model -> rebake
                    // Indexed by prefab name, which definitions reference through their model
                    // field.
                    modelsByName[candidate.name] = candidate;
                }
            }
            // The count includes null slots, which are skipped during parsing.
            Debug.Log($"[UnitCatalog] scanning {(fromManifest ? "UnitContentManifest" : "Resources/Units")} "
                      + $"-- found {jsons.Length} JSON file(s)");

            // Parse everything first. The parse order decides each unit's catalog index,
            // so the list is sorted by id below instead of trusting the enumeration order.
            var definitions = new List<UnitDefinition>();
            // Upgrade libraries are dependencies too: editing one rebakes the catalog.
            var upgradeLibs = fromManifest ? manifest.upgradeLibraryFiles : null;
            // Each library is a bake dependency whether or not a unit uses it.
            if (upgradeLibs != null)
                foreach (var lib in upgradeLibs)
                    if (lib != null) DependsOn(lib);
            // Points UpgradeLibrary at these files while definitions parse; an empty array is
            // passed as null, the same as having no libraries.
            UpgradeLibrary.UseFiles(upgradeLibs != null && upgradeLibs.Length > 0 ? upgradeLibs : null);
            // The finally resets UpgradeLibrary.UseFiles to null even when a parse throws.
            try
            {
                // Parse order here is discarded by the sort below, so asset order has no effect on
                // catalog indices.
                foreach (var jsonAsset in jsons)
                {
                    // Nothing is added and no dependency is recorded for an empty slot.
                    if (jsonAsset == null) continue;             // deleted in the Inspector
                    // Registered before parsing, so a file that fails to parse still triggers a
                    // rebake once it is edited.
                    DependsOn(jsonAsset);                        // edit a JSON -> rebake
                    // A definition is kept only when TryParse reports success; this method logs
                    // nothing for a failure.
                    if (UnitDefinitionLoader.TryParse(jsonAsset, out var parsedDef))
                        definitions.Add(parsedDef);
                }
            }
            finally { UpgradeLibrary.UseFiles(null); }
            // Catalog indices, upgrade rows and debuff ids all follow this order, which keeps them
            // identical on every peer.
            definitions.Sort(UnitDefinitionLoader.CompareById);

            // races.json gives each catalog entry its race and the race's shot color;
            // RaceCatalog.All is the fallback when no races file is found.
            var racesFile = fromManifest && manifest.racesFile != null
                ? manifest.racesFile
                : Resources.Load<TextAsset>("Races/races");
            // Only the chosen races asset is a dependency; RaceCatalog.All needs none.
            if (racesFile != null) DependsOn(racesFile);         // edit races.json -> rebake
            // The same array feeds both ResolveRace and RaceShotColor, so both use the same race
            // order.
            var races = racesFile != null
                ? RaceCatalog.Parse(racesFile.text)
                : RaceCatalog.All;

            // Id to catalog index for JSON units; a duplicate id overwrites, so wires resolve to
            // the later-sorted definition.
            var indexById = new Dictionary<string, int>();
            // Each wire list holds the index of the row to patch and what to resolve; seed and
            // on-death wires keep the whole definition for its counts and extra slots.
            var seedWires = new List<(int, UnitDefinition)>();
            // Units whose onDeath names a child unit.
            var ablWires = new List<(int, UnitDefinition)>();
            // Upgrade rows whose spawn-type ability names a unit to spawn, keyed by upgrade buffer
            // index.
            var spawnUnitWires = new List<(int, string)>();
            // Upgrade rows that grant a seed unit, keyed by upgrade buffer index.
            var upSeedWires = new List<(int, string)>();
            // Innate weapons that leave a unit behind.
            var leaveWires = new List<(int, bool, string)>();   // unit, isAir, target id
            // Replacement weapons on upgrades that leave a unit behind.
            var upLeaveWires = new List<(int, bool, string)>(); // upgrade, isAir, target id
            // Innate abilities that spawn a unit.
            var innateSpawnWires = new List<(int, string)>();   // unit, target id
            // Own radius is -1 when the model has no UnitColliderAuthoring; those units are
            // ignored by the reach pass.
            var reachWires = new List<(int, string, float, bool)>(); // unit, id, own radius, flying
            // One pass per sorted definition; a skipped definition leaves no entry, override or
            // upgrades behind.
            foreach (var def in definitions)
            {
                // Must precede ToAura, ToInnateAbility, ToInnateOnHit, ToHeal and the upgrade
                // conversions, since DotCeiling reads this tier.
                bakeTier = def.tier;
                // JSON names the model; the prefab comes from the manifest or from
                // Resources/UnitModels. Units without a model are skipped.
                if (!modelsByName.TryGetValue(def.model, out var model)) model = UnitModelLookup.Find(def.model);
                // A skipped unit is absent from indexById, so any wire naming it fails later with
                // its own warning.
                if (model == null)
                {
                    Debug.LogWarning($"[UnitCatalog] REJECTED missing-model id={def.id} model=\"{def.model}\" -- expected a prefab named {def.model} somewhere under Resources/UnitModels");
                    continue;
                }
                // Found models become dependencies whether they came from the manifest or from
                // UnitModelLookup.
                DependsOn(model);                                // edit the hand-authored variant -> rebake
                // Optional "Muzzle" / "MuzzleAir" markers under the model give the weapon
                // origins; the air weapon falls back to the ground marker.
                bool hasMarker = TryReadMuzzle(model, "Muzzle", out Vector3 muzzleMarker);
                // Reads the optional air marker; the following line copies the ground marker when
                // it is missing.
                bool hasAirMuzzleMarker = TryReadMuzzle(model, "MuzzleAir", out Vector3 airMuzzleMarker);
                // If neither marker exists, both flags stay false and WithMuzzle leaves both
                // weapons as authored.
                if (!hasAirMuzzleMarker) { hasAirMuzzleMarker = hasMarker; airMuzzleMarker = muzzleMarker; }
                // Model-space distances follow the model's scale.
                float ms = def.modelScale > 0.01f ? def.modelScale : 1f;
                // Zero when the race is unknown or has no color, which makes WithRaceColor a no-op
                // for this unit. The scale ms just computed treats any modelScale of 0.01 or less
                // as 1, so an unset scale of 0 bakes as unscaled.
                uint raceShotColor = RaceShotColor(def, races);
                // Cost and other decimals go through fp.FromFloat into fixed point; IconKey reuses
                // the model name.
                entries.Add(new UnitCatalogEntry
                {
                    Prefab = GetEntity(model, TransformUsageFlags.Dynamic),
                    Tier = (byte)def.tier,
                    SlotInTier = (byte)def.slotInTier,
                    DisplayName = SafeFixedString32(def.displayName, $"id={def.id} displayName"),
                    Cost = fp.FromFloat(def.cost),
                    Race = ResolveRace(def, races),
                    SpawnOnly = def.spawnOnly,
                    IconKey = SafeFixedString32(def.model, $"id={def.id} model"),
                });
                // Recorded right after the Add, so entries.Length - 1 is this unit's index; the
                // matching override is added further down.
                indexById[def.id] = entries.Length - 1;

                // Reach rule: every ground weapon must be able to hit the biggest ground
                // unit on the field -- range >= own radius + largest ground radius + gap.
                // Models without a UnitColliderAuthoring record -1 and are left alone.
                bool hasCollider = model.GetComponent<UnitColliderAuthoring>() != null;
                // With a UnitColliderAuthoring but no CapsuleCollider the radius defaults to 0.5;
                // without UnitColliderAuthoring it is -1.
                var capsule = model.GetComponent<CapsuleCollider>();
                // Stores catalog index, id, radius and the flying flag for the two reach passes
                // after the loop.
                reachWires.Add((entries.Length - 1, def.id,
                    hasCollider ? (capsule != null ? capsule.radius : 0.5f) : -1f,
                    def.flight.isFlying));

                // Only a non-empty target id creates a wire; the override's on-death fields are
                // filled when it resolves.
                if (def.onDeath != null && !string.IsNullOrEmpty(def.onDeath.unit))
                    ablWires.Add((entries.Length - 1, def));
                // Seed targets are resolved after the loop, like on-death children.
                if (def.seed != null && !string.IsNullOrEmpty(def.seed.unit))
                    seedWires.Add((entries.Length - 1, def));
                // The innate ability's spawn target is patched into InnateAbility after the loop.
                if (def.ability != null && !string.IsNullOrEmpty(def.ability.spawnUnit))
                    innateSpawnWires.Add((entries.Length - 1, def.ability.spawnUnit));
                // Ground and air weapons each record their own leave target, told apart by the
                // isAir flag.
                if (def.attack.ground != null && !string.IsNullOrEmpty(def.attack.ground.leavesUnit))
                    leaveWires.Add((entries.Length - 1, false, def.attack.ground.leavesUnit));
                // The air weapon's leave target is recorded separately from the ground one.
                if (def.attack.air != null && !string.IsNullOrEmpty(def.attack.air.leavesUnit))
                    leaveWires.Add((entries.Length - 1, true, def.attack.air.leavesUnit));
                // The unit's own stats: thorns, marks, health, defense, weapons and
                // innate effects.
                var innateOverride = new UnitStatOverride
                {
                    HasOverride = true,
                    ThornsDamage = fp.FromFloat(def.thornsDamage),
                    Mark = def.mark != null && def.mark.damage > 0f
                        ? new MarkSource
                        {
                            Damage = fp.FromFloat(def.mark.damage),
                            ExpireDamage = fp.FromFloat(def.mark.expireDamage),
                            Duration = fp.FromFloat(Mathf.Max(0.1f, def.mark.duration)),
                            Interval = fp.FromFloat(Mathf.Max(0f, def.mark.interval)),
                        }
                        : default,
                    PopsMarks = def.popsMarks,
                    Health = new UnitHealth
                    {
                        Max = fp.FromFloat(def.health.max),
                        Current = fp.FromFloat(def.health.max),
                        ShieldMax = fp.FromFloat(def.health.maxShields),
                        // startShields < 0 = spawn with full shields; otherwise the
                        // starting value, capped at max.
                        ShieldCurrent = fp.FromFloat(def.health.startShields < 0f
                            ? def.health.maxShields
                            : Mathf.Min(def.health.startShields, def.health.maxShields)),
                        IsDead = false,
                        HealthRegenDelay = fp.FromFloat(def.health.healthRegenDelay),
                        HealthRegenRate = fp.FromFloat(def.health.healthRegenRate),
                        ShieldRegenDelay = fp.FromFloat(def.health.shieldRegenDelay),
                        ShieldRegenRate = fp.FromFloat(def.health.shieldRegenRate),
                        TimeSinceHealthDamage = fp.zero,
                        TimeSinceShieldDamage = fp.zero,
                    },
                    Defense = new UnitDefense
                    {
                        Armor = fp.FromFloat(def.defense.armor),
                        SightRange = fp.FromFloat(def.defense.sightRange),
                        IsCloaked = def.defense.isCloaked,
                        CanDetect = def.defense.canDetect,
                    },
                    Flight = new UnitFlight
                    {
                        IsFlying = def.flight.isFlying,
                        HitByBoth = def.flight.hitByBoth,
                    },
                    Movement = new MoveSpeed { Value = def.movement.speed },
                    // Muzzle offsets follow the unit's size, so projectiles keep leaving
                    // the weapon on scaled models.
                    Attack = new UnitAttackStats
                    {
                        Ground = ScaleMuzzle(WithRaceColor(WithMuzzle(ToProfile(def.attack.ground), hasMarker, muzzleMarker), raceShotColor), ms),
                        Air    = ScaleMuzzle(WithRaceColor(WithMuzzle(ToProfile(def.attack.air),    hasAirMuzzleMarker, airMuzzleMarker), raceShotColor), ms),
                        AggroRange = fp.FromFloat(def.attack.aggroRange),
                        PreferAir = def.attack.preferAir,
                        AirFirstInRange = def.attack.airFirstInRange,
                        GroundFirstInRange = def.attack.groundFirstInRange,
                    },
                    Tags = ToTags(def.tags, def.id),
                    Heal = ToHeal(def.heal,
                        Mathf.Max(def.attack.ground.targeting.range, def.attack.air.targeting.range),
                        def.id),
                    Untargetable = def.untargetable,
                    Passable = def.passable,
                    // Unscaled units keep the authored bar height; scaled ones scale it
                    // (or the default height when none is set).
                    BarHeight = ms == 1f
                        ? Mathf.Max(0f, def.barHeight)
                        : (def.barHeight > 0f ? def.barHeight : 1.5f) * ms,
                    ModelScale = ms,
                    LifetimeSeconds = fp.FromFloat(Mathf.Max(0f, def.lifetimeSeconds)),
                    Aura = ToAura(def.aura, def.id),
                    InnateAbility = ToInnateAbility(def.ability, def.id),
                    InnateOnHit = ToInnateOnHit(def.onHitEffects, def.id),
                    Siege = def.siege != null && def.siege.deploySeconds > 0f
                        ? new SiegeProfile
                        {
                            DeployTime = fp.FromFloat(def.siege.deploySeconds),
                            PackTime = fp.FromFloat(Mathf.Max(0f, def.siege.packSeconds)),
                        }
                        : default,
                };
                // Keeps statOverrides aligned: this unit's override lands at catalogIndex.
                statOverrides.Add(innateOverride);

                // The same value as entries.Length - 1; every upgrade row below stores it as
                // UnitType.
                int catalogIndex = entries.Length - 1;
                // Debuff ids of the unit's own aura, innate ability, innate on-hit and heal.
                int unitDebuffKey = Mathf.Abs(StableHash(def.id) % 100000);
                // Four innate source ids per unit, offset by 0, 200000, 300000 and 400000 to match
                // ToAura, ToInnateAbility, ToInnateOnHit and ToHeal; a key of 1234 gives -1235,
                // -201235, -301235 and -401235. Keys stay below 100000, so the ranges never
                // overlap, and the +1 keeps them below zero, apart from the non-negative ids used
                // by upgrade rows.
                debuffIndexBySourceAndType.Add((-(unitDebuffKey + 1), (byte)catalogIndex));
                // Innate ability source, matching ToInnateAbility.
                debuffIndexBySourceAndType.Add((-(200000 + unitDebuffKey + 1), (byte)catalogIndex));
                // Innate on-hit source, matching ToInnateOnHit.
                debuffIndexBySourceAndType.Add((-(300000 + unitDebuffKey + 1), (byte)catalogIndex));
                // Heal beam source, matching ToHeal.
                debuffIndexBySourceAndType.Add((-(400000 + unitDebuffKey + 1), (byte)catalogIndex));

                // Unit upgrades: the unit-specific ones first, then the generated stat
                // tiers, then the flavor upgrades.
                var upgradeList = new List<UpgradeDef>();
                // Non-flavor upgrades first, in JSON order, so their list positions double as
                // default card slots.
                if (def.upgrades != null)
                    foreach (var upgrade in def.upgrades)
                        if (!IsFlavorDef(upgrade)) upgradeList.Add(upgrade);
                // Rows 0 to specificCount - 1 are the unit-specific upgrades.
                int specificCount = upgradeList.Count;
                // Stat tiers are generated only for units that are not spawn-only and below tier
                // 3; shields count only when there is a maximum and startShields is not zero.
                if (!def.spawnOnly && def.tier < 3)
                    AddStatTiers(upgradeList,
                        def.health.maxShields > 0f && def.health.startShields != 0f
                            ? true : false,
                        def);
                // Three rows per stat line, so this is 0, 3, 6, 9 or 12.
                int statTierCount = upgradeList.Count - specificCount;
                // Every row from here on counts as flavor; the isFlavor test in the loop relies on
                // this boundary.
                int flavorStart = upgradeList.Count;
                // Slots 0 to 2 are the only ones left for unit-specific upgrades, since the tiers
                // take slots 3 to 6.
                if (specificCount > 3)
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} has {specificCount} unit-specific upgrades " +
                                     $"-- only the first {3} fit in card slots 0-2, before the Armor/Attack/Shields slots (3-5).");
                // Flavor upgrades are appended last, still in JSON order.
                if (def.upgrades != null)
                    foreach (var upgrade in def.upgrades)
                        if (IsFlavorDef(upgrade)) upgradeList.Add(upgrade);
                // Flavor rows run from flavorStart to the end of the list.
                int flavorCount = upgradeList.Count - flavorStart;
                // The slot formula below gives flavor the last flavorCount slots, so three or more
                // push into slots meant for other buttons.
                if (flavorCount > 2)
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} has {flavorCount} flavor upgrades " +
                                     $"-- Unit Flavor is a PAIR (2). Only the last 2 command-card slots are reserved for it.");
                // Each three-row stat line is one button; 2 specific upgrades, the armor, attack
                // and health lines and 2 flavor upgrades give 2 + 9 / 3 + 2 = 7 buttons.
                int buttonCount = specificCount + statTierCount / 3 + flavorCount;
                // Only a warning: all rows are still baked.
                if (buttonCount > 9)
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} has {buttonCount} upgrade buttons " +
                                     $"-- the command card only has {9} slots, the extras can't be bought from the UI.");
                // Upgrade rows past this cap are not baked at all.
                int count = upgradeList.Count;
                // Index u becomes a bit in the owned-upgrades mask, so 32 rows is the limit.
                if (count > 32)
                {
                    // Rows past the first 32 are dropped from baking, including any flavor rows at
                    // the end.
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} defines {count} upgrades " +
                                     $"-- only the first {32} are used (one bit each in a player's owned-upgrades mask).");
                    // Truncation drops the tail, which is where flavor rows sit.
                    count = 32;
                }
                // Counts upgrades that carry an on-hit payload; all flavor upgrades together count
                // once.
                int statusSetsUsed = 0;
                // Set by the first flavor upgrade with an on-hit payload so later flavor ones add
                // nothing.
                bool flavorUnlockWired = false;
                // Upgrade u becomes buffer row upgrades.Length at the moment it is added, and
                // Index u within its unit.
                for (int u = 0; u < count; u++)
                {
                    var up = upgradeList[u];
                    // Flavor is decided by list position, not by re-testing the definition.
                    bool isFlavor = u >= flavorStart;
                    // Flavor rows take the last flavorCount of 9 slots, so two flavors get slots 7
                    // and 8; other rows use cardSlot when it is 0 or more, else their list
                    // position. A negative result is clamped to 0 when stored.
                    int slot = isFlavor ? (9 - flavorCount + (u - flavorStart))
                             : (up.cardSlot >= 0 ? up.cardSlot : u);
                    // Prefix for every warning raised while converting this upgrade.
                    string ctx = $"unit {def.id} upgrade \"{up.name}\"";
                    // Generated tiers carry tierGroup 1 to 4, so only rows with tierGroup 0 reach
                    // the validator.
                    if (up.tierGroup == 0) // generated stat tiers skip validation
                        UpgradeValidator.Validate(def, up, ctx);
                    // The buffer index this row is about to receive; every payload on the upgrade
                    // uses it as its non-negative debuff id.
                    int debuffSourceIndex = upgrades.Length;
                    // Returns the default ability when the type is missing or None; the id below
                    // is assigned either way.
                    var ability = ToAbility(up.ability, ctx);
                    // Written after conversion because ToAbility builds its effect without a
                    // source id.
                    ability.Effect.DebuffId = debuffSourceIndex;
                    // Recorded by buffer index, so the seed unit is patched into this exact row
                    // later.
                    if (up.seed != null && !string.IsNullOrEmpty(up.seed.unit))
                        upSeedWires.Add((upgrades.Length, up.seed.unit));
                    // Only these four ability types take a spawn target; other types keep
                    // SpawnUnit unset.
                    if (ability.Type == AbilityType.SpawnBehind || ability.Type == AbilityType.ThrowSpawn || ability.Type == AbilityType.LobSpawn || ability.Type == AbilityType.BombRun)
                        spawnUnitWires.Add((upgrades.Length, up.ability.spawnUnit));
                    // A replacement weapon's leave target counts only when that weapon can attack.
                    if (up.groundWeapon != null && up.groundWeapon.canAttack && !string.IsNullOrEmpty(up.groundWeapon.leavesUnit))
                        upLeaveWires.Add((upgrades.Length, false, up.groundWeapon.leavesUnit));
                    // The air replacement weapon is recorded separately, keyed by the same row
                    // index.
                    if (up.airWeapon != null && up.airWeapon.canAttack && !string.IsNullOrEmpty(up.airWeapon.leavesUnit))
                        upLeaveWires.Add((upgrades.Length, true, up.airWeapon.leavesUnit));
                    // Type1 is set only when at least one valid effect was stored, which the check
                    // below uses.
                    var onHitAura = ToEffectApplication(up.onHitEffects, ctx);
                    onHitAura.DebuffId = debuffSourceIndex;
                    // A zero Type1 means the payload is empty and uses no effect set.
                    if ((byte)onHitAura.Type1 != 0)
                    {
                        // Each non-flavor payload counts on its own.
                        if (!isFlavor) ++statusSetsUsed;
                        else if (!flavorUnlockWired)
                        {
                            // Flavor payloads count once in total, whatever their number.
                            ++statusSetsUsed;
                            // Blocks later flavor upgrades from counting again.
                            flavorUnlockWired = true;
                        }
                    }
                    // Each payload below gets its own context suffix for warnings but shares this
                    // row's debuff id.
                    var auraAdd = ToEffectApplication(up.auraEffects, ctx + " auraEffects");
                    // The aura payload is tagged with the same source id as the on-hit payload.
                    auraAdd.DebuffId = debuffSourceIndex;
                    // A missing heal block gives an empty payload through the null check in
                    // ToEffectApplication.
                    var healTargetEffect = ToEffectApplication(up.heal != null ? up.heal.targetEffects : null,
                        ctx + " heal.targetEffects");
                    // Tagged with this row's id like the other payloads.
                    healTargetEffect.DebuffId = debuffSourceIndex;
                    // Thorns payload for this upgrade row.
                    var thornsAdd = ToEffectApplication(up.thornsEffects, ctx + " thornsEffects");
                    thornsAdd.DebuffId = debuffSourceIndex;
                    // Effects for units spawned on death, converted only when onDeath exists.
                    var childOnHit = ToEffectApplication(up.onDeath != null ? up.onDeath.childOnHitEffects : null,
                        ctx + " childOnHit");
                    // Tagged with the parent upgrade's id, not a separate source.
                    childOnHit.DebuffId = debuffSourceIndex;
                    // Multipliers stored as 0 or negative become 1, so unset fields change
                    // nothing; percent fields are divided by 100, so moveSpeedPct 15 becomes 0.15;
                    // counts are clamped to 0 to 8 (heal bounces 0 to 4) and bounce range is at
                    // least 0.5 when bounces exist. Replacement weapons get the muzzle marker and
                    // race color like innate ones. Only flavor rows parse an ability color,
                    // preferring the upgrade's color over the ability's.
                    upgrades.Add(new UnitUpgradeDef
                    {
                        UnitType = (byte)catalogIndex,
                        Index = (byte)u,
                        Name = SafeFixedString32(up.name, $"unit {def.id} upgrade #{u} name"),
                        Cost = fp.FromFloat(up.cost),
                        Ground = ToModifiers(up.ground, ctx + " ground"),
                        Air = ToModifiers(up.air, ctx + " air"),
                        Ability = ability,
                        AbilityColorRgb = isFlavor
                            ? ParseColor(!string.IsNullOrEmpty(up.color) ? up.color : up.ability.color, ctx)
                            : 0,
                        OnHit = onHitAura,
                        OnHitReplaces = up.onHitReplaces,
                        OnHitAirOnly = up.onHitAirOnly,
                        OnDeathCountAdd = (byte)Mathf.Clamp(up.onDeath != null ? up.onDeath.countAdd : 0, 0, 8),
                        OnDeathLaunchRange = fp.FromFloat(up.onDeath != null ? Mathf.Max(0f, up.onDeath.launchRange) : 0f),
                        OnDeathLaunchBehind = fp.FromFloat(up.onDeath != null ? up.onDeath.launchBehind : 0f),
                        OnDeathChildHealthMult = fp.FromFloat(up.onDeath != null && up.onDeath.childHealthMult > 0f ? up.onDeath.childHealthMult : 1f),
                        OnDeathChildOnHit = childOnHit,
                        MoveSpeedPct = fp.FromFloat(up.moveSpeedPct / 100f),
                        HealthRegenMult = fp.FromFloat(up.healthRegenMult > 0f ? up.healthRegenMult : 1f),
                        HealExtraTargets = (byte)Mathf.Clamp(up.heal != null ? up.heal.extraTargets : 0, 0, 8),
                        HealRateMult = fp.FromFloat(up.heal != null && up.heal.rateMult > 0f ? up.heal.rateMult : 1f),
                        HealSelfCostReduction = fp.FromFloat(up.heal != null
                            ? Mathf.Clamp(up.heal.selfCostReductionPct, 0f, 100f) / 100f : 0f),
                        HealContinueWhenAttacked = up.heal != null && up.heal.continueWhenAttacked,
                        HealTargetEffect = healTargetEffect,
                        HealSelfCostMult = fp.FromFloat(up.heal != null && up.heal.selfCostMult > 0f ? up.heal.selfCostMult : 1f),
                        HealFloorFraction = fp.FromFloat(up.heal != null ? Mathf.Clamp01(up.heal.floorFraction) : 0f),
                        HealBounces = (byte)Mathf.Clamp(up.heal != null ? up.heal.bounces : 0, 0, 4),
                        HealBounceRange = fp.FromFloat(up.heal != null && up.heal.bounces > 0 ? Mathf.Max(0.5f, up.heal.bounceRange) : 0f),
                        AbilityCooldownMult = fp.FromFloat(up.abilityCooldownMult > 0f ? up.abilityCooldownMult : 1f),
                        LandingDamage = fp.FromFloat(Mathf.Max(0f, up.landingDamage)),
                        LandingRadius = fp.FromFloat(Mathf.Max(0f, up.landingRadius)),
                        ShieldMult = fp.FromFloat(up.shieldMult > 0f ? up.shieldMult : 1f),
                        ShieldRegenAdd = fp.FromFloat(up.shieldRegenAdd),
                        ShieldRegenMult = fp.FromFloat(up.shieldRegenMult > 0f ? up.shieldRegenMult : 1f),
                        HealthFractionAdd = fp.FromFloat(up.healthPctAdd / 100f),
                        ThornsDamageAdd = fp.FromFloat(up.thornsDamageAdd),
                        ThornsMelee = up.thornsMelee,
                        GrantsSeed = up.seed != null && !string.IsNullOrEmpty(up.seed.unit),
                        SeedCount = (byte)Mathf.Clamp(up.seed != null ? up.seed.count : 0, 0, 8),
                        SeedDuration = fp.FromFloat(up.seed != null ? Mathf.Max(0.1f, up.seed.duration) : 0f),
                        ShieldFractionAdd = fp.FromFloat(up.shieldPctAdd / 100f),
                        GrantsDetection = up.grantsDetection,
                        GrantsCloak = up.cloaked,
                        Thorns = thornsAdd,
                        DotTakenMult = fp.FromFloat(up.dotTakenMult > 0f ? up.dotTakenMult : 1f),
                        HealingTakenMult = fp.FromFloat(up.healingTakenMult > 0f ? up.healingTakenMult : 1f),
                        HealthRegenAlways = up.healthRegenAlways,
                        ShieldRegenAlways = up.shieldRegenAlways,
                        CopyFrom = CopySide(up.copyWeapon != null ? up.copyWeapon.from : ""),
                        CopyTo = CopySide(up.copyWeapon != null ? up.copyWeapon.to : ""),
                        CopyRange = fp.FromFloat(up.copyWeapon != null ? Mathf.Max(0f, up.copyWeapon.range) : 0f),
                        CopySpeed = fp.FromFloat(up.copyWeapon != null ? Mathf.Max(0f, up.copyWeapon.speed) : 0f),
                        CopySingle = up.copyWeapon != null && up.copyWeapon.single,
                        HasGroundReplace = up.groundWeapon != null && up.groundWeapon.canAttack,
                        GroundReplace = up.groundWeapon != null && up.groundWeapon.canAttack
                            ? WithRaceColor(WithMuzzle(ToProfile(up.groundWeapon), hasMarker, muzzleMarker), raceShotColor) : default,
                        HasAirReplace = up.airWeapon != null && up.airWeapon.canAttack,
                        AirReplace = up.airWeapon != null && up.airWeapon.canAttack
                            ? WithRaceColor(WithMuzzle(ToProfile(up.airWeapon), hasAirMuzzleMarker, airMuzzleMarker), raceShotColor) : default,
                        HealthMult = fp.FromFloat(up.healthMult > 0f ? up.healthMult : 1f),
                        ArmorAdd = fp.FromFloat(up.armorAdd),
                        AbilityDurationAdd = fp.FromFloat(up.abilityDurationAdd),
                        AbilityRangePct = fp.FromFloat(up.abilityRangePct / 100f),
                        MarkDamageAdd = fp.FromFloat(up.markDamageAdd),
                        GrantsMark = up.grantsMark != null && up.grantsMark.damage > 0f
                            ? new MarkSource
                            {
                                Damage = fp.FromFloat(up.grantsMark.damage),
                                ExpireDamage = fp.FromFloat(up.grantsMark.expireDamage),
                                Duration = fp.FromFloat(Mathf.Max(0.1f, up.grantsMark.duration)),
                                Interval = fp.FromFloat(Mathf.Max(0f, up.grantsMark.interval)),
                            }
                            : default,
                        GrantsPopping = up.grantsPopping,
                        SiegeDeployMult = fp.FromFloat(up.siegeDeployMult > 0f ? up.siegeDeployMult : 1f),
                        GrantsSiege = up.grantsSiege != null && up.grantsSiege.deploySeconds > 0f
                            ? new SiegeProfile
                            {
                                DeployTime = fp.FromFloat(up.grantsSiege.deploySeconds),
                                PackTime = fp.FromFloat(Mathf.Max(0f, up.grantsSiege.packSeconds)),
                            }
                            : default,
                        AbilityMagnitudeAdd = fp.FromFloat(up.abilityMagnitudeAdd),
                        AbilityEffectPctAdd = fp.FromFloat(up.abilityEffectPctAdd / 100f),
                        OnHitMagnitudeMult = fp.FromFloat(up.onHitMagnitudeMult > 0f ? up.onHitMagnitudeMult : 1f),
                        OnHitDurationAdd = fp.FromFloat(up.onHitDurationAdd),
                        AuraRadiusMult = fp.FromFloat(up.auraRadiusMult > 0f ? up.auraRadiusMult : 1f),
                        AuraDuration = fp.FromFloat(Mathf.Max(0f, up.auraDuration)),
                        AuraAddEffect = auraAdd,
                        IsFlavor = isFlavor,
                        CardSlot = (byte)Mathf.Clamp(slot, 0, 255),
                        TierGroup = (byte)Mathf.Clamp(up.tierGroup, 0, 255),
                        TierLevel = (byte)Mathf.Clamp(up.tierLevel, 0, 255),
                    });
                }
                // Counts upgrades, not effects; the warning reports merging into one payload with
                // two slots.
                if (statusSetsUsed > 2)
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} has {statusSetsUsed} on-hit-effect-granting upgrades " +
                                     $"-- their effects are merged into ONE payload with 2 effect slots, so at most 2 " +
                                     $"distinct effects can be active at once (extras are dropped).");
                // Count here is after the 32-row cap.
                Debug.Log($"[UnitCatalog] added id={def.id} displayName=\"{def.displayName}\" tier={def.tier} " +
                          $"slot={def.slotInTier} catalogIndex={catalogIndex} upgrades={count}");
            }

            // Ascending by debuff id, so the most negative (heal) ids come first and ids equal
            // across units stay in insertion order.
            debuffIndexBySourceAndType.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // Each pair becomes one row mapping a negative innate id to its catalog index.
            foreach (var source in debuffIndexBySourceAndType)
                debuffSources.Add(new DebuffSource { DebuffId = source.Item1, UnitType = source.Item2 });

            // --- Unit wiring (after every entry exists; spawnUnit resolves by id) -------
            foreach (var (unitIndex, def) in ablWires)
            {
                // Resolved through indexById, so the target may sort anywhere in the catalog.
                if (!indexById.TryGetValue(def.onDeath.unit, out int childIndex))
                {
                    // The override keeps OnDeathHasUnit false for this unit.
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} onDeath unit \"{def.onDeath.unit}\" doesn't exist " +
                                     $"-- it will leave nothing behind.");
                    continue;
                }
                // The override is a struct copy; it is written back at the end of the iteration.
                var ov = statOverrides[unitIndex];
                ov.OnDeathUnit = (byte)childIndex;
                // Count is clamped to 0 to 8 before the byte cast.
                ov.OnDeathCount = (byte)Mathf.Clamp(def.onDeath.count, 0, 8);
                // Set only once the child id has resolved.
                ov.OnDeathHasUnit = true;
                // Spread is taken as written, with no clamp.
                ov.OnDeathSpread = fp.FromFloat(def.onDeath.spread);
                // Up to two additional kinds of unit left behind on death.
                if (def.onDeathAlso != null)
                    for (int slot = 0; slot < def.onDeathAlso.Length && slot < 2; slot++)
                    {
                        // Only the first two onDeathAlso entries are read; slot 0 fills the second
                        // unit and slot 1 the third.
                        var extra = def.onDeathAlso[slot];
                        // A blank entry leaves its slot at the defaults.
                        if (extra == null || string.IsNullOrEmpty(extra.unit)) continue;
                        // An unknown id only skips its own slot; the main on-death unit is still
                        // set.
                        if (!indexById.TryGetValue(extra.unit, out int extraIndex))
                        {
                            Debug.LogWarning($"[UnitCatalog] unit id={def.id} onDeathAlso unit \"{extra.unit}\" doesn't exist " +
                                             $"-- it will leave nothing of that kind.");
                            continue;
                        }
                        // Clamped to 0 to 8 like the main count.
                        byte extraCount = (byte)Mathf.Clamp(extra.count, 0, 8);
                        // Slot 0 fills OnDeathUnit2 and OnDeathCount2; slot 1 fills the third
                        // pair.
                        if (slot == 0) { ov.OnDeathUnit2 = (byte)extraIndex; ov.OnDeathCount2 = extraCount; }
                        else { ov.OnDeathUnit3 = (byte)extraIndex; ov.OnDeathCount3 = extraCount; }
                    }
                // Writes the modified copy back so the buffer holds the changes.
                statOverrides[unitIndex] = ov;
            }
            // Fills the innate seed fields of each recorded unit's override.
            foreach (var (unitIndex, def) in seedWires)
            {
                // On failure the override's seed fields stay at defaults.
                if (!indexById.TryGetValue(def.seed.unit, out int seedIndex))
                {
                    Debug.LogWarning($"[UnitCatalog] unit id={def.id} seed unit \"{def.seed.unit}\" doesn't exist " +
                                     $"-- its seeds will do nothing.");
                    continue;
                }
                // Copy-modify-write, like the on-death wires.
                var ov = statOverrides[unitIndex];
                ov.SeedUnit = (byte)seedIndex;
                // Count clamped to 0 to 8.
                ov.SeedCount = (byte)Mathf.Clamp(def.seed.count, 0, 8);
                // Duration floored at 0.1 seconds.
                ov.SeedDuration = fp.FromFloat(Mathf.Max(0.1f, def.seed.duration));
                // Stores the updated copy back into the buffer.
                statOverrides[unitIndex] = ov;
            }

            // Reach rule, part 2 -- with every radius collected, raise the ground weapons
            // that can't reach across the largest ground radius on the field.
            float maxGroundRadius = 0f;
            // Flying units and units without a collider (radius -1) never raise the maximum, which
            // starts at 0.
            foreach (var (_, _, r, flying) in reachWires)
                if (!flying && r > maxGroundRadius) maxGroundRadius = r;
            // Extra margin added on top of both radii.
            const float reachGap = 0.15f;
            // Second pass over the same list, now that the largest ground radius is known.
            foreach (var (unitIndex, unitId, attackerRadius, attackerFlying) in reachWires)
            {
                // Flying attackers and models without UnitColliderAuthoring are left alone.
                if (attackerFlying || attackerRadius < 0f) continue;
                // Read from the same index recorded in reachWires.
                var ov = statOverrides[unitIndex];
                // Hand-authored rows have no weapon data to raise.
                if (!ov.HasOverride) continue;
                // A radius of 0.5 with a largest ground radius of 1.2 needs 0.5 + 1.2 + 0.15 =
                // 1.85.
                fp needed = fp.FromFloat(attackerRadius + maxGroundRadius + reachGap);
                var g = ov.Attack.Ground;
                // Only ground weapons that can attack and fall short are raised; longer ones keep
                // their range.
                if (g.CanAttack && g.Range < needed)
                {
                    // Reports the old and new range so the JSON can be adjusted.
                    Debug.LogWarning($"[UnitCatalog] reach rule: {unitId}'s ground weapon range {g.Range.ToFloat():0.00} " +
                                     $"is shorter than own radius {attackerRadius:0.00} + largest ground radius " +
                                     $"{maxGroundRadius:0.00} + {reachGap:0.00} -- raised to {needed.ToFloat():0.00} so it " +
                                     $"can always reach the biggest units.");
                    // Only the innate ground weapon changes; upgrade replacement weapons keep
                    // their authored range.
                    g.Range = needed;
                    ov.Attack.Ground = g;
                    // The override is written back only when the range changed.
                    statOverrides[unitIndex] = ov;
                }
            }
            // Upgrade spawn abilities resolve by id; a bogus target turns the ability off.
            foreach (var (sourceIndex, spawnId) in spawnUnitWires)
            {
                // Indexed by the upgrade buffer row recorded in the main loop.
                var up = upgrades[sourceIndex];
                // The id must belong to a JSON unit that was baked.
                if (!indexById.TryGetValue(spawnId, out int spawnIdx))
                {
                    Debug.LogWarning($"[UnitCatalog] ability spawnUnit \"{spawnId}\" doesn't exist " +
                                     $"-- that ability will spawn nothing.");
                    // Disables the whole ability rather than leaving a spawn with no valid target.
                    up.Ability.Type = AbilityType.None;
                }
                else up.Ability.SpawnUnit = (byte)spawnIdx;
                // Writes back either the disabled or the resolved ability.
                upgrades[sourceIndex] = up;
            }
            // Patches innate weapons; the flag picks the air or ground profile.
            foreach (var (catalogIndex, isAir, target) in leaveWires)
            {
                // Copy of the override that the weapon belongs to.
                var ov = statOverrides[catalogIndex];
                // On failure the copy is written back unchanged.
                if (!indexById.TryGetValue(target, out int targetIndex))
                {
                    Debug.LogWarning($"[UnitCatalog] weapon leavesUnit \"{target}\" doesn't exist " +
                                     $"-- that weapon will leave nothing.");
                }
                else if (isAir) ov.Attack.Air.LeaveUnitPlusOne = (byte)(targetIndex + 1);
                else ov.Attack.Ground.LeaveUnitPlusOne = (byte)(targetIndex + 1);
                statOverrides[catalogIndex] = ov;
            }
            // Same patch for replacement weapons on upgrade rows.
            foreach (var (upgradeIndex, isAir, target) in upLeaveWires)
            {
                // Copy of the upgrade row that holds the replacement weapon.
                var up = upgrades[upgradeIndex];
                // A failed lookup leaves LeaveUnitPlusOne at 0.
                if (!indexById.TryGetValue(target, out int targetIndex))
                {
                    Debug.LogWarning($"[UnitCatalog] upgrade weapon leavesUnit \"{target}\" doesn't exist " +
                                     $"-- that weapon will leave nothing.");
                }
                else if (isAir) up.AirReplace.LeaveUnitPlusOne = (byte)(targetIndex + 1);
                else up.GroundReplace.LeaveUnitPlusOne = (byte)(targetIndex + 1);
                // Written back whether or not the lookup succeeded.
                upgrades[upgradeIndex] = up;
            }
            // Innate abilities use the same rule as upgrade spawn abilities: an unknown target
            // disables the ability.
            foreach (var (catalogIndex, target) in innateSpawnWires)
            {
                // Copy of the unit's override, written back below.
                var ov = statOverrides[catalogIndex];
                if (!indexById.TryGetValue(target, out int targetIndex))
                {
                    Debug.LogWarning($"[UnitCatalog] unit ability spawnUnit \"{target}\" doesn't exist " +
                                     $"-- that ability will spawn nothing.");
                    // Sets the ability type to None when the target is missing.
                    ov.InnateAbility.Type = AbilityType.None;
                }
                else ov.InnateAbility.SpawnUnit = (byte)targetIndex;
                // Stores the updated override.
                statOverrides[catalogIndex] = ov;
            }
            // Upgrade seeds: an unknown target clears GrantsSeed so the upgrade plants nothing.
            foreach (var (upgradeIndex, seedId) in upSeedWires)
            {
                // Copy of the upgrade row being patched.
                var up = upgrades[upgradeIndex];
                if (!indexById.TryGetValue(seedId, out int seedIndex))
                {
                    Debug.LogWarning($"[UnitCatalog] upgrade seed unit \"{seedId}\" doesn't exist " +
                                     $"-- that upgrade will plant nothing.");
                    // GrantsSeed was set from the definition alone, so it is cleared here when the
                    // target is missing.
                    up.GrantsSeed = false;
                }
                else up.SeedUnit = (byte)seedIndex;
                // Stores the patched row.
                upgrades[upgradeIndex] = up;
            }

            // Per-player upgrade state: six rows per catalog entry.
            var pUpgrades = AddBuffer<PlayerUnitUpgrades>(catalogEntity);
            // Counted after every entry exists, so hand and JSON rows both get six zeroed rows; 20
            // entries give 120.
            int upgradeRows = 6 * entries.Length;
            for (int i = 0; i < upgradeRows; i++)
                pUpgrades.Add(new PlayerUnitUpgrades());
        }

        /// <summary>
        /// Returns the default (no aura) when the definition is missing or its radius is 0 or less.
        /// </summary>
        static AuraZone ToAura(AuraDef def, string unitId)
        {
            // Skipped auras also skip effect conversion, so no warnings come from their effects.
            if (def == null || def.radius <= 0f) return default;
            // Effects are converted while bakeTier holds this unit's tier.
            var effect = ToEffectApplication(def.effects, $"unit {unitId} aura");
            // Same id as the first pair Bake records for this unit.
            effect.DebuffId = -(Mathf.Abs(StableHash(unitId) % 100000) + 1);
            // PulseTicks is pulseSeconds times 60, rounded and at least 1, so 0.5 s gives 30 and
            // 0.001 s gives 1; 0 or less means no pulse. Enemies is true only for the word
            // "Enemies" in any case, and box half-sizes below zero become 0.
            return new AuraZone
            {
                Radius = fp.FromFloat(def.radius),
                Effect = effect,
                BoxHalfX = fp.FromFloat(Mathf.Max(0f, def.boxHalfX)),
                BoxHalfZ = fp.FromFloat(Mathf.Max(0f, def.boxHalfZ)),
                CreepColor = string.IsNullOrEmpty(def.creepColor) ? 0 : ParseColor(def.creepColor, $"unit {unitId} aura creepColor"),
                Enemies = string.Equals(def.targeting, "Enemies", StringComparison.OrdinalIgnoreCase),
                PulseTicks = def.pulseSeconds > 0f ? Mathf.Max(1, Mathf.RoundToInt(def.pulseSeconds * 60f)) : 0,
            };
        }

        // Missing or non-positive tier costs fall back to the canonical 100/175/250 ramp.
        static int TierCost(int[] own, int[] fallback, int level)
        {
            // Falls back one level at a time: own costs {120, 0} give 120 for level 1, 175 for
            // level 2 (entry is 0) and 250 for level 3 (array too short).
            if (own == null || own.Length < level || own[level - 1] <= 0) return fallback[level - 1];
            // Level is 1-based, so level 1 reads index 0.
            return own[level - 1];
        }
        // An empty statUpgrades list keeps every line; otherwise only the named lines get
        // tiers (case-insensitive -- "Shields" and "shields" both mean the shield line).
        static bool WantsStatLine(UnitDefinition def, string line)
        {
            // A missing or empty list enables every stat line.
            if (def.statUpgrades == null || def.statUpgrades.Length == 0) return true;
            // The first case-insensitive match enables the line.
            foreach (var wanted in def.statUpgrades)
                if (string.Equals(wanted, line, StringComparison.OrdinalIgnoreCase)) return true;
            // Named lines that don't match any listed entry get no tiers.
            return false;
        }

        // What one attack tier adds.
        static float AttackStep(UnitDefinition def) =>
            def.attackStep > 0f ? def.attackStep : 1f;

        /// <summary>
        /// Default shield tier costs, used when the unit sets none.
        /// </summary>
        static readonly int[] ShieldTierCosts = { 100, 175, 250 };
        /// <summary>
        /// Default health tier costs; health first borrows the unit's armor costs before using
        /// these.
        /// </summary>
        static readonly int[] HealthTierCosts = { 100, 175, 250 };

        /// <summary>
        /// Appends three rows per enabled line in the order armor, attack, health, shields; their
        /// tierGroup values are 1, 2, 4, 3 and their card slots 3, 4, 6, 5, so list order and slot
        /// order differ for health and shields.
        /// </summary>
        static void AddStatTiers(List<UpgradeDef> list, bool hasShields, UnitDefinition def)
        {
            // Each armor level adds 1 armor; three bought levels add 3.
            if (WantsStatLine(def, "armor"))
                for (int level = 1; level <= 3; level++)
                    list.Add(new UpgradeDef
                    {
                        id = $"armor_{level}",
                        name = $"Armor {Roman[level - 1]}",
                        cost = TierCost(def.armorTierCosts, ArmorTierCosts, level),
                        armorAdd = 1f,
                        tierGroup = 1, tierLevel = level, cardSlot = 3,
                    });
            // Each attack level adds AttackStep to both ground and air damage, which is 1 when
            // attackStep is unset.
            if (WantsStatLine(def, "attack"))
                for (int level = 1; level <= 3; level++)
                    list.Add(new UpgradeDef
                    {
                        id = $"attack_{level}",
                        name = $"Attack {Roman[level - 1]}",
                        cost = TierCost(def.attackTierCosts, AttackTierCosts, level),
                        ground = new WeaponModsDef { damageAdd = AttackStep(def) },
                        air = new WeaponModsDef { damageAdd = AttackStep(def) },
                        tierGroup = 2, tierLevel = level, cardSlot = 4,
                    });
            // Health tiers use the unit's own health costs, else its armor costs, else the
            // defaults; each adds 20 percent.
            if (WantsStatLine(def, "health"))
                for (int level = 1; level <= 3; level++)
                    list.Add(new UpgradeDef
                    {
                        id = $"health_{level}",
                        name = $"Health {Roman[level - 1]}",
                        cost = TierCost(def.healthTierCosts != null && def.healthTierCosts.Length > 0
                            ? def.healthTierCosts : def.armorTierCosts, HealthTierCosts, level),
                        healthPctAdd = 20f,
                        tierGroup = 4, tierLevel = level, cardSlot = 6,
                    });
            // Shields need both the hasShields flag and the line being enabled.
            if (hasShields && WantsStatLine(def, "shields"))
                for (int level = 1; level <= 3; level++)
                    list.Add(new UpgradeDef
                    {
                        id = $"shields_{level}",
                        name = $"Shields {Roman[level - 1]}",
                        cost = TierCost(def.shieldTierCosts, ShieldTierCosts, level),
                        shieldPctAdd = 20f,
                        tierGroup = 3, tierLevel = level, cardSlot = 5,
                    });
        }

        /// <summary>
        /// Missing or blank type gives the default ability with no debuff id.
        /// </summary>
        static UnitAbility ToInnateAbility(AbilityDef def, string unitId)
        {
            // No conversion and no warnings for a unit without an ability.
            if (def == null || string.IsNullOrEmpty(def.type)) return default;
            // Converted with a context naming the unit, for warnings.
            var ability = ToAbility(def, $"unit {unitId} ability");
            // Negative and id-hashed, so each unit's innate ability is its own source.
            ability.Effect.DebuffId = -(200000 + Mathf.Abs(StableHash(unitId) % 100000) + 1);
            // Carries the -200000 offset id that Bake also records for this unit.
            return ability;
        }

        /// <summary>
        /// The payload always gets the unit's id, even when it holds no effects.
        /// </summary>
        static StatusEffectApplication ToInnateOnHit(StatusEffectDef[] defs, string unitId)
        {
            // Empty or missing defs give an empty payload.
            var payload = ToEffectApplication(defs, $"unit {unitId} onHitEffects");
            // Matches the third id Bake records for this unit.
            payload.DebuffId = -(300000 + Mathf.Abs(StableHash(unitId) % 100000) + 1);
            // Returned even when empty, with its id set.
            return payload;
        }

        /// <summary>
        /// No heal when the definition is missing or lists no targets; the default beam is
        /// returned.
        /// </summary>
        static HealBeam ToHeal(HealDef def, float attackRange, string unitId)
        {
            // Zero or negative targets means the unit does not heal.
            if (def == null || def.targets <= 0) return default;
            // Effect id matches the fourth entry Bake records for the unit.
            var effect = ToEffectApplication(def.targetEffects, $"unit {unitId} heal.targetEffects");
            effect.DebuffId = -(400000 + Mathf.Abs(StableHash(unitId) % 100000) + 1);
            // HealText.Resolve decides which pools are healed and their multipliers.
            var mode = HealText.Resolve(def);
            // A mode that heals neither pool yields no beam, even after its effect was converted.
            if (!mode.Health && !mode.Shields) return default; // heals neither pool
            // Targets clamped to 1 to 8; Radius falls back to attackRange, the longer of ground
            // and air range; ResumeFraction is clamped to 0.01 to 1 only when regen pauses,
            // otherwise 0.
            return new HealBeam
            {
                TargetEffect = effect,
                Targets = (byte)Mathf.Clamp(def.targets, 1, 8),
                RatePerSecond = fp.FromFloat(def.ratePerSecond),
                Radius = fp.FromFloat(def.radius > 0f ? def.radius : attackRange),
                SelfCostFraction = fp.FromFloat(def.selfCostFraction),
                ContinueWhenAttacked = def.continueWhenAttacked,
                Leash = def.leash,
                MinSelfFraction = fp.FromFloat(Mathf.Clamp01(def.floorFraction)),
                PausesRegen = def.pauseRegenWhileHealing,
                ResumeFraction = fp.FromFloat(def.pauseRegenWhileHealing
                    ? Mathf.Clamp(def.resumeFraction, 0.01f, 1f) : 0f),
                HealsHealth = mode.Health,
                HealsShields = mode.Shields,
                PriorityShields = mode.PriorityShields,
                HealthMult = fp.FromFloat(mode.HealthMult),
                ShieldMult = fp.FromFloat(mode.ShieldMult),
                PayFromShields = mode.PayFromShields,
            };
        }

        /// <summary>
        /// alwaysOn wins over everything; then the flavor flag; then any ability with a type other
        /// than "None", in any case, makes it flavor.
        /// </summary>
        static bool IsFlavorDef(UpgradeDef upgrade)
        {
            // An alwaysOn upgrade is never flavor, even with an ability.
            if (upgrade.alwaysOn) return false;
            // Explicitly marked flavor upgrades need no ability.
            if (upgrade.flavor) return true;
            // A blank type or "None" in any case does not count as an ability here.
            return upgrade.ability != null
                   && !string.IsNullOrEmpty(upgrade.ability.type)
                   && !string.Equals(upgrade.ability.type, "None", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts six hex digits with or without a leading '#' and surrounding spaces: " #FF8800 "
        /// returns 0xFF8800.
        /// </summary>
        static int ParseColor(string hex, string context)
        {
            // Blank input returns the default color without a warning.
            if (string.IsNullOrWhiteSpace(hex)) return 0x9AA7B8;
            // Trim runs before the '#' is removed.
            var trimmed = hex.Trim().TrimStart('#');
            // Only exactly six characters are tried, so "#F80" is rejected.
            if (trimmed.Length == 6 && int.TryParse(trimmed, NumberStyles.HexNumber,
                                                    CultureInfo.InvariantCulture, out int rgb))
                return rgb;
            // Every unreadable value warns and returns the default.
            Debug.LogWarning($"[UnitCatalog] {context} has an unreadable ability color \"{hex}\" -- expected \"#RRGGBB\". Using the default.");
            // Same default as the blank case.
            return 0x9AA7B8;
        }

        /// <summary>
        /// Returns the default ability when the type is missing, unknown or None.
        /// </summary>
        static UnitAbility ToAbility(AbilityDef def, string context)
        {
            // Unknown type names warn through ParseEnum and become None.
            AbilityType type = ParseEnum(def.type, AbilityType.None, context, "ability.type");
            // No other field is converted for an ability without a type.
            if (type == AbilityType.None) return default;
            // Cast fields are clamped to 0 to 255; for a 90-degree cone, ConeHalfCos is cos 45 ≈
            // 0.707; arcDegrees 0 gives ArcCos 1 and ArcSin 0; ForceSpeed is at least 0.1; an
            // empty tracer gives Visual 0.
            return new UnitAbility
            {
                Type = type,
                Cooldown = fp.FromFloat(def.cooldown),
                Duration = fp.FromFloat(def.duration),
                Magnitude = fp.FromFloat(def.magnitude),
                Radius = fp.FromFloat(def.radius),
                Targeting = ParseEnum(def.targeting, AbilityTargeting.Enemies, context, "ability.targeting"),
                Effect = ToEffectApplication(def.effects, context),
                CastDelay = fp.FromFloat(Mathf.Max(0f, def.castDelay)),
                // coneAngle is the FULL angle; Cone stores COS(HALF) so the damage
                // test is one dot product. 0/>=360 leaves -1 = whole circle.
                ConeHalfCos = fp.FromFloat(def.coneAngle > 0f && def.coneAngle < 360f
                    ? Mathf.Cos(def.coneAngle * 0.5f * Mathf.Deg2Rad) : -1f),
                StopGap = fp.FromFloat(Mathf.Max(0f, def.stopGap)),
                ForceSpeed = fp.FromFloat(Mathf.Max(0.1f, def.forceSpeed)),
                TriggerRange = fp.FromFloat(Mathf.Max(0f, def.triggerRange)),
                Count = (byte)Mathf.Clamp(def.count, 0, 255),
                ArcCos = fp.FromFloat(Mathf.Cos(def.arcDegrees * Mathf.Deg2Rad)),
                ArcSin = fp.FromFloat(Mathf.Sin(def.arcDegrees * Mathf.Deg2Rad)),
                Visual = string.IsNullOrEmpty(def.tracer) ? (byte)0 : TracerStyleOf(def.tracer),
                ImpactAttacks = (byte)Mathf.Clamp(def.impactAttacks, 0, 255),
                ImpactMult = fp.FromFloat(Mathf.Max(0f, def.impactMult)),
                ImpactSeconds = fp.FromFloat(Mathf.Max(0f, def.impactSeconds)),
                SelfCost = fp.FromFloat(Mathf.Max(0f, def.selfCost)),
                SelfMinHealth = fp.FromFloat(Mathf.Max(0f, def.selfCostMinHealth)),
            };
        }

        // Without an explicit maximum, a tapering stack is capped by the tier table's
        // ceiling for the unit currently being baked.
        static fp DotCeiling(StatusEffectType type, fp magnitude, fp explicitMax, MagnitudeStackRule rule)
        {
            // Effects that are not tapering stacks keep whatever maximum was passed in.
            if (!StatusEffects.IsTaperingStack(type, rule)) return explicitMax;
            // A positive explicit maximum wins over the tier table.
            if (explicitMax.Raw > 0) return explicitMax;     // explicitly capped in the JSON
            // Reads bakeTier, so the right tier must already be set.
            var cap = fp.FromFloat(StatusEffects.TierCeiling(type, bakeTier));
            // Absolute value of the magnitude.
            var mag = magnitude.Raw < 0 ? fp.zero - magnitude : magnitude;
            // Increase keeps the larger of the magnitude's size and the cap.
            if (rule == MagnitudeStackRule.Increase)
                return mag > cap ? mag : cap;
            // Other rules start at twice the magnitude and are capped by the tier ceiling, but
            // never below the magnitude: magnitude 5 with cap 8 gives 10, capped to 8; with cap 3
            // it gives 3, raised back to 5.
            var ceiling = magnitude + magnitude;
            if (ceiling > cap) ceiling = cap;
            // The result is at least the magnitude.
            return ceiling > magnitude ? ceiling : magnitude;
        }

        /// <summary>
        /// Packs at most two valid effects into one payload; a missing or empty array gives the
        /// default.
        /// </summary>
        static StatusEffectApplication ToEffectApplication(StatusEffectDef[] defs, string context)
        {
            // The payload starts empty and is returned empty if no valid effect is found.
            var app = default(StatusEffectApplication);
            // Null and empty arrays give the same empty payload.
            if (defs == null || defs.Length == 0) return app;
            // Counts effects actually stored; skipped rows do not use a slot.
            int stored = 0;
            // Rows are visited in order; the third valid one stops the loop.
            for (int i = 0; i < defs.Length; i++)
            {
                // Unknown type names warn and become None.
                var type = ParseEnum<StatusEffectType>(defs[i].type, StatusEffectType.None, context, "effect.type");
                // None rows are skipped without using a slot.
                if (type == StatusEffectType.None) continue;
                // Only reached by a third valid effect.
                if (stored >= 2)
                {
                    // Later effects are not examined.
                    Debug.LogWarning($"[UnitCatalog] {context} has more than 2 status effects -- only the first 2 are used.");
                    // The loop ends here.
                    break;
                }
                // Converted with the percent rule for its type.
                var magnitude = ToEffectMagnitude(type, defs[i].magnitude);
                // Defaults to Reset when the rule is missing.
                var durationRule = ParseEnum<DurationStackRule>(defs[i].durationRule, DurationStackRule.Reset, context, "effect.durationRule");
                // Defaults to Overwrite when the rule is missing.
                var magnitudeRule = ParseEnum<MagnitudeStackRule>(defs[i].magnitudeRule, MagnitudeStackRule.Overwrite, context, "effect.magnitudeRule");
                // The first valid row sets the shared duration and stacking rules.
                if (stored == 0)
                {
                    app.Type1 = type;
                    app.Magnitude1 = magnitude;
                    // Duration is taken only from the first stored effect.
                    app.Duration = fp.FromFloat(defs[i].duration);
                    app.DurationStacking = durationRule;
                    app.MagnitudeStacking = magnitudeRule;
                    // An explicit maximum is converted with the same percent rule as the
                    // magnitude.
                    if (defs[i].maxMagnitude > 0f)
                        app.MaxMagnitude = ToEffectMagnitude(type, defs[i].maxMagnitude);
                    // DotCeiling may fill in a tier-based maximum.
                    app.MaxMagnitude = DotCeiling(type, magnitude, app.MaxMagnitude, magnitudeRule);
                }
                else
                {
                    // The second slot stores its own type, magnitude and maximum but reuses slot
                    // one's duration and rules.
                    app.Type2 = type;
                    app.Magnitude2 = magnitude;
                    // Explicit maximum for slot two, same conversion as slot one.
                    if (defs[i].maxMagnitude > 0f)
                        app.MaxMagnitude2 = ToEffectMagnitude(type, defs[i].maxMagnitude);
                    // Ceiling for slot two, computed like slot one.
                    app.MaxMagnitude2 = DotCeiling(type, magnitude, app.MaxMagnitude2, magnitudeRule);
                    // Both slots share one duration and one set of stacking rules, so warn
                    // when the second row disagrees (Bleed is exempt).
                    if (type != StatusEffectType.Bleed
                        && (defs[i].duration != defs[0].duration
                            || durationRule != app.DurationStacking
                            || magnitudeRule != app.MagnitudeStacking))
                        Debug.LogWarning($"[UnitCatalog] {context} effect #2 has a different " +
                            $"duration/durationRule/magnitudeRule than effect #1 -- both slots " +
                            $"share one set, using effect #1's ({app.Duration.ToFloat()}s, " +
                            $"{app.DurationStacking}, {app.MagnitudeStacking}).");
                }
                // Counted only after the effect is stored.
                stored++;
            }
            // Callers set DebuffId on the returned payload themselves.
            return app;
        }

        // Percent-magnitude statuses are written as percent in JSON ("magnitude": 40 =
        // +40%) and stored as a fraction; all other statuses are stored as written.
        static fp ToEffectMagnitude(StatusEffectType type, float rawValue)
        {
            // Percent statuses are divided by 100: MoveSpeedPct 40 becomes 0.4.
            switch (type)
            {
                case StatusEffectType.DamageDealtPct:
                case StatusEffectType.AttackSpeedPct:
                case StatusEffectType.RangePct:
                case StatusEffectType.MoveSpeedPct:
                case StatusEffectType.DotResistPct:
                    // Shared by all five percent cases.
                    return fp.FromFloat(rawValue / 100f);
                default:
                    // Every other type, including damage-over-time amounts, is kept as written.
                    return fp.FromFloat(rawValue);
            }
        }

        // "" / unknown = none.
        static byte CopySide(string side)
        {
            // Returns 1 for "ground" in any case.
            if (string.Equals(side, "ground", StringComparison.OrdinalIgnoreCase)) return 1;
            // Returns 2 for "air" in any case.
            if (string.Equals(side, "air", StringComparison.OrdinalIgnoreCase)) return 2;
            // Null, empty or any other word gives 0.
            return 0;
        }

        // Percent fields are written as percent in JSON and stored as fractions.
        static WeaponModifiers ToModifiers(WeaponModsDef def, string context)
        {
            // Percent fields divide by 100, so attackSpeedPct 25 becomes 0.25; blast, skip-blast
            // and beam widths below zero become 0, while the Add fields keep their sign.
            return new WeaponModifiers
            {
                BonusAdd = ToBonuses(def.bonus, context),
                DamageAdd = fp.FromFloat(def.damageAdd),
                HitCountAdd = def.hitCountAdd,
                RangeAdd = fp.FromFloat(def.rangeAdd),
                RadiusAdd = fp.FromFloat(def.radiusAdd),
                WidthAdd = fp.FromFloat(def.widthAdd),
                AttackSpeedPct = fp.FromFloat(def.attackSpeedPct / 100f),
                RangePct = fp.FromFloat(def.rangePct / 100f),
                BounceCountAdd = def.bounceCountAdd,
                BounceRangeAdd = fp.FromFloat(def.bounceRangeAdd),
                FocusRampAdd = fp.FromFloat(def.focusRampPctAdd / 100f),
                FocusRampMaxAdd = fp.FromFloat(def.focusRampMaxPctAdd / 100f),
                ShieldDamageAdd = fp.FromFloat(def.shieldDamagePct / 100f),
                BlastRadius = fp.FromFloat(Mathf.Max(0f, def.blastRadius)),
                SkipBlastRadius = fp.FromFloat(Mathf.Max(0f, def.skipBlastRadius)),
                BeamWidth = fp.FromFloat(Mathf.Max(0f, def.beamWidth)),
                KnockbackAdd = fp.FromFloat(def.knockbackAdd),
                LifestealAdd = fp.FromFloat(def.lifestealPctAdd / 100f),
            };
        }

        /// <summary>
        /// Case-insensitive lookup; null, empty and unknown names all give 0.
        /// </summary>
        static byte TracerStyleOf(string name)
        {
            // Null is turned into an empty string before lowering.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "bullet": return 1;
                case "missile": return 2;
                case "flame": return 3;
                case "bolt": return 4;
                case "rock": return 5;
                case "glob": return 6;
                case "flak": return 7;
                case "pulse": return 8;
                case "needle": return 9;
                case "orb": return 10;
                case "shell": return 11;
                case "seed": return 12;
                // Unknown names get style 0.
                default: return 0;
            }
        }

        // races.json's projectileColor for the unit's race; 0 = none.
        static uint RaceShotColor(UnitDefinition def, RaceDef[] races)
        {
            // The first race with a matching id decides the color.
            for (int i = 0; i < races.Length; i++)
            {
                // Races with other ids are skipped.
                if (races[i].id != def.race) continue;
                // The color string is parsed by TracerPalette.
                return TracerPalette.Parse(races[i].projectileColor);
            }
            // Zero when no race matches.
            return 0;
        }

        // The race color is used only when the weapon sets no tracer color of its own.
        static AttackProfile WithRaceColor(AttackProfile profile, uint raceColor)
        {
            // A weapon's own tracer color wins; with no race color there is nothing to add.
            if (profile.TracerColor != 0 || raceColor == 0) return profile;
            // A weapon with no tracer style but a positive projectile speed is left uncolored.
            if (profile.TracerStyle == 0 && profile.ProjectileSpeed.Raw > 0) return profile;
            // Instant weapons and styled tracers get the race color.
            profile.TracerColor = raceColor;
            // Returns the colored copy.
            return profile;
        }

        /// <summary>
        /// Gives the marker's position in the prefab root's space; false and a zero offset when no
        /// child of that name is found.
        /// </summary>
        static bool TryReadMuzzle(GameObject prefab, string markerName, out Vector3 offset)
        {
            // Zero is the output whenever the marker is missing.
            offset = Vector3.zero;
            // Transform.Find looks up the marker by name under the prefab's root transform.
            var marker = prefab.transform.Find(markerName);
            // No marker leaves the profile untouched in WithMuzzle.
            if (marker == null) return false;
            // localPosition is relative to the marker's PARENT, not to the unit root --
            // walk the parent chain up to the root to get the offset in root space.
            Vector3 local = marker.localPosition;
            // Starts at the marker's parent; when that parent is the root, the loop does nothing.
            var anchor = marker.parent;
            // Stops at the root, so the root's own transform is never applied.
            for (var node = anchor; node != null && node != prefab.transform; node = node.parent)
                local = node.localPosition + node.localRotation * Vector3.Scale(node.localScale, local);
            // Position in root space.
            offset = local;
            // Reports success to the caller.
            return true;
        }

        // Side, height and forward offsets are all lengths, so all three scale with the model.
        static AttackProfile ScaleMuzzle(AttackProfile profile, float scale)
        {
            // Unscaled units skip the multiply.
            if (scale == 1f) return profile;
            // Side offset times the model scale.
            profile.MuzzleSide *= scale;
            // Height 0.8 at scale 1.5 becomes 1.2.
            profile.MuzzleHeight *= scale;
            // Forward offset scales the same way.
            profile.MuzzleForward *= scale;
            // Returns the scaled copy.
            return profile;
        }

        // A model marker is used only when the JSON sets no muzzle height or forward offset.
        static AttackProfile WithMuzzle(AttackProfile profile, bool hasMarker, Vector3 marker)
        {
            // Without a marker the JSON values stay as they are.
            if (!hasMarker) return profile;
            // Only height and forward block the marker; a profile that sets just MuzzleSide still
            // has its side overwritten.
            if (profile.MuzzleHeight != 0f || profile.MuzzleForward != 0f) return profile;
            // All three components come from the marker together.
            profile.MuzzleSide = marker.x;
            profile.MuzzleHeight = marker.y;
            profile.MuzzleForward = marker.z;
            // Returns the profile with the marker offsets applied.
            return profile;
        }

        /// <summary>
        /// Converts one weapon definition; invalid shape or delivery combinations are downgraded
        /// with a warning instead of failing the bake.
        /// </summary>
        static AttackProfile ToProfile(AttackProfileDef def)
        {
            // The weapon's name labels every warning it raises.
            string context = def.name;
            // A missing path means Instant.
            FlightPath path = ParseEnum(def.delivery.path, FlightPath.Instant, context, "delivery.path");
            // Speed is kept only for traveling paths.
            float speed = def.delivery.speed;
            // Instant shots always store speed 0.
            if (path == FlightPath.Instant) speed = 0f;
            else if (speed <= 0f)
            {
                // A traveling path with speed 0 or less is turned into Instant.
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has delivery.path \"{path}\" but " +
                               $"delivery.speed {speed} -- a traveling shot needs speed > 0. Treating it as Instant.");
                // The path is downgraded together with the speed.
                path = FlightPath.Instant;
                speed = 0f;
            }

            // A missing shape means single-target.
            HitShape shape = ParseEnum(def.shape.type, HitShape.Single, context, "shape.type");
            // Radius, angle and width are stored as written even when the shape ignores them.
            float radius = def.shape.radius;
            float angle = def.shape.angle;
            float width = def.shape.width;
            // A circle with radius 0 or less becomes single-target.
            if (shape == HitShape.Circle && radius <= 0f)
            {
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has shape \"circle\" but shape.radius {radius} " +
                               $"-- a circle needs radius > 0. Treating it as single-target.");
                // Shape downgraded; the radius value is still stored.
                shape = HitShape.Single;
            }
            else if (shape == HitShape.Single && radius > 0f)
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" sets shape.radius {radius} on a single-target shape " +
                               $"-- ignored. Did you mean type \"circle\"?");
            // A cone with angle 0 or less becomes single-target.
            if (shape == HitShape.Cone && angle <= 0f)
            {
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has shape \"cone\" but shape.angle {angle} " +
                               $"-- a cone needs angle > 0. Treating it as single-target.");
                // Shape downgraded for the cone case.
                shape = HitShape.Single;
            }
            // A line with width 0 or less becomes single-target.
            if (shape == HitShape.Line && width <= 0f)
            {
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has shape \"line\" but shape.width {width} " +
                               $"-- a line needs width > 0. Treating it as single-target.");
                // Shape downgraded for the line case.
                shape = HitShape.Single;
            }
            // Bounce values are read for every shape and stored as written.
            int bounceCount = def.shape.bounceCount;
            float bounceRange = def.shape.bounceRange;
            float bounceDamagePct = def.shape.bounceDamagePct;
            // Bounce with range 0 or less becomes single-target.
            if (shape == HitShape.Bounce && bounceRange <= 0f)
            {
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has shape \"bounce\" but shape.bounceRange {bounceRange} " +
                               $"-- bounce needs bounceRange > 0. Treating it as single-target.");
                // Shape downgraded for the bounce case.
                shape = HitShape.Single;
            }
            // Cone and Line only support Instant delivery; Bounce supports Instant,
            // Straight or Arc.
            if ((shape == HitShape.Cone || shape == HitShape.Line) && path != FlightPath.Instant
                || shape == HitShape.Bounce && path != FlightPath.Instant
                && path != FlightPath.Straight && path != FlightPath.Arc)
            {
                // && binds tighter than ||, so this is reached for (Cone or Line and not Instant)
                // or (Bounce and not Instant, Straight or Arc).
                Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has shape \"{shape}\" with delivery.path \"{path}\" " +
                               $"-- Cone/Line only support Instant delivery, and Bounce only Instant, Straight or Arc. Forcing Instant.");
                // Forcing Instant also zeroes the speed.
                path = FlightPath.Instant;
                speed = 0f;
            }

            // Sweep: sweepSteps + 1 rotations evenly spread across -sweepAngle..+sweepAngle,
            // computed once at bake time.
            byte sweepSteps = 0;
            // Holds at most seven (cos, sin) pairs, one per sweep direction.
            var sweepTurns = new Unity.Collections.FixedList64Bytes<fp2>();
            // Sweep applies only to line and cone shapes with a positive shot count and angle.
            if ((shape == HitShape.Line || shape == HitShape.Cone)
                && def.shape.sweepShots > 0 && def.shape.sweepAngle > 0f)
            {
                // Clamped to 1 to 6 steps, which gives 2 to 7 directions.
                sweepSteps = (byte)Mathf.Clamp(def.shape.sweepShots, 1, 6);
                // Runs from 0 to sweepSteps inclusive, which is one more than the step count.
                for (int i = 0; i <= sweepSteps; i++)
                {
                    // sweepAngle 30 with 2 steps gives -30, 0 and +30 degrees.
                    float theta = Mathf.Lerp(-def.shape.sweepAngle,
                        def.shape.sweepAngle, (float)i / sweepSteps) * Mathf.Deg2Rad;
                    // Each direction is stored as a unit-length rotation pair.
                    var turn = new fp2(fp.FromFloat(Mathf.Cos(theta)),
                        fp.FromFloat(Mathf.Sin(theta)));
                    // Added in order from -sweepAngle to +sweepAngle.
                    sweepTurns.Add(turn);
                }
            }

            // Cosine of the half angle, for the membership dot product:
            // cos(45 deg) = 0.707, cos(90 deg) = 0, cos(180 deg) = -1.
            fp coneCos = fp.zero;
            // A full angle of 90 stores cos 45 ≈ 0.707; other shapes keep 0.
            if (shape == HitShape.Cone)
                coneCos = fp.FromFloat(Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad));

            // ShieldDamageMult is 0 when the percent is 0, else 1 + pct / 100, so 50 gives 1.5 and
            // -25 gives 0.75; LeaveEvery is clamped to 1 to 20; path width and cycle default to 1;
            // lifesteal, focus-ramp and bounce percents are divided by 100; LineExtra is kept only
            // for line and cone shapes.
            return new AttackProfile
            {
                CanAttack = def.canAttack,
                SuicideOnAttack = def.suicideOnAttack,
                MarksAll = def.marksAll,
                TracerStyle = TracerStyleOf(def.tracer),
                TracerColor = TracerPalette.Parse(def.tracerColor),
                ShotPath = ShotPaths.PathOf(def.shotPath),
                Rhythm = ShotPaths.RhythmOf(def.rhythm),
                PathWidth = def.shotPathWidth > 0f ? def.shotPathWidth : 1f,
                PathCycle = def.shotPathCycle > 0f ? def.shotPathCycle : 1f,
                WingOffset = def.wingOffset,
                WingHeight = def.wingHeight,
                MuzzleHeight = def.muzzleHeight,
                LeaveEvery = (byte)Mathf.Clamp(def.leaveEvery, 1, 20),
                CloseRadius = fp.FromFloat(Mathf.Max(0f, def.closeRadius)),
                MuzzleForward = def.muzzleForward,
                Knockback = fp.FromFloat(Mathf.Max(0f, def.knockback)),
                RetargetAfterHit = def.retargetAfterHit,
                ShieldDamageMult = def.shieldDamagePct != 0f ? fp.FromFloat(1f + def.shieldDamagePct / 100f) : fp.zero,
                LifestealPct = fp.FromFloat(Mathf.Max(0f, def.lifestealPct) / 100f),
                Name = SafeFixedString32(def.name, "weapon name"),
                Cooldown = fp.FromFloat(def.cooldown),
                Range = fp.FromFloat(def.targeting.range),
                Path = path,
                ProjectileSpeed = fp.FromFloat(speed),
                Shape = shape,
                AoeRadius = fp.FromFloat(radius),
                Falloff = ParseEnum(def.shape.falloff, DamageFalloff.None, context, "shape.falloff"),
                ShapeAngle = fp.FromFloat(angle),
                ConeCosHalfAngle = coneCos,
                SweepSteps = sweepSteps,
                SweepTurns = sweepTurns,
                ShapeWidth = fp.FromFloat(width),
                LineExtra = shape == HitShape.Line || shape == HitShape.Cone
                    ? fp.FromFloat(Mathf.Max(0f, def.shape.lengthExtra)) : fp.zero,
                Damage = fp.FromFloat(def.damage.amount),
                HitCount = def.damage.hitCount,
                Bonuses = ToBonuses(def.damage.bonus, context),
                BounceCount = bounceCount,
                BounceRange = fp.FromFloat(bounceRange),
                BounceDamagePct = fp.FromFloat(bounceDamagePct / 100f),
                FocusRampPerSecond = fp.FromFloat(Mathf.Max(0f, def.focusRampPerSecondPct) / 100f),
                FocusRampMax = fp.FromFloat(Mathf.Max(0f, def.focusRampMaxPct) / 100f),
            };
        }

        // Up to two bonus-damage rules, each keyed to a target tag.
        static DamageBonuses ToBonuses(BonusDef[] bonus, string context)
        {
            // Empty result for a null array; bonuses stored in Tag1 have no effect on Tag2.
            var result = default(DamageBonuses);
            // A null array gives no bonuses.
            if (bonus == null) return result;
            // Counts valid tags only.
            int stored = 0;
            for (int i = 0; i < bonus.Length; i++)
            {
                // Unknown tags warn and are skipped like None.
                var tag = ParseEnum<UnitTag>(bonus[i].tag, UnitTag.None, context, "damage.bonus.tag");
                // A skipped row uses no slot.
                if (tag == UnitTag.None) continue;
                // Only a third valid bonus reaches this.
                if (stored >= 2)
                {
                    Debug.LogWarning($"[UnitCatalog] weapon \"{context}\" has more than 2 damage bonuses -- only the first 2 are used.");
                    break;
                }
                // Extra damage is stored as written, with no percent conversion.
                if (stored == 0) { result.Tag1 = tag; result.Extra1 = fp.FromFloat(bonus[i].extra); }
                else { result.Tag2 = tag; result.Extra2 = fp.FromFloat(bonus[i].extra); }
                // Counted after storing.
                stored++;
            }
            // Both unused slots stay at defaults.
            return result;
        }

        /// <summary>
        /// Combines parsed tags as bit flags; an earlier tag blocks a later opposite one.
        /// </summary>
        static UnitTags ToTags(string[] names, string unitId)
        {
            // Starts with no tags.
            var clean = UnitTag.None;
            if (names != null)
                foreach (var name in names)
                {
                    // Unknown names warn and are skipped.
                    var parsed = ParseEnum(name, UnitTag.None, unitId, "tags");
                    if (parsed == UnitTag.None) continue;
                    // An earlier listed tag wins over its opposite in UnitTags.OpposingPairs;
                    // the later one is reported and dropped.
                    bool conflicts = false;
                    // A conflict needs the new tag in the pair and the pair's other bit already
                    // set: with pair A|B, tags ["A", "B"] keep A and drop B, while a repeated "A"
                    // never conflicts.
                    foreach (var pair in UnitTags.OpposingPairs)
                        if ((pair & parsed) != 0 && (pair & clean & ~parsed) != 0)
                            conflicts = true;
                    // Conflicting tags are reported and dropped.
                    if (conflicts)
                        Debug.LogWarning($"[UnitCatalog] unit \"{unitId}\" lists both halves " +
                                         $"of an opposing pair (tag \"{parsed}\" conflicts " +
                                         $"with an earlier tag) -- ignoring \"{parsed}\".");
                    else
                        clean |= parsed;
                }
            // The result keeps only the accepted bits.
            return new UnitTags { Value = clean };
        }

        /// <summary>
        /// Null or empty returns the fallback without a warning; names match in any case; anything
        /// else warns, listing the valid names, and returns the fallback.
        /// </summary>
        static T ParseEnum<T>(string value, T fallback, string weaponContext, string fieldName) where T : struct, Enum
        {
            // Blank input takes the fallback silently.
            if (string.IsNullOrEmpty(value)) return fallback;
            // Case-insensitive parse via Enum.TryParse.
            if (Enum.TryParse(value, ignoreCase: true, out T result)) return result;
            // The warning lists every name of the enum type.
            Debug.LogWarning($"[UnitCatalog] weapon \"{weaponContext}\" has unrecognized {fieldName} \"{value}\" " +
                             $"-- expected one of: {string.Join(", ", Enum.GetNames(typeof(T)))}. Falling back to {fallback}.");
            // Unrecognized values fall back.
            return fallback;
        }

        // Clamps text to one character under FixedString32Bytes' byte capacity before
        // storing it; longer values are truncated with a warning.
        static FixedString32Bytes SafeFixedString32(string value, string context)
        {
            // Null or empty gives the default, empty fixed string.
            if (string.IsNullOrEmpty(value)) return default;
            // Leaves one unit of headroom under the type's byte capacity.
            int limit = FixedString32Bytes.UTF8MaxLengthInBytes - 1;
            // Compares the string's character count against the limit.
            if (value.Length > limit)
            {
                Debug.LogWarning($"[UnitCatalog] {context} \"{value}\" is {value.Length} chars, longer than the " +
                                 $"safe {limit}-char limit -- truncated");
                // Keeps the first limit characters.
                value = value.Substring(0, limit);
            }
            // Builds the fixed string from the possibly truncated text.
            return new FixedString32Bytes(value);
        }
    }
}
