using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public partial class VersusAiBrain
{
    /// <summary>The spending order, invest phase: miner / unit upgrade / feature / bonus flavor,
    /// scored against the same budget with the same gates. Every early exit records its reason
    /// into the build-flag readout.</summary>
    private List<Investment> BuildInvestments(int[] counts, Profile p, bool cloakWorks,
        bool pressured, bool comfortable, int wave, PlayerEconomy me, int rel, float bank)
    {
        List<Investment> list = new List<Investment>();
        // Zero or negative gap turns spacing off, as does never having invested (lastInvestRel <
        // 0). The gap is in seconds and rel is compared after scaling by 60, so rel advances 60
        // per second here: a 2 s gap needs rel to move by 120.
        bool investSpaced = t.investGapSeconds <= 0f || lastInvestRel < 0
            || rel - lastInvestRel >= t.investGapSeconds * 60f;

        // ---- Bit miner ------------------------------------------------
        if (t.minerScore > 0.01f || tierWantsMiner)
        if (investSpaced && !minerThisLook && CanBuyMiner(me))
        {
            // Spaced like every investment (each committed investment re-arms the gap) and held
            // back while the front is under pressure, unless the bit-spend ping is direct. The
            // miner wave comes earlier when the side is comfortable or investing is safe.
            bool bitDirect = OrderIs(PingKind.Bits);
            // Pressure holds the miner back unless the bit order is direct; the wave check below
            // still applies.
            bool minerNow = !pressured || OrderBitsDirect;
            if (minerNow &&
                (tierWantsMiner || bitDirect
                 || wave >= MinerWave(me.IncomeUpgradesPurchased) - (comfortable || investSafe ? Mathf.RoundToInt(t.aheadMinerEarlier) : 0)))
            {
                // The step index is the count already bought, so the price is the next miner's,
                // not the first's.
                EconomyConfig config = configQuery.GetSingleton<EconomyConfig>();
                float cost = config.CostOfNextIncomeUpgrade(me.IncomeUpgradesPurchased).ToFloat();
                float horizon = Mathf.Max(SpawnWindow, t.minerHorizonSeconds);
                // Share of the miner's payback window still left. rel / 60 is seconds elapsed, so
                // with a 300 s horizon a miner at 150 s keeps half its base score and one at 300 s
                // or later scores zero.
                float remain = Mathf.Clamp01(1f - rel / 60f / horizon);
                // Territory worth pushes the miner up or down, held to 0.2..2.5 so the term never
                // zeroes or runs away. A gain of 0.5 at worth 0.6 gives 1.6.
                float greed = Mathf.Clamp(1f + t.minerTerritoryGain * TerritoryWorth() * 2f, 0.2f, 2.5f);
                // A cheaper step scores higher, normalised to 180 and floored at 60 so a step
                // cheaper than 60 is not overweighted. The last factor shrinks each repeat miner
                // geometrically: a scale of 0.7 after two miners gives 0.49.
                float score = t.minerScore * remain * (180f / Mathf.Max(60f, cost)) * greed
                    * Mathf.Pow(Mathf.Clamp01(t.minerRepeatScale), me.IncomeUpgradesPurchased);
                // Tier and ping bonuses add after the multiplications, so they still count when
                // the time factor has gone to zero.
                if (tierWantsMiner)
                    score += t.minerForTierBonus;
                if (bitDirect)
                    score += 12f * orderStrength;
                // Anything at or below 0.05 is treated as noise, the same cut used for every
                // candidate kind below.
                if (score > 0.05f && Reachable(cost, bank))
                    list.Add(new Investment
                    {
                        kind = 0, cost = cost, score = score,
                        text = "bit miner " + (me.IncomeUpgradesPurchased + 1) + " of " + maxMiners,
                    });
            }
        }

        // Combat-investment share cap (upgradeShareMax): once upgrades make up this share of all
        // spending (counted over at least 600), this match stops taking new unit and feature
        // upgrades. 1 = off.
        bool investCapped = t.upgradeShareMax < 0.999f
            && StatUpgradeSpent >= t.upgradeShareMax * Mathf.Max(600f, StatSpent);
        // Each upgrade already bought diminishes the next one's score.
        float diminish = 1f / (1f + Mathf.Max(0f, t.upgradeDiminish) * StatUpgrades);
        // Why-upg readout codes, and the reasons that hold for every unit this look.
        int whyOn =  8, whyGap = 3, whyNoArm = 4, whyBank = 6, whyPrice = 7, whyMaxed = 5,
                whyOwned = 5, whyWhen = 7, whyLacking = 9,
                pending = 0;
        // Units counted across the whole pool; the unit-upgrade gate needs this many placed in
        // total, not per type.
        foreach (byte pu in pool)
            pending += counts[pu];
        // Only the first failing reason is recorded; the order decides which one the readout shows
        // when several hold.
        int whyUnits = t.upgradeScore <= 0.01f ? 1 : investCapped ? 2 : rel < nextUpgradeRel ? 3
                     : pending < t.upgradeMinUnits ? 4 : 0;
        int whyFeat = t.featureScore <= 0.01f ? 1 : investCapped ? 2 : rel < nextFeatureRel ? 3 : 0;
        int whyJust = t.flavorScore <= 0.01f ? 1 : 0;
        // Slot 0 is unit upgrades, 1 features, 2 flavors. A type with nothing placed is marked as
        // lacking in all three, which the later sections can overwrite.
        foreach (byte pu in pool)
            if (counts[pu] < 1)
            {
                UpgWhy(pu, 0, whyLacking);
                UpgWhy(pu, 1, whyLacking);
                UpgWhy(pu, 2, whyLacking);
            }
            else
            {
                if (whyUnits != 0) UpgWhy(pu, 0, whyUnits);
                if (whyFeat != 0) UpgWhy(pu, 1, whyFeat);
                if (whyJust != 0) UpgWhy(pu, 2, whyJust);
            }

        // ---- Unit upgrades (tiered groups) ----------------------------
        if (!investCapped && t.upgradeScore > 0.01f && rel >= nextUpgradeRel
            && pending >= t.upgradeMinUnits
            && !upgradeDefQuery.IsEmptyIgnoreFilter && !ownedQuery.IsEmptyIgnoreFilter)
        {
            DynamicBuffer<UnitUpgradeDef> defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), true);
            DynamicBuffer<PlayerUnitUpgrades> owned = em.GetBuffer<PlayerUnitUpgrades>(ownedQuery.GetSingletonEntity(), true);
            // Groups are visited health first. Only a strictly greater score replaces best, so on
            // a tie the earlier group in this order wins.
            int[] groupOrder = { 4, 3, 2, 1 };   // health, shield, attack, armor
            foreach (byte u in pool)
            {
                // A type with at most one copy is skipped whatever the pool total is.
                if (counts[u] < 2)
                {
                    // One placed copy upgrades nothing — name the barrier in the why readout.
                    if (counts[u] >= 1 && whyUnits == 0) UpgWhy(u, 0, whyNoArm);
                    continue;
                }
                // Owned masks are laid out seat by seat, catalogLength entries per seat. An index
                // past the buffer is skipped, leaving the why code from above.
                int ownedIdx = seat * catalogLength + u;
                if (ownedIdx >= owned.Length)
                    continue;
                uint mask = owned[ownedIdx].OwnedMask;
                Investment best = default(Investment);
                bool sawLevel = false, blocked = false;
                foreach (int g in groupOrder)
                {
                    // The level of a group is the highest tier whose bit is set in the mask; 0
                    // means none owned.
                    int level = 0;
                    for (int i = 0; i < defs.Length; i++)
                        if (defs[i].UnitType == u && defs[i].TierGroup == g
                            && (mask & (1u << defs[i].Index)) != 0)
                            level = Mathf.Max(level, defs[i].TierLevel);
                    // A group already at the cap is skipped without counting as seen, so a type
                    // whose every group is capped reads as maxed.
                    if (level >= maxUpgradeLevel)
                        continue;
                    sawLevel = true;
                    for (int i = 0; i < defs.Length; i++)
                    {
                        UnitUpgradeDef d = defs[i];
                        if (d.UnitType != u || d.TierGroup != g || d.TierLevel != level + 1)
                            continue;
                        // Key is unit * 64 + index, matching the 64 slots a mask bit index can
                        // address per unit. A hit stops the group, since tiers must be bought in
                        // order.
                        if (boughtThisLook.Contains(u * 64 + d.Index))
                            break;   // bought this look, not in our local owned mask yet
                        float cost = d.Cost.ToFloat();
                        // An unaffordable next tier stops this group only; other groups can still
                        // give a candidate.
                        if (!Reachable(cost, bank))
                        {
                            blocked = true;
                            break;
                        }
                        float w = g == 4 ? t.healthBias : g == 3 ? t.shieldBias : g == 2 ? t.attackBias : t.armorBias;
                        // Enemy readings apply only when the profile is confident enough (above
                        // 0.3).
                        if (p.conf > 0.3f)
                        {
                            if (g == 1)   // armor vs their throughput
                                w *= Mathf.Clamp(4f / Mathf.Max(1f, p.avgHit), 0.5f, 2.5f);
                            if (g == 2)   // attack speed vs their armor
                                w *= 1f + 0.2f * p.avgArmor;
                        }
                        // RoleLean kind codes differ from TierGroup numbers: attack 2 maps to 0,
                        // armor 1 to 1, health 4 to 2, shield 3 to 3.
                        w *= RoleLean(u, g == 2 ? 0 : g == 1 ? 1 : g == 4 ? 2 : 3);
                        // Value grows with how much of that unit is fielded (count times unit
                        // cost, at least ConsumableLife) against the price. Each owned level
                        // divides further: level 2 gives 1 / 1.8.
                        float score = t.upgradeScore
                            * (counts[u] * Mathf.Max(costs[u], ConsumableLife) / Mathf.Max(60f, cost))
                            * w * UpgBias(u) / (1f + 0.4f * level) * diminish;
                        if (score > best.score)
                        {
                            best = new Investment
                            {
                                kind = 1, unit = u, index = d.Index, cost = cost, score = score,
                                text = d.Name + " for " + names[u],
                            };
                        }
                        // Only the next tier of each group is considered, so the first def that
                        // matches ends the scan.
                        break;
                    }
                }
                // Precedence: a candidate beats maxed, maxed beats bank-blocked, and bank-blocked
                // beats too weak.
                UpgWhy(u, 0, best.score > 0.05f ? whyOn : !sawLevel ? whyMaxed
                     : blocked ? whyBank : whyPrice);
                if (best.score > 0.05f)
                    list.Add(best);
            }
        }

        // ---- Features: untiered upgrades, scored by their gain ----------
        if (!investCapped && t.featureScore > 0.01f && rel >= nextFeatureRel
            && !upgradeDefQuery.IsEmptyIgnoreFilter && !ownedQuery.IsEmptyIgnoreFilter)
        {
            DynamicBuffer<UnitUpgradeDef> defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), true);
            DynamicBuffer<PlayerUnitUpgrades> owned = em.GetBuffer<PlayerUnitUpgrades>(ownedQuery.GetSingletonEntity(), true);
            foreach (byte u in pool)
            {
                if (counts[u] < t.featureMinUnits)
                {
                    if (counts[u] >= 1)
                        UpgWhy(u, 1, whyNoArm);
                    continue;
                }
                int ownedIdx = seat * catalogLength + u;
                if (ownedIdx >= owned.Length)
                    continue;
                uint mask = owned[ownedIdx].OwnedMask;
                bool hasFlavor = false;
                for (int i = 0; i < defs.Length; i++)
                    if (defs[i].UnitType == u && defs[i].IsFlavor && (mask & (1u << defs[i].Index)) != 0)
                    { hasFlavor = true; break; }
                bool seenAny = false, blockedAny = false, wrote = false;
                // One extra pass at i == defs.Length writes the summary reason once every def has
                // been seen.
                for (int i = 0; i <= defs.Length; i++)
                {
                    if (i == defs.Length)
                    {
                        UpgWhy(u, 1, wrote ? whyOn : !seenAny ? whyMaxed : blockedAny ? whyBank : whyPrice);
                        break;
                    }
                    UnitUpgradeDef d = defs[i];
                    // Features are the defs with TierGroup 0 that are not owned yet.
                    if (d.UnitType != u || d.TierGroup != 0 || (mask & (1u << d.Index)) != 0)
                        continue;
                    // A unit keeps at most one flavor through this path.
                    if (d.IsFlavor && (hasFlavor || t.featureFlavors < 0.5f
                        || counts[u] < t.flavorMinUnits))
                        continue;   // already owns a flavor / flavors gated off / not enough units
                    // Seen is set before the bought and bank checks, so blocked counts as a reason
                    // distinct from maxed.
                    seenAny = true;
                    float cost = d.Cost.ToFloat();
                    if (boughtThisLook.Contains(u * 64 + d.Index))
                        continue;
                    if (!Reachable(cost, bank)) { blockedAny = true; continue; }
                    // These skips come after seenAny is set, so a unit whose only open feature is
                    // skipped here reads as too weak, not maxed.
                    if (u == detectorUnit && d.Index == detectorIndex) continue; // handled separately
                    if (u == cloakUnit && d.Index == cloakIndex) continue;       // handled separately
                    bool forRole = false;
                    foreach (FlavorPick pick in flavors)
                        if (pick.unit == u && pick.index == d.Index) { forRole = true; break; }
                    if (forRole) continue;  // buys as its own flavor pick below
                    float gain = UpgradeGain(d, u, p);
                    float score = t.featureScore
                        * (counts[u] * Mathf.Max(costs[u], ConsumableLife) / Mathf.Max(60f, cost))
                        * gain * UpgBias(u) * diminish;
                    // Every feature above the cut is listed, unlike unit upgrades, where one per
                    // type is kept.
                    if (score > 0.05f) wrote = true;
                    if (score > 0.05f)
                        list.Add(new Investment
                        {
                            kind = 4, unit = u, index = d.Index, cost = cost, score = score,
                            text = d.Name + " for " + names[u] + " (gain " + gain.ToString("0.00") + ")",
                        });
                }
            }
        }

        // ---- Bonus flavors: triggered behaviors, scored by reaction -----
        if (t.flavorScore > 0.01f)
            foreach (FlavorPick fp in flavors)
            {
                byte fu = (byte)fp.unit;
                if (counts[fu] < t.flavorMinUnits)
                {
                    if (counts[fu] >= 1) UpgWhy(fu, 2, whyNoArm);
                    continue;
                }
                if (HasUpgrade(fp.unit, fp.index)) { UpgWhy(fu, 2, whyOwned); continue; }
                if (boughtThisLook.Contains(fp.unit * 64 + fp.index))
                    continue;   // bought this look, not in our local owned mask yet
                if (!Reachable(fp.cost, bank)) { UpgWhy(fu, 2, whyBank); continue; }

                // An Always flavor never counts as a reaction, so it always goes through the spacing check
                // below.
                bool reacting = fp.when != FlavorWhen.Always && WhenHolds(fp.when, p, cloakWorks);
                // Flavors bound to cloak or detection contexts are listed only while their context
                // holds.
                if ((fp.when == FlavorWhen.CloakedEnemy || fp.when == FlavorWhen.NoDetection) && !reacting)
                { UpgWhy(fu, 2, whyWhen); continue; }   // reactive shape waits for its context

                // Flavors that are not reacting keep the flavor spacing; a live reaction may
                // buy inside it.
                if (!reacting && rel < nextFlavorRel)
                { UpgWhy(fu, 2, whyGap); continue; }

                // A reaction takes its own weight in place of the usual or other bias; a
                // non-reacting second flavor is scaled down again below.
                float w = reacting ? t.flavorReactionBonus
                        : fp.when == FlavorWhen.Always ? t.flavorUsualBias : t.flavorOtherBias;
                if (!reacting && OwnsAnyFlavor(fp.unit))
                    w *= t.flavorSecondScale;
                float score = t.flavorScore
                    * (counts[fp.unit] * Mathf.Max(costs[fp.unit], ConsumableLife) / Mathf.Max(60f, fp.cost))
                    * w * UpgBias(fu);
                UpgWhy(fu, 2, score > 0.05f ? whyOn : whyPrice);
                if (score > 0.05f)
                    list.Add(new Investment
                    {
                        kind = 2, unit = fp.unit, index = fp.index, cost = fp.cost, score = score,
                        usualFlavor = !reacting,
                        text = "the flavor " + fp.upgradeName + " for " + names[fp.unit]
                               + " (" + WhenText(fp.when) + ")",
                    });
            }

        return list;
    }

    /// <summary>Hand-tuned weight for unit type <paramref name="u"/> in the scoring tunables
    /// (<c>unitBias*</c>, by its place in the pool), floored at 0.05; 1 outside the pool.</summary>
    private float UnitBias(byte u)
    {
        // Built on first use from the tunables, so a later change to t is not seen. Entries follow
        // pool order, which is why the lookup is by pool index.
        if (unitBiasArr == null)
            unitBiasArr = new float[] {
                                t.unitBias0, t.unitBias1, t.unitBias2, t.unitBias3, t.unitBias4,
                                t.unitBias5, t.unitBias6, t.unitBias7, t.unitBias8, t.unitBias9,
                                t.unitBias10, t.unitBias11, t.unitBias12, t.unitBias13, t.unitBias14,
                                t.unitBias15 };
        int i = pool.IndexOf(u);
        return i >= 0 && i < unitBiasArr.Length ? Mathf.Max(0.05f, unitBiasArr[i]) : 1f;
    }

    /// <summary>How the AI values what it would spend on unit type <paramref name="u"/>.
    /// Hand-tuned per unit in the scoring tunables (<c>upgBias*</c>, neutral 1.0, floored at
    /// 0.05); 1 for a unit outside the pool.</summary>
    private float UpgBias(byte u)
    {
        if (upgBiasArr == null)
            upgBiasArr = new float[] {
                                t.upgBias0, t.upgBias1, t.upgBias2, t.upgBias3, t.upgBias4,
                                t.upgBias5, t.upgBias6, t.upgBias7, t.upgBias8, t.upgBias9,
                                t.upgBias10, t.upgBias11, t.upgBias12, t.upgBias13, t.upgBias14,
                                t.upgBias15 };
        int i = pool.IndexOf(u);
        return i >= 0 && i < upgBiasArr.Length ? Mathf.Max(0.05f, upgBiasArr[i]) : 1f;
    }

    /// <summary>The front-formation step for unit type <paramref name="u"/>: the slider's
    /// step, or the role's own spacing (tank / support) when that is configured.</summary>
    private int LaneStepFor(byte u)
    {
        // Spacing below 0.5 means not configured, and the slider step is used; otherwise it is
        // rounded and held to 1..4.
        float step = role[u] == Tank ? t.laneStepTank : role[u] == Healer ? t.laneStepSupport : 0f;
        return step >= 0.5f ? Mathf.Clamp(Mathf.RoundToInt(step), 1, 4) : laneStep;
    }

    /// <summary>Role reading of a follow-up, 1.0 at <c>roleLean</c> 0: defense leans toward
    /// survivability, offense toward damage, support toward healing's own reads, other roles
    /// toward utility. <c>kind</c> selects the lean: 0 attack, 1 armor, 2 health, 3 shield,
    /// 4 utility.</summary>
    private float RoleLean(byte unit, int kind)
    {
        float lean = t.roleLean;
        if (lean <= 0.001f)
            return 1f;
        // With lean 1, boost is 2, dip 0.5 and near 0.7. The result is floored at 0.2, so
        // support's attack dip (1 - 0.7 * lean) is floored whenever lean exceeds about 1.14.
        float boost = 1f + lean;     // the upgrade family matching the role's job
        float dip = 1f - 0.5f * lean; // its symmetric pair
        float near = 1f - 0.3f * lean; // a family the role mostly skips
        float v = 1f;
        switch (role[unit])
        {
            case Tank:    // tank, soak damage: defensive readings
                // kind <= 3 here covers armor, health and shield; utility stays neutral.
                v = kind == 0 ? dip : kind <= 3 ? boost : 1f;
                break;
            case Damage:  // dps, deal damage: offensive readings
                v = kind == 0 ? boost : kind <= 3 ? dip : 1f;
                break;
            case Healer:  // support, heal: healing readings; value off its own health and shield
                if (kind == 0) v = 1f - 0.7f * lean;
                else if (kind == 1) v = 1f;
                else if (kind == 2) v = healPaysShields[unit] ? near : boost;
                else if (kind == 3) v = healPaysShields[unit] ? boost : near;
                else v = boost;   // heal's own reads
                break;
            default:      // other roles: utility matters
                v = kind == 4 ? 1f + 0.5f * lean : 1f;
                break;
        }
        return Mathf.Max(0.2f, v);
    }

    /// <summary>Normalized worth of one candidate upgrade for one unit: damage added against
    /// the unit's own per-hit damage, defense against the enemy's hit size, utility nudged
    /// lightly. Clamped; the bias sits outside it.</summary>
    private float UpgradeGain(UnitUpgradeDef d, byte unit, Profile p)
    {
        // A floor of 0.5 keeps the per-hit divisions below finite for units with zero or tiny
        // damage.
        float perHit = Mathf.Max(0.5f, this.perHit[unit]);

        float dmg = 0f;
        WeaponModifiers[] weapons = { d.Ground, d.Air };
        foreach (WeaponModifiers w in weapons)
        {
            float v = w.DamageAdd.ToFloat() / perHit + w.HitCountAdd
                      + w.AttackSpeedPct.ToFloat()
                      + 0.3f * w.RangePct.ToFloat()
                      + 0.3f * w.RangeAdd.ToFloat() / Mathf.Max(4f, ranges[unit])
                      + 0.15f * w.BounceCountAdd
                      + (w.BlastRadius.ToFloat() > 0f ? 0.25f : 0f)
                      + (w.BeamWidth.ToFloat() > 0f ? 0.2f : 0f)
                      + 0.5f * w.LifestealAdd.ToFloat()
                      + 0.25f * w.ShieldDamageAdd.ToFloat()
                      + 0.3f * w.FocusRampMaxAdd.ToFloat()
                      + 0.1f * w.RadiusAdd.ToFloat()
                      + 0.1f * w.WidthAdd.ToFloat()
                      + 0.03f * w.BounceRangeAdd.ToFloat()
                      + 0.3f * w.FocusRampAdd.ToFloat()
                      + 0.02f * w.KnockbackAdd.ToFloat()
                      + (w.SkipBlastRadius.ToFloat() > 0f ? 0.2f : 0f)
                      + 0.5f * (w.BonusAdd.Extra1.ToFloat() + w.BonusAdd.Extra2.ToFloat()) / perHit;
            // Only the better of the ground and air weapons counts; they are not added together.
            dmg = Mathf.Max(dmg, v); // attack kind unknown, so the better of the two
        }

        // Without a confident profile the enemy hit size is taken as 4.
        float nActual = p.conf > 0.3f ? Mathf.Max(1f, p.avgHit) : 4f;
        float armor = 0f;
        if (d.ArmorAdd.ToFloat() > 0f)
        {
            // Taken-damage = n / (n + armor); the gain of raising armor by A, in equal-health units.
            float a = Mathf.Clamp(d.ArmorAdd.ToFloat() / Mathf.Max(1f, nActual - this.armor[unit]), 0f, 0.8f);
            armor = Mathf.Min(2f, a / (1f - a));
        }

        float health = (d.HealthMult.ToFloat() > 1f ? d.HealthMult.ToFloat() - 1f : 0f)
                       + (d.HealthRegenMult.ToFloat() > 1f ? 0.05f * (d.HealthRegenMult.ToFloat() - 1f) : 0f);
        float shield = (d.ShieldMult.ToFloat() > 1f ? 0.7f * (d.ShieldMult.ToFloat() - 1f) : 0f)
                       + (d.ShieldRegenAdd.ToFloat() > 0f || d.ShieldRegenMult.ToFloat() > 1f ? 0.1f : 0f);
        float speed = d.MoveSpeedPct.ToFloat() > 0f ? 0.3f * d.MoveSpeedPct.ToFloat() : 0f;
        float support = (d.HealRateMult.ToFloat() > 1f ? 0.4f * (d.HealRateMult.ToFloat() - 1f) : 0f)
                        + 0.25f * d.HealExtraTargets + 0.3f * d.HealSelfCostReduction.ToFloat()
                        + (d.HealFloorFraction.ToFloat() > 0f ? 0.1f : 0f);

        // Landing, siege, on-hit and thorns damage count with the weapon damage.
        dmg += 0.5f * d.LandingDamage.ToFloat() / perHit * (d.LandingRadius.ToFloat() > 0f ? 1f : 0.5f)
                    + (d.SiegeDeployMult.ToFloat() > 0f && d.SiegeDeployMult.ToFloat() < 1f ? 0.3f * (1f - d.SiegeDeployMult.ToFloat()) : 0f)
                    + 0.3f * Mathf.Max(0f, d.OnHitMagnitudeMult.ToFloat() - 1f)
                    + 0.05f * d.OnHitDurationAdd.ToFloat()
                    + 0.5f * d.ThornsDamageAdd.ToFloat() / perHit;
        // Sustain attaches to the defensive block below (raising the effective health pool),
        // so an upgrade does not count it twice.
        float passive = (d.ShieldRegenAlways ? 0.1f : 0f) + (d.HealthRegenAlways ? 0.1f : 0f)
                        + 0.5f * d.HealthFractionAdd.ToFloat() + 0.35f * d.ShieldFractionAdd.ToFloat()
                        + (d.DotTakenMult.ToFloat() > 0f && d.DotTakenMult.ToFloat() < 1f ? 0.3f * (1f - d.DotTakenMult.ToFloat()) : 0f)
                        + (d.HealingTakenMult.ToFloat() > 1f ? 0.3f * (d.HealingTakenMult.ToFloat() - 1f) : 0f)
                        + (d.Thorns.Type1 != StatusEffectType.None ? (d.ThornsMelee ? 0.15f : 0.25f) : 0f);
        float utilRe = (d.GrantsCloak ? 0.4f : 0f) + (d.GrantsDetection ? 0.4f : 0f)
                       + (d.GrantsSeed ? (0.15f * Mathf.Max(1, (int)d.SeedCount) + 0.01f * d.SeedDuration.ToFloat()
                                          + (d.SeedUnit > 0 ? 0.05f : 0f)) : 0f)
                       + (d.OnHitReplaces ? 0.1f : 0f)
                       + (d.OnHitAirOnly ? -0.05f : 0f)
                       + 0.1f * (d.OnDeathLaunchRange.ToFloat() > 0f ? 1f : 0f)
                       + 0.05f * d.OnDeathLaunchBehind.ToFloat()
                       + (d.OnDeathChildOnHit.Type1 != StatusEffectType.None ? 0.2f : 0f)
                       - 0.1f * Mathf.Max(0f, d.HealSelfCostMult.ToFloat() - 1f)
                       + (d.HealContinueWhenAttacked ? 0.1f : 0f)
                       + 0.15f * d.HealBounces
                       + (d.HealTargetEffect.Type1 != StatusEffectType.None ? 0.2f : 0f)
                       + 0.03f * d.AbilityDurationAdd.ToFloat()
                       + 0.5f * d.AbilityRangePct.ToFloat()
                       + 0.02f * d.AbilityMagnitudeAdd.ToFloat()
                       + 0.5f * d.AbilityEffectPctAdd.ToFloat()
                       + (d.AuraRadiusMult.ToFloat() > 1f ? 0.3f * (d.AuraRadiusMult.ToFloat() - 1f) : 0f)
                       + 0.02f * d.AuraDuration.ToFloat()
                       + (d.AuraAddEffect.Type1 != StatusEffectType.None ? 0.3f : 0f)
                       + (d.CopyFrom != 0 ? 0.1f + 0.02f * d.CopyRange.ToFloat() + 0.01f * d.CopySpeed.ToFloat()
                                            + (d.CopySingle ? -0.05f : 0f) + (d.CopyTo != 0 ? 0.05f : 0f) : 0f)
                       // Replacement weapons count when they carry a cooldown.
                       + (d.HasGroundReplace && d.GroundReplace.Cooldown.ToFloat() > 0f ? 0.1f : 0f)
                       + (d.HasAirReplace && d.AirReplace.Cooldown.ToFloat() > 0f ? 0.1f : 0f);
        float utility = 0.05f;
        if (d.Ability.Type != AbilityType.None || d.OnHit.Type1 != StatusEffectType.None
            || d.OnDeathCountAdd > 0 || d.OnDeathChildHealthMult.ToFloat() > 1f || d.GrantsPopping
            || d.GrantsMark.Damage.ToFloat() > 0f || d.GrantsSiege.DeployTime.ToFloat() > 0f
            || d.CopyFrom != 0 || d.HasGroundReplace || d.HasAirReplace
            || d.AbilityCooldownMult.ToFloat() > 0f || d.MarkDamageAdd.ToFloat() > 0f)
            utility = 0.35f;
        // Base utility is 0.05, or 0.35 for an upgrade that adds a mechanic, and the itemised
        // extras add on top.
        utility += utilRe;

        // The total is held to 0.05..3, so no single upgrade scores zero or dominates through a
        // large raw field.
        return Mathf.Clamp(t.featDamageW * dmg * RoleLean(unit, 0)
            + t.featDefenseW * (armor * RoleLean(unit, 1) + health * RoleLean(unit, 2) + shield * RoleLean(unit, 3)
                + speed + passive * RoleLean(unit, 2))
            + t.featUtilW * (utility + support) * RoleLean(unit, 4), 0.05f, 3f);
    }

    /// <summary>True when a non-eliminated ally in an earlier slot of this side has not yet
    /// unlocked <paramref name="tier"/>.</summary>
    private bool AllyGoesFirst(int tier)
    {
        if (economyQuery.IsEmptyIgnoreFilter) return false;
        DynamicBuffer<PlayerEconomy> econ = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        byte eliminated = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0
            : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
        // Seats 0..2 belong to Left and 3..5 to the other side. Only earlier slots are checked, so
        // slot 0 never yields.
        int baseIdx = team == TeamID.A ? 0 : 3;
        for (int s = 0; s < slot; s++)
        {
            int i = baseIdx + s;
            // A set bit in the disconnect mask drops that seat from every check.
            if (i >= econ.Length || (eliminated & (1 << i)) != 0) continue;
            if (econ[i].HighestTierUnlocked < tier)
                return true;
        }
        return false;
    }

    /// <summary>How far past half of the zones this side owns. 0 when the control object is
    /// absent.</summary>
    private int MyZonesPastHalf()
    {
        if (zoneControlQuery.IsEmptyIgnoreFilter) return 0;
        ZoneControl c = zoneControlQuery.GetSingleton<ZoneControl>();
        // The zone count for the other team assumes 10 zones in all.
        return ZoneControl.ZonesPastHalf(team == TeamID.A ? c.ZonesOwnedByA : ZoneControl.ZoneCount - c.ZonesOwnedByA);
    }

    /// <summary>Null when this AI may save for the next tier; otherwise the reason it should
    /// not: the side is not ahead enough, a mini-base is in danger, the lead is collapsing, the
    /// teammates could not hold the line alone, or a teammate with more coins is already saving
    /// for the same tier while the fight is close.</summary>
    private string InvestBlock(int nextTier, float price, out bool allyBusy)
    {
        allyBusy = false;
        // In tier mode the ahead and mini-base floors are relaxed.
        if (sit.ahead < t.investAhead - (tierMode ? t.investHoldBack : 0f))
            return "the team is not ahead enough in the fight (" + Mathf.RoundToInt(sit.ahead * 100f) + "%)";
        if (sit.myMini < t.investMini - (tierMode ? 0.15f : 0f))
            return "a mini-base is in danger";
        if (sit.momentum < -0.15f)
            return "the lead is collapsing";
        if (!economyQuery.IsEmptyIgnoreFilter)
        {
            DynamicBuffer<PlayerEconomy> econ = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
            byte eliminated = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0
                : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
            int baseIdx = team == TeamID.A ? 0 : 3;
            // A seat past the buffer counts as zero coins, so any ally with coins counts as ahead.
            float myCur = seat < econ.Length ? econ[seat].Currency.ToFloat() : 0f;
            bool haveAlly = false;
            bool allyAhead = false;
            for (int s = 0; s < 3; s++)
            {
                int i = baseIdx + s;
                if (s == slot || i >= econ.Length || (eliminated & (1 << i)) != 0) continue;
                haveAlly = true;
                float ac = econ[i].Currency.ToFloat();
                // An ally counts only when it lacks the tier and has at least half the price.
                // Equal coins go to the lower slot, so exactly one of a tied pair yields.
                if (price > 0f && econ[i].HighestTierUnlocked < nextTier && ac >= price * 0.5f
                    && (ac > myCur || (Mathf.Approximately(ac, myCur) && s < slot)))
                    allyAhead = true;
            }
            if (haveAlly)
            {
                // Costs of placed units per slot. The teammates' share of our strength is
                // estimated as the side's strength times their fraction of the placed cost.
                for (int s = 0; s < 3; s++) placedBySlot[s] = 0f;
                using (NativeArray<SpawnerData> markers = markerQuery.ToComponentDataArray<SpawnerData>(Allocator.Temp))
                    foreach (SpawnerData m in markers)
                        if (m.TeamId == team && m.UnitType < catalogLength
                            && m.PlayerSlot >= 0 && m.PlayerSlot < 3)
                            placedBySlot[m.PlayerSlot] += costs[m.UnitType];
                float placed = placedBySlot[0] + placedBySlot[1] + placedBySlot[2];
                // With nothing placed the share is 0, so any positive investCover times enemy
                // strength blocks saving.
                float share = placed > 0f ? sit.mine * (placed - placedBySlot[Mathf.Clamp(slot, 0, 2)]) / placed : 0f;
                if (share < t.investCover * sit.enemy)
                    return "my teammates alone would not hold the line yet";
                // One invests at a time while the fight is close: this slot yields to a teammate
                // with more coins saving for the same tier, unless the side is far enough ahead.
                if (allyAhead && sit.ahead < t.investAllInAhead)
                { allyBusy = true; return "a teammate is already saving for Tier " + nextTier + " (one invests at a time while the fight is close)"; }
            }
        }
        // No block when the economy buffer is missing or no live ally is left; then only the fight
        // floors above apply.
        return null;
    }
}
