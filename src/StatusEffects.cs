/*
 * Keeps status effects in a unit's DynamicBuffer<ActiveStatusEffect> and reads them back. Apply is
 * the main writer: it looks for an entry with the same type and debuff id and stacks into it by
 * the given duration and magnitude rules, otherwise it appends one while the buffer holds fewer
 * than MaxActiveEffectsPerUnit. ApplyApplication sends both type slots of a
 * StatusEffectApplication through Apply, and ApplyMark keeps the single Marked entry on its own
 * rule. LeaveRecoveryMarker, called when a root or disarm ends, adds a short marker that Apply
 * checks to halve the next root or disarm. The queries scan the buffer linearly, and their Entity
 * overloads treat a missing buffer as having no effects.
 */
using Unity.Collections;
using Unity.Entities;

/// <summary>
/// Status-effect semantics shared by systems: stacking, armor math and DoT resistance.
/// </summary>
public static class StatusEffects
{
    /// <summary>
    /// Apply and ApplyMark return without adding once the buffer holds this many entries, but they
    /// still update entries that already exist.
    /// </summary>
    public const int MaxActiveEffectsPerUnit = 8;

    public const float MinMoveSpeedMultiplier = 0.4f;

    public const float PoisonShieldFactor = 0.4f;

    /// <summary>True for the damage-over-time types.</summary>
    public static bool IsDamageOverTime(StatusEffectType type)
    {
        // Only these three types count as damage over time. They always taper in IsTaperingStack
        // and take TierDotCeiling in TierCeiling.
        return type == StatusEffectType.Poison
            || type == StatusEffectType.Derez
            || type == StatusEffectType.DamageOverTime;
    }

    public const float BleedShieldFactor = 0.4f;

    public const float StaticHealthFactor = 0.4f;

    public const float BurnFactor = 0.65f;

    public const float DerezHealthFactor = 0.4f;

    /// <summary>Window after root or disarm ends in which reapplication is half as long.</summary>
    public const float RecoveryWindow = 0.25f;

    /// <summary>Duration multiplier applied while a recovery marker is alive.</summary>
    public const float RecoveryDurationFactor = 0.5f;

    /// <summary>Hard cap on summed DoT damage-per-second resistance.</summary>
    public const float DotResistLimit = 0.8f;

    /// <summary>Resistance below this total passes through linearly.</summary>
    public const float DotResistFullUntil = 0.5f;

    /// <summary>
    /// Tier 3 and above gives 8 and tier 2 gives 5. Any other tier, including 0 or a negative
    /// value, gives 3.
    /// </summary>
    public static float TierDotCeiling(int tier)
    {
        return tier >= 3 ? 8f : tier == 2 ? 5f : 3f;
    }

    /// <summary>
    /// ArmorAdd steps 2/4/6 and every other non-DoT type steps 0.1/0.2/0.3 on the same tier rule.
    /// For example, AttackSpeedPct at tier 2 gives 0.2.
    /// </summary>
    public static float TierCeiling(StatusEffectType type, int tier)
    {
        if (IsDamageOverTime(type))
        {
            return TierDotCeiling(tier);
        }

        if (type == StatusEffectType.ArmorAdd)
        {
            return tier >= 3 ? 6f : tier == 2 ? 4f : 2f;
        }

        return tier >= 3 ? 0.3f : tier == 2 ? 0.2f : 0.1f;
    }

    /// <summary>
    /// These stacks taper: each new stack's effect fades out as the total
    /// approaches its cap.
    /// </summary>
    public static bool IsTaperingStack(StatusEffectType type, MagnitudeStackRule rule)
    {
        // DoT types taper under any magnitude rule, but ArmorAdd and AttackSpeedPct taper only
        // when stacking by Increase. Apply uses the taper only when it gets a positive
        // maxMagnitude.
        return IsDamageOverTime(type)
            || (rule == MagnitudeStackRule.Increase
                && (type == StatusEffectType.ArmorAdd || type == StatusEffectType.AttackSpeedPct));
    }

    public static bool IsRecoveryMarker(StatusEffectType type)
    {
        return type == StatusEffectType.RootRecovery || type == StatusEffectType.DisarmRecovery;
    }

    /// <summary>Drop the recovery marker matching a control that just ended.</summary>
    public static void LeaveRecoveryMarker(DynamicBuffer<ActiveStatusEffect> buffer, StatusEffectType ended)
    {
        // Only Rooted and Disarmed map to a marker. Every other type returns without touching the
        // buffer.
        StatusEffectType marker;
        switch (ended)
        {
            case StatusEffectType.Rooted:
                marker = StatusEffectType.RootRecovery;
                break;
            case StatusEffectType.Disarmed:
                marker = StatusEffectType.DisarmRecovery;
                break;
            default:
                return;
        }

        // The marker gets debuff id 0, magnitude 1 and a lifetime of RecoveryWindow. Reset and
        // Overwrite mean a second control ending inside the window restarts the window instead of
        // lengthening it.
        Apply(buffer, marker, 0, fp.FromFloat(1f), fp.FromFloat(RecoveryWindow),
              DurationStackRule.Reset, MagnitudeStackRule.Overwrite);
    }

    static bool HasMarker(DynamicBuffer<ActiveStatusEffect> buffer, StatusEffectType marker)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            // An entry still in the buffer with zero or negative TimeRemaining does not count as a
            // live marker.
            if (buffer[i].Type == marker && buffer[i].TimeRemaining.Raw > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Apply one effect's semantics (cap and per-type stacking) directly to a buffer; ownerPlusOne
    /// names the seat that applied it (PlayerSlot + 1, 0 none).
    /// </summary>
    public static void Apply(
        DynamicBuffer<ActiveStatusEffect> buffer,
        StatusEffectType type,
        int debuffId,
        fp magnitude,
        fp duration,
        DurationStackRule durationRule,
        MagnitudeStackRule magnitudeRule,
        byte payloadUnit = 0,
        fp payloadHealthMult = default,
        fp maxMagnitude = default,
        byte ownerPlusOne = 0)
    {
        // Bleed ignores the caller's rules: it always resets duration and adds magnitude, so
        // repeated bleeds build up without lengthening.
        if (type == StatusEffectType.Bleed)
        {
            durationRule = DurationStackRule.Reset;
            magnitudeRule = MagnitudeStackRule.Increase;
        }

        // Recovery window: reapplying root/disarm right after one ended is cut
        // to half duration.
        if (type == StatusEffectType.Rooted && HasMarker(buffer, StatusEffectType.RootRecovery)
            && !IsRooted(buffer))
        {
            // The halving applies only when the unit is not rooted right now, so refreshing an
            // active root keeps its full duration. A 2-second root inside the window becomes 1
            // second, and that halved value is what the stacking below stores.
            duration *= fp.FromFloat(RecoveryDurationFactor);
        }
        else if (type == StatusEffectType.Disarmed && HasMarker(buffer, StatusEffectType.DisarmRecovery)
                 && !IsDisarmed(buffer))
        {
            duration *= fp.FromFloat(RecoveryDurationFactor);
        }

        for (int i = 0; i < buffer.Length; i++)
        {
            // Entries match on type and debuff id together, so the same type from two debuff ids
            // takes two entries and two of the eight places.
            if (buffer[i].Type == type && buffer[i].DebuffId == debuffId)
            {
                ActiveStatusEffect existing = buffer[i];
                // Seeded keeps the larger magnitude, the longer remaining time and the larger
                // payload health multiplier, while the payload unit is always the newest. Owner,
                // stacking rules and maxMagnitude are not used on this path.
                if (type == StatusEffectType.Seeded)
                {
                    // Keep the strongest dot and the longest remaining life.
                    if (magnitude > existing.Magnitude)
                    {
                        existing.Magnitude = magnitude;
                    }
                    if (duration > existing.TimeRemaining)
                    {
                        existing.TimeRemaining = duration;
                    }
                    if (payloadHealthMult > existing.PayloadHealthMult)
                    {
                        existing.PayloadHealthMult = payloadHealthMult;
                    }

                    existing.PayloadUnit = payloadUnit;
                    buffer[i] = existing;
                    return;
                }

                // A tapering stack adds the new magnitude scaled by the headroom left under the
                // cap. For example, with a cap of 8, a current value of 6 and an added 4, the
                // headroom is 2 and the stack grows by 4*2/8 = 1 to 7.
                if (IsTaperingStack(type, magnitudeRule) && maxMagnitude.Raw > 0)
                {
                    // The absolute value is used so that a negative stack tapers toward minus the
                    // cap in the same way.
                    fp current = existing.Magnitude.Raw < 0
                        ? fp.zero - existing.Magnitude
                        : existing.Magnitude;
                    fp headroom = maxMagnitude - current;
                    if (headroom.Raw < 0)
                    {
                        // At or past the cap the headroom is zero, so the magnitude stays put
                        // while the duration, payload and owner below are still refreshed.
                        headroom = fp.zero;
                    }

                    existing.Magnitude = existing.Magnitude + magnitude * headroom / maxMagnitude;
                    if (existing.Magnitude > maxMagnitude)
                    {
                        existing.Magnitude = maxMagnitude;
                    }
                    else if (existing.Magnitude < fp.zero - maxMagnitude)
                    {
                        existing.Magnitude = fp.zero - maxMagnitude;
                    }

                    // On the tapering path the duration is always replaced; the Extend rule is not
                    // applied here.
                    existing.TimeRemaining = duration;
                    existing.PayloadUnit = payloadUnit;
                    existing.PayloadHealthMult = payloadHealthMult;
                    existing.OwnerPlusOne = ownerPlusOne;
                    buffer[i] = existing;
                    return;
                }

                // Increase adds to the stored magnitude and any other rule overwrites it. For
                // example, Increase with 3 stored plus 2 gives 5, and Overwrite gives 2.
                existing.Magnitude = magnitudeRule == MagnitudeStackRule.Increase
                    ? existing.Magnitude + magnitude
                    : magnitude;
                // A maxMagnitude of zero, the default, means no clamp. A positive one bounds the
                // result to the range from minus max to plus max.
                if (maxMagnitude.Raw > 0)
                {
                    if (existing.Magnitude > maxMagnitude)
                    {
                        existing.Magnitude = maxMagnitude;
                    }
                    else if (existing.Magnitude < fp.zero - maxMagnitude)
                    {
                        existing.Magnitude = fp.zero - maxMagnitude;
                    }
                }
                // Extend adds time to what remains, so 3 s left plus 2 s gives 5 s. Any other rule
                // sets the remaining time to the new duration.
                existing.TimeRemaining = durationRule == DurationStackRule.Extend
                    ? existing.TimeRemaining + duration
                    : duration;
                existing.PayloadUnit = payloadUnit;
                existing.PayloadHealthMult = payloadHealthMult;
                existing.OwnerPlusOne = ownerPlusOne;
                buffer[i] = existing;
                return;
            }
        }

        // The cap is checked only after no matching entry was found, so a full buffer drops only
        // new entries, and it does so without notice.
        if (buffer.Length >= MaxActiveEffectsPerUnit)
        {
            return;
        }

        // A new entry is clamped to plus or minus max in the same way as a stacked one.
        if (maxMagnitude.Raw > 0)
        {
            if (magnitude > maxMagnitude)
            {
                magnitude = maxMagnitude;
            }
            else if (magnitude < fp.zero - maxMagnitude)
            {
                magnitude = fp.zero - maxMagnitude;
            }
        }

        buffer.Add(new ActiveStatusEffect
        {
            Type = type,
            DebuffId = debuffId,
            Magnitude = magnitude,
            TimeRemaining = duration,
            PayloadUnit = payloadUnit,
            PayloadHealthMult = payloadHealthMult,
            OwnerPlusOne = ownerPlusOne
        });
    }

    /// <summary>
    /// Marked: only the strongest mark is kept; a new mark replaces the current
    /// one only with higher damage. One mark per unit.
    /// </summary>
    public static bool ApplyMark(
        DynamicBuffer<ActiveStatusEffect> buffer,
        fp damage,
        fp expireDamage,
        fp duration,
        byte ownerPlusOne,
        byte unitPlusOne = 0)
    {
        // Any Marked entry matches whatever its debuff id, which keeps at most one mark per unit.
        for (int i = 0; i < buffer.Length; i++)
        {
            if (buffer[i].Type == StatusEffectType.Marked)
            {
                // The new damage must be strictly greater, so an equal mark is rejected and the
                // method returns false.
                if (damage <= buffer[i].Magnitude)
                {
                    return false;
                }

                // On replacement every field is taken from the new mark, even a shorter duration.
                // Aux carries the expire damage and PayloadUnit carries unitPlusOne.
                ActiveStatusEffect replaced = buffer[i];
                replaced.Magnitude = damage;
                replaced.Aux = expireDamage;
                replaced.TimeRemaining = duration;
                replaced.OwnerPlusOne = ownerPlusOne;
                replaced.PayloadUnit = unitPlusOne;
                buffer[i] = replaced;
                return true;
            }
        }

        // The method returns true only when a mark was placed or replaced, and false when it was
        // rejected or the buffer was full.
        if (buffer.Length >= MaxActiveEffectsPerUnit)
        {
            return false;
        }

        buffer.Add(new ActiveStatusEffect
        {
            Type = StatusEffectType.Marked,
            Magnitude = damage,
            Aux = expireDamage,
            TimeRemaining = duration,
            OwnerPlusOne = ownerPlusOne,
            PayloadUnit = unitPlusOne
        });
        return true;
    }

    /// <summary>True while a Grounded effect with positive magnitude is present.</summary>
    public static bool IsGrounded(DynamicBuffer<ActiveStatusEffect> buffer)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            // Only magnitude is checked here, not TimeRemaining, unlike HasMarker and HasEffect.
            if (buffer[i].Type == StatusEffectType.Grounded && buffer[i].Magnitude.Raw > 0)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsGrounded(Entity target, ref BufferLookup<ActiveStatusEffect> statusLookup)
    {
        // An entity without the buffer reads as not grounded.
        return statusLookup.HasBuffer(target) && IsGrounded(statusLookup[target]);
    }

    public static bool IsRooted(DynamicBuffer<ActiveStatusEffect> buffer)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            // Apply relies on this check to decide whether a new root is a refresh or a
            // reapplication inside the recovery window.
            if (buffer[i].Type == StatusEffectType.Rooted && buffer[i].Magnitude.Raw > 0)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsRooted(Entity target, ref BufferLookup<ActiveStatusEffect> statusLookup)
    {
        return statusLookup.HasBuffer(target) && IsRooted(statusLookup[target]);
    }

    /// <summary>
    /// True if the target already carries a live effect with this debuff id
    /// and one of the application's types.
    /// </summary>
    public static bool HasEffect(
        Entity target,
        StatusEffectApplication effect,
        ref BufferLookup<ActiveStatusEffect> statusLookup)
    {
        if (!statusLookup.HasBuffer(target))
        {
            return false;
        }

        DynamicBuffer<ActiveStatusEffect> buffer = statusLookup[target];
        for (int i = 0; i < buffer.Length; i++)
        {
            // Entries from other debuff ids and entries with no remaining time are skipped.
            if (buffer[i].DebuffId != effect.DebuffId || buffer[i].TimeRemaining.Raw <= 0)
            {
                continue;
            }

            // Slots set to None are ignored, so an empty slot never matches a buffer entry of type
            // None.
            if ((effect.Type1 != StatusEffectType.None && buffer[i].Type == effect.Type1)
                || (effect.Type2 != StatusEffectType.None && buffer[i].Type == effect.Type2))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True if re-applying the effect can actually grow the stack.</summary>
    public static bool IsStackable(StatusEffectApplication effect)
    {
        // This reads only the application's own rules, so an application that overwrites both
        // magnitude and duration counts as not stackable.
        return effect.MagnitudeStacking == MagnitudeStackRule.Increase
               || effect.DurationStacking == DurationStackRule.Extend;
    }

    public static bool IsDisarmed(DynamicBuffer<ActiveStatusEffect> buffer)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            if (buffer[i].Type == StatusEffectType.Disarmed && buffer[i].Magnitude.Raw > 0)
            {
                return true;
            }
        }

        return false;
    }

    public static bool IsDisarmed(Entity target, ref BufferLookup<ActiveStatusEffect> statusLookup)
    {
        return statusLookup.HasBuffer(target) && IsDisarmed(statusLookup[target]);
    }

    /// <summary>Base armor plus all ArmorAdd effects, never below zero.</summary>
    public static fp EffectiveArmor(fp baseArmor, DynamicBuffer<ActiveStatusEffect> buffer)
    {
        // All ArmorAdd entries are summed whatever their debuff id or remaining time, so negative
        // ones lower the armor. For example, base 3 with a -5 entry gives 0, not -2.
        fp armor = baseArmor + Sum(buffer, StatusEffectType.ArmorAdd);
        return armor < fp.zero ? fp.zero : armor;
    }

    public static fp EffectiveArmor(
        Entity target,
        fp baseArmor,
        ref BufferLookup<ActiveStatusEffect> statusLookup)
    {
        // Without a buffer, the base armor is returned as is, without the zero floor.
        return statusLookup.HasBuffer(target) ? EffectiveArmor(baseArmor, statusLookup[target]) : baseArmor;
    }

    /// <summary>
    /// e^(-x) of a fixed-point value, as a factor in [0, 1]: 1 for x &lt;= 0, 0 from 12 up.
    /// x/8 -> 5-term Taylor of e^(-x/8), squared three times.
    /// </summary>
    public static fp ExpNeg(fp x)
    {
        // Zero or negative input returns 1, which is also the value of e^0.
        if (x.Raw <= 0)
        {
            return fp.FromFloat(1f);
        }

        // From 12 upward the result is zero, since the true value is already far below 0.00001.
        if (x >= fp.FromFloat(12f))
        {
            return fp.zero;
        }

        // e^(-x) = (e^(-x/8))^8, and dividing by 8 keeps r below 1.5, where five series terms stay
        // close. Three squarings then raise q to the eighth power. For example, x = 4 gives r =
        // 0.5 and q ≈ 0.60651, and q^8 ≈ 0.0183 against e^-4 ≈ 0.0183.
        fp r = x / fp.FromFloat(8f);
        fp p = fp.FromFloat(1f);
        fp r2 = r * r;
        fp r3 = r2 * r;
        fp r4 = r3 * r;
        fp r5 = r4 * r;
        fp q = p - r + r2 / fp.FromFloat(2f) - r3 / fp.FromFloat(6f)
              + r4 / fp.FromFloat(24f) - r5 / fp.FromFloat(120f);
        fp q2 = q * q;
        fp q4 = q2 * q2;
        return q4 * q4;
    }

    /// <summary>
    /// DoT resistance from a unit's DotResistPct stacks: up to DotResistFullUntil the sum
    /// applies directly; past it the total approaches DotResistLimit exponentially.
    /// </summary>
    public static fp DotResist(DynamicBuffer<ActiveStatusEffect> buffer)
    {
        // All DotResistPct entries are summed whatever their debuff id or remaining time.
        fp total = Sum(buffer, StatusEffectType.DotResistPct);
        fp threshold = fp.FromFloat(DotResistFullUntil);
        if (total <= threshold)
        {
            // A negative sum is read as no resistance.
            return total.Raw > 0 ? total : fp.zero;
        }

        // Past the threshold, the excess is scaled by the 0.3 span and decays toward the cap, with
        // slope 1 at the threshold so the curve joins the linear part smoothly. For example, a
        // total of 0.8 gives an excess of 0.3, a ratio of 1 and ExpNeg ≈ 0.368, so the result is
        // 0.8 - 0.3*0.368 ≈ 0.69. Because ExpNeg cuts to zero at 12, any total of 4.1 or more
        // returns exactly 0.8.
        fp cap = fp.FromFloat(DotResistLimit);
        fp span = cap - threshold;
        return cap - span * ExpNeg((total - threshold) / span);
    }

    public static fp Sum(DynamicBuffer<ActiveStatusEffect> buffer, StatusEffectType type)
    {
        fp total = fp.zero;
        for (int i = 0; i < buffer.Length; i++)
        {
            // Only the type is matched; debuff id, owner and remaining time are all ignored.
            if (buffer[i].Type == type)
            {
                total += buffer[i].Magnitude;
            }
        }

        return total;
    }

    /// <summary>
    /// Apply both type slots of an application to the buffer, as applied by seat ownerPlusOne and
    /// unit type unitPlusOne (both one-based, 0 none); a Seeded slot keeps the seed's payload unit.
    /// </summary>
    public static void ApplyApplication(
        DynamicBuffer<ActiveStatusEffect> buffer,
        StatusEffectApplication effect,
        byte ownerPlusOne = 0,
        byte unitPlusOne = 0)
    {
        // Both slots share the debuff id, duration, stacking rules and payload health multiplier,
        // and each slot uses its own magnitude and max. Type1 goes first, so with one free place
        // left it is Type2's new entry that is dropped.
        if (effect.Type1 != StatusEffectType.None)
        {
            Apply(
                buffer,
                effect.Type1,
                effect.DebuffId,
                effect.Magnitude1,
                effect.Duration,
                effect.DurationStacking,
                effect.MagnitudeStacking,
                effect.Type1 == StatusEffectType.Seeded ? effect.PayloadUnit : unitPlusOne,
                effect.PayloadHealthMult,
                effect.MaxMagnitude,
                ownerPlusOne);
        }

        if (effect.Type2 != StatusEffectType.None)
        {
            Apply(
                buffer,
                effect.Type2,
                effect.DebuffId,
                effect.Magnitude2,
                effect.Duration,
                effect.DurationStacking,
                effect.MagnitudeStacking,
                effect.Type2 == StatusEffectType.Seeded ? effect.PayloadUnit : unitPlusOne,
                effect.PayloadHealthMult,
                effect.MaxMagnitude2,
                ownerPlusOne);
        }
    }

    /// <summary>
    /// Merge b's type slots into a: matching types are summed when sumSameType
    /// is set, otherwise a new type fills a's free second slot.
    /// </summary>
    public static StatusEffectApplication Merge(
        StatusEffectApplication a, StatusEffectApplication b, bool sumSameType = false)
    {
        // When a has no first type, b is returned whole, including its duration, debuff id and
        // stacking rules.
        if (a.Type1 == StatusEffectType.None)
        {
            return b;
        }

        // Otherwise only b's type slots are merged, and every other field keeps a's value.
        for (int i = 0; i < 2; i++)
        {
            StatusEffectType bType = i == 0 ? b.Type1 : b.Type2;
            fp bMagnitude = i == 0 ? b.Magnitude1 : b.Magnitude2;
            if (bType == StatusEffectType.None)
            {
                continue;
            }

            // Summing keeps a's existing max for that slot. Without sumSameType, a type equal to
            // one of a's falls through to the free-slot branch.
            if (sumSameType && a.Type1 == bType)
            {
                a.Magnitude1 += bMagnitude;
            }
            else if (sumSameType && a.Type2 == bType)
            {
                a.Magnitude2 += bMagnitude;
            }
            else if (a.Type2 == StatusEffectType.None)
            {
                // Slot 2 takes b's type, magnitude and the max from the matching b slot. Once slot
                // 2 is filled, any further b type that is not summed is dropped.
                a.Type2 = bType;
                a.Magnitude2 = bMagnitude;
                a.MaxMagnitude2 = i == 0 ? b.MaxMagnitude : b.MaxMagnitude2;
            }
        }

        return a;
    }

}
