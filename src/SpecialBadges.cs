/*
 * Draws a small icon badge above each living unit that is cloaked, can detect, or both, and keeps
 * it pinned to that unit's screen position. Each Update walks every chunk holding UnitDefense,
 * LocalTransform and UnitHealth, packs the unit's state into a bit set (1 cloaked, 2 detector, 4
 * cloaked and detected), and hands it to Show, which reuses or builds a Row and places it. Rows
 * are keyed by entity. Units not seen this frame have their rows hidden and pushed onto a spare
 * stack for reuse, instead of removed from the layer. Dump writes the same state to a text file
 * for debugging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Always-visible badges over cloaked units and detectors, for players and spectators alike.
///
/// It reads the simulation's own <see cref="UnitDefense"/> answer rather than recomputing cloak
/// rules.
///
/// One world-anchored element per marked unit, parented under a layer that is inserted as the
/// HUD's first child. The layer itself ignores picking entirely.
/// </summary>
public class SpecialBadges
{
    /// <summary>
    /// Used for both the row background and each icon, so icons are drawn against the colour they
    /// actually sit on.
    /// </summary>
    static readonly Color Backdrop = new Color(0.04f, 0.07f, 0.11f, 0.85f);
    const float IconSize = 17f;
    const float IconGap = 3f;
    /// <summary>
    /// Padding on every side of a row; Width adds it twice, and Show adds it to half the icon size
    /// to centre the row vertically.
    /// </summary>
    const float Pad = 2f;

    /// <summary>
    /// How far above the unit's position the badge sits.
    /// </summary>
    const float HeightAboveUnit = 2.7f;

    readonly VisualElement layer;

    /// <summary>
    /// Paired with queryWorld; Update rebuilds it whenever the default world changes or has been
    /// destroyed.
    /// </summary>
    EntityQuery query;
    World queryWorld;
    /// <summary>
    /// Rows currently in use, one per marked entity; a row that leaves is hidden and moved to
    /// spare, keeping its element in the layer so it can be shown again without being rebuilt.
    /// </summary>
    readonly Dictionary<Entity, Row> rows = new Dictionary<Entity, Row>();
    /// <summary>
    /// Per-frame scratch list: it starts as every key of rows, Show strikes off each unit it sees,
    /// and whatever remains is recycled at the end of Update.
    /// </summary>
    readonly List<Entity> stale = new List<Entity>();
    readonly Stack<Row> spare = new Stack<Row>();

    public SpecialBadges(VisualElement hudRoot)
    {
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.right = layer.style.bottom = layer.style.top = layer.style.left = 0;
        layer.style.visibility = Visibility.Visible;
        // First child so every HUD panel added later goes on top of us, and the badges can never
        // cover a tooltip or a menu.
        hudRoot.Insert(0, layer);
    }

    public void Update(Camera camera)
    {
        // A camera or world can legitimately be absent between scenes.
        World world = World.DefaultGameObjectInjectionWorld;
        // layer.panel is null until the HUD is attached to a panel, and Show needs it to convert
        // screen coordinates.
        if (camera == null || world == null || !world.IsCreated || layer.panel == null)
        {
            HideAll();
            return;
        }

        // Queries die with their world. Rebind rather than caching one forever.
        EntityManager entityManager = world.EntityManager;
        // Clearing rows, layer and spare together drops every element built for the old world,
        // since its entities mean nothing in the new one.
        if (queryWorld != world || !queryWorld.IsCreated)
        {
            query = entityManager.CreateEntityQuery(
                ComponentType.ReadOnly<UnitDefense>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>());
            queryWorld = world;
            rows.Clear();
            layer.Clear();
            spare.Clear();
        }

        stale.Clear();
        foreach (Entity unit in rows.Keys) stale.Add(unit);

        ComponentTypeHandle<UnitDefense> defenseType = entityManager.GetComponentTypeHandle<UnitDefense>(true);
        ComponentTypeHandle<LocalTransform> transformType = entityManager.GetComponentTypeHandle<LocalTransform>(true);
        ComponentTypeHandle<UnitHealth> healthType = entityManager.GetComponentTypeHandle<UnitHealth>(true);
        EntityTypeHandle entityType = entityManager.GetEntityTypeHandle();

        using (NativeArray<ArchetypeChunk> chunks = query.ToArchetypeChunkArray(Allocator.Temp))
        {
            for (int c = 0; c < chunks.Length; c++)
            {
                ArchetypeChunk chunk = chunks[c];
                NativeArray<UnitDefense> defenses = chunk.GetNativeArray(ref defenseType);
                NativeArray<LocalTransform> transforms = chunk.GetNativeArray(ref transformType);
                NativeArray<UnitHealth> healths = chunk.GetNativeArray(ref healthType);
                NativeArray<Entity> entities = chunk.GetNativeArray(entityType);

                for (int i = 0; i < chunk.Count; i++)
                {
                    // Example: a cloaked detector that has been spotted gives 1 | 2 | 4 = 7; a
                    // unit with neither flag gives 0 and is skipped.
                    int kinds = (defenses[i].IsCloaked ? 1 : 0) | (defenses[i].CanDetect ? 2 : 0) |
                                // Discovery of a cloaked unit is shown apart from the unit simply
                                // being cloaked.
                                (defenses[i].IsCloaked && defenses[i].DetectedByMask != 0 ? 4 : 0);
                    // Dead or unmarked units get no Show call, so their rows stay in stale and are
                    // recycled below.
                    if (kinds == 0 || healths[i].IsDead) continue;
                    Show(camera, entities[i], transforms[i].Position, kinds);
                }
            }
        }

        for (int i = 0; i < stale.Count; i++)
        {
            if (!rows.TryGetValue(stale[i], out Row row)) continue;
            // Hidden rather than removed, so the element can be popped from spare later with its
            // icons intact.
            row.Element.style.display = DisplayStyle.None;
            spare.Push(row);
            rows.Remove(stale[i]);
        }
    }

    void Show(Camera camera, Entity unit, float3 position, int kinds)
    {
        // Marks the unit as seen this frame so the end of Update keeps its row.
        stale.Remove(unit);
        if (!rows.TryGetValue(unit, out Row row))
        {
            // A recycled row keeps its old Kinds and icons; the check below rebuilds them only
            // when they differ.
            row = spare.Count > 0 ? spare.Pop() : MakeRow();
            rows[unit] = row;
        }
        // A new row starts at Kinds -1, which no bit set equals, so it is always filled the first
        // time.
        if (row.Kinds != kinds) Fill(row, kinds);

        Vector3 world = camera.WorldToScreenPoint(
            new Vector3(position.x, position.y + HeightAboveUnit, position.z));
        // A non-positive depth means the point is behind the camera; the row stays in rows but is
        // hidden until the unit comes back into view.
        if (world.z <= 0f)
        {
            row.Element.style.display = DisplayStyle.None;
            return;
        }

        // WorldToScreenPoint measures y up from the bottom of the screen while the panel measures
        // down from the top, hence Screen.height minus y.
        Vector2 local = RuntimePanelUtils.ScreenToPanel(
            layer.panel, new Vector2(world.x, Screen.height - world.y));
        float width = Width(kinds);
        row.Element.style.display = DisplayStyle.Flex;
        // Centres the badge horizontally on the unit; vertically it subtracts half an icon plus
        // the top padding, 17 / 2 + 2 = 10.5, so the icon row is centred on the point.
        row.Element.style.left = local.x - width * 0.5f;
        row.Element.style.top = local.y - (IconSize * 0.5f + Pad);
    }

    /// <summary>
    /// Only bits 1 and 2 add icons; bit 4 changes how the cloak icon looks, not how many there are.
    /// Example: kinds 3 gives 2 × 17 + 1 × 3 + 2 × 2 = 41, and kinds 1 gives 17 + 0 + 4 = 21.
    /// </summary>
    static float Width(int kinds)
    {
        int n = ((kinds & 1) != 0 ? 1 : 0) + ((kinds & 2) != 0 ? 1 : 0);
        return n * IconSize + (n - 1) * IconGap + Pad * 2f;
    }

    sealed class Row
    {
        public VisualElement Element;
        public int Kinds = -1;
    }

    Row MakeRow()
    {
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.style.position = Position.Absolute;
        element.style.flexDirection = FlexDirection.Row;
        element.style.alignItems = Align.Center;
        element.style.paddingLeft = element.style.paddingRight = Pad;
        element.style.paddingTop = element.style.paddingBottom = Pad;
        element.style.backgroundColor = Backdrop;
        element.style.borderTopLeftRadius = element.style.borderTopRightRadius =
            element.style.borderBottomLeftRadius = element.style.borderBottomRightRadius = 5f;
        // Starts hidden; Show turns it on once it has a position.
        element.style.display = DisplayStyle.None;
        layer.Add(element);
        return new Row { Element = element };
    }

    /// <summary>
    /// Rebuilds the icons from scratch, cloak first and detector second; the cloak icon gets a gap
    /// on its right only when a detector icon follows it, and shows the revealed look when bit 4 is
    /// set.
    /// </summary>
    static void Fill(Row row, int kinds)
    {
        row.Kinds = kinds;
        row.Element.Clear();
        row.Element.style.width = Width(kinds);
        if ((kinds & 1) != 0)
            row.Element.Add(MakeIcon(CardStatusIcon.Kind.Cloaked, (kinds & 2) != 0, (kinds & 4) != 0));
        if ((kinds & 2) != 0)
            row.Element.Add(MakeIcon(CardStatusIcon.Kind.Detector, false, false));
    }

    static CardStatusIcon MakeIcon(CardStatusIcon.Kind kind, bool gapAfter, bool revealed)
    {
        // Backdrop is passed explicitly so this badge's colours do not depend on whatever is
        // painted beneath it.
        var icon = new CardStatusIcon(kind, true, IconSize, Backdrop, revealed: revealed);
        if (gapAfter) icon.style.marginRight = IconGap;
        return icon;
    }

    /// <summary>
    /// Appends everything the badge layer knows, against where each unit is on screen, to a debug
    /// file and returns that file's path.
    /// </summary>
    public string Dump(Camera camera)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (world == null || !world.IsCreated || camera == null) return "no world or camera";

        EntityManager em = world.EntityManager;
        var text = new StringBuilder();
        text.AppendLine("---- " + DateTime.Now.ToString("HH:mm:ss") +
                        "  rows=" + rows.Count + " spare=" + spare.Count +
                        " layerChildren=" + layer.childCount +
                        " screen=" + Screen.width + "x" + Screen.height);

        // Its own query, disposed below, so dumping does not depend on Update having bound one.
        EntityQuery everything = em.CreateEntityQuery(
            ComponentType.ReadOnly<UnitDefense>(),
            ComponentType.ReadOnly<LocalTransform>(),
            ComponentType.ReadOnly<UnitHealth>());
        using (NativeArray<Entity> entities = everything.ToEntityArray(Allocator.Temp))
        {
            int markers = 0;
            foreach (Entity e in entities)
            {
                UnitDefense def = em.GetComponentData<UnitDefense>(e);
                // Unlike Update this counts dead units too and ignores detection, so the count can
                // exceed the number of rows.
                if (!def.IsCloaked && !def.CanDetect) continue;
                markers++;

                float3 at = em.GetComponentData<LocalTransform>(e).Position;
                Vector3 onScreen = camera.WorldToScreenPoint(new Vector3(at.x, at.y + HeightAboveUnit, at.z));
                string type = em.HasComponent<UnitTypeId>(e)
                    ? em.GetComponentData<UnitTypeId>(e).Value.ToString() : "?";
                string team = em.HasComponent<UnitTeam>(e)
                    ? em.GetComponentData<UnitTeam>(e).Id.ToString() : "?";
                bool dead = em.GetComponentData<UnitHealth>(e).IsDead;

                // NO ROW marks a unit the layer is not tracking, such as a dead one.
                string row = "NO ROW";
                if (rows.TryGetValue(e, out Row r))
                    row = "row kinds=" + r.Kinds +
                          " display=" + r.Element.resolvedStyle.display +
                          " children=" + r.Element.childCount +
                          " bound=" + r.Element.worldBound;

                text.AppendLine("e" + e.Index + " type=" + type + " team=" + team +
                                " cloaked=" + def.IsCloaked + " detect=" + def.CanDetect +
                                " dead=" + dead +
                                " y=" + at.y.ToString("0.0") +
                                " screen=(" + onScreen.x.ToString("0") + "," + onScreen.y.ToString("0") + "," + onScreen.z.ToString("0.0") + ")" +
                                " " + row);
            }
            text.AppendLine(markers + " cloaked/detector units");
        }
        everything.Dispose();

        string path = Path.Combine(Application.persistentDataPath, "badge_debug.txt");
        // File errors are swallowed, so the path is logged and returned whether or not the append
        // succeeded.
        try { File.AppendAllText(path, text.ToString()); } catch { /* best effort */ }
        Debug.Log("[Badges] wrote " + path);
        return path;
    }

    /// <summary>
    /// Elements stay in the layer, hidden, so they can be reused once a camera and world are back.
    /// </summary>
    void HideAll()
    {
        foreach (Row row in rows.Values)
        {
            row.Element.style.display = DisplayStyle.None;
            spare.Push(row);
        }
        rows.Clear();
    }
}
