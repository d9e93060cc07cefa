using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

// The Spotter's mark, and the Marksman's pop: a spotter's hit opens a Mark on the target when its interval allows;
// any Marksman hit pops it (the Marked status out of the list, its owner's payload dealt as mark-pop damage).
// No mark on the target, no pop.
public static class MarkAndPop
{
    // Pop a mark on target, if it carries one: its owner's stored payload is dealt at once, and the mark goes.
    public static void Pop(Entity target,
        ref BufferLookup<ActiveStatusEffect> statusLookup,
        ref ComponentLookup<UnitHealth> healthLookup)
    {
        // A target without statuses or health can neither hold nor pay a mark.
        if (!statusLookup.HasBuffer(target) || !healthLookup.HasComponent(target)) return;
        DynamicBuffer<ActiveStatusEffect> effects = statusLookup[target];
        for (int i = 0; i < effects.Length; i++)
        {
            if (effects[i].Type != StatusEffectType.Marked) continue;
            ActiveStatusEffect mark = effects[i];
            // The mark is removed even when the target is already dead, so it can never pop twice.
            effects.RemoveAtSwapBack(i);
            UnitHealth h = healthLookup[target];
            if (h.IsDead) break;
            // Dealt once with no armor as category 4, credited to the mark's owner and payload
            // unit.
            CombatDamage.Apply(ref h, mark.Magnitude, 1, fp.zero, mark.OwnerPlusOne, cat: 4, byUnitPlusOne: mark.PayloadUnit);
            // Sets IsDead when health reaches zero, because Apply itself never does.
            if (h.Current <= fp.zero) h.IsDead = true;
            healthLookup[target] = h;
            // Only the first mark found pops on each call.
            break;
        }
    }

    // One shot lands: a popper pops any mark on the target, and a source off its interval opens a new mark.
    // Returns true when a mark was opened; holdCooldown leaves the source's interval unarmed.
    public static bool OnHit(Entity attacker, Entity target, ref MarkLookups marks,
        ref BufferLookup<ActiveStatusEffect> statusLookup,
        ref ComponentLookup<UnitHealth> healthLookup,
        ref ComponentLookup<UnitDefense> defenseLookup,
        bool holdCooldown = false)
    {
        bool popper = marks.Popper.HasComponent(attacker);
        bool source = marks.Source.HasComponent(attacker);
        if (!popper && !source) return false;

        if (!statusLookup.HasBuffer(target) || !healthLookup.HasComponent(target)) return false;

        DynamicBuffer<ActiveStatusEffect> effects = statusLookup[target];

        // Popping comes before opening, so a unit that both pops and marks removes the old mark
        // before placing a new one.
        if (popper) Pop(target, ref statusLookup, ref healthLookup);

        if (source)
        {
            MarkSource s = marks.Source[attacker];
            // The interval is still running, so no new mark is opened.
            if (s.Cooldown.Raw > 0) return false;
            // The open names the shooter (slot, unit type) for the damage ledger.
            byte openerSlot = marks.Owner.HasComponent(attacker) ? (byte)(marks.Owner[attacker].Slot + 1) : (byte)0;
            byte openerType = marks.UnitType.HasComponent(attacker) ? (byte)(marks.UnitType[attacker].Value + 1) : (byte)0;
            if (StatusEffects.ApplyMark(effects, s.Damage, s.ExpireDamage, s.Duration, openerSlot, openerType))
            {
                // With holdCooldown the caller is expected to arm the interval later through
                // StartMarkWait.
                if (!holdCooldown)
                {
                    s.Cooldown = s.Interval;
                    marks.Source[attacker] = s;
                }
                return true;
            }
        }
        return false;
    }

    // Re-arms the source's interval to its full length, so the wait for the next mark starts over.
    public static void StartMarkWait(Entity attacker, ref MarkLookups marks)
    {
        if (!marks.Source.HasComponent(attacker)) return;
        MarkSource s = marks.Source[attacker];
        s.Cooldown = s.Interval;
        marks.Source[attacker] = s;
    }
}
