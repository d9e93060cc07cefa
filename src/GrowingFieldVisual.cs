/*
 * Draws a ground overlay for each living unit whose ability type is GrowingField: a
 * rubble-textured fill rectangle and four outline strips, tinted by team. Tick rebuilds its entity
 * query whenever the default world changes, builds the shared materials, mesh and texture through
 * Build on first use, then copies the component arrays and issues immediate draw calls. The
 * rectangle turns toward the unit's combat target when that entity still exists, and shrinks from
 * Magnitude toward StopGap as StillTime approaches Duration.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

public class GrowingFieldVisual
{
    private const float Height = 0.04f;
    private const float Behind = 0.5f;
    private const float TileSize = 1.6f;
    private const float LineWidth = 0.1f;
    private const int TexSize = 64;

    private static readonly Color TeamATint = new Color(1f, 0.86f, 0.74f, 1f);
    private static readonly Color TeamBTint = new Color(0.78f, 0.9f, 1f, 1f);
    private static readonly Color TeamALine = new Color(1f, 0.5f, 0.32f, 0.9f);
    private static readonly Color TeamBLine = new Color(0.36f, 0.72f, 1f, 0.9f);

    private ZoneGridRenderer overlays;
    private World cachedWorld;
    private EntityQuery query;

    private Material fillMaterial;
    private Material lineMaterial;
    private Mesh quad;
    private Texture2D rubble;
    private MaterialPropertyBlock fillBlock;
    private MaterialPropertyBlock lineBlock;

    public void Tick()
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated) return;
        EntityManager entities = world.EntityManager;

        // A query belongs to the world that created it, so a new default world needs a new query.
        if (world != cachedWorld)
        {
            cachedWorld = world;
            query = entities.CreateEntityQuery(
                ComponentType.ReadOnly<UnitAbility>(),
                ComponentType.ReadOnly<AbilityState>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>(),
                ComponentType.ReadOnly<UnitTeam>(),
                ComponentType.ReadOnly<CombatState>());
        }
        if (query.IsEmptyIgnoreFilter) return;
        // Build is attempted on each tick while fillMaterial is still null, so drawing starts once
        // a ZoneGridRenderer appears.
        if (fillMaterial == null && !Build()) return;

        using NativeArray<UnitAbility> abilities = query.ToComponentDataArray<UnitAbility>(Allocator.Temp);
        using NativeArray<AbilityState> states = query.ToComponentDataArray<AbilityState>(Allocator.Temp);
        using NativeArray<LocalTransform> transforms = query.ToComponentDataArray<LocalTransform>(Allocator.Temp);
        using NativeArray<UnitHealth> health = query.ToComponentDataArray<UnitHealth>(Allocator.Temp);
        using NativeArray<UnitTeam> teams = query.ToComponentDataArray<UnitTeam>(Allocator.Temp);
        using NativeArray<CombatState> combats = query.ToComponentDataArray<CombatState>(Allocator.Temp);

        // All six arrays come from the same query, so index i refers to the same entity in each.
        for (int i = 0; i < abilities.Length; i++)
        {
            UnitAbility ability = abilities[i];
            if (ability.Type != AbilityType.GrowingField || health[i].IsDead) continue;

            float3 pos = transforms[i].Position;
            Vector2 center = new Vector2(pos.x, pos.z);
            bool isTeamA = teams[i].Id == TeamID.A;
            // With no usable target, team A faces +x and any other team faces -x.
            Vector2 facing = new Vector2(isTeamA ? 1f : -1f, 0f);
            if (combats[i].Target != Entity.Null
                && entities.Exists(combats[i].Target)
                && entities.HasComponent<LocalTransform>(combats[i].Target))
            {
                float3 t = entities.GetComponentData<LocalTransform>(combats[i].Target).Position;
                Vector2 toTarget = new Vector2(t.x, t.z) - center;
                // The threshold skips normalizing a near-zero vector when the target sits on the
                // unit.
                if (toTarget.sqrMagnitude > 0.0001f) facing = toTarget.normalized;
            }

            float duration = ability.Duration.ToFloat();
            // For example, Duration 4 and StillTime 1 give t01 0.25, so length is a quarter of the
            // way from Magnitude to StopGap. A Duration of zero or less jumps straight to StopGap.
            float t01 = duration > 0f ? Mathf.Clamp01(states[i].StillTime.ToFloat() / duration) : 1f;
            float length = Mathf.Lerp(ability.Magnitude.ToFloat(), ability.StopGap.ToFloat(), t01);
            // The rectangle starts Behind units behind the unit, so adding Behind keeps the
            // forward reach equal to Radius. Radius 3 gives width 3.5, spanning 0.5 behind to 3
            // ahead.
            float width = ability.Radius.ToFloat() + Behind;

            Vector3 dir = new Vector3(facing.x, 0f, facing.y);
            Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
            // The quad's pivot is its back-centre edge. Scaled by (2·length, 1, width), it extends
            // length to each side of mid and width forward along dir.
            Vector3 mid = new Vector3(center.x, Height, center.y) - dir * Behind;
            Color fill = isTeamA ? TeamATint : TeamBTint;
            Color line = isTeamA ? TeamALine : TeamBLine;

            fillBlock.SetColor("_BaseColor", fill);
            // Tiling repeats the texture once per TileSize world units. Length 4 gives 8 units
            // across, so 8 / 1.6 = 5 repeats.
            fillBlock.SetVector("_BaseMap_ST", new Vector4(2f * length / TileSize, width / TileSize, 0f, 0f));
            Graphics.DrawMesh(quad, Matrix4x4.TRS(mid, rot, new Vector3(2f * length, 1f, width)),
                fillMaterial, 0, null, 0, fillBlock);

            lineBlock.SetColor("_BaseColor", line);
            // The small lift keeps the outline strips just above the fill plane.
            Vector3 lift = Vector3.up * 0.005f;
            Vector3 side = rot * Vector3.right;
            // The side strips sit 0.05 inside each end of the fill and run its full depth.
            Graphics.DrawMesh(quad, Matrix4x4.TRS(mid + lift - side * (length - 0.05f), rot,
                new Vector3(LineWidth, 1f, width)), lineMaterial, 0, null, 0, lineBlock);
            Graphics.DrawMesh(quad, Matrix4x4.TRS(mid + lift + side * (length - 0.05f), rot,
                new Vector3(LineWidth, 1f, width)), lineMaterial, 0, null, 0, lineBlock);
            // The back strip starts at mid. The front strip is offset by width minus LineWidth, so
            // it ends flush with the far edge.
            Graphics.DrawMesh(quad, Matrix4x4.TRS(mid + lift, rot,
                new Vector3(2f * length, 1f, LineWidth)), lineMaterial, 0, null, 0, lineBlock);
            Graphics.DrawMesh(quad, Matrix4x4.TRS(mid + lift + dir * (width - LineWidth), rot,
                new Vector3(2f * length, 1f, LineWidth)), lineMaterial, 0, null, 0, lineBlock);
        }
    }

    // Lazy, one-time setup driven by the first ticking Growing Field. Returns
    // false until a ZoneGridRenderer exists in the scene to supply the materials.
    private bool Build()
    {
        if (overlays == null)
        {
            overlays = UnityEngine.Object.FindAnyObjectByType<ZoneGridRenderer>();
        }
        if (overlays == null) return false;

        // Two separate materials let only the fill carry the rubble texture. Colours come from the
        // property blocks at draw time.
        fillMaterial = overlays.MakeGhostMaterial(Color.white);
        lineMaterial = overlays.MakeGhostMaterial(Color.white);
        if (fillMaterial == null || lineMaterial == null) return false;

        rubble = MakeRubbleTexture();
        fillMaterial.SetTexture("_BaseMap", rubble);
        fillMaterial.mainTexture = rubble;

        quad = new Mesh { name = "GrowingFieldQuad" };
        // The vertices span x −0.5..0.5 and z 0..1 on the ground plane, which puts the pivot at
        // the back-centre edge.
        quad.SetVertices(new[]
        {
            new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f),
            new Vector3(0.5f, 0f, 1f), new Vector3(-0.5f, 0f, 1f),
        });
        quad.SetUVs(0, new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
        });
        quad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
        quad.RecalculateBounds();

        fillBlock = new MaterialPropertyBlock();
        lineBlock = new MaterialPropertyBlock();
        return true;
    }

    // A fixed seeded scatter of pale and dark pebbles over a dust wash,
    // read through the repeated quad's tiling.
    private static Texture2D MakeRubbleTexture()
    {
        // Every pixel starts as a translucent dust colour before pebbles are stamped over it.
        var pixels = new Color32[TexSize * TexSize];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = new Color32(150, 125, 95, 70);
        }

        // The fixed seed yields the same pebble layout on every build.
        var rng = new System.Random(7);
        for (int n = 0; n < 70; n++)
        {
            int x = rng.Next(TexSize);
            int y = rng.Next(TexSize);
            int radius = 1 + rng.Next(3);
            // About one pebble in four is a darker, less opaque shade.
            bool shade = rng.Next(4) == 0;
            byte tone = (byte)(shade ? 50 + rng.Next(30) : 175 + rng.Next(70));
            byte alpha = shade ? (byte)150 : (byte)215;
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    if (dx * dx + dy * dy > radius * radius) continue;
                    // Offsets wrap around the edges, so pebbles crossing a border continue on the
                    // opposite side and the Repeat tiling shows no seams.
                    int px = (x + dx + TexSize) % TexSize;
                    int py = (y + dy + TexSize) % TexSize;
                    // Green and blue are scaled down from tone to give a warm brown.
                    pixels[py * TexSize + px] = new Color32(tone, (byte)(tone * 0.84f), (byte)(tone * 0.66f), alpha);
                }
            }
        }

        var texture = new Texture2D(TexSize, TexSize, TextureFormat.RGBA32, true)
        {
            wrapMode = TextureWrapMode.Repeat,
            filterMode = FilterMode.Bilinear,
            name = "RubbleTile",
        };
        texture.SetPixels32(pixels);
        // Apply uploads the pixels and, since mipmaps were requested, generates the mip chain.
        texture.Apply();
        return texture;
    }
}
