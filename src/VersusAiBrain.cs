/*
 * Runs the purchasing side of one seat's AI over a shared ECS world, once per tick. Think handles
 * per-tick chores, then on thinking ticks clears the per-look records and calls ThinkOnce.
 * ThinkOnce reads the seat's economy, closes finished orders, times the next look around this
 * seat's spawn, and counts its own and allied markers. It then works through tier saving, the
 * opening list, detection and cloak upgrades, and a loop of weighted random buys. BuildWeights
 * puts units (keys 0 and up) and investments (key -(i+1)) in one list, and the loop, FindDropDown,
 * NoteRivals and EarlyLook all read keys that way. Saving targets, commitments, the per-wave miner
 * roll and the whyNot tallies carry over from one look to the next.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Decides which units this AI buys, for one seat. Each candidate unit and
/// investment gets a score; which one to buy then rolls in proportion to
/// each one's share of the total, a random pick per purchase.
///
/// `t.scorePower` shapes the roll: the weights rolled on are the scores
/// raised to that power.
/// </summary>
public partial class VersusAiBrain
{
    public void Think(int rel, List<InputCommand> output)
    {
        // The intro is spoken at most once: styleSaid is set even when StyleIntro returns null or
        // Says is full, so a skipped intro is never tried again.
        if (!styleSaid && ready && rel >= FirstThinkTicks)
        {
            styleSaid = true;
            string intro = StyleIntro(StyleName);
            if (intro != null && Says.Count < MaxSays)
                Says.Add(intro);
        }
        WatchMainBase(rel);
        // A due wipe fires on any tick past wipeDueRel, before the nextThinkRel gate, so it does
        // not wait for the next look.
        if (wipeDueRel >= 0 && rel >= wipeDueRel && ready)
            FireWipe(output);
        if (rel < nextThinkRel) return;
        // These per-look records are reset only on thinking ticks, so a recorded look holds only
        // what this pass noted and bought.
        decisions.Clear();
        lookBought.Clear();
        lastScores = null;
        looked = false;
        lastProfile = EmptyProfile();
        ThinkOnce(rel, output);
        // looked is set inside ThinkOnce only after Prepare succeeds, so a failed Prepare records
        // no look.
        if (RecordLooks && looked)
            Looks.Add(MakeLook(rel));
    }

    /// <summary>
    /// Snapshots one look for Looks. lastScores is filled only by the RecordLooks scoring pass, so
    /// a look that ended earlier gets an empty score array in place of null.
    /// </summary>
    AiLook MakeLook(int rel)
    {
        return new AiLook
        {
            tick = rel,
            seat = seat,
            bank = lastBank,
            wave = lastWave,
            conf = lastProfile.conf,
            air = lastProfile.air,
            antiAir = lastProfile.antiAir,
            swarm = lastProfile.swarm,
            armored = lastProfile.armored,
            melee = lastProfile.melee,
            ranged = lastProfile.ranged,
            shielded = lastProfile.shielded,
            roleTank = roleShare[Tank],
            roleDamage = roleShare[Damage],
            roleSupport = roleShare[Healer],
            roleControl = roleShare[Controller],
            ahead = sit.ahead,
            momentum = sit.momentum,
            myMini = sit.myMini,
            enemyMini = sit.enemyMini,
            myMain = sit.myMain,
            enemyMain = sit.enemyMain,
            features = BuildFeatures(),
            scores = lastScores ?? new float[0],
            bought = lookBought.ToArray(),
            cloaked = lastProfile.cloakedNow,
            detectors = lastProfile.detectorsNow,
            dotted = lastDotted,
            decisions = decisions.ToArray()
        };
    }

    void Note(string text)
    {
        decisions.Add(text);
    }

    void ThinkOnce(int rel, List<InputCommand> output)
    {
        if (!Prepare()) return;
        // The next look comes thinkTicks plus 0 to 59 ticks from now, because the upper bound of
        // rng.Next is exclusive. The spawn timing below may replace this.
        nextThinkRel = rel + thinkTicks + rng.Next(0, 60);
        lastRel = rel;
        // This is marked before the early exits below, so a look that ends on a finished match or
        // a missing economy is still recorded, with the empty profile set in Think.
        looked = true;
        if (!matchQuery.IsEmptyIgnoreFilter && matchQuery.GetSingleton<MatchState>().MatchOver) return;
        if (economyQuery.IsEmptyIgnoreFilter) return;
        DynamicBuffer<PlayerEconomy> economies = em.GetBuffer<PlayerEconomy>(economyQuery.GetSingletonEntity(), true);
        // seat indexes the economy buffer directly, so a buffer too short for this seat ends the
        // look.
        if (economies.Length <= seat) return;
        PlayerEconomy me = economies[seat];
        float bank = me.Currency.ToFloat();
        // The tier is floored at 1, so a reported 0 is treated as Tier 1.
        unlockedTier = Mathf.Max(1, me.HighestTierUnlocked);
        UpdateRoleAvailable();
        int wave = waveQuery.IsEmptyIgnoreFilter ? 0 : waveQuery.GetSingleton<WaveTimer>().WaveIndex;
        lastBank = bank;
        lastWave = wave;
        lastMiners = me.IncomeUpgradesPurchased;

        if (orderKind >= 0)
        {
            // An order ends when its time runs out, or early on its own goal: Bits when more
            // miners are owned than when it began, TierUp when the tier rose, Flying after 3
            // flyers, Cloak once the detector upgrade is owned. Any other kind ends only by time.
            bool done = rel >= orderUntilRel
                || (OrderIs(PingKind.Bits) && lastMiners > orderMinersAtStart)
                || (OrderIs(PingKind.TierUp) && unlockedTier > orderTierAtStart)
                || (OrderIs(PingKind.Flying) && orderFlyersBought >= 3)
                || (OrderIs(PingKind.Cloak) && detectorIndex >= 0 && HasUpgrade(detectorUnit, detectorIndex));
            if (done)
            {
                Note("The " + ((PingKind)orderKind).ToString() + " order is done");
                orderKind = -1;
            }
        }

        float toSpawn = SecondsToMySpawn(out bool timed);
        // Spawn timing is used only when spawnLeadSeconds is above 0.01 and this slot spawns
        // within the next three waves. When untimed, every look counts as close to the spawn.
        bool spawnTimed = t.spawnLeadSeconds > 0.01f && timed;
        bool spawnClose = !spawnTimed || toSpawn <= t.spawnLeadSeconds + 0.75f;
        if (spawnTimed)
        {
            // Ticks are taken as 60 per second here. Example: toSpawn 10 s, lead 3 s gives
            // untilLead = max(30, 420) = 420. If the jittered wait is 400, 420 ≤ 450 moves the
            // look to the lead point. When already close, with toSpawn 2 s, the next look is 180
            // ticks away, just after this spawn.
            int untilNext = nextThinkRel - rel;
            int untilLead = Mathf.Max(30, Mathf.RoundToInt((toSpawn - t.spawnLeadSeconds) * 60f));
            if (spawnClose)
                nextThinkRel = rel + Mathf.RoundToInt((toSpawn + 1f) * 60f);
            else
                nextThinkRel = rel + (untilLead <= untilNext + 50 ? untilLead : untilNext);
        }

        int[] counts = new int[catalogLength];
        var markers = new List<MarkerInfo>();
        int placed = 0;
        float sumX = 0f;
        int spawnSamples = 0;
        Array.Clear(allyRoleValue, 0, allyRoleValue.Length);
        Array.Clear(allySubValue, 0, allySubValue.Length);
        allyValue = 0f;
        // Markers of other teams, and unit types outside the catalog, are skipped, so counts,
        // costs and role are never indexed out of range. Own markers feed counts and the spawn
        // position. Teammates' markers only add their cost to role and sub-role values, and only
        // when a tuning that reads those values is on.
        using (NativeArray<SpawnerData> spawners = markerQuery.ToComponentDataArray<SpawnerData>(Allocator.Temp))
        {
            foreach (SpawnerData spawner in spawners)
            {
                if (spawner.TeamId != team || spawner.UnitType >= catalogLength) continue;
                if (spawner.PlayerSlot == slot)
                {
                    counts[spawner.UnitType]++;
                    placed++;
                    markers.Add(new MarkerInfo { unit = spawner.UnitType, cell = spawner.Cell, choice = spawner.AbilityChoice });
                    sumX += spawner.Position.x.ToFloat();
                    spawnSamples++;
                }
                else if (t.teamMix > 0f || t.subRoleSpread > 0f || SelectorOn)
                {
                    float value = costs[spawner.UnitType];
                    allyRoleValue[role[spawner.UnitType]] += value;
                    allyValue += value;
                    if (subId[spawner.UnitType] >= 0)
                        allySubValue[subId[spawner.UnitType]] += value;
                }
            }
        }
        formMarkers = markers;
        mySpawnKnown = spawnSamples > 0;
        // mySpawnX is the mean x of this slot's markers. With no markers it keeps its previous
        // value and mySpawnKnown turns false.
        if (mySpawnKnown)
            mySpawnX = sumX / spawnSamples;

        // Without a readable build zone nothing further can be placed, so the look ends here.
        if (!ReadZone(out int2 zone, out bool[] freeCells)) return;
        if (!zoneLogged)
        {
            zoneLogged = true;
            Debug.Log("[VersusAI] seat " + seat + " build zone: " + zone.x + " rows deep x " + zone.y + " lanes");
        }
        ComputeOwn(counts);
        ReadSituation();
        CheckWipe(rel, economies);
        if (spawnClose)
            UpdateHoldFormation(counts, output);

        // pressured covers falling behind sitBehind, the own weakest mini-base below half, or a
        // Defend or Danger order. finishing covers an enemy mini-base below finishBelow or an
        // attack order.
        bool pressured = sit.ahead < t.sitBehind || sit.myMini < 0.5f || OrderIs(PingKind.Defend) || OrderIs(PingKind.Danger);
        bool finishing = sit.enemyMini < t.finishBelow || OrderAttackOn();
        bool comfortable = sit.ahead > t.sitAhead && sit.myMini > 0.6f;
        // Example: baseReserve 100 and pressureReserveScale 0.5 give a reserve of 50 while
        // pressured or finishing. reserveBase keeps this value without the tier hold added next,
        // and a Danger order drops both to 0.
        reserve = Mathf.RoundToInt(baseReserve * (pressured || finishing ? t.pressureReserveScale : 1f));
        reserveBase = reserve;
        if (OrderIs(PingKind.Danger))
        {
            reserve = 0;
            reserveBase = 0;
        }
        UpdateTierPlan(rel, me, bank, sit.ahead < t.tierReleaseBehind || sit.myMini < 0.4f || finishing);
        reserve += Mathf.RoundToInt(tierHold);

        // While saving for a tier, only reserveBase counts against the tier cost, since tierHold
        // is that saving. If the tier is not bought, the look ends with nothing else bought. A
        // purchase drops the reserve back to reserveBase and lets this look go on to buy units.
        if (tierMode)
        {
            // CostOfNextTierUpgrade is passed the current tier minus one, so at Tier 1 it is asked
            // for index 0.
            float tierCost = configQuery.GetSingleton<EconomyConfig>().CostOfNextTierUpgrade(unlockedTier - 1).ToFloat();
            if (bank - reserveBase >= tierCost && TryTier(output))
            {
                bank -= tierCost;
                StatTiers++;
                lastInvestRel = rel;
                if (StatTiers == 1) FirstTierRel = rel;
                else if (StatTiers == 2) SecondTierRel = rel;
                StatSpent += tierCost;
                Note("Bought the Tier " + (unlockedTier + 1) + " unlock (opens " + TierUnitNames(unlockedTier + 1) + ") after saving everything for it: back to buying units");
                tierMode = false;
                tierHold = 0f;
                tierNoted = false;
                tierOrderedRel = rel;
                reserve = reserveBase;
            }
            else
            {
                lastBank = bank;
                return;
            }
        }

        // The checks run in order, so pressure wins over finishing and finishing wins over
        // comfort. Code 0 is the neutral posture and gets no note, and a note is written only when
        // the posture changes.
        int posture = pressured ? 1 : finishing ? 2 : comfortable ? 3 : 0;
        if (posture != lastPosture)
        {
            lastPosture = posture;
            if (posture == 1)
                Note("Behind in the fight (" + Mathf.RoundToInt(sit.ahead * 100f) + "%) or a mini-base is in danger: spending nearly everything on sturdy units, no new bit miners");
            else if (posture == 2)
                Note("The enemy's weakest mini-base is down to " + Mathf.RoundToInt(sit.enemyMini * 100f) + "%: going for the kill with damage units");
            else if (posture == 3)
                Note("Ahead in the fight (+" + Mathf.RoundToInt(sit.ahead * 100f) + "%) and safe: buying bit miners early");
        }

        int territory = TerritoryNet();
        if (territory != lastTerritoryNet)
        {
            // No note is written when the first reading is an even territory, that is while
            // lastTerritoryNet still holds int.MinValue.
            if (lastTerritoryNet != int.MinValue || territory != 0)
            {
                Note(territory > 0
                    ? "Pushing: I hold " + territory + " zone(s) more than half, which pays like " + TerritoryWorth().ToString("0.##") + " bit miner(s): miners are worth more"
                    : territory < 0
                        ? "The enemy holds " + (-territory) + " zone(s) more than half and is paid for it: miners are worth less, the army comes first"
                        : "The territory is even again");
            }
            lastTerritoryNet = territory;
        }

        while (openingIndex < opening.Count)
        {
            byte next = opening[openingIndex];
            if (bank < costs[next] || !Place(next, zone, freeCells, ref bank, counts, ref placed, output)) break;
            Note("Opening: bought " + names[next]);
            openingIndex++;
        }
        if (openingIndex < opening.Count) return;

        Profile profile = Observe();
        UpdateStyle(profile, rel);
        spanNow = t.rowSpan;
        // With confidence of at least 0.4, a mostly ranged enemy takes precedence over a mostly
        // melee one. A negative row span tuning turns that case off.
        if (profile.conf >= 0.4f)
        {
            if (profile.ranged > 0.5f && t.rowSpanVsRanged >= 0f)
                spanNow = t.rowSpanVsRanged;
            else if (profile.melee > 0.5f && t.rowSpanVsMelee >= 0f)
                spanNow = t.rowSpanVsMelee;
        }
        ReviewFormation(markers, zone, freeCells, rel, output);
        int dotted = CountMyDotted();
        lastProfile = profile;
        lastDotted = dotted;
        // Before the spawn window only the bit miner may be bought. Units wait for a look near the
        // spawn.
        if (!spawnClose)
        {
            EarlyLook(counts, profile, dotted, pressured, comfortable, wave, me, rel, ref bank, output, toSpawn);
            return;
        }

        bool savingForDetection = false;
        // Detection is needed when the enemy shows cloaked units or a Cloak order is active and
        // the upgrade isn't owned. If no carrier unit is placed, its cost joins the price. Saving
        // for detection blocks the buy loop for this whole look.
        if (detectorIndex >= 0 && (profile.cloakedNow > 0 || OrderIs(PingKind.Cloak)) && !HasUpgrade(detectorUnit, detectorIndex))
        {
            bool needCarrier = counts[detectorUnit] == 0;
            float price = detectorCost + (needCarrier ? costs[detectorUnit] : 0f);
            if (bank - price >= reserve)
            {
                if (needCarrier)
                    Place((byte)detectorUnit, zone, freeCells, ref bank, counts, ref placed, output);
                BuyUpgrade(detectorUnit, detectorIndex, detectorCost, ref bank, output);
                Note("The enemy has " + profile.cloakedNow + " cloaked unit(s) and nothing of mine sees them: bought detection on " + names[detectorUnit]);
            }
            else
            {
                savingForDetection = true;
                Note("The enemy has " + profile.cloakedNow + " cloaked unit(s): saving up for detection on " + names[detectorUnit]);
            }
        }

        if (detectorIndex >= 0 && t.detectSpendShare > 0f && profile.cloakedNow > 0
            && HasUpgrade(detectorUnit, detectorIndex) && counts[detectorUnit] > 0)
        {
            // Extra detectors may take a share of the enemy's cloaked value, split across the team
            // (3 when no match config, clamped 1 to 3). Example: share 0.5, cloaked value 600, 3
            // players gives an allowance of 100. Another detector is added only while the spend so
            // far plus one more unit stays within that.
            int perTeam = matchConfigQuery.IsEmptyIgnoreFilter ? 3 : Mathf.Clamp(matchConfigQuery.GetSingleton<MatchConfig>().PlayersPerTeam, 1, 3);
            float cloakedValue = EnemyCloakedValue();
            float spent = detectorCost + costs[detectorUnit] * counts[detectorUnit];
            float allowed = t.detectSpendShare * cloakedValue / perTeam;
            if (spent + costs[detectorUnit] <= allowed && bank - costs[detectorUnit] >= reserve
                && Place((byte)detectorUnit, zone, freeCells, ref bank, counts, ref placed, output))
            {
                Note("The enemy's " + profile.cloakedNow + " cloaked unit(s) are worth " + Mathf.RoundToInt(cloakedValue) + " bits: detection has cost " + Mathf.RoundToInt(spent) + " of the " + Mathf.RoundToInt(allowed) + " it may take, added another " + names[detectorUnit]);
            }
        }

        // Cloak is planned only while the enemy shows no detectors now and detectorMemory is under
        // 0.3, and only when the read is confident or the style wants cloak.
        bool cloakWorks = cloakIndex >= 0 && (profile.conf >= 0.5f || t.wantCloak >= 0.1f)
            && profile.detectorsNow == 0 && detectorMemory < 0.3f;
        cloakPlanned = cloakWorks;
        if (cloakWorks && !HasUpgrade(cloakUnit, cloakIndex))
        {
            bool needCarrier = counts[cloakUnit] == 0;
            float price = cloakCost + (needCarrier ? costs[cloakUnit] : 0f);
            if (bank - price >= reserve)
            {
                if (needCarrier)
                    Place((byte)cloakUnit, zone, freeCells, ref bank, counts, ref placed, output);
                BuyUpgrade(cloakUnit, cloakIndex, cloakCost, ref bank, output);
                Note("The enemy has shown no detection: bought cloak on " + names[cloakUnit]);
            }
        }
        bool haveCloak = cloakWorks && HasUpgrade(cloakUnit, cloakIndex);

        // The recorded scores use the counts as they stand before this look's buys.
        if (RecordLooks)
        {
            ComputeOwn(counts);
            lastScores = new float[pool.Count];
            for (int i = 0; i < pool.Count; i++)
                lastScores[i] = Score(pool[i], counts, profile, dotted, haveCloak, null);
        }

        var bought = new StringBuilder();
        boughtThisLook.Clear();
        minerThisLook = false;
        // Each pass recomputes own totals and weights, since a buy changes counts and bank. The
        // miner is dropped from the weights once it was already rolled for this wave.
        for (int buy = 0; buy < maxBuysPerLook && !savingForDetection; buy++)
        {
            ComputeOwn(counts);
            List<KeyValuePair<int, float>> weights = BuildWeights(counts, profile, dotted, haveCloak, cloakWorks,
                pressured, comfortable, wave, me, rel, bank, minerRolledWave == wave,
                out List<Investment> investments, out float sumWeights);
            if (weights.Count == 0) break;

            // A commitment made while saving for an investment skips the roll until commitUntil.
            // If that investment is no longer offered, the roll runs and the commitment is
            // cleared.
            int pick = int.MinValue;
            if (commitText.Length > 0 && rel < commitUntil)
            {
                for (int i = 0; i < investments.Count; i++)
                    if (investments[i].text == commitText)
                        pick = -(i + 1);
            }
            if (pick == int.MinValue)
            {
                if (commitText.Length > 0)
                    commitText = "";
                // Roulette pick. Example: weights 2, 1, 1 (sum 4) and a roll of 2.5 leave 0.5
                // after the first and -0.5 after the second, so the second is picked. The last key
                // is the fallback when float rounding leaves the roll above zero.
                float roll = (float)rng.NextDouble() * sumWeights;
                pick = weights[weights.Count - 1].Key;
                foreach (KeyValuePair<int, float> weight in weights)
                {
                    roll -= weight.Value;
                    if (roll <= 0f)
                    {
                        pick = weight.Key;
                        break;
                    }
                }
            }

            // When the roll lands on something unaffordable, FindDropDown may swap in the best
            // affordable rival. Any saving or commitment is then cleared, so the new pick is not
            // overridden.
            if (t.dropDownRatio > 0.01f && !PickAffordable(pick, investments, bank)
                && FindDropDown(weights, investments, pick, bank, out int alt))
            {
                Note("Dropped down from " + PickName(pick, investments) + " (too dear now) to " + PickName(alt, investments) + " (a close score)");
                pick = alt;
                commitText = "";
                savingFor = -1;
                savingText = "";
            }

            if (pick < 0)
            {
                Investment investment = investments[-pick - 1];
                // An unaffordable investment ends the look so the bank can grow. The first time,
                // it is committed for 1500 ticks. Once already committed, the look breaks without
                // extending commitUntil.
                if (bank - investment.cost < reserve)
                {
                    if (savingText != investment.text)
                    {
                        savingText = investment.text;
                        savingFor = -1;
                        Note("Saving up for " + investment.text + " (" + Mathf.RoundToInt(investment.cost - (bank - reserve)) + " bits short)");
                    }
                    if (commitText == investment.text) break;
                    commitText = investment.text;
                    commitUntil = rel + 1500;
                    break;
                }
                savingText = "";
                commitText = "";
                if (!BuyInvestment(investment, rel, ref bank, output))
                {
                    // kind 0 is the kind EarlyLook treats as the bit miner.
                    if (investment.kind == 0)
                        minerThisLook = true;
                    Note("Could not buy " + investment.text + ": skipped");
                }
            }
            else
            {
                // An unaffordable unit also ends the look, and its saving note is written only
                // when the target changes.
                if (bank - costs[pick] < reserve)
                {
                    if (savingFor == pick) break;
                    savingFor = pick;
                    savingText = "";
                    Note("Saving up for " + names[pick] + " (" + Mathf.RoundToInt(costs[pick] - (bank - reserve)) + " bits short)");
                    break;
                }
                savingFor = -1;
                savingText = "";
                var reasons = new List<KeyValuePair<string, float>>();
                // Score is called again only to fill reasons for the note, and its return value is
                // not used.
                Score((byte)pick, counts, profile, dotted, haveCloak, reasons);
                if (!Place((byte)pick, zone, freeCells, ref bank, counts, ref placed, output)) break;
                NoteRivals(weights, pick);
                bought.Append(names[pick]).Append(' ');
                bool first = !explained[pick];
                explained[pick] = true;
                // The first purchase of a unit lists up to 5 reasons, later ones 2.
                Note((first ? "Bought " + names[pick] + " for the first time" : "Bought " + names[pick]) + ReasonText(reasons, first ? 5 : 2));
            }
        }

        SetFlavorChoices(markers, profile, cloakWorks, output);
        lastBank = bank;
        ComputeOwn(counts);
        // rel / 60 is printed as seconds, matching the 60 ticks per second used above.
        Thought = string.Format(
            "t={0}s wave {1} bank {2:0} | enemy: air {3:0.00} antiAir {4:0.00} swarm {5:0.00} armor {6:0.00} melee {7:0.00} ranged {8:0.00} cloaked {9} detectors {10} conf {11:0.00} | mine dotted {12} | bought: {13}",
            rel / 60, wave, bank, profile.air, profile.antiAir, profile.swarm, profile.armored, profile.melee, profile.ranged,
            profile.cloakedNow, profile.detectorsNow, profile.conf, dotted,
            bought.Length > 0 ? bought.ToString().Trim() : "-");
    }

    /// <summary>
    /// Team A's zone count comes straight from control, and the other team gets the rest of
    /// ZoneCount. The result is this team's income factor for zones past half minus the enemy's.
    /// </summary>
    float TerritoryWorth()
    {
        if (zoneControlQuery.IsEmptyIgnoreFilter) return 0f;
        ZoneControl control = zoneControlQuery.GetSingleton<ZoneControl>();
        int mine = team == TeamID.A ? control.ZonesOwnedByA : ZoneControl.ZoneCount - control.ZonesOwnedByA;
        return ZoneControl.IncomeFactor(ZoneControl.ZonesPastHalf(mine))
             - ZoneControl.IncomeFactor(ZoneControl.ZonesPastHalf(ZoneControl.ZoneCount - mine));
    }

    /// <summary>
    /// Net zones held past half by this team. It is positive when ahead and 0 when both sides are
    /// level.
    /// </summary>
    int TerritoryNet()
    {
        if (zoneControlQuery.IsEmptyIgnoreFilter) return 0;
        ZoneControl control = zoneControlQuery.GetSingleton<ZoneControl>();
        int mine = team == TeamID.A ? control.ZonesOwnedByA : ZoneControl.ZoneCount - control.ZonesOwnedByA;
        return ZoneControl.ZonesPastHalf(mine) - ZoneControl.ZonesPastHalf(ZoneControl.ZoneCount - mine);
    }

    /// <summary>
    /// A Bits order raises the cap to 3, and the second test keeps any cap at 3 at most. Example:
    /// maxMiners 1 allows one miner normally and three under a Bits order. Purchases are also
    /// blocked while income is calibrating or when no free cell is left.
    /// </summary>
    bool CanBuyMiner(PlayerEconomy me)
    {
        if (configQuery.IsEmptyIgnoreFilter) return false;
        int cap = OrderIs(PingKind.Bits) ? 3 : maxMiners;
        if (me.IncomeUpgradesPurchased >= cap || me.IncomeUpgradesPurchased >= 3) return false;
        if (me.IncomeCalibrateTicks > 0) return false;
        return HasFreeMinerSlot();
    }

    bool HasFreeMinerSlot()
    {
        // The entity array and the data array come from the same query and are read by the same
        // index z.
        using (NativeArray<Entity> zones = econZoneQuery.ToEntityArray(Allocator.Temp))
        using (NativeArray<EconomyZone> zoneData = econZoneQuery.ToComponentDataArray<EconomyZone>(Allocator.Temp))
        {
            for (int z = 0; z < zoneData.Length; z++)
            {
                if (zoneData[z].Team != team || zoneData[z].PlayerSlot != slot) continue;
                DynamicBuffer<OccupiedCell> cells = em.GetBuffer<OccupiedCell>(zones[z], true);
                for (int c = 0; c < cells.Length; c++)
                    if (!cells[c].Value) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only the current wave and the next two are checked for this slot's turn, taking disconnected
    /// players into account. Example: interval 20 s, elapsed 5 s, turn at the next wave gives 15 +
    /// 20 = 35 s. Without a timer, an interval of 0.5 s or less, or no turn in range, it returns 0
    /// with timed false.
    /// </summary>
    float SecondsToMySpawn(out bool timed)
    {
        timed = false;
        if (waveQuery.IsEmptyIgnoreFilter) return 0f;
        WaveTimer timer = waveQuery.GetSingleton<WaveTimer>();
        float interval = timer.Interval.ToFloat();
        if (interval <= 0.5f) return 0f;
        byte disconnected = disconnectedQuery.IsEmptyIgnoreFilter ? (byte)0 : disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
        float untilWave = Mathf.Max(0f, interval - timer.Elapsed.ToFloat());
        for (int ahead = 0; ahead < 3; ahead++)
        {
            if (SpawningSystem.CurrentSlotForTeam(team, timer.WaveIndex + ahead, disconnected) == slot)
            {
                timed = true;
                return untilWave + ahead * interval;
            }
        }
        return 0f;
    }

    /// <summary>
    /// whyNot keeps per-unit tallies over the whole match, and each field index counts one outcome
    /// of this filter.
    /// </summary>
    List<KeyValuePair<int, float>> BuildWeights(int[] counts, Profile p, int dotted, bool haveCloak, bool cloakWorks,
        bool pressured, bool comfortable, int wave, PlayerEconomy me, int rel, float bank, bool excludeMiner,
        out List<Investment> investments, out float sumWeights)
    {
        var weights = new List<KeyValuePair<int, float>>();
        sumWeights = 0f;
        if (whyNot == null)
            whyNot = new float[catalogLength][];
        foreach (byte unit in pool)
        {
            float[] why = whyNot[unit] ?? (whyNot[unit] = new float[WhyFields]);
            why[0]++;
            if (tierOf[unit] > unlockedTier)
            {
                why[1]++;
            }
            else if (costs[unit] - (bank - reserve) > t.saveUpBits)
            {
                why[2]++;
            }
            else
            {
                float score = Score(unit, counts, p, dotted, haveCloak, null);
                why[3]++;
                why[11] += scoreFade;
                why[12] += scoreVariety;
                why[13] += scoreBias;
                // Scores of 0.05 or less get no weight. Their tally bucket depends on whether the
                // raw score, the fade or something else pushed them down, and on canGround.
                if (score <= 0.05f)
                {
                    why[4]++;
                    if (scoreRaw <= 0.05f)
                        why[canGround[unit] ? 7 : 5]++;
                    else if (scoreFade <= 0.05f)
                        why[6]++;
                    else
                        why[8]++;
                }
                else
                {
                    why[9]++;
                    why[22] += RoleNeed(role[unit]);
                    float weight = Mathf.Pow(score, t.scorePower);
                    weights.Add(new KeyValuePair<int, float>(unit, weight));
                    sumWeights += weight;
                }
            }
        }
        investments = BuildInvestments(counts, p, cloakWorks, pressured, comfortable, wave, me, rel, bank);
        // Miners are removed before keys are assigned, so each -(i+1) matches the filtered list
        // the caller indexes.
        if (excludeMiner)
            investments.RemoveAll(i => i.kind == 0);
        for (int i = 0; i < investments.Count; i++)
        {
            float weight = Mathf.Pow(investments[i].score, t.scorePower);
            weights.Add(new KeyValuePair<int, float>(-(i + 1), weight));
            sumWeights += weight;
        }
        // Field 10 sums each unit's chance of being rolled on each pass.
        if (sumWeights > 0f)
        {
            foreach (KeyValuePair<int, float> weight in weights)
                if (weight.Key >= 0)
                    whyNot[weight.Key][10] += weight.Value / sumWeights;
        }
        return weights;
    }

    /// <summary>
    /// Runs only for unit picks. Every other unit in the weights gets a loss counted, its score
    /// relative to the winner, the winner's role bucket (clamped 0 to 3), a count when the winner
    /// was cheaper, and a count when its own role was not needed.
    /// </summary>
    void NoteRivals(List<KeyValuePair<int, float>> weights, int pick)
    {
        if (pick < 0 || whyNot == null) return;
        float pickWeight = 0f;
        foreach (KeyValuePair<int, float> weight in weights)
        {
            if (weight.Key == pick)
            {
                pickWeight = weight.Value;
                break;
            }
        }
        if (pickWeight <= 0f) return;
        // Undoing the power turns weights back into score ratios. Example: power 2 with weights 4
        // and 16 gives 0.25^0.5 = 0.5. Powers under 0.1 are treated as 0.1, so the exponent stays
        // at 10 or less.
        float unpower = 1f / Mathf.Max(0.1f, t.scorePower);
        foreach (KeyValuePair<int, float> weight in weights)
        {
            if (weight.Key < 0 || weight.Key == pick) continue;
            float[] why = whyNot[weight.Key];
            if (why == null) continue;
            why[14]++;
            why[15] += Mathf.Pow(weight.Value / pickWeight, unpower);
            why[16 + Mathf.Clamp(role[pick], 0, 3)]++;
            if (costs[pick] < costs[weight.Key])
                why[20]++;
            if (RoleNeed(role[weight.Key]) <= 0.001f)
                why[21]++;
        }
    }

    /// <summary>
    /// Decodes a pick key: negative keys index investments as -(key)-1, and other keys are unit
    /// indexes.
    /// </summary>
    float PickCost(int pick, List<Investment> investments)
    {
        if (pick < 0) return investments[-pick - 1].cost;
        return costs[pick];
    }

    bool PickAffordable(int pick, List<Investment> investments, float bank)
    {
        return bank - PickCost(pick, investments) >= reserve;
    }

    string PickName(int pick, List<Investment> investments)
    {
        if (pick < 0) return investments[-pick - 1].text;
        return names[pick];
    }

    /// <summary>
    /// The alternative is the highest-weighted affordable entry other than the pick. It is accepted
    /// only when its unpowered score is at least dropDownRatio times the pick's. Example: power 2,
    /// pick weight 16 gives a score of 4, so with a ratio of 0.75 it needs a weight of at least 9.
    /// </summary>
    bool FindDropDown(List<KeyValuePair<int, float>> weights, List<Investment> investments, int pick, float bank, out int alt)
    {
        alt = int.MinValue;
        float unpower = 1f / Mathf.Max(0.1f, t.scorePower);
        float pickWeight = 0f;
        foreach (KeyValuePair<int, float> weight in weights)
        {
            if (weight.Key == pick)
            {
                pickWeight = weight.Value;
                break;
            }
        }
        float pickScore = Mathf.Pow(pickWeight, unpower);
        float best = 0f;
        foreach (KeyValuePair<int, float> weight in weights)
        {
            if (weight.Key != pick && PickAffordable(weight.Key, investments, bank) && weight.Value > best)
            {
                best = weight.Value;
                alt = weight.Key;
            }
        }
        return alt != int.MinValue && Mathf.Pow(best, unpower) >= pickScore * t.dropDownRatio;
    }

    /// <summary>
    /// Handles the miner only, and is called before the spawn window. Cloak is left out of the
    /// weights. When the miner outweighs every other entry it is bought at once. Otherwise one roll
    /// per wave decides, and buys only if the miner wins. Setting minerRolledWave stops later early
    /// looks this wave and removes the miner from the main buy loop's weights.
    /// </summary>
    void EarlyLook(int[] counts, Profile p, int dotted, bool pressured, bool comfortable, int wave, PlayerEconomy me,
        int rel, ref float bank, List<InputCommand> output, float toSpawn)
    {
        lastBank = bank;
        ComputeOwn(counts);
        boughtThisLook.Clear();
        minerThisLook = false;
        List<KeyValuePair<int, float>> weights = BuildWeights(counts, p, dotted, false, false, pressured, comfortable,
            wave, me, rel, bank, false, out List<Investment> investments, out float sumWeights);
        int miner = investments.FindIndex(i => i.kind == 0);
        if (miner < 0 || bank - investments[miner].cost < reserve) return;

        float minerWeight = 0f;
        float bestOther = 0f;
        foreach (KeyValuePair<int, float> weight in weights)
        {
            if (weight.Key == -(miner + 1))
                minerWeight = weight.Value;
            else
                bestOther = Mathf.Max(bestOther, weight.Value);
        }
        if (minerWeight > bestOther)
        {
            minerRolledWave = wave;
            Note("The bit miner is the top choice right now: bought at once, not held for the spawn");
            if (BuyInvestment(investments[miner], rel, ref bank, output))
                lastBank = bank;
            return;
        }
        if (minerRolledWave == wave) return;
        minerRolledWave = wave;

        float roll = (float)rng.NextDouble() * sumWeights;
        int pick = weights[weights.Count - 1].Key;
        foreach (KeyValuePair<int, float> weight in weights)
        {
            roll -= weight.Value;
            if (roll <= 0f)
            {
                pick = weight.Key;
                break;
            }
        }
        if (pick < 0 && investments[-pick - 1].kind == 0)
        {
            if (BuyInvestment(investments[-pick - 1], rel, ref bank, output))
                lastBank = bank;
        }
        else
        {
            Note("Bit miner roll for this wave: something else won it, so no miner now");
        }
    }

    /// <summary>
    /// An investment is reachable when its shortfall after the reserve is within saveUpInvestBits.
    /// Example: cost 500, bank 300, reserve 100 gives a shortfall of 300.
    /// </summary>
    bool Reachable(float cost, float bank)
    {
        return cost - (bank - reserve) <= t.saveUpInvestBits;
    }
}
