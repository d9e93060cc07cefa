/*
 * Decides when this AI saves for its next tier unlock, builds a picture of the enemy army, and
 * gauges how the fight is going. UpdateTierPlan runs through a chain of gates: investment block,
 * pacing gap, army value, miner count, ally stagger and expected wait. Any failed gate clears
 * tierMode and tierHold and returns; passing them all can switch tierMode on. Observe builds a
 * Profile from sightings that fade each call plus a race prior, and ReadEnemyUpgrades folds in
 * enemy upgrade levels. ReadSituation fills sit, ownFrontD and base health, which
 * UpdateHoldFormation then reads before it sends a hold command, and only when the setting
 * changes.
 */
using Unity.Collections;
using Unity.Entities;

    public partial class VersusAiBrain
    {
        private void UpdateTierPlan(int rel, PlayerEconomy me, float bank, bool trouble)
        {
            // The seconds since the last call are the change in rel divided by 60, so the first
            // call (lastFundRel below zero) yields 0. Example: rel 1200 after 1080 gives 2.
            var elapsedSeconds = lastFundRel < 0 ? 0f : (rel - lastFundRel) / 60f;
            // Updated on every call, including the early returns, so the next call measures only
            // the time since this one.
            lastFundRel = rel;
            // These flags are cleared on each call so they describe only this call's outcome; the
            // return paths below set the ones that apply.
            tierWantsMiner = false;
            allyTeching = false;
            var next = unlockedTier + 1;
            string block = null;
            bool refuseBlame = false;
            investSafe = false;

            // An investState above 0.5 switches on the investment check; need is the next tier's
            // cost only while that tier is still wanted, and 0 otherwise.
            if (t.investState > 0.5f)
            {
                var need = next <= 3 && t.tierScore > 0.01f && next <= tierMaxWanted
                    && !configQuery.IsEmptyIgnoreFilter
                    ? configQuery.GetSingleton<EconomyConfig>().CostOfNextTierUpgrade(unlockedTier - 1).ToFloat()
                    : 0f;
                block = InvestBlock(next, need, out refuseBlame);
                // investSafe stays false whenever the investment check is off.
                investSafe = block == null;
                // Clearing the stored reason lets the same block be noted again if it comes back
                // later.
                if (block == null) lastBlockNote = "";
            }
            // Pacing gate: it passes with no gap set, before any investment, while already saving,
            // or once the gap has passed. Example: a 20 s gap needs rel to be 1200 past
            // lastInvestRel.
            var onIt = t.investGapSeconds <= 0f || lastInvestRel < 0 || tierMode
                || rel - lastInvestRel >= t.investGapSeconds * 60f;
            // Also needs 180 ticks (3 s) since the last tier order, a reachable tier that has
            // ground units, a free tier slot, and no trouble.
            var wantTier = onIt
                && t.tierScore > 0.01f && next <= tierMaxWanted
                && rel - tierOrderedRel > 180
                && !configQuery.IsEmptyIgnoreFilter && NextTierHasUnits(next) && HasFreeTierSlot()
                && !trouble;
            // Any failed gate drops the plan and releases the held bits.
            if (!wantTier)
            {
                if (tierMode)
                    Note(trouble
                        ? "Dropped the plan to tier up: I am in trouble and the army needs the bits"
                        : "Dropped the plan to tier up");
                tierMode = false;
                tierHold = 0f;
                tierNoted = false;
                return;
            }

            var config = configQuery.GetSingleton<EconomyConfig>();
            // The cost lookup is indexed by unlockedTier - 1, the same index used for need above.
            var cost = config.CostOfNextTierUpgrade(unlockedTier - 1).ToFloat();
            bool drafted = OrderIs(PingKind.TierUp);
            bool commanded = drafted && orderStrength >= 1f;
            // Without a TierUp order, the army must already be worth cost times tierArmyRatio (at
            // least 0.1). Example: cost 400 and ratio 1.5 need ownValue 600.
            if (!drafted && ownValue < cost * UnityEngine.Mathf.Max(0.1f, t.tierArmyRatio))
            {
                tierMode = false;
                tierHold = 0f;
                tierNoted = false;
                return;
            }
            // Miners required before this tier: (next - 1) times tierMinersPerTier, rounded.
            // Example: next 3 at 1 per tier gives 2.
            var want = UnityEngine.Mathf.RoundToInt((next - 1) * UnityEngine.Mathf.Max(0f, t.tierMinersPerTier));
            if (me.IncomeUpgradesPurchased < want)
            {
                tierMode = false;
                tierHold = 0f;
                tierNoted = false;
                // A miner is asked for only when the target fits under maxMiners and is at most 3.
                tierWantsMiner = want <= maxMiners && want <= 3;
                return;
            }
            // A full-strength order skips both the block check and the ally stagger.
            if (commanded)
            {
                staggerSince = -1;
            }
            else if (t.investState > 0.5f)
            {
                // A block reason is noted once per distinct reason, and allyTeching takes the
                // blame flag from InvestBlock.
                if (block != null)
                {
                    if (tierMode)
                        Note("Dropped the plan to tier up: " + block + ", so the bits go back to the army");
                    else if (lastBlockNote != block)
                        Note("Holding off on Tier " + next + ": " + block);
                    lastBlockNote = block;
                    allyTeching = refuseBlame;
                    tierMode = false;
                    tierHold = 0f;
                    tierNoted = false;
                    return;
                }
            }
            else if (t.tierStaggerSeconds > 0.5f && AllyGoesFirst(next))
            {
                if (staggerSince < 0) staggerSince = rel;
                if (rel - staggerSince < UnityEngine.Mathf.RoundToInt(t.tierStaggerSeconds * 60f))
                {
                    if (!allyTeching)
                        Note("A teammate is going for Tier " + next + " first: I hold the line and wait my turn");
                    allyTeching = true;
                    tierMode = false;
                    tierHold = 0f;
                    tierNoted = false;
                    return;
                }
            }
            else staggerSince = -1;

            var zones = MyZonesPastHalf();
            // Income per second is the base plus the bonus for owned miners plus the zone share.
            var zoneRate = ZoneControl.IncomeFactor(zones) * config.IncomeGain1.ToFloat();
            var incomeRate = config.BaseIncomePerSecond.ToFloat()
                + config.IncomeBonus(me.IncomeUpgradesPurchased).ToFloat() + zoneRate;
            var wait = 0f;
            if (!tierMode)
            {
                // The held amount grows by the territory share of zone income times the elapsed
                // seconds, never above the cost or above what the bank holds beyond reserveBase.
                tierHold = UnityEngine.Mathf.Min(cost, tierHold
                    + UnityEngine.Mathf.Clamp01(t.tierTerritoryShare) * zoneRate * elapsedSeconds);
                tierHold = UnityEngine.Mathf.Min(tierHold,
                    UnityEngine.Mathf.Max(0f, bank - reserveBase));
                // Seconds still needed: the shortfall over reserveBase divided by income, with
                // income floored at 0.5. Example: cost 600, bank 350, reserve 50, income 5/s gives
                // 300 / 5 = 60 s.
                wait = UnityEngine.Mathf.Max(0f, cost - (bank - reserveBase))
                    / UnityEngine.Mathf.Max(0.5f, incomeRate);
                // Saving starts only after the cooldown and when the wait fits tierMaxWaitSeconds;
                // a full-strength order bypasses both.
                if ((commanded || rel >= tierCooldownUntil)
                    && (commanded || wait <= t.tierMaxWaitSeconds))
                {
                    tierMode = true;
                    tierModeSince = rel;
                    tierNoted = false;
                }
            }
            else if (rel - tierModeSince > UnityEngine.Mathf.RoundToInt(t.tierFreezeMaxSeconds * 60f))
            {
                tierMode = false;
                tierHold = 0f;
                tierNoted = false;
                tierCooldownUntil = rel + 2700;
                Note("Gave up on the Tier " + next + " unlock for now, it took too long: back to buying units");
                return;
            }

            // tierNoted keeps this announcement to once per time saving starts.
            if (tierMode && !tierNoted)
            {
                tierNoted = true;
                Note("Decided to tier up to Tier " + next + ": my army is worth " + UnityEngine.Mathf.RoundToInt(ownValue)
                    + " bits and I own " + me.IncomeUpgradesPurchased + " bit miner(s). Spending nothing else"
                    + " until the " + UnityEngine.Mathf.RoundToInt(cost) + " bits are there ("
                    + UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Max(0f, cost - (bank - reserveBase))) + " short, income "
                    + incomeRate.ToString("0.0") + "/s" + (zones > 0 ? ", " + zones + " zone(s) past half pay "
                        + zoneRate.ToString("0.0") + "/s of it" : "") + ")");
            }
        }

        /// <summary>True when this faction's pool holds a unit of the given tier that can
        /// attack ground.</summary>
        private bool NextTierHasUnits(int tier)
        {
            // True as soon as one matching unit is found; an empty pool gives false.
            foreach (var u in pool)
                if (tierOf[u] == tier && canGround[u]) return true;
            return false;
        }

        /// <summary>
        /// Names up to three units of the tier, then "and N more". Example: five units give "A, B,
        /// C and 2 more"; none gives an empty string.
        /// </summary>
        private string TierUnitNames(int tier)
        {
            var sb = new System.Text.StringBuilder();
            int named = 0, total = 0;
            foreach (var u in pool)
                if (tierOf[u] == tier)
                {
                    total++;
                    if (named < 3) { sb.Append(named > 0 ? ", " : "").Append(names[u]); named++; }
                }
            if (total > named) sb.Append(" and ").Append(total - named).Append(" more");
            return sb.ToString();
        }

        /// <summary>
        /// True when any TierZone owned by this team and player slot has at least one unoccupied
        /// cell; the buffers are read-only and the Temp arrays are disposed on return.
        /// </summary>
        private bool HasFreeTierSlot()
        {
            using var zoneEntities = tierZoneQuery.ToEntityArray(Unity.Collections.Allocator.Temp);
            using var zones = tierZoneQuery.ToComponentDataArray<TierZone>(Unity.Collections.Allocator.Temp);
            for (int i = 0; i < zones.Length; i++)
            {
                if (zones[i].Team != team || zones[i].PlayerSlot != slot) continue;
                var buffer = em.GetBuffer<OccupiedCell>(zoneEntities[i], true);
                for (int c = 0; c < buffer.Length; c++)
                    if (!buffer[c].Value) return true;
            }
            return false;
        }

        /// <summary>True when the pool has a flying unit at or below the unlocked tier.</summary>
        private bool AnyFlyerAvailable()
        {
            foreach (var u in pool)
                if (flying[u] && tierOf[u] <= unlockedTier) return true;
            return false;
        }

        /// <summary>
        /// All four role flags are cleared first, so a role stays off unless some unlocked
        /// ground-capable unit has it; role values must stay within 0 to 3.
        /// </summary>
        private void UpdateRoleAvailable()
        {
            for (int i = 0; i < 4; i++) roleAvailable[i] = false;
            foreach (var u in pool)
                if (canGround[u] && tierOf[u] <= unlockedTier) roleAvailable[role[u]] = true;
        }

        /// <summary>Buys one investment the brain worked out and sets when the next one of
        /// its kind may follow.</summary>
        private bool BuyInvestment(Investment inv, int rel, ref float bank,
            System.Collections.Generic.List<InputCommand> output)
        {
            // Kind 0 is a miner. If TryMiner fails, nothing is charged and false comes back, so
            // the caller can try something else.
            if (inv.kind == 0)
            {
                if (!TryMiner(output)) return false;
                bank -= inv.cost;
                StatMiners++;
                lastInvestRel = rel;
                // The ticks of the first and second miners are kept; later miners change only the
                // counters.
                if (StatMiners == 1) FirstMinerRel = rel;
                else if (StatMiners == 2) SecondMinerRel = rel;
                StatSpent += inv.cost;
                minerThisLook = true;
                Note("Bought " + inv.text + " (it pays for itself in about two minutes)");
                return true;
            }
            // Every other kind always succeeds here. The key unit * 64 + index marks the exact
            // upgrade as bought during this look.
            BuyUpgrade(inv.unit, inv.index, inv.cost, ref bank, output);
            boughtThisLook.Add(inv.unit * 64 + inv.index);
            if (inv.kind == 1)
            {
                nextUpgradeRel = rel + upgradeGapTicks;
                Note("Upgrade: " + inv.text);
            }
            else if (inv.kind == 4)
            {
                // The feature and flavor gaps are at least 60 ticks (1 s) even when the tuned gap
                // is shorter.
                nextFeatureRel = rel + UnityEngine.Mathf.Max(60, UnityEngine.Mathf.RoundToInt(t.featureGapSeconds * 60f));
                Note("Bought " + inv.text);
            }
            else
            {
                // Flavor buys outside the usual set do not push back the next flavor purchase.
                if (inv.usualFlavor)
                    nextFlavorRel = rel + UnityEngine.Mathf.Max(60, UnityEngine.Mathf.RoundToInt(t.flavorGapSeconds * 60f));
                Note("Bought " + inv.text);
            }
            return true;
        }

        /// <summary>The configured wave for the next miner, given how many are owned:
        /// the first, the second, and every later one.</summary>
        private int MinerWave(int owned)
        {
            return UnityEngine.Mathf.RoundToInt(owned == 0 ? t.minerWave1 : (owned == 1 ? t.minerWave2 : t.minerWave3));
        }

        /// <summary>The opponent's forces, weighted toward recent sightings, as shares of
        /// value by trait, plus the cloaked units and detectors seen right now.</summary>
        private Profile Observe()
        {
            // Older sightings fade by memory on each call, and the race prior fades by
            // raceKnowledgeFade, so recent contact outweighs old contact.
            for (int i = 0; i < seenW.Length; i++) seenW[i] *= t.memory;
            priorLeft *= t.raceKnowledgeFade;

            using (var teams = enemyQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            using (var typeIds = enemyQuery.ToComponentDataArray<UnitTypeId>(Allocator.Temp))
            using (var healths = enemyQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            {
                for (int i = 0; i < teams.Length; i++)
                {
                    // The query also returns this team's units, which are skipped, along with dead
                    // units and type ids beyond the catalog.
                    if (teams[i].Id == team || healths[i].IsDead || typeIds[i].Value >= catalogLength) continue;
                    seenW[typeIds[i].Value] += 1f;
                    // The first enemy with a race in 0 to 5 sets the race once; later sightings do
                    // not change it.
                    if (enemyRace < 0 && raceOf[typeIds[i].Value] >= 0 && raceOf[typeIds[i].Value] < 6)
                        SetEnemyRace(raceOf[typeIds[i].Value]);
                }
            }
            var profile = new Profile { tagShare = new float[WhyUpgFields], role = new float[4],
                race = new float[6] };
            float evidence = 0f;
            for (int i = 0; i < catalogLength; i++)
            {
                // Each type's weight is its faded sightings plus its share of the race prior.
                // Below 0.02, or for unknown types, it is ignored.
                var w = seenW[i] + priorW[i] * priorLeft;
                if (w < 0.02f || !known[i]) continue;
                // Value is weight times cost, with ConsumableLife as the lowest cost, so cheap
                // types still count.
                var value = w * UnityEngine.Mathf.Max(costs[i], ConsumableLife);
                evidence += value;
                if (flying[i]) profile.air += value;
                if (canAir[i]) profile.antiAir += value;
                if (swarmish[i]) profile.swarm += value;
                if (armored[i]) profile.armored += value;
                if (shielded[i]) profile.shielded += value;
                if (canGround[i] && ranges[i] <= 4f) profile.melee += value;
                if (ranges[i] >= 8f) profile.ranged += value;
                for (int f = 0; f < WhyUpgFields; f++)
                    if ((tags[i] & (1 << f)) != 0) profile.tagShare[f] += value;
                profile.avgHit += value * perHit[i];
                profile.avgRate += value * shotsPerSec[i];
                profile.avgArmor += value * armor[i];
                profile.avgRange += value * ranges[i];
                profile.avgSpeed += value * speed[i];
                profile.avgHealth += value * hp[i];
                if (consumable[i]) profile.oneShot += value;
                profile.role[role[i]] += value;
                if (raceOf[i] >= 0 && raceOf[i] < 6) profile.race[raceOf[i]] += value;
            }
            // Confidence reaches 1 once the evidence hits fullEvidence. Example: 250 of 500 gives
            // 0.5.
            profile.conf = UnityEngine.Mathf.Clamp01(evidence / UnityEngine.Mathf.Max(1f, t.fullEvidence));
            // Sums become shares of evidence. Example: two sightings of a 100-cost flyer and one
            // of a 50-cost ground unit give evidence 250 and air 0.8. With no evidence, every
            // share stays 0.
            if (evidence > 0f)
            {
                profile.air /= evidence; profile.antiAir /= evidence; profile.swarm /= evidence;
                profile.armored /= evidence; profile.melee /= evidence; profile.ranged /= evidence;
                profile.shielded /= evidence;
                for (int f = 0; f < WhyUpgFields; f++) profile.tagShare[f] /= evidence;
                profile.avgHit /= evidence; profile.avgRate /= evidence; profile.avgArmor /= evidence;
                profile.avgRange /= evidence; profile.avgSpeed /= evidence; profile.avgHealth /= evidence;
                profile.oneShot /= evidence;
                for (int p = 0; p < 4; p++) profile.role[p] /= evidence;
                for (int r = 0; r < 6; r++) profile.race[r] /= evidence;
            }
            ReadEnemyUpgrades(ref profile);

            // Cloaked units and detectors are counted live from enemy defenses; this count does
            // not fade.
            using (var teams = defenseQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            using (var defenses = defenseQuery.ToComponentDataArray<UnitDefense>(Allocator.Temp))
            using (var healths = defenseQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            {
                for (int i = 0; i < teams.Length; i++)
                {
                    if (teams[i].Id == team || healths[i].IsDead) continue;
                    if (defenses[i].IsCloaked) profile.cloakedNow++;
                    if (defenses[i].CanDetect) profile.detectorsNow++;
                }
            }
            using (var entities = statusQuery.ToEntityArray(Allocator.Temp))
            using (var teams = statusQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    if (teams[i].Id == team) continue;
                    var buffer = em.GetBuffer<ActiveStatusEffect>(entities[i], true);
                    for (int b = 0; b < buffer.Length; b++)
                    {
                        // A unit with an active Detection status counts once, however many such
                        // effects it carries.
                        if (buffer[b].Type != StatusEffectType.Detection || buffer[b].TimeRemaining.Raw <= 0) continue;
                        profile.detectorsNow++;
                        break;
                    }
                }
            }
            // Detector memory fades by the same factor as sightings and gains this look's count.
            detectorMemory = detectorMemory * t.memory + profile.detectorsNow;
            return profile;
        }

        private void SetEnemyRace(int race)
        {
            enemyRace = race;
            // The prior is rebuilt from scratch: full weight goes to known tier-1 placeable units
            // of that race, and every other type gets 0.
            priorLeft = 1f;
            for (int i = 0; i < catalogLength; i++)
                priorW[i] = tier1Placeable[i] && raceOf[i] == race && known[i] ? t.raceKnowledge : 0f;
            Note("The enemy is " + (race >= 0 && race < RaceCatalog.All.Length ? RaceCatalog.All[race].id : "race " + race)
                + (startEnemyRace >= 0 ? " (told at the start)" : " (seen at its first spawn)"));
        }

        /// <summary>Reads the opponents' owned upgrades for the units seen and folds them
        /// into the profile, weighted exactly like the census.</summary>
        private void ReadEnemyUpgrades(ref Profile p)
        {
            if (upgradeDefQuery.IsEmptyIgnoreFilter || ownedQuery.IsEmptyIgnoreFilter) return;
            // The upgrade buffer is laid out in blocks of catalogLength per seat group. Seats
            // below 3 read block 3 and the others read block 0.
            var offset = seat < 3 ? 3 : 0;
            var defs = em.GetBuffer<UnitUpgradeDef>(upgradeDefQuery.GetSingletonEntity(), true);
            var owned = em.GetBuffer<PlayerUnitUpgrades>(ownedQuery.GetSingletonEntity(), true);
            // Arrays are cleared on each call, so only upgrades still owned and still seen count.
            System.Array.Clear(upHealth, 0, upHealth.Length);
            System.Array.Clear(upAttack, 0, upAttack.Length);
            System.Array.Clear(upArmor, 0, upArmor.Length);
            System.Array.Clear(upFlavor, 0, upFlavor.Length);
            for (int i = 0; i < defs.Length; i++)
            {
                int unit = defs[i].UnitType;
                if (unit >= catalogLength || seenW[unit] < 0.02f) continue;
                int idx = offset * catalogLength + unit;
                // Each definition owns one bit of OwnedMask, chosen by its Index.
                if (idx >= owned.Length || (owned[idx].OwnedMask & (1u << defs[i].Index)) == 0) continue;
                float lv = defs[i].TierLevel;
                if (defs[i].IsFlavor) upFlavor[unit] = 1f;
                else
                {
                    var group = defs[i].TierGroup;
                    // Groups 3 and 4 count as health, 2 as attack, 1 as armor, and anything else
                    // as flavor. Each unit keeps its highest level in a group.
                    if (group == 4 || group == 3) upHealth[unit] = UnityEngine.Mathf.Max(upHealth[unit], lv);
                    else if (group == 2) upAttack[unit] = UnityEngine.Mathf.Max(upAttack[unit], lv);
                    else if (group == 1) upArmor[unit] = UnityEngine.Mathf.Max(upArmor[unit], lv);
                    else upFlavor[unit] = 1f;
                }
            }
            float w = 0f, h = 0f, a = 0f, ar = 0f, fl = 0f;
            for (int i = 0; i < catalogLength; i++)
            {
                if (seenW[i] < 0.02f || !known[i]) continue;
                // This weighting uses only faded sightings, with no race prior, under the same
                // cost floor as Observe.
                float v = seenW[i] * UnityEngine.Mathf.Max(costs[i], ConsumableLife);
                w += v; h += v * upHealth[i]; a += v * upAttack[i]; ar += v * upArmor[i]; fl += v * upFlavor[i];
            }
            if (w <= 0f) return;
            // Dividing by 3 means a level of 3 on every seen unit yields 1.
            p.upHealth = h / w / 3f;
            p.upAttack = a / w / 3f;
            p.upArmor = ar / w / 3f;
            p.upFlavor = fl / w;
        }

        /// <summary>Damage one hit deals through the given armor. It never drops below a
        /// quarter of the hit (at least 0.25, at most the hit itself).</summary>
        private static float EffectiveHit(float hit, float armorValue)
        {
            // Example: hit 10 against armor 9 gives floor 2.5 and result 2.5. A 0.2 hit gives
            // floor 0.2, so the floor never goes above the hit.
            var floor = UnityEngine.Mathf.Min(hit, UnityEngine.Mathf.Max(hit * 0.25f, 0.25f));
            return UnityEngine.Mathf.Max(hit - armorValue, floor);
        }

        /// <summary>The average move-speed status bonus on our own living units, as a
        /// fraction.</summary>
        private float OwnSpeedBoost()
        {
            float sum = 0f;
            int count = 0;
            using (var entities = statusQuery.ToEntityArray(Allocator.Temp))
            using (var teams = statusQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            using (var healths = statusQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    if (teams[i].Id != team || healths[i].IsDead) continue;
                    sum += StatusEffects.Sum(em.GetBuffer<ActiveStatusEffect>(entities[i], true),
                        StatusEffectType.MoveSpeedPct).ToFloat();
                    count++;
                }
            }
            // The average is clamped to between -0.5 and WipeDoomMinDrain. With no living units it
            // is 0.
            return count <= 0 ? 0f : UnityEngine.Mathf.Clamp(sum / count, -0.5f, WipeDoomMinDrain);
        }

        private void UpdateHoldFormation(int[] counts, System.Collections.Generic.List<InputCommand> output)
        {
            // holdRule 0 or below turns this off, 2 always unlocks, 3 always locks, and any other
            // positive value runs the estimate.
            var rule = UnityEngine.Mathf.RoundToInt(t.holdRule);
            if (rule <= 0) return;
            bool hold;
            string why;
            if (rule == 2)
            {
                hold = false;
                why = "always unlocked (a test setting)";
            }
            else if (rule == 3)
            {
                hold = true;
                why = "always locked (a test setting)";
            }
            else
            {
                // The pace blends the slowest unit with the cost-weighted average speed.
                float slowest = float.MaxValue, gated = 0f, bought = 0f;
                for (int u = 0; u < catalogLength; u++)
                {
                    // Absent and almost stationary types (speed 0.1 or less) are skipped. The
                    // weight is cost, at least 15, times count.
                    if (counts[u] <= 0 || speed[u] <= 0.1f) continue;
                    var w = UnityEngine.Mathf.Max(costs[u], 15f) * counts[u];
                    slowest = UnityEngine.Mathf.Min(slowest, speed[u]);
                    gated += speed[u] * w;
                    bought += w;
                }
                // With no moving units there is no pace to judge, so no command is sent.
                if (bought <= 0f) return;
                // holdSpeedMix 0 uses the slowest unit and 1 uses the weighted average. The own
                // speed boost scales the result by holdSlimeW, with the factor clamped to 0.4 to
                // 3.
                var forwardSpeed = UnityEngine.Mathf.Lerp(slowest, gated / bought,
                    UnityEngine.Mathf.Clamp01(t.holdSpeedMix))
                    * UnityEngine.Mathf.Clamp(1f + t.holdSlimeW * OwnSpeedBoost(),
                        0.4f, 3f);
                // toAdvance is the seconds the rest of the wave needs to cover the front distance
                // from spawn.
                float toAdvance = ownFrontD / UnityEngine.Mathf.Max(0.5f, forwardSpeed);
                var lead = UnityEngine.Mathf.Clamp(sit.ahead + t.holdMomentumW * sit.momentum, -1f, 1f);
                float endures;
                // With no army of ours (under 15) the front lasts 0 s. With no enemy army it lasts
                // 9999 s. Otherwise the time grows exponentially with the smoothed lead plus
                // momentum.
                if (sit.mine < 15f) endures = 0f;
                else if (sit.enemy < 15f) endures = 9999f;
                else endures = t.holdBase * UnityEngine.Mathf.Exp(t.holdSlope * lead);
                // Example: endures 8 s, margin 1.2, toAdvance 10 s: 8 < 12, so the wave is held.
                hold = endures < t.holdMargin * toAdvance;
                why = hold
                    ? "the forward army would last about " + UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(endures, 999f))
                      + " s, less than the " + UnityEngine.Mathf.RoundToInt(toAdvance) + " s the unlocked wave needs: keeping it together"
                    : "the forward army should hold about " + UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Min(endures, 999f))
                      + " s and the unlocked wave needs about " + UnityEngine.Mathf.RoundToInt(toAdvance) + " s to get there";
            }
            var sendHold = hold ? 1 : 0;
            // The command and messages go out only when the setting differs from the last one
            // sent.
            if (sendHold == holdSent) return;
            holdSent = sendHold;
            if (sendHold == 0) StatHoldUnlocks++;
            output.Add(new InputCommand { Team = team, Type = CommandType.SetHoldFormation, ParamA = sendHold });
            if (Says.Count < MaxSays)
                Says.Add(sendHold == 0 ? "Rushing to assist" : "Returning back to formation");
            Note((sendHold == 0 ? "Hold Formation OFF (wave unlocked): " : "Hold Formation ON (wave locked): ") + why);
        }

        /// <summary>This port's units with a lingering DoT status.</summary>
        private int CountMyDotted()
        {
            int n = 0;
            using (var entities = statusQuery.ToEntityArray(Allocator.Temp))
            using (var teams = statusQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            using (var healths = statusQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            {
                for (int i = 0; i < entities.Length; i++)
                {
                    if (teams[i].Id != team || healths[i].IsDead) continue;
                    var buffer = em.GetBuffer<ActiveStatusEffect>(entities[i], true);
                    for (int b = 0; b < buffer.Length; b++)
                    {
                        var effect = buffer[b].Type;
                        // The check skips expired effects and any type outside the five
                        // damage-over-time kinds; each unit counts once.
                        if (buffer[b].TimeRemaining.Raw <= 0 || effect != StatusEffectType.DamageOverTime
                            && effect != StatusEffectType.Poison && effect != StatusEffectType.Derez
                            && effect != StatusEffectType.Static && effect != StatusEffectType.Bleed) continue;
                        n++;
                        break;
                    }
                }
            }
            return n;
        }

        /// <summary>How the match is going: the army value on each side, how deep our
        /// front reaches, the trend of the lead and the health of the bases.</summary>
        private void ReadSituation()
        {
            float mine = 0f, theirs = 0f, theirsNear = 0f;
            // The list is reused across calls and cleared first; each entry holds the distance
            // from our spawn in x and the unit's value in y.
            var distX = ownDist;
            distX.Clear();
            // The near-enemy split needs an initialized ZoneControl. mid is Edges[5], and
            // theirAtMax is true when the edge chosen by team (index 0 for team 0, ZoneCount
            // otherwise) lies above mid.
            bool splitOn = !zoneControlQuery.IsEmptyIgnoreFilter && zoneControlQuery.GetSingleton<ZoneControl>().Initialized;
            float mid = 0f; bool theirAtMax = false;
            if (splitOn)
            {
                var zones = zoneControlQuery.GetSingleton<ZoneControl>();
                mid = zones.Edges[5].ToFloat();
                theirAtMax = (team == 0 ? zones.Edges[0] : zones.Edges[ZoneControl.ZoneCount]).ToFloat() > mid;
            }
            using (var teams = enemyQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            using (var typeIds = enemyQuery.ToComponentDataArray<UnitTypeId>(Allocator.Temp))
            using (var healths = enemyQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            using (var positions = enemyQuery.ToComponentDataArray<SimPosition>(Allocator.Temp))
            {
                for (int i = 0; i < teams.Length; i++)
                {
                    if (healths[i].IsDead || typeIds[i].Value >= catalogLength) continue;
                    // Value is cost, at least 15, times the fraction of hull and shield left.
                    // Example: cost 100 at 60 of 100 gives 60.
                    float tc = UnityEngine.Mathf.Max(1f, healths[i].Max.ToFloat() + healths[i].ShieldMax.ToFloat());
                    float value = UnityEngine.Mathf.Max(costs[typeIds[i].Value], 15f)
                        * UnityEngine.Mathf.Clamp01((healths[i].Current.ToFloat() + healths[i].ShieldCurrent.ToFloat()) / tc);
                    if (teams[i].Id == team)
                    {
                        mine += value;
                        if (mySpawnKnown) distX.Add(new UnityEngine.Vector2(
                            UnityEngine.Mathf.Abs(positions[i].Value.x.ToFloat() - mySpawnX), value));
                    }
                    else
                    {
                        theirs += value;
                        // An enemy counts as near when its x is on the same side of mid as the
                        // chosen edge.
                        if (splitOn && (positions[i].Value.x.ToFloat() > mid) == theirAtMax) theirsNear += value;
                    }
                }
            }
            ownFrontD = 0f;
            if (distX.Count > 0 && mine > 0f)
            {
                // Sorted farthest first, so the front depth is the value-weighted mean distance of
                // the farthest quarter of our army value.
                distX.Sort(delegate(UnityEngine.Vector2 a, UnityEngine.Vector2 b) { return b.x.CompareTo(a.x); });
                // Example: mine 400 gives a budget of 100. Units (30, 80) and (20, 50) contribute
                // 80 and 20, so the depth is (2400 + 400) / 100 = 28.
                float remaining = mine * 0.25f, sumD = 0f, sumW = 0f;
                foreach (var e in distX)
                {
                    var chunk = UnityEngine.Mathf.Min(e.y, remaining - sumD);
                    if (chunk <= 0f) break;
                    sumD += chunk; sumW += chunk * e.x;
                }
                ownFrontD = sumD > 0f ? sumW / sumD : 0f;
            }
            // The lead ranges from -1 (all enemy) to 1 (all ours).
            float rather = (mine - theirs) / UnityEngine.Mathf.Max(1f, mine + theirs);
            float prevA = aheadStarted ? aheadEma : rather;
            // Smoothing keeps 0.6 of the old value. The first call seeds it with the raw lead, so
            // momentum starts at 0. Example: 0.2 then a raw 0.6 gives 0.36 and a momentum of 0.16.
            aheadEma = aheadStarted ? aheadEma * 0.6f + rather * 0.4f : rather;
            aheadStarted = true;
            sit.mine = mine; sit.enemy = theirs; sit.enemyNear = theirsNear;
            sit.ahead = aheadEma; sit.momentum = aheadEma - prevA;
            // A side with no base found reads as full health (1).
            float myMiniNow = 1f, theirMiniNow = 1f, myMainNow = 1f, theirMainNow = 1f;
            bool myMiniUp = false; myMainShieldDown = false;
            using (var baseInfo = baseQuery.ToComponentDataArray<Objective>(Allocator.Temp))
            using (var baseHealth = baseQuery.ToComponentDataArray<UnitHealth>(Allocator.Temp))
            using (var baseTeams = baseQuery.ToComponentDataArray<UnitTeam>(Allocator.Temp))
            {
                for (int i = 0; i < baseInfo.Length; i++)
                {
                    // Dead bases and bases with no max hull are skipped, so the division below
                    // never hits zero.
                    if (baseHealth[i].IsDead || baseHealth[i].Max.Raw <= 0) continue;
                    var hullFraction = UnityEngine.Mathf.Clamp01(baseHealth[i].Current.ToFloat() / baseHealth[i].Max.ToFloat());
                    bool isMine = baseTeams[i].Id == team;
                    if (baseInfo[i].IsMainBase)
                    {
                        if (isMine)
                        {
                            myMainNow = hullFraction;
                            myMainShieldDown = baseHealth[i].ShieldMax.Raw > 0 && baseHealth[i].ShieldCurrent.Raw <= 0;
                        }
                        else theirMainNow = hullFraction;
                    }
                    else if (isMine) { myMiniNow = UnityEngine.Mathf.Min(myMiniNow, hullFraction); myMiniUp = true; }
                    else theirMiniNow = UnityEngine.Mathf.Min(theirMiniNow, hullFraction);
                }
            }
            // myMiniSeen stays true once any mini base of ours has been seen; myMiniAlive reflects
            // only this read.
            if (myMiniUp) myMiniSeen = true;
            myMiniAlive = myMiniUp;
            sit.myMini = myMiniNow; sit.enemyMini = theirMiniNow;
            sit.myMain = myMainNow; sit.enemyMain = theirMainNow;
        }
    }
