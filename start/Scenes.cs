// The scenes of the game, composed in code the way their scene files would be: GameObjects with
// the game's MonoBehaviours, serialized fields wired, authoring components baked into the default world.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

/// <summary>Registers and composes the scenes Game, Server and Prototype.</summary>
public static class Scenes
{
    /// <summary>Registers every scene with the stand-in's SceneManager (build order: Game, Server, Prototype).</summary>
    public static void RegisterAll()
    {
        EngineHost.RegisterScene("Game", ComposeGame);
        EngineHost.RegisterScene("Server", ComposeServer);
        EngineHost.RegisterScene("Prototype", ComposePrototype);
    }

    /// <summary>The Game scene: menus and matches.</summary>
    public static void ComposeGame()
    {
    }

    /// <summary>The Server scene: the dedicated directory server.</summary>
    public static void ComposeServer()
    {
    }

    /// <summary>
    /// The Prototype scene: the older GameObject prototype. Two bases on layers TeamA and TeamB, a
    /// spawner per team whose unit prefab carries the unit scripts and a collider, the flow-field
    /// manager between them, the game manager with its spawners, and the ECS test entities.
    /// </summary>
    public static void ComposePrototype()
    {
        var baseA = PrototypeBase(TeamID.A, new Vector3(16.5f, 1f, 20.5f));
        var baseB = PrototypeBase(TeamID.B, new Vector3(23.5f, 1f, 20.5f));

        var flow = new GameObject("FlowFieldManager").AddComponent<FlowFieldManager>();
        Set(flow, "baseATransform", baseA.transform);
        Set(flow, "baseBTransform", baseB.transform);

        var unit = new GameObject("Unit");
        unit.AddComponent<BoxCollider>();
        unit.AddComponent<Health>();
        unit.AddComponent<UnitMover>();
        EngineHost.MakeAsset(unit);

        // Team A's spawner is a little quicker, so a match has a winner.
        var spawners = new[]
        {
            PrototypeSpawner(TeamID.A, new Vector3(17.5f, 1f, 20.5f), Vector3.right, unit, 1.5f),
            PrototypeSpawner(TeamID.B, new Vector3(22.5f, 1f, 20.5f), Vector3.left, unit, 2f),
        };
        Set(new GameObject("GameManager").AddComponent<GameManager>(), "spawners", spawners);

        new GameObject("EcsBootstrap").AddComponent<EcsBootstrap>();
        var mover = new GameObject("VelocityTest");
        mover.transform.position = new Vector3(15f, 1f, 25f);
        mover.AddComponent<VelocityAuthoring>();
        Unity.Entities.SceneBaking.Bake(Unity.Entities.World.DefaultGameObjectInjectionWorld, new[] { mover });
    }

    private static GameObject PrototypeBase(TeamID team, Vector3 position)
    {
        var go = new GameObject("Base" + team);
        go.transform.position = position;
        go.layer = LayerMask.NameToLayer(team == TeamID.A ? "TeamA" : "TeamB");
        go.AddComponent<Team>().Id = team;
        go.AddComponent<Base>();
        Set(go.AddComponent<Health>(), "maxHealth", 20f);
        go.AddComponent<BoxCollider>();
        return go;
    }

    private static Spawner PrototypeSpawner(TeamID team, Vector3 position, Vector3 facing, GameObject unit, float interval)
    {
        var spawner = new GameObject("Spawner" + team).AddComponent<Spawner>();
        spawner.transform.position = position;
        Set(spawner, "unitPrefab", unit);
        Set(spawner, "teamID", team);
        Set(spawner, "facingDirection", facing);
        Set(spawner, "spawnInterval", interval);
        return spawner;
    }

    /// <summary>Sets a serialized field, as a scene file does.</summary>
    private static void Set(object target, string field, object value)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                info.SetValue(target, value);
                return;
            }
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }
}
