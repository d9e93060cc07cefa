using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

/// <summary>
/// Marches every living unit toward its team's current objective (ObjectiveProgress), one fixed
/// step at a time, in fp so every peer moves it the same way.
///
///   - Ground units follow the baked FlowFieldSingleton (team A the field toward base B, team B
///     the field toward base A) and walk straight at the objective once within its
///     HomeInDistanceX, where the field gives no direction, or when no field is baked. Air units
///     fly straight at it.
///   - Speed is MoveSpeed, or the team's shared FormationSpeed while a held unit has not been
///     released (it is released once it engages or takes damage), scaled by MoveSpeedPct effects.
///     Rooted units stand still; units in a forced move (Airborne, or ForcedMove time left) are
///     moved by ForcedMoveSystem instead.
///   - A unit stops while CombatState says it is in attack range.
///   - Writes SimPosition, SimVelocity and LocalTransform (x/z from the sim, height kept, facing
///     the way it walks).
///
/// Runs after the objective, ability and forced-move systems and before UnitCollisionSystem and
/// TugOfWarSystem (their attributes order it).
/// </summary>
[UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
[BurstCompile]
public partial struct FlowFieldMovementSystem : ISystem
{
    public void OnUpdate(ref SystemState state)
    {
        if (SystemAPI.TryGetSingleton(out MatchState match) && match.MatchOver) return;

        fp dt = SimulationConstants.FixedDeltaTime;
        fp one = fp.FromFloat(1f);

        // Each team's goal: its current objective, else the enemy main base.
        Entity goalA = Entity.Null, goalB = Entity.Null;
        if (SystemAPI.TryGetSingleton(out ObjectiveProgress progress) && progress.Initialized)
        {
            goalA = progress.CurrentForTeamA;
            goalB = progress.CurrentForTeamB;
        }
        var positionLookup = SystemAPI.GetComponentLookup<SimPosition>(true);
        var objectiveLookup = SystemAPI.GetComponentLookup<Objective>(true);
        if (goalA == Entity.Null || !positionLookup.HasComponent(goalA)) goalA = FindMainBase(ref state, TeamID.B);
        if (goalB == Entity.Null || !positionLookup.HasComponent(goalB)) goalB = FindMainBase(ref state, TeamID.A);

        bool haveField = SystemAPI.TryGetSingleton(out FlowFieldSingleton field) && field.Blob.IsCreated;

        var combatLookup = SystemAPI.GetComponentLookup<CombatState>(true);
        var formationLookup = SystemAPI.GetComponentLookup<FormationSpeed>();
        var flightLookup = SystemAPI.GetComponentLookup<UnitFlight>(true);
        var forcedLookup = SystemAPI.GetComponentLookup<ForcedMove>(true);
        var velocityLookup = SystemAPI.GetComponentLookup<SimVelocity>();
        var effectLookup = SystemAPI.GetBufferLookup<ActiveStatusEffect>(true);

        foreach (var (position, transform, moveSpeed, team, health, entity) in
                 SystemAPI.Query<RefRW<SimPosition>, RefRW<LocalTransform>, RefRO<MoveSpeed>, RefRO<UnitTeam>, RefRO<UnitHealth>>()
                     .WithNone<Objective, Airborne>()
                     .WithEntityAccess())
        {
            if (health.ValueRO.IsDead) continue;
            if (forcedLookup.HasComponent(entity) && forcedLookup[entity].Remaining.Raw > 0) continue;

            bool inRange = combatLookup.HasComponent(entity) && combatLookup[entity].InAttackRange;
            fp speed = fp.FromFloat(moveSpeed.ValueRO.Value);
            if (formationLookup.HasComponent(entity))
            {
                FormationSpeed formation = formationLookup[entity];
                if (!formation.Released)
                {
                    // LastHealth is the unit's health (with shields) when it joined the march; any
                    // loss, or reaching the fight, lets it go at its own pace.
                    fp now = health.ValueRO.Current + health.ValueRO.ShieldCurrent;
                    if (formation.LastHealth.Raw == 0) formation.LastHealth = now;
                    else if (now < formation.LastHealth || inRange) formation.Released = true;
                    formationLookup[entity] = formation;
                    if (!formation.Released && formation.Speed.Raw > 0) speed = formation.Speed;
                }
            }

            bool rooted = false;
            if (effectLookup.HasBuffer(entity))
            {
                DynamicBuffer<ActiveStatusEffect> effects = effectLookup[entity];
                rooted = StatusEffects.IsRooted(effects);
                fp pct = StatusEffects.Sum(effects, StatusEffectType.MoveSpeedPct);
                if (pct.Raw != 0) speed = speed * (one + pct);
            }

            fp2 pos = position.ValueRO.Value;
            fp2 velocity = fp2.zero;
            Entity goal = team.ValueRO.Id == TeamID.A ? goalA : goalB;
            bool flying = flightLookup.HasComponent(entity) && flightLookup[entity].IsFlying;

            if (!inRange && !rooted && speed.Raw > 0)
            {
                fp step = speed * dt;
                fp2 direction = fp2.zero;
                bool haveGoal = goal != Entity.Null && positionLookup.HasComponent(goal);
                fp2 goalPos = haveGoal ? positionLookup[goal].Value : fp2.zero;
                if (step.Raw > 0)
                {
                    fp homeIn = haveGoal && objectiveLookup.HasComponent(goal)
                        ? fp.FromFloat(objectiveLookup[goal].HomeInDistanceX) : fp.zero;
                    bool straight = flying || !haveField
                        || (haveGoal && fp.Abs(goalPos.x - pos.x) <= homeIn);
                    if (!straight)
                    {
                        direction = SampleField(field, team.ValueRO.Id, pos);
                    }
                    // The field gives nothing at its goal column or off a blocked cell: head
                    // straight for the objective there.
                    if (direction == fp2.zero && haveGoal)
                    {
                        direction = fp2.Normalize(goalPos - pos);
                    }
                    velocity = direction * speed;
                    pos += direction * step;
                }
            }

            position.ValueRW.Value = pos;
            if (velocityLookup.HasComponent(entity)) velocityLookup[entity] = new SimVelocity { Value = velocity };

            LocalTransform local = transform.ValueRO;
            float2 at = pos.ToFloat2();
            local.Position = new float3(at.x, local.Position.y, at.y);
            if (velocity != fp2.zero)
            {
                float2 facing = velocity.ToFloat2();
                local.Rotation = quaternion.LookRotationSafe(new float3(facing.x, 0f, facing.y), math.up());
            }
            transform.ValueRW = local;
        }
    }

    /// <summary>
    /// The flow direction at <paramref name="position"/> for a unit of <paramref name="team"/>:
    /// team A follows the field toward base B and team B the one toward base A. Positions off the
    /// grid use its nearest edge cell.
    /// </summary>
    private static fp2 SampleField(FlowFieldSingleton field, TeamID team, fp2 position)
    {
        ref FlowFieldBlob blob = ref field.Blob.Value;
        if (blob.GridWidth <= 0 || blob.GridHeight <= 0 || blob.CellSize <= 0f) return fp2.zero;
        fp2 origin = fp2.FromFloat2(blob.Origin);
        fp cell = fp.FromFloat(blob.CellSize);
        int x = math.clamp(fp.FloorToInt((position.x - origin.x) / cell), 0, blob.GridWidth - 1);
        int z = math.clamp(fp.FloorToInt((position.y - origin.y) / cell), 0, blob.GridHeight - 1);
        int index = x + z * blob.GridWidth;
        float2 flow = team == TeamID.A ? blob.FlowTowardB[index] : blob.FlowTowardA[index];
        return fp2.FromFloat2(flow);
    }

    /// <summary>The team's main base, or Entity.Null.</summary>
    private Entity FindMainBase(ref SystemState state, TeamID team)
    {
        foreach (var (objective, unitTeam, entity) in
                 SystemAPI.Query<RefRO<Objective>, RefRO<UnitTeam>>().WithAll<BaseTag, SimPosition>().WithEntityAccess())
        {
            if (objective.ValueRO.IsMainBase && unitTeam.ValueRO.Id == team) return entity;
        }
        return Entity.Null;
    }
}
