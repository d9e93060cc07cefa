/*
 * Creates one entity in the default world at startup, with a LocalTransform at (15, 1, 20) and a
 * Velocity of (1, 0, 0).
 */
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;

public class EcsBootstrap : MonoBehaviour
{
    void Start()
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;

        Entity e = em.CreateEntity();
        // FromPosition leaves rotation at identity and scale at 1.
        em.AddComponentData(e, LocalTransform.FromPosition(new float3(15, 1, 20)));
        em.AddComponentData(e, new Velocity { Value = new float3(1, 0, 0) });
    }
}
