/// <summary>
/// Advances status effects one fixed step after combat, for each entity that has a non-empty effect
/// buffer and health, unless the match is over. The loop copies the unit's health into a local
/// value, and DotFactors and DotHit apply each damaging effect's tick to that copy. Each effect's
/// time is then run down; expired effects are removed, and a removed root or disarm can leave a
/// recovery marker. The copy is written back once per unit. UnitEffectKind turns the effects
/// present this step into a bitmask that bumps counters in a per-team, per-type stats buffer, when
/// that singleton buffer exists.
/// </summary>
[Unity.Entities.UpdateInGroupAttribute(typeof(Unity.Entities.FixedStepSimulationSystemGroup))]
[Unity.Entities.UpdateAfterAttribute(typeof(CombatSystem))]
[Unity.Burst.BurstCompileAttribute]
public struct StatusEffectSystem : Unity.Entities.ISystem {
    /// <summary>
    /// One step of status effects on every unit: damage over time (burning, poison, derez,
    /// bleed, static) through DoT resistance and the unit's DotTakenMult, each effect's time run
    /// down, expired effects removed (a root or disarm leaves its recovery marker, an unpopped mark
    /// deals its smaller expiry damage), and the step counted in the unit type's effect stats.
    /// </summary>
    public void OnUpdate(ref Unity.Entities.SystemState state) {
        if (Unity.Entities.SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) {
            return;
        }
        // Magnitude is a rate per unit of time, so each tick deals Magnitude x dt.
        fp dt = SimulationConstants.FixedDeltaTime;
        fp one = fp.FromFloat(1f);
        // The stats buffer is optional; without it, effects still run and only the counting step
        // is skipped.
        bool haveStats = Unity.Entities.SystemAPI.TryGetSingletonBuffer(out Unity.Entities.DynamicBuffer<UnitStatCell> cells);
        var typeLookup = Unity.Entities.SystemAPI.GetComponentLookup<UnitTypeId>(true);
        var teamLookup = Unity.Entities.SystemAPI.GetComponentLookup<UnitTeam>(true);
        var defenseLookup = Unity.Entities.SystemAPI.GetComponentLookup<UnitDefense>(true);

        foreach (var (effects, health, entity) in
                 Unity.Entities.SystemAPI.Query<Unity.Entities.DynamicBuffer<ActiveStatusEffect>, Unity.Entities.RefRW<UnitHealth>>()
                     .WithEntityAccess()) {
            if (effects.Length == 0) {
                continue;
            }
            UnitHealth h = health.ValueRO;
            bool alive = !h.IsDead;
            fp resist = StatusEffects.DotResist(effects);
            // With resist 0.25 and a DotFactor of 1, taken is 0.75. A unit without UnitDefense
            // uses a factor of 1.
            fp taken = (one - resist) * (defenseLookup.HasComponent(entity) ? defenseLookup[entity].DotFactor : one);
            bool endedRoot = false, endedDisarm = false;
            int kinds = 0;

            // The loop runs backwards so that RemoveAt(i) only shifts entries that have already
            // been visited.
            for (int i = effects.Length - 1; i >= 0; i--) {
                ActiveStatusEffect e = effects[i];
                // Damage stops once the unit is dead, including partway through this pass. Time
                // still runs down and expiry still happens for every entry.
                if (alive && e.Magnitude.Raw > 0 && e.TimeRemaining.Raw > 0) {
                    fp shieldFactor, healthFactor;
                    int cat;
                    if (DotFactors(e.Type, out shieldFactor, out healthFactor, out cat)) {
                        DotHit(ref h, e.Magnitude * dt * taken, shieldFactor, healthFactor, cat, e.OwnerPlusOne, e.PayloadUnit);
                        // Refreshed after each hit so that a tick that kills stops the damage from
                        // the remaining effects.
                        alive = !h.IsDead;
                    }
                }
                // The bit is set before the expiry check, so an effect in its last step still
                // counts for this step.
                kinds |= 1 << UnitEffectKind(e);

                // An effect is removed in the same step its time reaches zero or below.
                e.TimeRemaining -= dt;
                if (e.TimeRemaining.Raw > 0) {
                    effects[i] = e;
                    continue;
                }
                // Expired: a mark nobody popped deals its expiry damage, unmitigated.
                if (e.Type == StatusEffectType.Marked && alive && e.Aux.Raw > 0) {
                    // Uses the stored Aux amount with a factor of 1 and no armor, credited to the
                    // effect's owner and payload unit.
                    CombatDamage.Apply(ref h, e.Aux, 1, fp.zero, e.OwnerPlusOne, default, DamageCat.Other, default, -1, e.PayloadUnit);
                    HitRecord.Mark(ref h, HitKind.Death, default, default);
                    // The death flag is set here because this path does not go through DotHit's
                    // own death check.
                    if (h.Current <= fp.zero) {
                        h.IsDead = true;
                    }
                    alive = !h.IsDead;
                }
                if (e.Type == StatusEffectType.Rooted && e.Magnitude.Raw > 0) {
                    endedRoot = true;
                }
                if (e.Type == StatusEffectType.Disarmed && e.Magnitude.Raw > 0) {
                    endedDisarm = true;
                }
                effects.RemoveAt(i);
            }

            // Recovery markers are left after the pass, once the control is really gone.
            if (endedRoot && !StatusEffects.IsRooted(effects)) {
                // If another root is still active, for example one of two overlapping roots
                // expired, no marker is left.
                StatusEffects.LeaveRecoveryMarker(effects, StatusEffectType.Rooted);
            }
            if (endedDisarm && !StatusEffects.IsDisarmed(effects)) {
                StatusEffects.LeaveRecoveryMarker(effects, StatusEffectType.Disarmed);
            }
            // All changes made during the loop land in the component in this single write.
            health.ValueRW = h;

            if (haveStats && typeLookup.HasComponent(entity) && teamLookup.HasComponent(entity)) {
                // Team A uses cells 0 to 255 and every other team is offset by 256. For type 5,
                // that gives cell 5 on team A and cell 261 otherwise.
                int index = (teamLookup[entity].Id == TeamID.A ? 0 : 256) + typeLookup[entity].Value;
                // A type id past the end of the buffer is not counted.
                if (index < cells.Length) {
                    UnitStatCell cell = cells[index];
                    // Each counter rises by at most one per step, however many effects of that
                    // kind the unit carries.
                    if ((kinds & (1 << 1)) != 0) cell.SlowTicks++;
                    if ((kinds & (1 << 2)) != 0) cell.RootTicks++;
                    if ((kinds & (1 << 3)) != 0) cell.DisarmTicks++;
                    if ((kinds & (1 << 4)) != 0) cell.ShredTicks++;
                    if ((kinds & (1 << 5)) != 0) cell.WeakenTicks++;
                    if ((kinds & (1 << 6)) != 0) cell.BuffTicks++;
                    cells[index] = cell;
                }
            }
        }
    }

    /// <summary>
    /// How a damage-over-time type splits between shields and health, and its damage category:
    /// burning lands at BurnFactor on both, poison and bleed eat health (shields take the
    /// ShieldFactor share), derez and static eat shields (health takes the HealthFactor share).
    /// False for types that deal no damage.
    /// </summary>
    private static bool DotFactors(StatusEffectType type, out fp shieldFactor, out fp healthFactor, out int cat) {
        // An unknown type returns false with zero factors, so the caller skips it.
        fp one = fp.FromFloat(1f);
        switch (type) {
        case StatusEffectType.DamageOverTime:
            shieldFactor = fp.FromFloat(StatusEffects.BurnFactor);
            healthFactor = shieldFactor;
            cat = DamageCat.Burn;
            return true;
        case StatusEffectType.Poison:
            shieldFactor = fp.FromFloat(StatusEffects.PoisonShieldFactor);
            healthFactor = one;
            cat = DamageCat.Poison;
            return true;
        case StatusEffectType.Bleed:
            shieldFactor = fp.FromFloat(StatusEffects.BleedShieldFactor);
            healthFactor = one;
            cat = DamageCat.Poison;
            return true;
        case StatusEffectType.Derez:
            shieldFactor = one;
            healthFactor = fp.FromFloat(StatusEffects.DerezHealthFactor);
            cat = DamageCat.Derez;
            return true;
        case StatusEffectType.Static:
            shieldFactor = one;
            healthFactor = fp.FromFloat(StatusEffects.StaticHealthFactor);
            cat = DamageCat.Derez;
            return true;
        default:
            shieldFactor = fp.zero;
            healthFactor = fp.zero;
            cat = DamageCat.Other;
            return false;
        }
    }

    /// <summary>
    /// One tick of damage over time, no armor: shields take amount x shieldFactor until they
    /// are gone, and the part of amount they did not cover lands on health x healthFactor. The
    /// result goes into the unit's tally and its per-player damage record.
    /// </summary>
    private static void DotHit(ref UnitHealth h, fp amount, fp shieldFactor, fp healthFactor, int cat,
                               byte ownerPlusOne, byte unitPlusOne) {
        // A zero or negative amount changes nothing, not even the damage timers or the tally.
        if (amount.Raw <= 0) {
            return;
        }
        fp poolBefore = CombatDamage.Pool(h);
        fp shieldBefore = h.ShieldCurrent > fp.zero ? h.ShieldCurrent : fp.zero;
        fp left = amount;
        // Shields are touched only if they hold something and the type gives them a share. With a
        // shield factor of zero, the whole amount goes to health.
        if (h.ShieldCurrent.Raw > 0 && shieldFactor.Raw > 0) {
            fp want = left * shieldFactor;
            if (want <= h.ShieldCurrent) {
                h.ShieldCurrent -= want;
                left = fp.zero;
            } else {
                // Only the part of amount the shield could cover is subtracted. With amount 10,
                // shieldFactor 0.5 and shield 3, want is 5, left becomes 10 - 6 = 4, and health
                // takes 4 x healthFactor.
                left -= h.ShieldCurrent / shieldFactor;
                h.ShieldCurrent = fp.zero;
            }
            h.TimeSinceShieldDamage = fp.zero;
        }
        if (left.Raw > 0) {
            h.Current -= left * healthFactor;
            h.TimeSinceHealthDamage = fp.zero;
            // Health damage resets the shield timer too, even when the shields took none of it.
            h.TimeSinceShieldDamage = fp.zero;
        }
        // done is the measured drop in CombatDamage.Pool, floored at zero, so it can differ from
        // amount, which is the request before any split.
        fp done = poolBefore - CombatDamage.Pool(h);
        if (done < fp.zero) {
            done = fp.zero;
        }
        fp shieldAfter = h.ShieldCurrent > fp.zero ? h.ShieldCurrent : fp.zero;
        // Slots 0 and 1 take the requested amount, slots 2 and 3 take the measured loss, and slot
        // 4 takes the shield actually lost.
        h.Tally.Add(cat, 0, amount);
        h.Tally.Add(cat, 1, amount);
        h.Tally.Add(cat, 2, done);
        h.Tally.Add(cat, 3, done);
        h.Tally.Add(cat, 4, shieldBefore - shieldAfter);
        // The payload unit is recorded only when non-zero, since zero means no unit.
        if (unitPlusOne != 0) {
            h.Tally.AddDealt(unitPlusOne, cat, amount, amount, done);
        }
        if (ownerPlusOne != 0) {
            CombatDamage.Credit(ref h, ownerPlusOne, done);
        }
        // Poison and bleed record Poison. Burn, derez and static all record Burn.
        h.LastHitKind = (byte)(cat == DamageCat.Poison ? HitKind.Poison : HitKind.Burn);
        if (h.Current <= fp.zero) {
            h.IsDead = true;
        }
    }

    /// <summary>
    /// Maps an effect to the stats bit it sets: 1 slow, 2 root, 3 disarm, 4 shred, 5 weaken, 6
    /// buff. Bit 0 means none, and no counter reads it.
    /// </summary>
    private static int UnitEffectKind(ActiveStatusEffect e) {
        bool isNegative = e.Magnitude.Raw < 0;
        switch (e.Type) {
        case StatusEffectType.MoveSpeedPct:
            if (e.Magnitude.Raw != 0) {
                // A positive move speed change counts as a buff, and a negative one counts as a
                // slow.
                if (!isNegative) {
                    return 6;
                }
                return 1;
            }
            return 0;
        case StatusEffectType.Rooted:
            // A root or disarm with a magnitude of zero or less is not counted.
            if (e.Magnitude.Raw <= 0) {
                return 0;
            }
            return 2;
        case StatusEffectType.Disarmed:
            if (e.Magnitude.Raw <= 0) {
                return 0;
            }
            return 3;
        case StatusEffectType.ArmorAdd:
            if (e.Magnitude.Raw != 0) {
                if (!isNegative) {
                    return 6;
                }
                return 4;
            }
            return 0;
        case StatusEffectType.DamageDealtPct:
        case StatusEffectType.AttackSpeedPct:
        case StatusEffectType.RangePct:
            if (e.Magnitude.Raw != 0) {
                if (!isNegative) {
                    return 6;
                }
                return 5;
            }
            return 0;
        case StatusEffectType.HealthRegenAdd:
        case StatusEffectType.Detection:
        case StatusEffectType.DotResistPct:
        case StatusEffectType.Mending:
            // These types count as buffs only when positive. A zero or negative magnitude counts
            // as nothing.
            if (e.Magnitude.Raw <= 0) {
                return 0;
            }
            return 6;
        default:
            return 0;
        }
    }
}
