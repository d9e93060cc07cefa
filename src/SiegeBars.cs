/*
 * Draws a progress bar above each live siege unit while it is deploying or packing, using UI
 * Toolkit elements placed over the 3D view. Each Update rebuilds a query over the default ECS
 * world, works out a 0–1 fill for each eligible unit, and hands it to Show. Show positions that
 * unit's bar on screen. Entities that got no bar this frame are still left in the stale list
 * afterwards, so their bars are hidden and pooled in spare for reuse. Changing worlds throws away
 * the query, the dictionary, the pool and every child element.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UIElements;

public class SiegeBars
{
    const float BarWidth = 56f;
    const float BarHeight = 8f;
    const float HeightAboveUnit = 2f;

    /// <summary>
    /// Full-screen container for all bars. It ignores picking, so bars never block clicks on the
    /// HUD beneath them.
    /// </summary>
    readonly VisualElement layer;
    EntityQuery query;
    /// <summary>
    /// The world the query was built for. When it differs from the current world or is destroyed,
    /// Update rebuilds the query and drops every bar.
    /// </summary>
    World queryWorld;

    // One bar per siege unit, keyed by the unit's Entity. Recreating a
    // VisualElement every frame a unit is alive would hammer the panel with
    // dirty marks and reattach/detach churn for nothing.
    readonly Dictionary<Entity, VisualElement> bars = new Dictionary<Entity, VisualElement>();
    /// <summary>
    /// Scratch list refilled each Update with every key in bars. Show removes each unit it draws,
    /// so whatever remains had no bar this frame.
    /// </summary>
    readonly List<Entity> stale = new List<Entity>();
    /// <summary>
    /// Hidden bars that are still children of layer. Popping one skips building and styling a new
    /// element, but it must not be added to layer again.
    /// </summary>
    readonly Stack<VisualElement> spare = new Stack<VisualElement>();

    public SiegeBars(VisualElement hudRoot)
    {
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        layer.style.visibility = Visibility.Visible;
        // Below LocalPlayerPanel etc. so any later gameplay HUD still reads on
        // top of the bars rather than the other way round.
        hudRoot.Insert(0, layer);
    }

    public void Update(Camera camera)
    {
        World world = World.DefaultGameObjectInjectionWorld;
        if (camera == null || world == null || !world.IsCreated || layer.panel == null)
        {
            HideAll();
            return;
        }

        EntityManager em = world.EntityManager;
        if (queryWorld != world || !queryWorld.IsCreated)
        {
            query = em.CreateEntityQuery(
                ComponentType.ReadOnly<SiegeState>(),
                ComponentType.ReadOnly<SiegeProfile>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>(),
                ComponentType.ReadOnly<UnitTeam>());
            queryWorld = world;
            bars.Clear();
            // Clearing spare along with layer matters: pooled bars are never re-added when popped,
            // so a spare that was detached here would vanish when reused.
            layer.Clear();
            spare.Clear();
        }

        stale.Clear();
        foreach (var kvp in bars) stale.Add(kvp.Key);

        // All six arrays come from the same query with no change in between, so index i names the
        // same entity in each.
        using var states = query.ToComponentDataArray<SiegeState>(Allocator.Temp);
        using var profiles = query.ToComponentDataArray<SiegeProfile>(Allocator.Temp);
        using var transforms = query.ToComponentDataArray<LocalTransform>(Allocator.Temp);
        using var healths = query.ToComponentDataArray<UnitHealth>(Allocator.Temp);
        using var teams = query.ToComponentDataArray<UnitTeam>(Allocator.Temp);
        using var entities = query.ToEntityArray(Allocator.Temp);
        for (int i = 0; i < entities.Length; i++)
        {
            if (healths[i].IsDead) continue;

            float progress, total;
            SiegeState s = states[i];
            if (s.Phase == SiegePhase.Deploying)
            {
                total = profiles[i].DeployTime.ToFloat();
                // Fill grows as the timer runs down; with DeployTime 4 and Timer 1 it is 1 - 0.25
                // = 0.75. A zero or negative time shows a full bar.
                progress = total <= 0f ? 1f : 1f - Mathf.Clamp01(s.Timer.ToFloat() / total);
            }
            else if (s.Phase == SiegePhase.Packing)
            {
                total = profiles[i].PackTime.ToFloat();
                // Fill follows Timer / PackTime; with PackTime 4 and Timer 1 it is 0.25. A zero or
                // negative time shows an empty bar.
                progress = total <= 0f ? 0f : Mathf.Clamp01(s.Timer.ToFloat() / total);
            }
            else
            {
                // Mobile / Deployed bars show no transition to chart.
                continue;
            }

            Show(camera, entities[i], transforms[i].Position, progress, teams[i].Id);
        }

        // Whatever is still in `stale` got no bar this frame - died, or is no
        // longer deploying or packing.
        for (int i = 0; i < stale.Count; i++)
        {
            if (bars.TryGetValue(stale[i], out VisualElement el))
            {
                el.style.display = DisplayStyle.None;
                spare.Push(el);
                bars.Remove(stale[i]);
            }
        }
    }

    void Show(Camera camera, Entity unit, float3 position, float progress, TeamID team)
    {
        // Marks the unit as seen this frame so the cleanup loop in Update keeps its bar.
        stale.Remove(unit);

        Vector3 world = new Vector3(position.x, position.y + HeightAboveUnit, position.z);
        Vector3 screen = camera.WorldToScreenPoint(world);

        if (!bars.TryGetValue(unit, out VisualElement bar))
        {
            if (spare.Count > 0)
            {
                bar = spare.Pop();
            }
            else
            {
                bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.style.position = Position.Absolute;
                bar.style.width = BarWidth;
                bar.style.height = BarHeight;
                bar.style.backgroundColor = new Color(0f, 0f, 0f, 0.65f);
                bar.style.borderTopWidth = bar.style.borderBottomWidth = bar.style.borderLeftWidth = bar.style.borderRightWidth = 1f;
                Color border = new Color(1f, 1f, 1f, 0.55f);
                bar.style.borderTopColor = bar.style.borderBottomColor = bar.style.borderLeftColor = bar.style.borderRightColor = border;
                bar.style.borderTopLeftRadius = bar.style.borderTopRightRadius = 2f;
                bar.style.borderBottomLeftRadius = bar.style.borderBottomRightRadius = 2f;

                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.style.position = Position.Absolute;
                fill.style.top = fill.style.bottom = fill.style.left = 0;
                bar.Add(fill);
                layer.Add(bar);
            }
            bars[unit] = bar;
        }

        // Behind the camera: keep the bar but hide it.
        bool visible = screen.z > 0f;
        // A non-positive z means the point is behind the camera, where the projected x and y are
        // not usable.
        if (!visible)
        {
            bar.style.display = DisplayStyle.None;
            return;
        }

        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(
            layer.panel,
            new Vector2(screen.x, Screen.height - screen.y));

        bar.style.display = DisplayStyle.Flex;
        // Centres the bar on the projected point; with BarWidth 56 the left edge sits 28 units
        // left of it.
        bar.style.left = panelPos.x - BarWidth * 0.5f;
        bar.style.top = panelPos.y - BarHeight * 0.5f;

        // Child 0 is the fill added when the bar was built. Pooled bars keep it, because hiding
        // only changes display.
        VisualElement fillEl = bar[0];
        fillEl.style.width = Length.Percent(Mathf.Clamp01(progress) * 100f);
        fillEl.style.backgroundColor = team == TeamID.A
            ? new Color(1f, 0.35f, 0.28f, 0.95f)
            : new Color(0.3f, 0.68f, 1f, 0.95f);
    }

    /// <summary>
    /// Bars stay in layer while hidden, so a later Show can pop them from spare without adding them
    /// again.
    /// </summary>
    void HideAll()
    {
        foreach (var kvp in bars)
        {
            kvp.Value.style.display = DisplayStyle.None;
            spare.Push(kvp.Value);
        }
        bars.Clear();
    }
}
