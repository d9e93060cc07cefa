/*
 * Runs the GameObject prototype scene until a win is logged. It then checks that damage was
 * reported, team A won, every Spawner was disabled, and the first entity with Velocity and
 * LocalTransform moved toward larger x.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using Xunit;

/// <summary>The older GameObject prototype (-scene Prototype).</summary>
public class PrototypeTests
{
    [Fact]
    public void UnitsMarchFightAndABaseFalls()
    {
        using var run = new Harness("Prototype", 0.05f);
        var mover = World.DefaultGameObjectInjectionWorld.EntityManager
            .CreateEntityQuery(typeof(Velocity), typeof(LocalTransform));
        // The first entity's x is read before stepping, and the same query index is compared after
        // the match ends.
        float startX = mover.ToComponentDataArray<LocalTransform>(Allocator.Temp)[0].Position.x;

        Assert.True(run.StepUntil(() => run.Logged("wins!"), 20000));

        Assert.Contains(run.Log, l => l.Contains("took") && l.Contains("damage"));
        Assert.Contains(run.Log, l => l.StartsWith("Team A wins!"));
        foreach (var spawner in Object.FindObjectsByType<Spawner>(FindObjectsSortMode.None))
        {
            Assert.False(spawner.enabled);
        }
        Assert.True(mover.ToComponentDataArray<LocalTransform>(Allocator.Temp)[0].Position.x > startX);
    }
}
