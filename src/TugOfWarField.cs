using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Zone ownership drawn on the map: a gray line at every zone edge, a thick front
/// line that glides to the edge between the two sides' territory, and one pumpjack
/// per zone glowing in its owner's color.
///
///   - Ownership is read off the ZoneControl singleton; the field spans the strips'
///     full depth plus a margin on each side.
///   - When exactly one zone changes hands, a wave (ZoneWaveFx) sweeps across it in
///     the new owner's color, and the pumps and the front recolor when it lands;
///     bigger changes, or reduced effects, recolor instantly.
///   - The field is built lazily once the overlays, the strips and the camera exist,
///     and rebuilt when the world changes.
/// </summary>
public class TugOfWarField
{
    const float Height = 0.012f;
    const float LineWidth = 0.12f;
    const float FrontLineWidth = 0.22f;
    const float PumpScale = 1.6f;        // the upgrade model comes out small at its prefab scale
    const float PumpEdgeInset = 1f;      // world units between a pump and the strip's back edge
    const float LanePadding = 5f;        // world units of dead zone past each strip, both ways
    const float PumpGlowIntensity = 2f;  // multiplies over the team color on the machine's glow copy
    const float FrontSmoothTime = 0.3f;
    const int ZoneCount = ZoneControl.ZoneCount;

    static readonly Color TeamAColor = new Color(1.00f, 0.25f, 0.20f);
    static readonly Color TeamBColor = new Color(0.20f, 0.60f, 1.00f);
    static readonly Color PumpBody = new Color(0.16f, 0.16f, 0.18f, 1f);

    // Pulled from the scene when the field is built.
    ZoneGridRenderer overlays;

    World cachedWorld;
    EntityQuery zoneQuery;
    EntityQuery stripQuery;

    GameObject root;
    GameObject frontLine;
    readonly List<Material> pumpGlow = new List<Material>();   // each pump's glow copy, recolored on change
    readonly List<Vector3> pumpPositions = new List<Vector3>(); // where each pump sits, for outlines/effects
    float zMin, zMax;
    ZoneWaveFx waveFx;
    readonly float[] edgeX = new float[ZoneCount + 1];   // world x of each zone edge

    // Front line, eased with a critically damped SmoothDamp toward its target.
    float frontX;
    float frontTarget;
    float frontVelocity;
    bool frontInit;

    int shownOwned = -1;   // how many zones' territory is currently painted as A's
    int lastSeen = -1;     // what count we last reacted to

    public void Tick()
    {
        var world = World.DefaultGameObjectInjectionWorld;
        if (world == null) return;

        // A new world has new entities, so the queries, the built field, the wave and every cached
        // count are dropped and rebuilt.
        if (world != cachedWorld)
        {
            cachedWorld = world;
            zoneQuery = world.EntityManager.CreateEntityQuery(typeof(ZoneControl));
            stripQuery = world.EntityManager.CreateEntityQuery(typeof(SpawnStrip));

            waveFx?.Dispose();
            waveFx = null;
            if (root != null) Object.Destroy(root);
            root = null;
            lastSeen = -1;
            frontInit = false;
            pumpGlow.Clear();
            pumpPositions.Clear();
            shownOwned = -1;
        }

        // Skips the frame until the ZoneControl singleton exists, since GetSingleton needs it.
        if (zoneQuery.IsEmptyIgnoreFilter) return;
        ZoneControl zc = zoneQuery.GetSingleton<ZoneControl>();
        if (!zc.Initialized) return;

        // Built lazily, once the overlays, the strips and the camera exist.
        if (root == null && !Build(zc)) return;

        int owned = zc.ZonesOwnedByA;
        // Either counter at -1 means a fresh build or a world change; the first count is painted
        // without a wave.
        if (shownOwned < 0 || lastSeen < 0)    // entering play for the first time -- no animation, just get it right
        {
            Recolor(owned);
            lastSeen = owned;
        }
        else if (owned != lastSeen)
        {
            OnOwnerChanged(owned);
            lastSeen = owned;
        }

        waveFx?.Tick();
        UpdateFront();
    }

    // --- wave (one zone changes hands) -------------------------------------

    void OnOwnerChanged(int owned)
    {
        int delta = owned - lastSeen;

        // A jump of two or more zones, no wave yet, reduced effects, or a wave already full all
        // recolor instantly. Pending landings are cancelled first so a late callback can't paint
        // an older count over this one.
        if (FlairSettings.ReduceEffects || waveFx == null || Mathf.Abs(delta) != 1 || waveFx.Full)
        {
            waveFx?.CancelLandings();
            Recolor(owned);
            return;
        }

        // Exactly one zone changed hands, so the flipped zone is known outright: A takes
        // it from its west edge, B takes it back from its east edge.
        bool aGains = delta > 0;
        // Zones below the count are A's, so A's newest zone is owned-1 and the zone B just took is
        // index owned. With owned going 3 to 4, zone 3 flips, swept west to east.
        int flipped = aGains ? owned - 1 : owned;
        float westX = EdgeX(flipped), eastX = EdgeX(flipped + 1);
        float fromX = aGains ? westX : eastX, toX = aGains ? eastX : westX;

        // The wave sweeps in the winner's color; pumps and front recolor on landing.
        int after = owned;
        waveFx.Start(fromX, toX, zMin, zMax, aGains, aGains ? TeamAColor : TeamBColor,
            () => Recolor(after));
    }

    void UpdateFront()
    {
        if (frontLine == null || !frontInit) return;
        // Unscaled time keeps the front gliding while the game is paused or slowed; max speed is
        // unbounded so only the smooth time limits it.
        frontX = Mathf.SmoothDamp(frontX, frontTarget, ref frontVelocity, FrontSmoothTime, float.PositiveInfinity, Time.unscaledDeltaTime);
        frontLine.transform.position = new Vector3(frontX, 0f, 0f);
    }

    /// <summary>Where zone <paramref name="zone"/>'s pump sits now, or false when the field hasn't been built yet.</summary>
    public bool TryGetPumpPosition(int zone, out Vector3 position)
    {
        position = default;
        // The list stays empty until the pumps are built and is cleared on a world change, so any
        // index is refused then.
        if (zone < 0 || zone >= pumpPositions.Count) return false;
        position = pumpPositions[zone];
        return true;
    }

    // --- building ----------------------------------------------------------

    bool Build(ZoneControl zc)
    {
        // Retried every frame until the overlays, the strips and the camera exist.
        if (overlays == null) overlays = Object.FindAnyObjectByType<ZoneGridRenderer>();
        if (overlays == null || stripQuery.IsEmptyIgnoreFilter || Camera.main == null) return false;

        var strips = stripQuery.ToComponentDataArray<SpawnStrip>(Allocator.Temp);
        try
        {
            // Starts inverted so the first strip sets both bounds; with no strips zMax stays below
            // zMin.
            zMin = float.MaxValue; zMax = float.MinValue;
            foreach (var s in strips)
            {
                zMin = Mathf.Min(zMin, s.Origin.y.ToFloat());
                zMax = Mathf.Max(zMax, s.Origin.y.ToFloat() + s.Size.y.ToFloat());
            }
            if (zMax <= zMin) return false;   // no strips came through: can't build yet, so try again next frame
            zMin -= LanePadding;
            zMax += LanePadding;
            // Needs ZoneCount+1 edges from zc.Edges; edge i is zone i's west side and edge i+1 its
            // east side.
            for (int i = 0; i <= ZoneCount; i++) edgeX[i] = zc.Edges[i].ToFloat();

            root = new GameObject("TugOfWarField");

            Material line = overlays.MakeGhostMaterial(new Color(1f, 1f, 1f, 0.30f));
            for (int i = 0; i <= ZoneCount; i++)
                AddQuad($"Line{i}", EdgeX(i) - LineWidth * 0.5f, EdgeX(i) + LineWidth * 0.5f, zMin, zMax, 0.014f, line);

            Material front = overlays.MakeGhostMaterial(new Color(1f, 0.95f, 0.6f, 0.6f));
            frontLine = AddQuad("Front", -FrontLineWidth * 0.5f, FrontLineWidth * 0.5f, zMin, zMax, 0.016f, front);

            BuildPumps();
            waveFx = new ZoneWaveFx(overlays, root.transform);

            // Makes the next Tick paint the current owner instantly instead of animating from the
            // old field.
            shownOwned = -1;      // first owner seen gets applied instantly
            lastSeen = -1;
            return true;
        }
        finally { strips.Dispose(); }
    }

    float EdgeX(int edge) => edgeX[edge];

    // One pumpjack model per zone, at the middle of the zone near the strip's back edge.
    void BuildPumps()
    {
        // BitGenerator, the same model as the upgrade shop's Bit pump. When
        // PumpjackAnimator finds its named parts, it builds the animated pieces.
        GameObject visual = Resources.Load<GameObject>("UpgradeModels/BitGenerator");
        MeshFilter prefabMesh = visual != null ? visual.GetComponentInChildren<MeshFilter>() : null;
        // A null parts map means the named pieces weren't found, and each pump falls back to one
        // static mesh.
        Dictionary<string, Mesh> parts = PumpjackAnimator.CollectParts(visual);
        MeshRenderer prefabRenderer = visual != null ? visual.GetComponentInChildren<MeshRenderer>() : null;
        if (prefabMesh == null || prefabRenderer == null)
        {
            Debug.LogWarning("[TugOfWarField] Resources/UpgradeModels/BitGenerator is missing -- the zone pumps will not show.");
            return;
        }

        float pumpZ = zMax - PumpEdgeInset;
        Material[] sources = prefabRenderer.sharedMaterials;

        for (int i = 0; i < ZoneCount; i++)
        {
            var pump = new GameObject($"Pump{i}");
            pump.transform.SetParent(root.transform, false);
            // Centered across its zone, PumpEdgeInset in from the far z bound; that bound already
            // includes LanePadding.
            pump.transform.position = new Vector3((EdgeX(i) + EdgeX(i + 1)) * 0.5f, Height, pumpZ);
            pumpPositions.Add(pump.transform.position);
            pump.transform.rotation = Quaternion.Euler(0f, -90f, 0f);
            pump.transform.localScale = Vector3.one * PumpScale;

            MeshRenderer renderer = null;
            if (parts == null)
            {
                pump.AddComponent<MeshFilter>().sharedMesh = prefabMesh.sharedMesh;
                renderer = pump.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // Each pump gets its own copies of the materials: a dark machine body,
            // plus the glow slot, which is recolored with its zone's owner.
            var pistons = new Material[sources.Length];
            Material fluid = null;
            for (int m = 0; m < pistons.Length; m++)
            {
                // Each pump gets its own copies so recoloring one zone's glow leaves the prefab
                // and the other pumps alone.
                pistons[m] = new Material(sources[m]);
                if (sources[m] != null && sources[m].name.IndexOf("glow", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fluid = pistons[m];   // the model's glowy-fluid part: the emissive part
                    continue;
                }
                pistons[m].SetColor("_BaseColor", PumpBody);
                pistons[m].SetColor("_Color", PumpBody);
                pistons[m].SetColor("_EmissionColor", Color.black);
            }
            // No material named "glow": fall back to the last slot.
            if (fluid == null) fluid = pistons[pistons.Length - 1];
            if (renderer != null) renderer.sharedMaterials = pistons;
            else PumpjackAnimator.Build(pump, parts, pistons);
            // Keep a handle on the emissive copy, recolored on every owner change.
            pumpGlow.Add(fluid);
        }
    }

    /// <summary>Colors each pump by its zone's owner and moves the front's target to the edge after A's zones.</summary>
    void Recolor(int zonesOwnedByA)
    {
        shownOwned = zonesOwnedByA;
        for (int i = 0; i < pumpGlow.Count; i++)
        {
            // Zones below the count belong to A; with 4 owned, pumps 0 to 3 glow A's color and 4
            // to 9 B's.
            Color c = i < zonesOwnedByA ? TeamAColor : TeamBColor;
            // Both color names written, so either shader's base color follows.
            pumpGlow[i].SetColor("_BaseColor", c);
            pumpGlow[i].SetColor("_Color", c);
            pumpGlow[i].EnableKeyword("_EMISSION");
            pumpGlow[i].SetColor("_EmissionColor", c * PumpGlowIntensity);
        }

        // The front sits on the edge after A's last zone: 4 owned puts it at edge 4. Only the
        // first call snaps, later ones glide.
        frontTarget = EdgeX(zonesOwnedByA);
        if (!frontInit)
        {
            frontX = frontTarget;
            frontVelocity = 0f;
            frontInit = true;
        }
    }

    GameObject AddQuad(string name, float x0, float x1, float z0, float z1, float y, Material material)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);

        var mesh = new Mesh { name = name };
        mesh.SetVertices(new[]
        {
            new Vector3(x0, y, z0), new Vector3(x1, y, z0), new Vector3(x1, y, z1), new Vector3(x0, y, z1),
        });
        // Wound so the quad faces up when seen from above.
        mesh.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        mesh.RecalculateBounds();

        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        r.allowOcclusionWhenDynamic = false;
        return go;
    }
}
