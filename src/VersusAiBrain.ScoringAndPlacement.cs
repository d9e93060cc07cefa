using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public partial class VersusAiBrain
{
    // The features for the model: what we have seen of the enemy, what we field, and where the match stands.
    private float[] BuildFeatures()
    {
        Profile p = lastProfile;
        // How long each side's fleet would last against the other's damage.
        float seenHp = 0f, seenThreat = 0f;
        for (int k = 0; k < catalogLength; k++)
        {
            // Units seen at under 2% weight, or not yet known, are left out so faint sightings do
            // not swing the totals.
            if (seenW[k] < 0.02f || !known[k]) continue;
            seenHp += seenW[k] * hp[k];
            // Splash units count as 1.4 times their single-target damage, the same factor
            // ComputeOwn uses for our own damage.
            seenThreat += seenW[k] * shotsPerSec[k] * EffectiveHit(perHit[k], ownArmor)
                          * (splash[k] ? 1.4f : 1f);
        }
        // Seconds their seen fleet would survive our damage, over 120 s and capped at 1; 600 hp
        // against 10 effective damage a second is 60 s, giving 0.5. With no damage of ours the
        // value is 1.
        float vsEnemy = ownDpsEff > 0.01f ? Mathf.Clamp01(seenHp / ownDpsEff / 120f) : 1f;
        // The mirror of the value above: how long our fleet would survive their weighted threat,
        // capped at 1 from 120 s upward, and 1 when they show no threat.
        float vsMe    = seenThreat > 0.01f ? Mathf.Clamp01(ownHpTotal / seenThreat / 120f) : 1f;
        // The order of this list must match AiFeatures.Names entry for entry; the check below only
        // compares lengths, so a swapped pair goes unnoticed.
        float[] f = new float[]
        {
            p.conf,                       // how much we have seen of them (0..1)
            p.air, p.antiAir, p.swarm, p.armored, p.melee, p.ranged, p.shielded,
            Mathf.Clamp01(p.cloakedNow / 5f),
            Mathf.Clamp01(p.detectorsNow / 3f),
            Mathf.Clamp01(lastDotted / 10f),
            roleShare[Tank], roleShare[Damage], roleShare[Healer], roleShare[Controller],   // tank, damage, support, control
            Mathf.Clamp01(lastBank / 500f),
            Mathf.Clamp01(lastWave / SpawnWindow),
            sit.ahead, sit.momentum, sit.myMini, sit.enemyMini, sit.myMain, sit.enemyMain,
            Mathf.Clamp01(sit.mine / 2000f), Mathf.Clamp01(sit.enemy / 2000f),
            // What they field, on average.
            Mathf.Clamp01(p.avgHit / ConsumableLife),
            Mathf.Clamp01(p.avgRate / 4f),
            Mathf.Clamp01(p.avgArmor / 4f),
            Mathf.Clamp01(p.avgRange / 14f),
            Mathf.Clamp01(p.avgSpeed / 6f),
            Mathf.Clamp01(p.avgHealth / 80f),
            p.oneShot, p.role[Tank], p.role[Damage], p.role[Healer], p.role[Controller],
            p.upHealth, p.upAttack, p.upArmor, p.upFlavor,           // the upgrades their fleet carries, by kind
            p.race[0], p.race[1], p.race[2], p.race[3], p.race[4], p.race[5],
            ownAntiAir, ownFlying, ownArmoredShare,           // what we field
            Mathf.Clamp01(ownRange / 14f), Mathf.Clamp01(ownArmor / 4f),
            consumableShare,                                          // how much of our spending went to one-shot units
            vsEnemy, vsMe,                                            // what their combat fleet is worth to us, and ours to them
            Mathf.Clamp01(lastRel / 36000f),                          // how far along this game is
            ownUnitShare[0], ownUnitShare[1], ownUnitShare[2], ownUnitShare[3], ownUnitShare[4], ownUnitShare[5], ownUnitShare[6], ownUnitShare[7],
            Mathf.Clamp(TerritoryNet() / 5f, -1f, 1f),
            Mathf.Clamp01((unlockedTier - 1) / 2f),
        };
        // The length check runs once per brain, so a mismatch logs a single warning rather than
        // one per call.
        if (!featureLengthChecked) { featureLengthChecked = true; if (f.Length != AiFeatures.Names.Length) Debug.LogWarning("[VersusAI] the feature list has " + f.Length + " numbers but AiFeatures.Names has " + AiFeatures.Names.Length); }
        return f;
    }

    // The role names, for notes.
    private static string RoleName(int r) { switch (r) { case Healer: return "support"; case Damage: return "damage"; case Tank: return "tank"; default: return "control"; } }

    // --- The four roles.
    //     0 tank    soaks, sits up close, keeps what is behind it standing
    //     1 damage  what kills things
    //     2 support a healer, or what helps the others
    //     3 control runs ahead, draws fire, or holds ground

    // How much a healer is worth, by how strongly it heals against the best healer.
    private float HealFactor(byte u)
    {
        if (!hasHeal[u]) return 1f;
        // A healer runs from 0.6 at no healing up to 1 at the strongest heal; the divisor is held
        // at 0.01 or more so a zero best heal cannot divide by zero.
        return Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(healPower[u] / Mathf.Max(0.01f, maxHealPower)));
    }

    // How open the support role is: how short it is, against the share the plan wants of it.
    private float SupportQuotaOpen()
    {
        float[] shares = new float[] { t.targetTank, t.targetDamage, t.targetSupport, t.targetControl };
        float have = 0f;
        for (int r = 0; r < 4; r++) if (roleAvailable[r]) have += shares[r];
        if (have <= 0.01f || !roleAvailable[Healer]) return 0f;
        // The support target is renormalised over the roles this race has; with tank 0.3 and
        // support 0.2 only, the aim is 0.2 / 0.5 = 0.4.
        float aim = shares[Healer] / have;
        if (aim <= 0.001f) return 0f;
        // A shortfall of 0.2 against an aim of 0.4 gives 0.5; a role already at its share gives 0.
        return Mathf.Clamp01(RoleNeed(Healer) / aim);
    }

    // How many of its fielded units mend.
    private int HealersFielded(int[] counts)
    {
        int n = 0;
        foreach (byte u in pool) if (hasHeal[u]) n += counts[u];
        return n;
    }

    // How short a role is against the plan's share for it, over the roles the race brings; 0 when the role is not available.
    private float RoleNeed(int r)
    {
        float[] shares = new float[] { t.targetTank, t.targetDamage, t.targetSupport, t.targetControl };
        float have = 0f;
        for (int k = 0; k < 4; k++) if (roleAvailable[k]) have += shares[k];
        // Returns 0 when the race brings none of the planned roles or lacks this one, so a missing
        // role never draws a bonus.
        if (have <= 0.01f || !roleAvailable[r]) return 0f;
        bool team = t.teamMix > 0f && teamValue > 0f;
        // With team mixing on and a team value present, our share is blended toward the team's by
        // teamMix, capped at 1, so allies' units also fill the role.
        float haveRole = team ? Mathf.Lerp(roleShare[r], teamRoleShare[r], Mathf.Clamp01(t.teamMix)) : roleShare[r];
        return Mathf.Max(0f, shares[r] / have - haveRole);
    }

    // Whether a unit does a thing. Cloak counts when the unit is born cloaked, or its cloak upgrade is owned or planned.
    private bool HasTrait(int u, int trait)
    {
        switch (trait)
        {
            case 0: return flying[u];
            case 1: return canAir[u];
            // Cloak counts for the cloak unit only once an upgrade slot for it exists and the
            // upgrade is owned or already planned.
            case 2: return bornCloaked[u] || (u == cloakUnit && cloakIndex >= 0 && (cloakPlanned || HasUpgrade(cloakUnit, cloakIndex)));
            case 3: return fastUnit[u];
            // Trait 4, hard hitters, uses the same test as the armored bonus in Score: enough
            // damage per hit and not a one-shot unit.
            default: return damage[u] >= t.armorDamage && !consumable[u];
        }
    }

    // How much the plan wants of a trait: flyers, anti-air, cloak, speed, hard hits.
    private float TraitWant(int trait)
    {
        switch (trait)
        {
            case 3: return t.wantFast;
            // The wish for cloak is divided by one plus the remembered detection, so seen
            // detectors shrink it: a memory of 1 halves it.
            case 2: return t.wantCloak / (1f + detectorMemory);
            case 1: return t.wantAntiAir;
            case 0: return t.wantFlying;
            default: return t.wantPiercing;
        }
    }

    // What a trait is, for a note.
    private static string TraitName(int trait)
    {
        switch (trait)
        {
            case 3: return "fast units";
            case 2: return "cloaked units";
            case 1: return "anti-air";
            case 0: return "flyers";
            default: return "hard hitters";
        }
    }

    /// <summary>
    /// Refills every derived total of our own army from the counts; Score and RoleNeed read these,
    /// so call this after the counts change.
    /// </summary>
    private void ComputeOwn(int[] counts)
    {
        for (int r = 0; r < 4; r++) roleShare[r] = 0f;
        ownValue = 0f;
        foreach (byte u in pool)
        {
            float v = counts[u] * costs[u];
            roleShare[role[u]] += v;
            ownValue += v;
        }
        // Role shares stay at zero on an empty army rather than dividing by zero.
        if (ownValue > 0f) for (int r = 0; r < 4; r++) roleShare[r] /= ownValue;

        // How much of our value has each trait the plan wants.
        for (int x = 0; x < 5; x++)
        {
            traitShare[x] = 0f;
            // Traits the plan does not want are left at zero, and RoleNeed-style shortfalls for
            // them are never asked.
            if (TraitWant(x) <= 0f || ownValue <= 0f) continue;
            foreach (byte u in pool)
            {
                // Only units that can attack ground or air count toward a trait's share.
                if (counts[u] > 0 && (canGround[u] || canAir[u]) && HasTrait(u, x)) traitShare[x] += counts[u] * costs[u];
            }
            traitShare[x] /= ownValue;
        }
        teamValue = allyValue + ownValue;
        for (int r = 0; r < 4; r++) teamRoleShare[r] = teamValue > 0f ? (allyRoleValue[r] + roleShare[r] * ownValue) / teamValue : 0f;
        // The team sub-role values start from the allies' and our own values are added on top
        // before the division by team value.
        System.Array.Copy(allySubValue, teamSubShare, teamSubShare.Length);
        foreach (byte u in pool) if (subId[u] >= 0) teamSubShare[subId[u]] += counts[u] * costs[u];
        if (teamValue > 0f) for (int i = 0; i < teamSubShare.Length; i++) teamSubShare[i] /= teamValue;

        // Our value in markers and in detonators.
        markerValue = 0f; popperValue = 0f;
        foreach (byte u in pool)
        {
            if (marker[u]) markerValue += counts[u] * costs[u];
            if (popper[u]) popperValue += counts[u] * costs[u];
        }

        // How much of the spending went to units that are only there once.
        float placed = 0f, consumablePlaced = 0f;
        foreach (byte u in pool) { placed += spentOn[u]; if (consumable[u]) consumablePlaced += spentOn[u]; }
        consumableShare = placed > 0f ? consumablePlaced / placed : 0f;

        // What it is made of: the anti-air, the flying, the armored share, and how
        // far and how solidly it reaches, weighted by value.
        float air = 0f, flyingV = 0f, armoredV = 0f, rangeV = 0f, armorV = 0f, hpTot = 0f, dpsTot = 0f;
        System.Array.Clear(ownUnitShare, 0, ownUnitShare.Length);
        // Only the first ownUnitShare.Length pool units get a share slot; any later ones still
        // count in the other totals.
        int ui = 0; foreach (byte u in pool) { float v = counts[u] * costs[u]; if (ui < ownUnitShare.Length) ownUnitShare[ui] = ownValue > 0f ? v / ownValue : 0f; ui++;
            if (canAir[u])   air += v;
            if (flying[u])   flyingV += v;
            if (armored[u])  armoredV += v;
            rangeV += v * ranges[u];
            armorV += v * armor[u];
            hpTot += counts[u] * hp[u];
            // Our damage is reduced by the enemy's average armor, just as their threat in
            // BuildFeatures is reduced by ours.
            dpsTot += counts[u] * shotsPerSec[u] * EffectiveHit(perHit[u], lastProfile.avgArmor) * (splash[u] ? 1.4f : 1f);
        }
        float inv = ownValue > 0f ? 1f / ownValue : 0f;
        ownAntiAir = air * inv;  ownFlying = flyingV * inv;  ownArmoredShare = armoredV * inv;  ownRange = rangeV * inv;  ownArmor = armorV * inv;
        ownHpTotal = hpTot;  ownDpsEff = dpsTot;
    }

    // The median of a pile of readings - 1 when there are none, so an idle number is never zero.
    private static float Median(List<float> values)
    {
        if (values.Count == 0) return 1f;
        // Sorts the caller's list in place. With an even count this takes the upper middle value;
        // the result is held at 0.001 or more.
        values.Sort();
        return Mathf.Max(0.001f, values[values.Count / 2]);
    }

    // Adds this seat's per-unit why-not totals into a shared table, keyed by unit name.
    public void AddWhyNotTo(Dictionary<string, float[]> into)
    {
        if (whyNot == null) return;
        foreach (byte u in pool)
        {
            float[] w = whyNot[u];
            if (w == null) continue;
            // Spaces become underscores so the ';', ':' and ',' separators of WhyNotText stay
            // unambiguous.
            string name = names[u].Replace(' ', '_');
            float[] acc;
            if (!into.TryGetValue(name, out acc)) into[name] = acc = new float[WhyFields];
            for (int i = 0; i < WhyFields; i++) acc[i] += w[i];
        }
    }

    // Adds this seat's upgrade totals into a shared table, keyed by unit name and upgrade slot.
    public void AddWhyUpgTo(Dictionary<string, float[]> into)
    {
        if (whyUpg == null) return;
        foreach (byte u in pool)
        {
            for (int slot = 0; slot < 3; slot++)
            {
                // The upgrade totals hold three slots per unit, at u * 3 + slot.
                float[] tick = whyUpg[u * 3 + slot];
                if (tick == null) continue;
                string key = names[u].Replace(' ', '_') + "|" + slot;
                if (!into.TryGetValue(key, out float[] total)) into[key] = total = new float[WhyUpgFields];
                for (int f = 0; f < WhyUpgFields; f++) total[f] += tick[f];
            }
        }
    }

    // Every unit's add-ups, compact, for the player to write at the match's end.
    public static string WhyNotText(Dictionary<string, float[]> d)
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, float[]> kv in d)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append(kv.Key).Append(':');
            // Invariant culture keeps the decimal point a '.', which would otherwise clash with
            // the ',' separator in some locales.
            for (int i = 0; i < kv.Value.Length; i++) sb.Append(i > 0 ? "," : "").Append(kv.Value[i].ToString("0.###", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    // Records a reason and what it added to the score; why is null where nothing wants the accounting.
    private static float Why(List<KeyValuePair<string, float>> why, string text, float amount)
    {
        // Only amounts over 0.05 are recorded, so small lifts never crowd out the reasons shown;
        // the amount is returned either way.
        if (why != null && amount > 0.05f) why.Add(new KeyValuePair<string, float>(text, amount));
        return amount;
    }

    /// <summary>
    /// Builds a note from the largest reasons, most of them, each with its amount; an empty list
    /// reads as the race's usual mix. Sorts the list in place.
    /// </summary>
    private static string ReasonText(List<KeyValuePair<string, float>> why, int most = 2)
    {
        if (why.Count == 0) return " (the race's usual mix)";
        why.Sort((a, b) => b.Value.CompareTo(a.Value));
        StringBuilder sb = new StringBuilder(" (");
        for (int i = 0; i < why.Count && i < most; i++) sb.Append(i > 0 ? ", " : "").Append(why[i].Key).Append(" +").Append(why[i].Value.ToString("0.0"));
        return sb.Append(')').ToString();
    }

    // How good a unit is to add, from the read of the match and what is already built.
    private float Score(byte u, int[] counts, Profile p, int dotted, bool haveCloak, List<KeyValuePair<string, float>> why = null)
    {
        // What it is for, then what lifts it.
        float s = !canGround[u] ? 0f : (armySet.Contains(u) ? t.baseArmy : t.baseOther);
        float conf = p.conf;
        // A healer that cannot attack ground starts from zero and is only lifted while the support
        // role is short.
        if (!canGround[u] && hasHeal[u] && role[u] == Healer) s += Why(why, "its army needs a healer: it mends", t.baseOther * HealFactor(u) * SupportQuotaOpen());
        if (spawnWorth != null && spawnWorth[u] > 0f && t.spawnBonus > 0f) s += Why(why, "it brings more fighters: spawns", t.spawnBonus * spawnWorth[u]);

        if (canAir[u] && p.air > t.airMin)
        {
            // The first that can hit air is worth the most; each further one less.
            int answers = 0;
            foreach (byte n in pool) if (canAir[n]) answers += counts[n];
            // Each anti-air unit already fielded divides the bonus further: with a decay of 0.5
            // and two fielded, it is a half.
            s += Why(why, "the enemy flies: it can shoot air", t.airBonus * conf * Mathf.Clamp01(p.air / Mathf.Max(0.05f, t.airFull)) / (1f + t.airCoverDecay * answers));
        }
        if (flying[u] && canGround[u])
        {
            // Flying pays when the enemy has little or no anti-air.
            if (p.antiAir < t.noAntiAirBelow) s += Why(why, "the enemy has no anti-air: it flies", t.noAntiAirBonus * conf);
            else if (p.antiAir < t.lowAntiAirBelow) s += Why(why, "the enemy has little anti-air: it flies", t.lowAntiAirBonus * conf);
        }

        if (canGround[u])
        {
            if (splash[u]) s += Why(why, "the enemy is swarm: splash", t.splashBonus * conf * p.swarm);
            if (damage[u] >= t.armorDamage && !consumable[u]) s += Why(why, "the enemy is armored: hits hard", t.armorBonus * conf * p.armored);
            // Bonus damage against the tags the enemy fields, capped.
            float newBonus = 0f;
            for (int f = 0; f < WhyUpgFields; f++)
            {
                // Bit f of the tag flags lines up with share f of the enemy profile, so this loop
                // relies on WhyUpgFields matching the tag count.
                UnitTag tag = (UnitTag)(ushort)(1 << f);
                if (bonusTag1[u] == tag) newBonus += t.tagBonus * bonusExtra1[u] * p.tagShare[f];
                if (bonusTag2[u] == tag) newBonus += t.tagBonus * bonusExtra2[u] * p.tagShare[f];
            }
            s += Why(why, "bonus damage against what the enemy is", Mathf.Min(t.tagBonusCap, newBonus) * conf);
            if (p.melee > 0.5f && ranges[u] >= 7f) s += Why(why, "the enemy is mostly melee: long range", t.meleeRangeBonus * conf);
            if (p.ranged > 0.5f && (flying[u] || speed[u] >= 3.5f || hp[u] >= 40f)) s += Why(why, "the enemy is mostly ranged: fast or sturdy", t.rangedCounterBonus * conf);
        }
        // A healer is for armies getting worn down, and only while fewer than two are fielded.
        if (hasHeal[u] && dotted >= t.dottedNeeded && HealersFielded(counts) < 2) s += Why(why, "its units are worn down: healer", t.healerBonus * HealFactor(u));
        if (haveCloak && u == cloakUnit) s += Why(why, "cloaked and unseen", t.cloakBonus);

        if (canGround[u])
        {
            // A tank when we are behind or our mini-base is in danger.
            if (role[u] == Tank && (sit.ahead < t.sitBehind || sit.myMini < 0.5f)) s += Why(why, "it is behind or in danger: sturdy", t.behindTankBonus);
            // Damage when the enemy's mini-base is low enough to finish.
            if (role[u] == Damage && sit.enemyMini < t.finishBelow) s += Why(why, "the enemy's mini-base is low: finish it", t.finishDamageBonus);
            // The player's own ping, when it asks a thing of these units.
            if (orderKind >= 0)
            {
                if (role[u] == Damage && OrderAttackOn()) s += Why(why, "you pinged Attack: damage units", 6f * orderStrength);
                if (role[u] == Tank && OrderIs(PingKind.Defend)) s += Why(why, "you pinged Defend: front-line units", 6f * orderStrength);
                if (role[u] == Tank && OrderIs(PingKind.Danger)) s += Why(why, "you pinged Danger: sturdy units", 8f * orderStrength);
            }
        }
        // A Flying ping asks for flying units, whatever their role.
        if (orderKind >= 0 && OrderIs(PingKind.Flying) && flying[u]) s += Why(why, "you pinged Flying: flying units", 8f * orderStrength);
        // A teammate is saving for a tier: hold the line with tanks meanwhile.
        if (allyTeching && canGround[u] && role[u] == Tank) s += Why(why, "a teammate is saving for a tier: hold the line", t.soakBonus);

        // What the army, or the team, is short of by role.
        if (canGround[u] || (hasHeal[u] && role[u] == Healer)) s += Why(why, (t.teamMix > 0f ? "its team needs more " : "its army needs more ") + RoleName(role[u]), t.roleBonus * RoleNeed(role[u]) * Mathf.Clamp01((t.teamMix > 0f ? Mathf.Lerp(ownValue, teamValue, Mathf.Clamp01(t.teamMix)) : ownValue) / 250f));

        // What the plan wants: each trait the unit has adds what the army is still short of it.
        if (t.traitBonus > 0f)
        {
            if (canGround[u] || canAir[u])
                for (int f = 0; f < 5; f++)
                {
                    float need = TraitWant(f) - traitShare[f];
                    if (need > 0f && HasTrait(u, f)) s += Why(why, "its plan wants more " + TraitName(f), t.traitBonus * need);
                }
        }

        // Spread over the sub-roles: a sub-role the team has little of is worth more.
        if (t.subRoleSpread > 0f && subId[u] >= 0 && canGround[u] && teamValue > 120f) s += Why(why, "its team has little " + subRole[u], t.subRoleSpread * Mathf.Max(0f, 0.2f - teamSubShare[subId[u]]) * 5f);

        // Markers and detonators: lean toward whichever the side is short of.
        if (t.markPopBonus > 0f && marker[u] != popper[u] && markerValue + popperValue > 0f)
        {
            float tilt = (markerValue - popperValue) / (markerValue + popperValue);
            float lean = popper[u] ? tilt : -tilt;
            if (lean > 0f) s += Why(why, popper[u] ? "its marks have nothing to detonate them: a detonator" : "its detonators have nothing to mark: a marker", t.markPopBonus * lean);
        }

        // Too much spent on one-shot units: damage that keeps fighting is worth more.
        if (canGround[u] && !consumable[u] && role[u] == Damage) s += Why(why, "too much spent on one-shot units: it needs units that keep fighting", t.sustainBonus * consumableShare);

        // One-shot units fade as their share of the spending nears the cap; early on the opening volley raises that cap.
        bool volleying = t.volleyBonus > 0.01f && lastRel < t.volleyMinutes * 60 * 60;
        if (volleying && consumable[u] && canGround[u]) s += Why(why, "the opening volley: a one-shot unit early", t.volleyBonus);
        scoreRaw = s;
        // One-shot units fade linearly to nothing as their spending share reaches the cap; at a
        // cap of 0.3 and a share of 0.15 the score is halved. The cap is held at 0.05 or more.
        scoreFade = consumable[u] ? Mathf.Clamp01(1f - consumableShare / Mathf.Max(0.05f, volleying ? Mathf.Max(t.consumableCap, t.volleyShare) : t.consumableCap)) : 1f;
        s *= scoreFade;
        // The tier bonus is added after the fade, so it is not scaled by consumable spending.
        if (canGround[u] && tierOf[u] > 1) s += Why(why, "a Tier " + tierOf[u] + " unit: more power per slot", t.tierUnitBonus * (tierOf[u] - 1));
        // The unit's bias; a consumable's is scaled by the suicide bias.
        scoreBias = UnitBias(u) * (consumable[u] ? Mathf.Max(0.05f, t.suicideBias) : 1f);
        // Variety: each one already fielded marks the next down.
        scoreVariety = 1f / (1f + t.variety * counts[u]);
        // scoreRaw, scoreFade, scoreBias and scoreVariety are kept for logs and are overwritten on
        // every call.
        return s * scoreBias * scoreVariety;
    }

    // Places one unit: picks a spot, queues the marker, settles the purchase.
    // Returns false when there is nowhere to put it.
    private bool Place(byte unit, int2 grid, bool[] occupied, ref float bank, int[] counts, ref int total, List<InputCommand> output)
    {
        // With the formation on, the unit goes to its formation cell, moving a marker out of the way
        // when a swap is pending; otherwise ChooseCell picks the cell.
        int2 cell = default; bool formed = FormationOn && FormationCell(unit, grid, occupied, counts, out cell);
        if (!formed && !ChooseCell(unit, grid, occupied, out cell)) return false;
        output.Add(new InputCommand { Team = team, Type = CommandType.PlaceMarker, TargetMarkerId = cell, UnitType = unit });
        if (formed && formSwapPending)
        {
            // The destination cell goes packed into ParamA as y in the high 16 bits and x in the
            // low bits.
            output.Add(new InputCommand { Team = team, Type = CommandType.MoveMarker, TargetMarkerId = formSwapFrom, ParamA = (formSwapTo.y << 16) | formSwapTo.x });
            FormReserve(formSwapFrom, grid); FormReserve(formSwapTo, grid);
            // The vacated source cell stays marked as taken, as the new unit fills it.
            occupied[formSwapFrom.x + formSwapFrom.y * grid.x] = true;
            cell = formSwapTo;
        }
        // Cleared on every call so a pending swap never carries over to the next placement.
        formSwapPending = false;
        occupied[cell.x + cell.y * grid.x] = true;
        bank -= costs[unit];
        spentOn[unit] += costs[unit];
        counts[unit] += 1;
        total += 1;
        StatPlaced++;
        StatSpent += costs[unit];
        lookBought.Add(unit);
        if (OrderIs(PingKind.Flying) && flying[unit]) orderFlyersBought++;
        return true;
    }

    // Spends on one upgrade, and keeps count for the match stats.
    private void BuyUpgrade(int unit, int index, float cost, ref float bank, List<InputCommand> output)
    {
        output.Add(new InputCommand { Team = team, Type = CommandType.BuyUnitUpgrade, UnitType = (byte)unit, ParamA = index });
        bank -= cost;
        StatUpgrades++;
        StatSpent += cost;
        StatUpgradeSpent += cost;
    }

    // Where this unit is wanted, depth in cells from its own base. With suicide timing on, a one-shot
    // unit stands at the value-weighted row of the lasting short-range ground army, further out the
    // faster it is than that army.
    private int DepthRow(byte unit, int2 grid)
    {
        if (t.suicideTiming > 0.5f && unit < catalogLength && consumable[unit] && canGround[unit])
        {
            float weight = 0f, speedSum = 0f, rowSum = 0f;
            foreach (byte n in pool)
            {
                if (canGround[n] && !consumable[n] && ranges[n] <= 7f && tierOf[n] <= unlockedTier)
                {
                    // Each unit weighs at least 1, so never-bought units still count in the mean.
                    float w = Mathf.Max(1f, spentOn[n]);
                    weight += w;
                    speedSum += w * speed[n];
                    rowSum += w * BaseRow(n, grid);
                }
            }
            if (weight > 0f)
            {
                float pace = speed[unit] / Mathf.Max(1f, speedSum / weight);
                // Ahead of the army's mean row by suicideBase, and further by suicideLag for each
                // multiple of the army's speed beyond 1; the army's speed is held at 1 or more.
                return Mathf.Clamp(Mathf.RoundToInt(rowSum / weight + t.suicideBase + t.suicideLag * Mathf.Max(0f, pace - 1f)), 0, grid.x - 1);
            }
        }
        return BaseRow(unit, grid);
    }

    // How deep this unit stands, as a base row: its row override, or its depth across the current span, pushed out by the tiers it is below the unlocked one.
    private int BaseRow(byte unit, int2 grid)
    {
        // A row override of 0 or more replaces the depth fraction; either is a fraction of the
        // depth scaled to the grid's rows.
        int row = Mathf.RoundToInt((rowOverride[unit] >= 0f ? rowOverride[unit] : depthFrac[unit] * spanNow) * (grid.x - 1));
        if (t.tierPush > 0f && unit < catalogLength) row += Mathf.RoundToInt(t.tierPush * Mathf.Max(0, unlockedTier - tierOf[unit]));
        return Mathf.Clamp(row, 0, grid.x - 1);
    }

    // Picks a free cell on the unit's depth row, from the middle lane outward.
    private bool ChooseCell(byte unit, int2 grid, bool[] occupied, out int2 cell)
    {
        laneStepNow = LaneStepFor(unit);
        int row = DepthRow(unit, grid);
        // The unit's own row first, then deeper rows, then rows back toward the base.
        for (int k = 0; k < grid.x; k++)
            if (TryRow(row + k, grid, occupied, out cell)) return true;
        // Rows toward the base are tried only after every deeper row is full.
        for (int k = 1; k <= row; k++)
            if (TryRow(row - k, grid, occupied, out cell)) return true;
        cell = default;
        return false;
    }

    // Finds a free cell in one row, alternating out from the middle by the lane step.
    private bool TryRow(int row, int2 grid, bool[] occupied, out int2 cell)
    {
        cell = default;
        if (row < 0 || row >= grid.x) return false;
        int cy = grid.y / 2;
        // Team 0 counts depth from the far side, so the same depth maps to mirrored columns for
        // the two teams.
        int lane = team == 0 ? (grid.x - 1) - row : row;
        for (int n = 0; n < grid.y; n++)
        {
            // Lanes alternate out from the middle: n = 0,1,2,3 gives offsets 0, +1, -1, +2, each
            // times the lane step.
            int y = cy + ((n + 1) / 2) * ((n & 1) == 1 ? 1 : -1) * laneStepNow;
            if (y < 0 || y >= grid.y) continue;
            if (occupied[lane + y * grid.x]) continue;
            cell = new int2(lane, y);
            return true;
        }
        return false;
    }

    // Moves markers that stand away from their depth row back toward it.
    //     A periodic review runs every moveReviewSeconds; while the unlocked tier differs from pushedTier a push round
    //     runs instead, moving the shallowest markers first, and ends when nothing needs moving or after enough passes.
    private void ReviewFormation(List<MarkerInfo> myMarkers, int2 grid, bool[] occupied, int rel, List<InputCommand> output)
    {
        if (FormationOn) { ReviewFormationRules(myMarkers, grid, occupied, rel, output); return; }
        bool pushing = t.tierPush > 0f && unlockedTier != pushedTier;
        bool active = t.moveReviewSeconds >= 1f && rel >= nextMoveRel;
        if (!pushing && !active)
        {
            return;
        }
        // The review interval is in seconds and rel in ticks, hence the factor of 60.
        if (active) nextMoveRel = rel + Mathf.RoundToInt(t.moveReviewSeconds * 60f);
        // A push round moves any marker a row off; a periodic review ignores drifts under 2 rows.
        int minSways = pushing ? 1 : 2;
        List<KeyValuePair<int, int>> sways = new List<KeyValuePair<int, int>>();  // how far the depth is wanted to move | marker index
        int movedNow, moveRow, markerDepth, ownRow;
        for (int i = 0; i < myMarkers.Count; i++)
        {
            if (myMarkers[i].unit >= catalogLength) continue;
            moveRow = DepthRow(myMarkers[i].unit, grid);
            markerDepth = team == 0 ? (grid.x - 1) - myMarkers[i].cell.x : myMarkers[i].cell.x;
            // Pushing sorts by marker depth, so the deepest markers come first; otherwise the
            // largest drift comes first.
            if (Mathf.Abs(moveRow - markerDepth) >= minSways) sways.Add(new KeyValuePair<int, int>(pushing ? markerDepth : Mathf.Abs(moveRow - markerDepth), i));
        }
        if (sways.Count == 0)
        {
            if (pushing) { pushedTier = unlockedTier; pushPasses = 0; }  // every marker stands where its tier wants it: the round is over
            return;
        }
        // Highest key first; at most 60 moves per push pass.
        sways.Sort((a, b) => b.Key.CompareTo(a.Key));
        int perPass = pushing ? 60 : Mathf.Clamp(Mathf.RoundToInt(t.moveMaxPerReview), 1, 30);
        movedNow = 0;
        foreach (KeyValuePair<int, int> sway in sways)
        {
            if (movedNow >= perPass) break;
            MarkerInfo m = myMarkers[sway.Value];
            ownRow = DepthRow(m.unit, grid);
            // Nearest free cell of the unit's own deployment row - try a small spiral out.
            int[] offsets = pushing ? new int[] { 0, 1, -1, 2, -2, 3, 4 } : new int[] { 0, 1, -1, 2, -2 };
            for (int k = 0; k < offsets.Length; k++)
            {
                int row = Mathf.Clamp(ownRow + offsets[k], 0, grid.x - 1);
                int lane = team == 0 ? (grid.x - 1) - row : row;
                // Only the marker's own lane y is tried, so a marker never changes lane here.
                if (occupied[lane + m.cell.y * grid.x]) continue;
                output.Add(new InputCommand { Team = team, Type = CommandType.MoveMarker, TargetMarkerId = m.cell, ParamA = (m.cell.y << 16) | lane });
                occupied[m.cell.x + m.cell.y * grid.x] = false;
                occupied[lane + m.cell.y * grid.x] = true;
                movedNow++;
                break;
            }
        }
        // A push round ends when nothing could move or after six passes, so a blocked formation
        // cannot push forever.
        if (pushing && (movedNow == 0 || ++pushPasses >= 6))
        {
            pushedTier = unlockedTier;  // the push round for this tier is over
            pushPasses = 0;
        }
        if (movedNow > 0) Note("Reformed: moved " + movedNow + " unit marker(s) to the rows they should stand in (the enemy looks " + (spanNow == t.rowSpan ? "the same as before" : "different now, so the formation is spread over " + Mathf.RoundToInt(spanNow * 100f) + "% of the depth") + ")");
    }

    private bool FormationOn
    {
        get { return t.formation >= 0.5f && frontLine != null; }
    }

    private string FormationDump(List<MarkerInfo> markers, int2[] cells, int2 grid, int rel, int movedNow)
    {
        StringBuilder sb = new StringBuilder();
        const string colors = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        Dictionary<int, char> color = new Dictionary<int, char>();
        char[][] rows = new char[grid.x][];
        for (int r = 0; r < grid.x; r++) { rows[r] = new char[grid.y]; for (int c = 0; c < grid.y; c++) rows[r][c] = '.'; }
        int markersShown = 0, outer = 0;
        for (int i = 0; i < markers.Count; i++)
        {
            int u = markers[i].unit;
            if (u >= catalogLength) continue;
            // Units past the 52 letters share the '?' mark.
            if (!color.ContainsKey(u)) color[u] = color.Count < colors.Length ? colors[color.Count] : '?';
            int row = team == 0 ? (grid.x - 1) - cells[i].x : cells[i].x;
            if (row >= 0 && row < grid.x && cells[i].y >= 0 && cells[i].y < grid.y) rows[row][cells[i].y] = color[u];
            if (cells[i].y <= 1 || cells[i].y >= grid.y - 2) outer++;
            bool atHome = false;
            foreach (int2 h in formationCells[u]) if (h.x == cells[i].x && h.y == cells[i].y) { atHome = true; break; }
            if (!atHome) markersShown++;
        }
        // rel is in ticks; dividing by 60 gives seconds.
        sb.Append("[FORMATION] seat ").Append(seat).Append(" team ").Append(team).Append(" at ").Append((rel / 60)).Append(" s: ").Append(markers.Count).Append(" units, ").Append(markersShown).Append(" off their cell, ").Append(outer).Append(" in the two outer lanes either side, moved ").Append(movedNow).Append(" now\n");
        foreach (KeyValuePair<int, char> kv in color) sb.Append(color[kv.Key]).Append('=').Append(names[kv.Key]).Append(' ');
        sb.Append('\n');
        for (int r = 0; r < grid.x; r++)
        {
            string line = new string(rows[r]);
            if (line.Trim('.').Length == 0) continue;  // empty rows are most of them
            sb.Append("row ").Append((r + 1).ToString("00")).Append(' ').Append(line).Append('\n');
        }
        return sb.ToString();
    }
}
