// The scenes of the game, composed in code the way their scene files would be: GameObjects with
// the game's MonoBehaviours, serialized fields wired, authoring components baked into the default world.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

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

    /// <summary>
    /// The Game scene: menus and matches. The camera rig, the HUD panel, the network objects and
    /// the match's MonoBehaviours; then the board, baked into the default world: the unit catalog,
    /// the flow field across the map, each team's main base and mini-base, team zone, spawn strip
    /// and three player rows of build, tier and economy zones, the economy and the marker prefab.
    /// The map is centred on the origin (MatchConfig.MapCenter): team A to the west, B to the east.
    /// </summary>
    public static void ComposeGame()
    {
        Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");

        var cameraObject = new GameObject("Main Camera");
        cameraObject.transform.position = new Vector3(0f, 38f, -30f);
        cameraObject.transform.rotation = Quaternion.Euler(52f, 0f, 0f);
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        cameraObject.AddComponent<RtsCameraController>();

        var minimapCamera = new GameObject("MinimapCamera").AddComponent<Camera>();
        var minimap = new GameObject("Minimap").AddComponent<MinimapController>();
        Set(minimap, "minimapCamera", minimapCamera);
        Set(minimap, "minimapRenderTexture", new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32));

        new GameObject("HUD").AddComponent<PanelRenderer>();

        // The online lobby wakes before the network objects: a -directory= launch calls it from NetworkRoleBootstrap.Awake.
        var onlineLobby = new GameObject("OnlineLobby").AddComponent<OnlineLobbyController>();
        var network = new GameObject("Network");
        var server = network.AddComponent<LockstepServer>();
        var client = network.AddComponent<LockstepClient>();
        var bootstrap = network.AddComponent<NetworkRoleBootstrap>();
        Set(bootstrap, "lockstepServer", server);
        Set(bootstrap, "lockstepClient", client);
        Set(onlineLobby, "lockstepClient", client);

        new GameObject("MatchEndUI").AddComponent<MatchEndUI>();
        new GameObject("PlayerCommandInput").AddComponent<PlayerCommandInput>();
        Set(new GameObject("ZoneGrid").AddComponent<ZoneGridRenderer>(), "unlitShader", unlit);
        new GameObject("SkylineRing").AddComponent<SkylineRing>();

        var board = new List<GameObject>();
        var catalog = new GameObject("UnitCatalog").AddComponent<UnitCatalogAuthoring>();
        catalog.units = new UnitCatalogAuthoring.UnitEntry[0];
        board.Add(catalog.gameObject);
        Set(Add<FlyingBeaconConfigAuthoring>(board, "FlyingBeaconConfig", Vector3.zero), "unlitShader", unlit);
        Add<PlayerEconomyAuthoring>(board, "Economy", Vector3.zero);

        var markers = Add<MarkerPrefabAuthoring>(board, "MarkerPrefab", Vector3.zero);
        markers.markerPrefab = Asset("Marker");
        markers.unitPrefab = Asset("MarkerUnit");

        var mainA = GameBase(board, TeamID.A, true, new Vector3(-14f, 0f, 0f), null);
        var mainB = GameBase(board, TeamID.B, true, new Vector3(14f, 0f, 0f), null);
        var miniA = GameBase(board, TeamID.A, false, new Vector3(-8f, 0f, 0f), mainA);
        var miniB = GameBase(board, TeamID.B, false, new Vector3(8f, 0f, 0f), mainB);

        var flow = Add<FlowFieldAuthoring>(board, "FlowField", Vector3.zero);
        flow.originWorldPos = new Vector2(-26f, -8f);
        flow.gridWidth = 52;
        flow.gridHeight = 16;
        flow.baseATransform = mainA.transform;
        flow.baseBTransform = mainB.transform;

        GameTeam(board, TeamID.A, -30f, miniB);
        GameTeam(board, TeamID.B, 30f, miniA);

        Unity.Entities.SceneBaking.Bake(Unity.Entities.World.DefaultGameObjectInjectionWorld, board);
    }

    /// <summary>A main base or a mini-base, with shields; the mini-base's next objective is its team's main base.</summary>
    private static BaseAuthoring GameBase(List<GameObject> board, TeamID team, bool main, Vector3 position, BaseAuthoring next)
    {
        var b = Add<BaseAuthoring>(board, (main ? "MainBase" : "MiniBase") + team, position);
        b.team = team;
        b.isMainBase = main;
        b.nextObjective = next;
        if (!main)
        {
            b.maxHealth = 1000f;
        }
        // Shields a quarter of the health, refilled in 25 seconds once the base is left alone for its delay.
        b.maxShields = b.maxHealth / 4f;
        b.shieldRegenRate = b.maxHealth / 100f;
        return b;
    }

    /// <summary>A team's zone block (its first objective is the enemy mini-base), spawn strip and three player rows.</summary>
    private static void GameTeam(List<GameObject> board, TeamID team, float x, BaseAuthoring firstObjective)
    {
        var zone = Add<TeamZoneAuthoring>(board, "TeamZone" + team, new Vector3(x, 0f, 0f));
        zone.team = team;
        zone.firstObjective = firstObjective;
        Add<SpawnStripAuthoring>(board, "SpawnStrip" + team, new Vector3(x, 0f, 0f)).team = team;
        for (int slot = 0; slot < 3; slot++)
        {
            var placement = Add<PlacementZoneAuthoring>(board, "Placement" + team + slot, Vector3.zero);
            placement.team = team;
            placement.playerSlot = slot;
            var tier = Add<TierZoneAuthoring>(board, "Tier" + team + slot, Vector3.zero);
            tier.team = team;
            tier.playerSlot = slot;
            var economy = Add<EconomyZoneAuthoring>(board, "Economy" + team + slot, Vector3.zero);
            economy.team = team;
            economy.playerSlot = slot;
        }
    }

    /// <summary>The Server scene: the dedicated directory server.</summary>
    public static void ComposeServer()
    {
        var go = new GameObject("DedicatedServer");
        var directory = go.AddComponent<MatchDirectoryServer>();
        Set(go.AddComponent<DedicatedServerBootstrap>(), "matchDirectoryServer", directory);
    }

    /// <summary>A board object carrying one authoring component.</summary>
    private static T Add<T>(List<GameObject> board, string name, Vector3 position) where T : Component
    {
        var go = new GameObject(name);
        go.transform.position = position;
        board.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>A blank prefab asset (its art is not part of the game's code).</summary>
    private static GameObject Asset(string name)
    {
        var go = new GameObject(name);
        EngineHost.MakeAsset(go);
        return go;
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
