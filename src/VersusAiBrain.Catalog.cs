/*
 * Turns the unit catalog and its stat overrides into parallel per-unit tables indexed by catalog
 * position, and derives from them the pool of units this race can buy, each unit's role, spawn
 * worth, speed class and row depth. Prepare is the entry point and returns false until the default
 * world and the catalog singleton exist, so it can be called again until it succeeds. Its calls
 * run in a fixed order: stat-derived roles first, then the role table that may replace them, then
 * the playbook, whose names feed the upgrade lookups, and finally row depths, which read the final
 * roles. Names from the playbook and tuning are matched through Norm, while the role table matches
 * display names exactly.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// The brain that plays one AI seat in a versus match. This part reads the unit catalog and its stat
/// overrides into per-unit tables and works out each unit's role. It also loads the race's playbook
/// (Resources/AI/&lt;race&gt;.json) and the shared role table.
/// </summary>
public partial class VersusAiBrain
{
    /// <summary>
    /// Role codes stored in role[] and tableRole[], and also used as indices into roleBias in
    /// ComputeRows, so the order tank, damage, healer, controller must match there; the role
    /// table's word "support" maps to Healer.
    /// </summary>
    const int Tank = 0, Damage = 1, Healer = 2, Controller = 3;

    /// <summary>
    /// Fifteen fixed labels, in a fixed order.
    /// </summary>
    public static readonly string[] StyleInputs =
    {
        "enemy flies", "enemy anti-air", "enemy swarm", "enemy armored", "enemy melee", "enemy ranged",
        "enemy cloaked", "enemy detectors", "army lead", "momentum", "my mini-base damage",
        "enemy mini-base damage", "teammates' front line", "match time", "territory"
    };

    /// <summary>
    /// Built in Prepare from each playbook flavor entry whose unit and upgrade resolved; unit is
    /// the catalog index, index is the upgrade definition's own Index, and cost is that
    /// definition's cost.
    /// </summary>
    struct FlavorPick
    {
        public int unit;
        public int index;
        public float cost;
        public FlavorWhen when;
        public string upgradeName;
    }

    /// <summary>
    /// Matched against the playbook's "when" text by Enum.TryParse ignoring case; an empty or
    /// unknown text becomes Always.
    /// </summary>
    enum FlavorWhen
    {
        Always,
        CloakedEnemy,
        NoDetection,
        Shielded,
        Unshielded,
        Armored,
        Swarm
    }

    struct Investment
    {
        public int kind;
        public int unit;
        public int index;
        public float cost;
        public float score;
        public string text;
        public bool usualFlavor;
    }

    struct MarkerInfo
    {
        public byte unit;
        public int2 cell;
        public int choice;
    }

    struct Profile
    {
        public float conf;
        public float air;
        public float antiAir;
        public float swarm;
        public float armored;
        public float melee;
        public float ranged;
        public float shielded;
        public float[] tagShare;
        public int cloakedNow;
        public int detectorsNow;
        public float avgHit;
        public float avgRate;
        public float avgArmor;
        public float avgRange;
        public float avgSpeed;
        public float avgHealth;
        public float oneShot;
        public float[] role;
        public float[] race;
        public float upHealth;
        public float upAttack;
        public float upArmor;
        public float upFlavor;
    }

    struct Situation
    {
        public float mine;
        public float enemy;
        public float ahead;
        public float momentum;
        public float myMini;
        public float enemyMini;
        public float myMain;
        public float enemyMain;
        public float enemyNear;
    }

    /// <summary>
    /// Creates the board queries and reads the catalog's stat overrides into per-unit tables, then builds
    /// the pool of units this race can buy. False until the catalog exists or when the race has no units.
    /// </summary>
    bool Prepare()
    {
        // Once ready, later calls return at once, so the tables are built a single time and later
        // catalog changes are not read.
        if (ready)
        {
            return true;
        }
        World world = World.DefaultGameObjectInjectionWorld;
        // No default world, or one already disposed, means nothing to read yet; the caller can try
        // again later.
        if (world == null || !world.IsCreated)
        {
            return false;
        }
        em = world.EntityManager;
        // The catalog and its overrides must sit on one entity; GetSingletonEntity below requires
        // exactly one such entity.
        catalogQuery = em.CreateEntityQuery(typeof(UnitCatalogEntry), typeof(UnitStatOverride));
        if (catalogQuery.IsEmptyIgnoreFilter)
        {
            return false; // catalog not restored yet
        }
        economyQuery = em.CreateEntityQuery(typeof(PlayerEconomy));
        configQuery = em.CreateEntityQuery(typeof(EconomyConfig));
        waveQuery = em.CreateEntityQuery(typeof(WaveTimer));
        markerQuery = em.CreateEntityQuery(typeof(SpawnerData));
        zoneQuery = em.CreateEntityQuery(typeof(PlacementZone), typeof(OccupiedCell));
        econZoneQuery = em.CreateEntityQuery(typeof(EconomyZone), typeof(OccupiedCell));
        tierZoneQuery = em.CreateEntityQuery(typeof(TierZone), typeof(OccupiedCell));
        upgradeDefQuery = em.CreateEntityQuery(typeof(UnitUpgradeDef));
        ownedQuery = em.CreateEntityQuery(typeof(PlayerUnitUpgrades));
        matchQuery = em.CreateEntityQuery(typeof(MatchState));
        // Objective is excluded so bases are not counted as units; baseQuery below requires it
        // instead.
        enemyQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitTypeId>(),
            ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<SimPosition>(), ComponentType.Exclude<Objective>());
        defenseQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitDefense>(),
            ComponentType.ReadOnly<UnitHealth>(), ComponentType.Exclude<Objective>());
        cloakValueQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitDefense>(),
            ComponentType.ReadOnly<UnitHealth>(), ComponentType.ReadOnly<UnitTypeId>(),
            ComponentType.ReadOnly<UnitOwner>(), ComponentType.Exclude<Objective>());
        statusQuery = em.CreateEntityQuery(ComponentType.ReadOnly<UnitTeam>(), ComponentType.ReadOnly<UnitHealth>(),
            ComponentType.ReadOnly<ActiveStatusEffect>(), ComponentType.Exclude<Objective>());
        baseQuery = em.CreateEntityQuery(ComponentType.ReadOnly<Objective>(), ComponentType.ReadOnly<UnitHealth>(),
            ComponentType.ReadOnly<UnitTeam>());
        zoneControlQuery = em.CreateEntityQuery(ComponentType.ReadOnly<ZoneControl>());
        matchConfigQuery = em.CreateEntityQuery(ComponentType.ReadOnly<MatchConfig>());
        disconnectedQuery = em.CreateEntityQuery(ComponentType.ReadOnly<DisconnectedPlayers>());
        Entity catalogEntity = catalogQuery.GetSingletonEntity();
        DynamicBuffer<UnitCatalogEntry> catalog = em.GetBuffer<UnitCatalogEntry>(catalogEntity, isReadOnly: true);
        DynamicBuffer<UnitStatOverride> overrides = em.GetBuffer<UnitStatOverride>(catalogEntity, isReadOnly: true);
        // Every table below has one slot per catalog entry and is indexed by catalog position; the
        // overrides buffer may be shorter, which the loops check with u < overrides.Length.
        catalogLength = catalog.Length;
        names = new string[catalogLength];
        costs = new float[catalogLength];
        ranges = new float[catalogLength];
        hp = new float[catalogLength];
        armor = new float[catalogLength];
        speed = new float[catalogLength];
        damage = new float[catalogLength];
        bornCloaked = new bool[catalogLength];
        fastUnit = new bool[catalogLength];
        known = new bool[catalogLength];
        canAir = new bool[catalogLength];
        canGround = new bool[catalogLength];
        flying = new bool[catalogLength];
        splash = new bool[catalogLength];
        swarmish = new bool[catalogLength];
        armored = new bool[catalogLength];
        shielded = new bool[catalogLength];
        tags = new ushort[catalogLength];
        bonusTag1 = new UnitTag[catalogLength];
        bonusTag2 = new UnitTag[catalogLength];
        bonusExtra1 = new float[catalogLength];
        bonusExtra2 = new float[catalogLength];
        seenW = new float[catalogLength];
        role = new int[catalogLength];
        subRole = new string[catalogLength];
        frontLine = new bool[catalogLength];
        backLine = new bool[catalogLength];
        // tableRole and subId start at -1 and subRole at an empty string, all meaning the role
        // table said nothing about the unit.
        tableRole = new int[catalogLength];
        for (int i = 0; i < catalogLength; i++)
        {
            tableRole[i] = -1; // no word from the table
        }

        subId = new int[catalogLength];
        for (int i = 0; i < catalogLength; i++)
        {
            subId[i] = -1; // no word from the table
        }

        for (int i = 0; i < catalogLength; i++)
        {
            subRole[i] = "";
        }

        tierOf = new int[catalogLength];
        explained = new bool[catalogLength];
        consumable = new bool[catalogLength];
        marker = new bool[catalogLength];
        popper = new bool[catalogLength];
        priorW = new float[catalogLength];
        tier1Placeable = new bool[catalogLength];
        perHit = new float[catalogLength];
        shotsPerSec = new float[catalogLength];
        raceOf = new int[catalogLength];
        upHealth = new float[catalogLength];
        upAttack = new float[catalogLength];
        upArmor = new float[catalogLength];
        upFlavor = new float[catalogLength];
        spentOn = new float[catalogLength];
        depthFrac = new float[catalogLength];
        rowOverride = new float[catalogLength];
        for (int i = 0; i < catalogLength; i++)
        {
            // Reset again by ComputeRows, which fills in the tuning's overrides.
            rowOverride[i] = -1f; // not set
        }
        // Kept local because they only feed the role choice further down.
        float[] dps = new float[catalogLength];
        float[] toughness = new float[catalogLength];
        bool[] summons = new bool[catalogLength];
        hasHeal = new bool[catalogLength];
        healPaysShields = new bool[catalogLength];
        healPower = new float[catalogLength];
        bool[] aurasAlly = new bool[catalogLength];
        for (int u = 0; u < catalogLength; u++)
        {
            names[u] = catalog[u].DisplayName.ToString();
            costs[u] = catalog[u].Cost.ToFloat();
            raceOf[u] = catalog[u].Race;
            tierOf[u] = catalog[u].Tier;
            tier1Placeable[u] = catalog[u].Tier == 1 && !catalog[u].SpawnOnly;
            // A unit with no override keeps zero stats and known false, yet can still enter the
            // pool; when the baselines are positive its bulk and gun are both 0, and since 0 >= 0
            // it becomes a Tank unless the role table changes it.
            if (u < overrides.Length && overrides[u].HasOverride)
            {
                UnitStatOverride ov = overrides[u];
                AttackProfile ground = ov.Attack.Ground;
                AttackProfile air = ov.Attack.Air;
                known[u] = true;
                marker[u] = ov.Mark.Damage.Raw > 0;
                popper[u] = ov.PopsMarks;
                canGround[u] = ground.CanAttack;
                canAir[u] = air.CanAttack;
                flying[u] = ov.Flight.IsFlying;
                // The longer of the two attacking profiles' ranges, or 0 when the unit cannot
                // attack.
                ranges[u] = Mathf.Max(ground.CanAttack ? ground.Range.ToFloat() : 0f,
                                      air.CanAttack ? air.Range.ToFloat() : 0f);
                // Shields are added to health, so shields also count in toughness and in the 15
                // point swarm test.
                hp[u] = ov.Health.Max.ToFloat() + ov.Health.ShieldMax.ToFloat();
                armor[u] = ov.Defense.Armor.ToFloat();
                speed[u] = ov.Movement.Value;
                bornCloaked[u] = ov.Defense.IsCloaked;
                // When a unit can hit both ground and air, its ground weapon sets its damage; air
                // stats are used only when it cannot attack ground.
                AttackProfile weapon = ground.CanAttack ? ground : air;
                damage[u] = weapon.CanAttack ? weapon.Damage.ToFloat() : 0f;
                // Any shape but Single or any area radius counts as splash, which later multiplies
                // damage per second by 1.4.
                splash[u] = (ground.CanAttack && (ground.Shape != HitShape.Single || ground.AoeRadius.Raw > 0))
                    || (air.CanAttack && (air.Shape != HitShape.Single || air.AoeRadius.Raw > 0));
                tags[u] = (ushort)ov.Tags.Value;
                swarmish[u] = (ov.Tags.Value & UnitTag.Swarm) != 0 || hp[u] <= 15f; // "Swarm" or tiny
                // Armor of 1 or more, or the Heavy tag, marks the unit as armored.
                armored[u] = armor[u] >= 1f
                             || (ov.Tags.Value & UnitTag.Heavy) != 0;
                shielded[u] = ov.Health.ShieldMax.ToFloat() > 0f;
                AttackProfile best = ground.CanAttack ? ground : air;
                // Suicide units are priced for one attack, not their cooldown gap.
                consumable[u] = (ground.CanAttack && ground.SuicideOnAttack) || (air.CanAttack && air.SuicideOnAttack);
                perHit[u] = best.CanAttack ? best.Damage.ToFloat() : 0f;
                // Hits per cooldown, with the hit count at least 1 and the cooldown at least 0.1
                // s: HitCount 2 and cooldown 1.5 give 1.33 shots a second; 10 damage per hit with
                // splash then gives 10 × 1.33 × 1.4 ≈ 18.7 dps.
                shotsPerSec[u] = best.CanAttack
                    ? Mathf.Max(1, best.HitCount) / (consumable[u] ? ConsumableLife : Mathf.Max(0.1f, best.Cooldown.ToFloat()))
                    : 0f;
                UnitAbility innate = ov.InnateAbility;
                // A bomber with no weapon of its own takes its damage from the ability: magnitude
                // 30, count 2 and cooldown 6 give 30 × 2 / 6 × 1.4 = 14 dps, always with the
                // splash factor.
                if (innate.Type == AbilityType.BombRun && !ground.CanAttack && !air.CanAttack)
                {
                    canGround[u] = true; // the drop hits the ground around it
                    splash[u] = true;
                    damage[u] = innate.Magnitude.ToFloat();
                    perHit[u] = damage[u];
                    shotsPerSec[u] = Mathf.Max(1, innate.Count) / Mathf.Max(0.1f, innate.Cooldown.ToFloat());
                    ranges[u] = 8f; // the bomber holds off and lets the drop do the work
                    dps[u] = perHit[u] * shotsPerSec[u] * 1.4f;
                }
                else
                {
                    dps[u] = perHit[u] * shotsPerSec[u] * (splash[u] ? 1.4f : 1f);
                }
                // Each armor point adds 15% to toughness: 100 hp with 2 armor gives 130.
                toughness[u] = hp[u] * (1f + armor[u] * 0.15f);
                hasHeal[u] = ov.Heal.Targets > 0;
                healPaysShields[u] = ov.Heal.Targets > 0 && ov.Heal.PayFromShields;
                // Heal rate times the number of targets: 5 per second on 3 targets gives 15.
                healPower[u] = ov.Heal.Targets > 0 ? ov.Heal.RatePerSecond.ToFloat() * ov.Heal.Targets : 0f;
                aurasAlly[u] = hasHeal[u] || (ov.Aura.Radius.Raw > 0 && !ov.Aura.Enemies);
                // Any innate ability counts here, BombRun included, so such units become
                // Controllers unless they qualify as healers.
                summons[u] = ov.InnateAbility.Type != AbilityType.None
                             || (ov.Aura.Radius.Raw > 0 && ov.Aura.Enemies);
                // Bonus tags and their extras are read from the ground profile only.
                bonusTag1[u] = ground.Bonuses.Tag1; bonusExtra1[u] = ground.Bonuses.Extra1.ToFloat();
                bonusTag2[u] = ground.Bonuses.Tag2; bonusExtra2[u] = ground.Bonuses.Extra2.ToFloat();
            }

            // The pool is what the income can buy: a tier, placeable, priced, and of its own race.
            if (catalog[u].Tier >= 1 && !catalog[u].SpawnOnly && catalog[u].Race == raceIndex && costs[u] > 0f)
            {
                pool.Add((byte)u);
            }
        }

        // How many fighting bodies a unit puts out (spawns over the spawn window and on death), as a 0-1 share.
        spawnWorth = new float[catalogLength];
        // A spawned or death-dropped unit adds bodies only if its index is in range and it has
        // stats with a working weapon.
        Func<int, bool> armedUnit = delegate (int idx)
        {
            return idx >= 0 && idx < catalogLength && idx < overrides.Length && overrides[idx].HasOverride
                   && (overrides[idx].Attack.Ground.CanAttack || overrides[idx].Attack.Air.CanAttack);
        };
        for (int u = 0; u < catalogLength && u < overrides.Length; u++)
        {
            if (!overrides[u].HasOverride)
            {
                continue;
            }
            UnitStatOverride ov = overrides[u];
            float bodies = 0f;
            UnitAbility innate = ov.InnateAbility;
            if (innate.Type == AbilityType.ThrowSpawn || innate.Type == AbilityType.LobSpawn || innate.Type == AbilityType.SpawnBehind)
            {
                if (armedUnit((int)innate.SpawnUnit))
                {
                    // Count times SpawnWindow divided by the cooldown, with the count at least 1
                    // and the cooldown at least 1 s.
                    bodies += Mathf.Max(1, innate.Count) * SpawnWindow / Mathf.Max(1f, innate.Cooldown.ToFloat());
                }
            }

            if (ov.OnDeathCount > 0 && armedUnit((int)ov.OnDeathUnit))
            {
                bodies += ov.OnDeathCount;
            }

            if (ov.OnDeathCount2 > 0 && armedUnit((int)ov.OnDeathUnit2))
            {
                bodies += ov.OnDeathCount2;
            }

            if (ov.OnDeathCount3 > 0 && armedUnit((int)ov.OnDeathUnit3))
            {
                bodies += ov.OnDeathCount3;
            }

            // Four bodies make a full share: two death drops give 0.5, and four or more give 1.
            spawnWorth[u] = Mathf.Clamp01(bodies / 4f);
        }

        List<byte> organized = new List<byte>();
        // Regroups the pool as tier 1, then 2, then 3, then any other tier.
        for (int tier = 1; tier <= 3; tier++)
        {
            foreach (byte u in pool)
            {
                if (tierOf[u] == tier)
                {
                    organized.Add(u);
                }
            }
        }

        foreach (byte u in pool)
        {
            if (tierOf[u] < 1 || tierOf[u] > 3)
            {
                organized.Add(u);        // no tier in the race's data: organized last
            }
        }

        pool.Clear();
        pool.AddRange(organized);

        // The strongest heal in the pool (at least 1), to scale heal power against.
        maxHealPower = 1f;
        // The floor of 1 keeps divisions by it from dividing by zero when no pool unit heals.
        foreach (byte u in pool)
        {
            maxHealPower = Mathf.Max(maxHealPower, healPower[u]);
        }

        // Speed class: at or above FastRatio times the median speed of the pool's attackers.
        List<float> atkSpeeds = new List<float>();
        foreach (byte u in pool)
        {
            // Only units that can attack count toward the median, and only they can be marked
            // fast.
            if (canGround[u] || canAir[u])
            {
                atkSpeeds.Add(speed[u]);
            }
        }

        float baseSpeed = Median(atkSpeeds);
        foreach (byte u in pool)
        {
            fastUnit[u] = (canGround[u] || canAir[u]) && speed[u] >= baseSpeed * FastRatio;
        }

        // The loops above do nothing on an empty pool; returning false here leaves ready unset, so
        // a later call runs everything again.
        if (pool.Count == 0)
        {
            Debug.LogWarning("[VersusAI] race " + raceIndex + " has no units to field.");
            return false;
        }

        // Roles from bulk and damage per gold, each read against the median of the catalog's Tier 1 units.
        List<float> bulkList = new List<float>();
        List<float> gunList = new List<float>();
        for (int u = 0; u < catalogLength; u++)
        {
            // The baselines use Tier 1 units of every race, not only this one, so roles are judged
            // on one shared scale.
            if (catalog[u].Tier == 1 && !catalog[u].SpawnOnly && costs[u] > 0f && known[u])
            {
                bulkList.Add(toughness[u] / costs[u]);       // effective hit points per gold
                gunList.Add(dps[u] / costs[u]);              // expected damage per second per gold
            }
        }
        float baseline = Median(bulkList);
        float gunBaseline = Median(gunList);
        for (int u = 0; u < catalogLength; u++)
        {
            // Unpriced units, such as spawn-only ones, are judged as if they cost 50 so they still
            // get a role.
            float cost = costs[u] > 0f ? costs[u] : 50f;
            float bulk = toughness[u] / cost / baseline;     // vs the Tier 1 median
            float gun = dps[u] / cost / gunBaseline;
            // Any heal makes a healer; a friendly aura alone counts only when the unit is not
            // bulky, under 1.3 times the baseline.
            bool healbot = hasHeal[u] || (aurasAlly[u] && bulk < 1.3f);
            // For example bulk 1.5 and gun 1.2 makes a tank, but with range 7 and armor 0 it
            // becomes Damage; at bulk 2.5 or more it stays a tank.
            bool tank = bulk >= gun;
            if (tank && ranges[u] >= 6f && armor[u] < 1f && bulk < 2.5f)
            {
                tank = false; // a long-range gun that is easy to hit is not a front line
            }
            // Precedence is healer, then controller, then tank, then damage.
            role[u] = healbot ? Healer : summons[u] ? Controller : tank ? Tank : Damage;
        }

        // Runs after the stat roles because it compares against them and may replace them;
        // UpdateRoleAvailable then sees the final roles.
        ApplyRoleTable();      // the human-made word on each unit, when roleTable is on
        UpdateRoleAvailable();
        if (startEnemyRace >= 0)
        {
            SetEnemyRace(startEnemyRace);
        }

        // Must come before the ResolveUpgrade calls, which read the detector, cloak and flavor
        // names it fills in.
        LoadPlaybook();
        ResolveUpgrade(detectorUnitName, detectorUpgradeName, out detectorUnit, out detectorIndex, out detectorCost);
        ResolveUpgrade(cloakUnitName, cloakUpgradeName, out cloakUnit, out cloakIndex, out cloakCost);
        foreach (AiFlavorJson flavorName in flavorNames)
        {
            int u; int index; float cost;
            ResolveUpgrade(flavorName.unit, flavorName.upgrade, out u, out index, out cost);
            if (u >= 0)
            {
                FlavorWhen when = FlavorWhen.Always;
                // An empty "when" keeps Always; TryParse ignores case.
                if (!string.IsNullOrEmpty(flavorName.when)
                    && !Enum.TryParse(flavorName.when, true, out when))
                {
                    Debug.LogWarning("[VersusAI] the playbook flavor \"" + flavorName.upgrade
                        + "\" has an unknown situation \"" + flavorName.when + "\".");
                    when = FlavorWhen.Always;
                }
                flavors.Add(new FlavorPick { unit = u, index = index, cost = cost, when = when, upgradeName = flavorName.upgrade });
            }
        }

        // Runs last because its row order reads the final roles.
        ComputeRows();

        spanNow = t.rowSpan;
        ready = true;
        StringBuilder roles = new StringBuilder();
        foreach (byte u in pool)
        {
            roles.Append(names[u]).Append('=').Append(RoleName(role[u])).Append(' ');
        }
        Debug.Log("[VersusAI] ready: race " + raceIndex + ", opening " + opening.Count + " units, "
                  + pool.Count + " units to choose from. Roles: " + roles.ToString().Trim());
        return true;
    }

    /// <summary>Gives each pool unit a depth from 0 to 1, ordered by range plus a role bias scaled by placeRole, then applies the tuning's per-unit row overrides.</summary>
    void ComputeRows()
    {
        // Indexed by the role codes; larger values push a unit further back.
        float[] roleBias = { -1.5f, 0f, 6f, 2f }; // tank, damage, support, control
        List<byte> order = new List<byte>(pool);
        Func<byte, float> rowKey = delegate (byte u)
        {
            // Range plus a bias scaled by placeRole: with placeRole 1, a tank with range 1 keys at
            // -0.5 and a healer with range 5 at 11; suicide units add 4 and units that cannot
            // attack add 10.
            return ranges[u] + t.placeRole * (roleBias[role[u]]
                + (consumable[u] ? 4f : 0f)
                + ((!canGround[u] && !canAir[u]) ? 10f : 0f));
        };
        order.Sort(delegate (byte a, byte b)
        {
            // Ties fall back to role code and then catalog index, so the order does not depend on
            // the pool's order.
            int c = rowKey(a).CompareTo(rowKey(b));
            if (c != 0)
            {
                return c;
            }

            c = role[a].CompareTo(role[b]);
            return c != 0 ? c : a.CompareTo(b);
        });
        for (int i = 0; i < order.Count; i++)
        {
            // Evenly spaced by rank, with the smallest key at 0: five units get 0, 0.25, 0.5, 0.75
            // and 1, and a single unit gets 0.
            depthFrac[order[i]] = order.Count > 1 ? (float)i / (order.Count - 1) : 0f;
        }

        // per-unit overrides from the tuning's row names and values
        for (int u = 0; u < catalogLength; u++)
        {
            // Cleared on every call so overrides removed from the tuning stop applying.
            rowOverride[u] = -1f;
        }

        if (t.rowNames != null && t.rowValues != null)
        {
            // Only pairs present in both arrays are used; a later entry for the same unit replaces
            // an earlier one, and values are clamped to 0–1.
            for (int i = 0; i < t.rowNames.Length && i < t.rowValues.Length; i++)
            {
                string target = Norm(t.rowNames[i]);
                foreach (byte u in pool)
                {
                    if (Norm(names[u]) == target)
                    {
                        rowOverride[u] = Mathf.Clamp01(t.rowValues[i]); // an override always wins
                    }
                }
            }
        }
    }

    /// <summary>The base reserve: the tuning's reserve when set (>= 0), otherwise the playbook's.</summary>
    void ReadReserve()
    {
        // A negative tuning reserve means unset; a set value is rounded, so 37.6 gives 38.
        baseReserve = t.reserve >= 0f ? Mathf.RoundToInt(t.reserve) : playbookReserve;
    }

    /// <summary>Resolves an upgrade the playbook names to its unit, upgrade index and cost; -1 when not found.</summary>
    void ResolveUpgrade(string unitName, string upgradeName, out int unit, out int index, out float cost)
    {
        // Outputs are reset first, so every early return reports -1, -1 and 0.
        unit = index = -1; cost = 0f;
        if (string.IsNullOrEmpty(unitName) || string.IsNullOrEmpty(upgradeName) || upgradeDefQuery.IsEmptyIgnoreFilter)
        {
            return;
        }

        // Find logs its own warning when the unit is not in this race's pool.
        if (!Find(unitName, out byte u))
        {
            return;
        }

        DynamicBuffer<UnitUpgradeDef> defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), isReadOnly: true);
        string wanted = Norm(upgradeName);
        for (int i = 0; i < defs.Length; i++)
        {
            // The first definition with this unit type and a matching normalized name wins.
            if (defs[i].UnitType == u && Norm(defs[i].Name.ToString()) == wanted)
            {
                unit = u; index = defs[i].Index; cost = defs[i].Cost.ToFloat(); return;
            }
        }
        Debug.LogWarning("[VersusAI] the playbook's upgrade \"" + upgradeName + "\" was not found on " + unitName + ".");
    }

    /// <summary>
    /// Reads the human-made word on every unit (Resources/AI/unit_roles.json): its role, front/back line,
    /// and sub-role. The sub-roles and table roles are always kept; the main role is replaced only when
    /// roleTable is on. A unit missing from the table keeps its stat-derived role.
    /// </summary>
    void ApplyRoleTable()
    {
        TextAsset asset = Resources.Load<TextAsset>("AI/unit_roles");
        // A missing file, a file that fails to parse and a table without units are all handled by
        // the check below.
        AiUnitRolesJson table = asset != null ? JsonUtility.FromJson<AiUnitRolesJson>(asset.text) : null;
        if (table == null || table.units == null)
        {
            if (t.roleTable >= 0.5f)
            {
                Debug.LogWarning("[VersusAI] roleTable is on but Resources/AI/unit_roles.json is missing: the roles stay as worked out from the stats.");
            }
            return;
        }
        int matched = 0; int changed = 0;
        StringBuilder changes = new StringBuilder();
        foreach (AiUnitRoleJson entry in table.units)
        {
            int u = -1;
            for (int i = 0; i < catalogLength; i++)
            {
                // An exact, case-sensitive display-name match, unlike the Norm matching used for
                // the playbook; the first catalog entry with that name takes the entry.
                if (names[i] == entry.name)
                {
                    u = i; break;
                }
            }
            if (u < 0)
            {
                continue; // a unit the catalog does not have: skipped silently
            }

            matched++;
            subRole[u] = entry.sub ?? "";
            frontLine[u] = entry.front;
            backLine[u] = entry.back;
            // A role word outside the four known words maps to -1, which leaves the main role
            // alone.
            int want = entry.role == "tank" ? Tank : entry.role == "damage" ? Damage
                : entry.role == "support" ? Healer : entry.role == "control" ? Controller : -1;
            tableRole[u] = want;   // the word is kept whole; roleTable only decides whether it lands
            if (want >= 0 && want != role[u])
            {
                // Counted even when roleTable is off, though the role changes and the change list
                // are only made when it is on.
                changed++;
                if (t.roleTable >= 0.5f)
                {
                    changes.Append(entry.name).Append(' ').Append(RoleName(role[u])).Append("->").Append(RoleName(want)).Append("; ");
                    role[u] = want;
                }
            }
        }
        // Sub-role ids are handed out in catalog order of first appearance, across the whole
        // catalog.
        subIds.Clear();
        for (int u = 0; u < catalogLength; u++)
        {
            if (!string.IsNullOrEmpty(subRole[u]))
            {
                if (!subIds.TryGetValue(subRole[u], out int id))
                {
                    id = subIds.Count;
                    subIds[subRole[u]] = id;
                }
                // Ids past the end of allySubValue share its last slot.
                subId[u] = Mathf.Min(id, allySubValue.Length - 1);
            }
        }
        if (t.roleTable >= 0.5f)
        {
            Debug.Log("[VersusAI] role table on: " + matched + " units matched, " + changed + " main roles changed: " + changes.ToString().Trim());
        }
    }

    /// <summary>The playbook for this race (Resources/AI/&lt;race id&gt;.json): the reserve, the army, the healer, and the detection, cloak and flavor upgrade names.</summary>
    void LoadPlaybook()
    {
        string shortName = raceIndex >= 0 && raceIndex < RaceCatalog.All.Length ? RaceCatalog.All[raceIndex].id : "";
        TextAsset asset = Resources.Load<TextAsset>("AI/" + shortName);
        AiPlaybookJson playbook = asset != null ? JsonUtility.FromJson<AiPlaybookJson>(asset.text) : null;
        if (playbook != null)
        {
            // A negative playbook reserve becomes 0; ReadReserve may still replace it with the
            // tuning's reserve.
            playbookReserve = Mathf.Max(0, playbook.reserve);
            ReadReserve();
            reserve = baseReserve;
            StatOpening = "(none: buys by score from the first bit)";
            // Names that do not resolve are logged by Find and left out.
            foreach (string item in playbook.army)
            {
                if (Find(item, out byte u))
                {
                    armySet.Add(u);
                }
            }
            if (!string.IsNullOrEmpty(playbook.healer) && Find(playbook.healer, out byte healerId))
            {
                healerUnit = healerId;
            }
            if (playbook.detector != null)
            {
                detectorUnitName = playbook.detector.unit;
                detectorUpgradeName = playbook.detector.upgrade;
            }
            if (playbook.cloak != null)
            {
                cloakUnitName = playbook.cloak.unit;
                cloakUpgradeName = playbook.cloak.upgrade;
            }
            if (playbook.flavors != null)
            {
                foreach (AiFlavorJson item in playbook.flavors)
                {
                    flavorNames.Add(item);
                }
            }
        }
        // With no playbook, or with no army names that resolved, the whole pool counts as the
        // army.
        if (armySet.Count == 0)
        {
            foreach (byte u in pool)
            {
                armySet.Add(u);
            }
        }
        // Logged only when the file itself is missing.
        if (asset == null)
        {
            Debug.Log("[VersusAI] no playbook for race '" + shortName + "' yet: using a generic Tier 1 mix.");
        }
    }

    /// <summary>Resolves a playbook unit name to a pool unit of this race (normalized match).</summary>
    bool Find(string typed, out byte unit)
    {
        string target = Norm(typed);
        // Only this race's pool is searched, so units of other races do not match.
        foreach (byte u in pool)
        {
            if (Norm(names[u]) == target)
            {
                unit = u; return true;
            }
        }
        Debug.LogWarning("[VersusAI] the playbook names \"" + typed + "\", which is not a unit of race " + raceIndex + ".");
        // Returns unit 0 on a miss, so callers must check the result before using unit.
        unit = 0;
        return false;
    }

    /// <summary>Lowercase letters and digits only, so names match however they are spaced or cased.</summary>
    static string Norm(string text)
    {
        // For example "Fire Mage" and "fire-mage" both become "firemage".
        StringBuilder sb = new StringBuilder();
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }
}
