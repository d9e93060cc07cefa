/*
 * Creates one entity holding DisconnectedPlayers with an empty Mask; each update does nothing.
 */
using Unity.Collections;
using Unity.Entities;

public struct DisconnectStateSystem : ISystem
{
    public void OnCreate(ref SystemState state)
    {
        var e = state.EntityManager.CreateEntity();
        state.EntityManager.AddComponentData(e, new DisconnectedPlayers { Mask = 0 });
    }

    public void OnUpdate(ref SystemState state)
    {
    }
}
