/*
 * Builds and animates coins that stand on a vertical wheel above each team's main base. Tick is
 * the per-frame entry point: it rebuilds when the default world changes, shows or hides the root,
 * calls Refresh every RefreshSeconds, spins each coin about its own vertical axis and then calls
 * Animate. Animate reads the wave index and the disconnected mask from world singletons and asks
 * SpawningSystem for the slot whose turn is current. It then turns that team's wheel forward until
 * the slot's seat is at the top, where the coin is scaled up and its rim glows. The coins
 * dictionary, keyed by slot, and the per-team seat lists, wheel positions and on-deck values are
 * the state these methods share. Meshes and materials are made once from a material taken from the
 * ZoneGridRenderer.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Spawn coins above each home base, set on a wheel. The coin
/// whose turn is next turns to the top and swells while it waits.
/// Cached world so a rematch rebuilds.</summary>
public partial class BaseCoins
{
    /// <summary>
    /// Sizes are in coin units and are multiplied by Radius; RimInner is where the dark face ends
    /// and the coloured rim begins.
    /// </summary>
    private const float Radius = 1.0f, HalfThickness = 0.12f, RimInner = 0.84f;
    private const float DecalSize = 1.46f, DecalLift = 0.02f;
    private const float WheelCentreHeight = 6.0f, WheelRadius = 2.4f, BigScale = 2.0f;
    private const float PulseSpeed = 5.0f, WheelTurnRate = 6.0f, SpinDegreesPerSecond = 24.0f;
    private const float RimGlow = 2.0f;
    private const float RefreshSeconds = 0.5f;
    private const int Segments = 40;
    private static readonly Color TeamAColor = new Color(1.0f, 0.25f, 0.20f);
    private static readonly Color TeamBColor = new Color(0.20f, 0.60f, 1.00f);
    private static readonly Color FaceDark = new Color(0.055f, 0.070f, 0.095f, 1.0f);

    private World cachedWorld;
    /// <summary>
    /// Keyed by slot; for team 1, seats are found by adding 3 to the slot SpawningSystem reports,
    /// so team 1's coins sit at keys three above team 0's.
    /// </summary>
    private readonly Dictionary<int, Coin> coins = new Dictionary<int, Coin>();
    private ZoneGridRenderer overlays;
    private GameObject root;
    private Mesh coinMesh;
    private Mesh frontQuad, backQuad;
    private Material faceMaterial, rimMaterialA, rimMaterialB, decalTemplate;
    private readonly Vector3[] basePosition = new Vector3[2];
    private readonly bool[] haveBase = new bool[2];
    private readonly List<int>[] teamSeats = { new List<int>(), new List<int>() };
    /// <summary>
    /// Fractional seat index, from 0 up to but not including the seat count, currently at the top
    /// of each team's wheel.
    /// </summary>
    private readonly float[] wheelPos = new float[2];
    /// <summary>
    /// The seat count the wheel was last laid out for; a mismatch makes Animate snap instead of
    /// easing.
    /// </summary>
    private readonly int[] wheelCount = new int[2];
    /// <summary>
    /// -1 means no coin is on deck for that team; Animate sets it again every frame.
    /// </summary>
    private readonly int[] onDeckSlot = { -1, -1 };
    private readonly float[] onDeckNear = new float[2];
    private float nextRefresh;
    private EntityQuery waveQuery;
    private EntityQuery disconnectedQuery;
    private World queryWorld;

    private class Coin
    {
        public GameObject Root;
        public Transform Spinner;
        public MeshRenderer FrontDecal, BackDecal;
        public Texture Race, Rank;
        public int Team;
        public float Phase;
        public Material RimMaterial;
        public Color TeamColor;
    }

    public void Tick(LockstepClient client, bool visible)
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null || client == null) return;

        if (world != cachedWorld)
        {
            cachedWorld = world;
            Clear();
        }
        // The root is toggled before the early return, so hiding keeps the coins and their wheel
        // state for when they are shown again.
        if (root != null) root.SetActive(visible);
        if (!visible) return;

        var time = Time.time;
        if (time >= nextRefresh)
        {
            nextRefresh = time + RefreshSeconds;
            Refresh(world, client);
        }
        foreach (var coin in coins.Values)
            coin.Spinner.localRotation = Quaternion.Euler(0.0f, time * SpinDegreesPerSecond + coin.Phase, 0.0f);

        Animate(world, Time.deltaTime);
    }

    /// <summary>The team's on-deck slot, a point just above its coin and
    /// how far that coin has risen to the top of the wheel. False if
    /// there is no coin for it.</summary>
    public bool TryGetOnDeck(int team, out int slot, out Vector3 above, out float near)
    {
        slot = onDeckSlot[team];
        above = default;
        near = onDeckNear[team];
        if (slot < 0 || !coins.TryGetValue(slot, out var coin)) return false;
        // The lift grows with the coin's scale, so a fully raised coin (scale 2) gives a point
        // 2.35 units above its centre.
        above = coin.Root.transform.position
            + Vector3.up * (coin.Root.transform.localScale.y + 0.35f);
        return true;
    }

    private void Clear()
    {
        if (root != null) Object.Destroy(root);
        root = null;
        coins.Clear();
        haveBase[0] = haveBase[1] = false;
        teamSeats[0].Clear(); teamSeats[1].Clear();
        wheelCount[0] = wheelCount[1] = 0;
    }

    /// <summary>Pays no attention to the simulation clock. The position
    /// eased last frame is the held one for the duration of a pause.</summary>
    private void Animate(World world, float dt)
    {
        // Both bases must be known, because each wheel is centred on its base's x and z.
        if (!haveBase[0] || !haveBase[1] || coins.Count == 0) return;
        int nextWave = ReadNextWave(world, out byte disconnected);
        float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * PulseSpeed);

        for (int team = 0; team < 2; team++)
        {
            var seats = teamSeats[team];
            int count = seats.Count;
            onDeckSlot[team] = -1;
            if (count == 0) continue;

            // With no WaveTimer, or when the current slot has no seat, the first seat is treated
            // as on deck.
            int front = 0;
            if (nextWave >= 0)
            {
                int current = SpawningSystem.CurrentSlotForTeam(team == 0 ? TeamID.A : TeamID.B,
                    nextWave, disconnected);
                int index = current < 0 ? -1 : seats.IndexOf(current + (team == 0 ? 0 : 3));
                if (index >= 0) front = index;
            }

            if (wheelCount[team] != count)
            {
                // First sight and a resize both start there, so nothing
                // swings across the board.
                wheelPos[team] = front;
                wheelCount[team] = count;
            }
            else
            {
                // Always forward, however far behind it is, so a jump of
                // more than one seat still passes each seat in order.
                float gap = Mathf.Repeat(front - wheelPos[team], count);
                if (gap > 1e-4f)
                {
                    // The step is an exponential ease with a floor of 0.9 seats per second, so the
                    // tail end doesn't crawl, and it is capped at the gap so it never overshoots.
                    // At dt 0.016 and gap 0.5: 0.5 × (1 − e^−0.096) ≈ 0.046, which beats the floor
                    // of 0.0144.
                    float step = Mathf.Min(gap, Mathf.Max(gap * (1.0f - Mathf.Exp(-WheelTurnRate * dt)),
                        0.9f * dt));
                    wheelPos[team] = Mathf.Repeat(wheelPos[team] + step, count);
                }
            }

            float arc = 360.0f / count;
            for (int seat = 0; seat < count; seat++)
            {
                if (!coins.TryGetValue(seats[seat], out var coin)) continue;
                // 90 degrees is dead ahead, up on screen.
                float angle = 90.0f + (seat - wheelPos[team]) * arc;
                // Standing is 1 at the top and falls to 0 once the coin is 55% of one seat's arc
                // away. With 4 seats (arc 90) and the wheel halfway between seats, the offset is
                // 45 degrees, giving 1 − 45/49.5 ≈ 0.09.
                float standing = Mathf.Clamp01(1.0f - Mathf.Abs(Mathf.DeltaAngle(angle, 90.0f)) / (arc * 0.55f));
                // Smoothstep eases the swelling at both ends, so 0.09 becomes about 0.02 and a
                // coin only swells near the top.
                standing = standing * standing * (3.0f - 2.0f * standing);
                float rad = angle * Mathf.Deg2Rad;
                coin.Root.transform.position = new Vector3(
                    basePosition[team].x + WheelRadius * Mathf.Cos(rad),
                    WheelCentreHeight + WheelRadius * Mathf.Sin(rad),
                    basePosition[team].z);
                // The scale runs from Radius to BigScale × Radius as standing goes from 0 to 1.
                coin.Root.transform.localScale = Vector3.one * (Radius * (1.0f + (BigScale - 1.0f) * standing));
                // A coin at the top brightens by up to 2.8 times the base glow at the pulse peak,
                // for RimGlow × 2.8 = 5.6 times the team colour; alpha is then forced back to
                // opaque.
                var renderColor = coin.TeamColor * (RimGlow * (1.0f + standing * (0.6f + 1.2f * pulse)));
                renderColor.a = 1.0f;
                // Both property names are set so the colour takes whichever one the shader uses,
                // as OpaqueUnlit does.
                coin.RimMaterial.SetColor("_BaseColor", renderColor);
                coin.RimMaterial.SetColor("_Color", renderColor);

                if (seat == front)
                {
                    onDeckSlot[team] = seats[seat];
                    onDeckNear[team] = standing;
                }
            }
        }
    }

    private int ReadNextWave(World world, out byte disconnected)
    {
        disconnected = 0;
        if (queryWorld != world)
        {
            // The queries belong to a world's EntityManager, so they are made again whenever the
            // world changes.
            waveQuery = world.EntityManager.CreateEntityQuery(typeof(WaveTimer));
            disconnectedQuery = world.EntityManager.CreateEntityQuery(typeof(DisconnectedPlayers));
            queryWorld = world;
        }
        // -1 tells Animate there is no wave yet; the disconnected mask stays 0 when no
        // DisconnectedPlayers singleton exists.
        if (waveQuery.IsEmptyIgnoreFilter) return -1;
        if (!disconnectedQuery.IsEmptyIgnoreFilter) disconnected = disconnectedQuery.GetSingleton<DisconnectedPlayers>().Mask;
        return waveQuery.GetSingleton<WaveTimer>().WaveIndex;
    }

    private static void SetDecal(MeshRenderer decal, Texture picture)
    {
        // A null picture hides the decal rather than showing a blank quad.
        decal.enabled = picture != null;
        // Each decal has its own material from MakeDecal, so setting the texture on sharedMaterial
        // changes only this decal.
        if (picture != null) decal.sharedMaterial.SetTexture("_BaseMap", picture);
    }

    private Coin MakeCoin(int slot, int team)
    {
        var coin = new Coin { Team = team, Phase = slot * 71.0f,
            TeamColor = team == 0 ? TeamAColor : TeamBColor };
        coin.Root = new GameObject($"Coin_{slot}");
        coin.Root.transform.SetParent(root.transform, false);
        coin.Root.transform.localScale = Vector3.one * Radius;

        coin.Spinner = new GameObject("Spinner").transform;
        coin.Spinner.SetParent(coin.Root.transform, false);

        var body = new GameObject("Body");
        body.transform.SetParent(coin.Spinner, false);
        body.AddComponent<MeshFilter>().sharedMesh = coinMesh;
        var renderer = body.AddComponent<MeshRenderer>();
        // The rim material is copied per coin because Animate sets each coin's rim colour
        // separately; a shared one would glow on every coin at once.
        coin.RimMaterial = new Material(team == 0 ? rimMaterialA : rimMaterialB);
        // The material order matches the submeshes built by BuildCoinMesh: 0 is the face and 1 is
        // the rim.
        renderer.sharedMaterials = new[] { faceMaterial, coin.RimMaterial };
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        // The decals hang under the Spinner, so they turn with the body.
        coin.FrontDecal = MakeDecal(coin.Spinner, "Front", frontQuad);
        coin.BackDecal = MakeDecal(coin.Spinner, "Back", backQuad);
        return coin;
    }

    private MeshRenderer MakeDecal(Transform parent, string name, Mesh quad)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = quad;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(decalTemplate);
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        renderer.enabled = false;
        return renderer;
    }

    private void FindBases(World world)
    {
        var query = world.EntityManager.CreateEntityQuery(
            ComponentType.ReadOnly<Objective>(),
            ComponentType.ReadOnly<UnitTeam>(),
            ComponentType.ReadOnly<LocalTransform>());
        // The three arrays come from one query, so index i refers to the same entity in each.
        var objectives = query.ToComponentDataArray<Objective>(Allocator.Temp);
        var teams = query.ToComponentDataArray<UnitTeam>(Allocator.Temp);
        var transforms = query.ToComponentDataArray<LocalTransform>(Allocator.Temp);
        for (int i = 0; i < objectives.Length; i++)
        {
            if (!objectives[i].IsMainBase) continue;
            // Any team other than A maps to side 1.
            int side = teams[i].Id == TeamID.A ? 0 : 1;
            // Height is dropped; the wheel sits at the fixed WheelCentreHeight.
            basePosition[side] = new Vector3(transforms[i].Position.x, 0.0f, transforms[i].Position.z);
            haveBase[side] = true;
        }
        query.Dispose();
        transforms.Dispose();
        teams.Dispose();
        objectives.Dispose();
    }

    internal static bool[] ReadHasSpawned(World world)
    {
        // Six players; any player with no stats entry stays false.
        var played = new bool[6];
        var query = world.EntityManager.CreateEntityQuery(typeof(MatchStatsData));
        if (!query.IsEmptyIgnoreFilter)
        {
            var stats = world.EntityManager.GetBuffer<PlayerMatchStat>(query.GetSingletonEntity(), true);
            // A player counts as having played once at least one unit has been fielded.
            for (int i = 0; i < stats.Length && i < played.Length; i++)
                played[i] = stats[i].UnitsFielded > 0;
        }
        query.Dispose();
        return played;
    }

    /// <summary>Each player's race id, hidden where none has been chosen.</summary>
    internal static string[] ReadRaceIds(World world, out bool[] hidden)
    {
        var ids = new string[6];
        hidden = new bool[6];
        // Defaults cover players with no entry: an empty id, hidden.
        for (int i = 0; i < ids.Length; i++) { ids[i] = string.Empty; hidden[i] = true; }
        var query = world.EntityManager.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
        if (!query.IsEmptyIgnoreFilter)
        {
            var races = world.EntityManager.GetBuffer<PlayerRace>(query.GetSingletonEntity(), false);
            var all = RaceCatalog.All;
            for (int i = 0; i < races.Length && i < ids.Length; i++)
                if (races[i].Chosen && races[i].Race < all.Length)
                {
                    ids[i] = all[races[i].Race].id;
                    hidden[i] = false;
                }
        }
        query.Dispose();
        return ids;
    }

    private bool EnsureAssets()
    {
        // A non-null coinMesh marks that every asset was built, since it is assigned only after
        // the materials.
        if (coinMesh != null) return true;
        if (overlays == null) overlays = Object.FindAnyObjectByType<ZoneGridRenderer>();
        var template = overlays != null ? overlays.MakeGhostMaterial(Color.white) : null;
        // Returns false, and retries on a later call, until a ZoneGridRenderer exists to supply
        // the template.
        if (template == null) return false;
        decalTemplate = template;
        faceMaterial = OpaqueUnlit(template.shader, FaceDark);
        rimMaterialA = OpaqueUnlit(template.shader, TeamAColor * 2.0f);
        rimMaterialB = OpaqueUnlit(template.shader, TeamBColor * 2.0f);
        coinMesh = BuildCoinMesh();
        // One picture on each face, lifted just clear of the coin.
        frontQuad = BuildDecalQuad(-(HalfThickness + DecalLift) * Radius, false);
        backQuad = BuildDecalQuad(+(HalfThickness + DecalLift) * Radius, true);
        return true;
    }

    private static Material OpaqueUnlit(Shader shader, Color color)
    {
        var mat = new Material(shader);
        // Unity's CullMode value 0 is Off, so both sides of the face and rim draw whichever way
        // the coin turns.
        mat.SetFloat("_Cull", 0.0f);
        mat.SetColor("_BaseColor", color);
        mat.SetColor("_Color", color);
        return mat;
    }

    private static Mesh BuildCoinMesh()
    {
        var vertices = new List<Vector3>();
        var faceTris = new List<int>();
        var rimTris = new List<int>();

        // For each of the 40 segments, each face gets one fan triangle out to RimInner (submesh 0)
        // and one rim quad from RimInner to the edge (submesh 1). Each segment also gets one quad
        // across the thickness, so 18 vertices per segment and 720 in all.
        for (int i = 0; i < Segments; i++)
        {
            float a0 = 2.0f * Mathf.PI * i / Segments;
            float a1 = 2.0f * Mathf.PI * (i + 1) / Segments;
            var d0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
            var d1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
            // z of −0.12 and +0.12 gives the two faces; the decals at ±0.14 sit just outside them.
            foreach (float z in new[] { -HalfThickness, +HalfThickness })
            {
                int i0 = vertices.Count;
                vertices.Add(new Vector3(0, 0, z));
                vertices.Add(new Vector3(d0.x * RimInner, d0.y * RimInner, z));
                vertices.Add(new Vector3(d1.x * RimInner, d1.y * RimInner, z));
                faceTris.AddRange(new[] { i0, i0 + 1, i0 + 2 });

                int i2 = vertices.Count;
                // Rim vertices are added fresh rather than shared with the face so the two
                // submeshes keep separate vertices at the same points.
                vertices.Add(new Vector3(d0.x * RimInner, d0.y * RimInner, z));
                vertices.Add(new Vector3(d0.x, d0.y, z));
                vertices.Add(new Vector3(d1.x, d1.y, z));
                vertices.Add(new Vector3(d1.x * RimInner, d1.y * RimInner, z));
                rimTris.AddRange(new[] { i2, i2 + 1, i2 + 2, i2, i2 + 2, i2 + 3 });
            }

            int i3 = vertices.Count;
            vertices.Add(new Vector3(d0.x, d0.y, -HalfThickness));
            vertices.Add(new Vector3(d0.x, d0.y, +HalfThickness));
            vertices.Add(new Vector3(d1.x, d1.y, +HalfThickness));
            vertices.Add(new Vector3(d1.x, d1.y, -HalfThickness));
            rimTris.AddRange(new[] { i3, i3 + 1, i3 + 2, i3, i3 + 2, i3 + 3 });
        }

        var mesh = new Mesh { name = "BaseCoin" };
        mesh.SetVertices(vertices);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(faceTris, 0);
        mesh.SetTriangles(rimTris, 1);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>The two sides of a coin carry one picture each; mirrored
    /// so neither reads backwards when the coin turns.</summary>
    private static Mesh BuildDecalQuad(float z, bool mirrored)
    {
        // Half of 1.46 puts each corner at 0.73 on both axes.
        const float h = DecalSize * 0.5f;
        var mesh = new Mesh { name = "CoinDecal" };
        mesh.SetVertices(new List<Vector3>
        {
            new Vector3(-h, -h, z), new Vector3(h, -h, z),
            new Vector3(h, h, z), new Vector3(-h, h, z),
        });
        // The mirrored set swaps u between left and right; the positions are unchanged.
        mesh.SetUVs(0, mirrored
            ? new List<Vector2> { new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) }
            : new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
        // The same winding is used for both faces; culling is off in the template material.
        mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        mesh.RecalculateBounds();
        return mesh;
    }
}
