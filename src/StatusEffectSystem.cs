[Unity.Entities.UpdateInGroupAttribute(typeof(Unity.Entities.FixedStepSimulationSystemGroup))]
[Unity.Entities.UpdateAfterAttribute(typeof(CombatSystem))]
[Unity.Burst.BurstCompileAttribute]
public struct StatusEffectSystem : Unity.Entities.ISystem {
    /// <summary>
    /// Maps one effect to a display category by type and sign of Magnitude.Raw: 0 none, 1 slow, 2
    /// root, 3 disarm, 4 armor loss, 5 weakening, 6 beneficial.
    /// </summary>
    private static int UnitEffectKind(ActiveStatusEffect e) {
        // Only signed types use this; Rooted, Disarmed and the beneficial group treat zero or
        // negative as none.
        bool isNegative = e.Magnitude.Raw < 0;
        switch (e.Type) {
        case StatusEffectType.MoveSpeedPct:
            if (e.Magnitude.Raw != 0) {
                if (!isNegative) {
                    return 6;
                }
                return 1;
            }
            return 0;
        case StatusEffectType.Rooted:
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
        // Any of these three stats reduced counts as weakening, e.g. Raw -10 gives 5.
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
            if (e.Magnitude.Raw <= 0) {
                return 0;
            }
            return 6;
        // Unlisted types never show a category.
        default:
            return 0;
        }
    }
}
