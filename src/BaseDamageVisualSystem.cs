/*
 * Shows on each base only the damage model whose stage matches the base's current health stage, by
 * setting that model to its ActiveScale and every other model to scale zero, before transform
 * systems run.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(TransformSystemGroup))]
public partial class BaseDamageVisualSystem : SystemBase
{
    protected override void OnUpdate()
    {
        if (Application.isBatchMode || Camera.main == null) return;

        foreach (var (model, transform, parent) in
                 SystemAPI.Query<RefRO<BaseDamageModel>, RefRW<LocalTransform>, RefRO<Parent>>())
        {
            var baseE = parent.ValueRO.Value;
            // Models whose parent has no UnitHealth keep their current scale.
            if (!HasComponent<UnitHealth>(baseE)) continue;

            var h = GetComponent<UnitHealth>(baseE);
            int stage = BaseDamage.StageOf(h.Current.ToFloat(), h.Max.ToFloat());
            // For a base with three models and a computed stage of 1, only the stage-1 model is
            // visible.
            float target = (model.ValueRO.Stage == stage) ? model.ValueRO.ActiveScale : 0f;
            if (transform.ValueRO.Scale != target) transform.ValueRW.Scale = target;   // happy path 가드
        }
    }
}
