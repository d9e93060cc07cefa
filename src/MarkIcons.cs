using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UIElements;

// In-world status badges. Mark / Seed / Grounded / Disarmed each hover above their unit while the
// effect is active. Projection runs against the gameplay camera, and the badges are plain overlay
// elements anchored under the HUD root.
public class MarkIcons {
    // Badge edge and how much space each occupies, so simultaneously present badges line up without
    // colliding.
    private const float IconSize = 30f;
    private const float IconSpacing = 32f;
    // World-space height of the badge centre above a unit's own transform.
    private const float HeightAboveUnit = 2.3f;
    /// <summary>
    /// A Mark badge with this many seconds or fewer left blinks. Every other badge stays steady.
    /// </summary>
    private const float UrgentSeconds = 1.5f;

    private static readonly CardStatusIcon.Kind[] Kinds =
    {
        CardStatusIcon.Kind.Mark, CardStatusIcon.Kind.Seed,
        CardStatusIcon.Kind.Grounded, CardStatusIcon.Kind.Disarmed,
    };

    private readonly VisualElement layer;
    private readonly Dictionary<(Entity unit, int kind), VisualElement> icons =
        new Dictionary<(Entity, int), VisualElement>();
    private readonly List<(Entity unit, int kind)> stale = new List<(Entity, int)>();
    /// <summary>
    /// One pool per badge kind, indexed the same way as Kinds. A pooled element already holds the
    /// right icon and only needs to be moved and shown again.
    /// </summary>
    private readonly Stack<VisualElement>[] spare =
    {
        new Stack<VisualElement>(), new Stack<VisualElement>(),
        new Stack<VisualElement>(), new Stack<VisualElement>(),
    };
    /// <summary>
    /// Scratch flags for each unit, in the same order as Kinds and spare. The index is also the
    /// kind value stored in every key.
    /// </summary>
    private readonly bool[] present = new bool[4];

    private EntityQuery query;
    private World queryWorld;

    public MarkIcons(VisualElement hudRoot) {
        layer = new VisualElement { pickingMode = PickingMode.Ignore };
        layer.style.position = Position.Absolute;
        layer.style.left = layer.style.top = layer.style.right = layer.style.bottom = 0;
        layer.style.visibility = Visibility.Visible;
        // Behind every other HUD element so a badge never sits on top of UI chrome.
        hudRoot.Insert(0, layer);
    }

    public void Update(Camera camera) {
        World world = World.DefaultGameObjectInjectionWorld;
        if (camera == null || world == null || !world.IsCreated || layer.panel == null) {
            HideAll();
            return;
        }

        // Re-created whenever the world changes; queries cannot outlive their world.
        if (queryWorld != world || !queryWorld.IsCreated) {
            query = world.EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<ActiveStatusEffect>(),
                ComponentType.ReadOnly<LocalTransform>(),
                ComponentType.ReadOnly<UnitHealth>());
            queryWorld = world;
            // Elements from the old world are dropped rather than pooled. Their Entity keys would
            // not refer to anything in the new world.
            icons.Clear();
            layer.Clear();
            for (int i = 0; i < spare.Length; i++) spare[i].Clear();
        }

        // Anything not re-entered this frame is pooled below.
        stale.Clear();
        // A copy is needed because icons changes during the pass, and a Dictionary cannot be
        // changed while it is being enumerated.
        foreach ((Entity unit, int kind) key in icons.Keys) stale.Add(key);

        float time = Time.unscaledTime;
        var bufferHandle = world.EntityManager.GetBufferTypeHandle<ActiveStatusEffect>(true);
        var transformHandle = world.EntityManager.GetComponentTypeHandle<LocalTransform>(true);
        var healthHandle = world.EntityManager.GetComponentTypeHandle<UnitHealth>(true);
        var entityHandle = world.EntityManager.GetEntityTypeHandle();

        using (NativeArray<ArchetypeChunk> chunks = query.ToArchetypeChunkArray(Allocator.Temp)) {
            for (int c = 0; c < chunks.Length; c++) {
                ArchetypeChunk chunk = chunks[c];
                var buffers = chunk.GetBufferAccessor(ref bufferHandle);
                var transforms = chunk.GetNativeArray(ref transformHandle);
                var healths = chunk.GetNativeArray(ref healthHandle);
                var entities = chunk.GetNativeArray(entityHandle);
                for (int i = 0; i < chunk.Count; i++) {
                    // A dead unit shows no badges; any it had are pooled below.
                    if (healths[i].IsDead) continue;

                    DynamicBuffer<ActiveStatusEffect> effects = buffers[i];
                    float urgent = -1f;
                    for (int k = 0; k < present.Length; k++) present[k] = false;

                    for (int b = 0; b < effects.Length; b++) {
                        // An effect with no time left shows no badge, even if it is still in the
                        // buffer.
                        if (effects[b].TimeRemaining.Raw <= 0) continue;
                        switch (effects[b].Type) {
                            case StatusEffectType.Marked:
                                present[0] = true;
                                // Only the Mark badge blinks. If a unit has several Marked
                                // entries, the last one in the buffer sets the blink timing.
                                urgent = effects[b].TimeRemaining.ToFloat();
                                break;
                            case StatusEffectType.Seeded:
                                present[1] = true;
                                break;
                            case StatusEffectType.Grounded:
                                if (effects[b].Magnitude.Raw > 0) present[2] = true;
                                break;
                            case StatusEffectType.Disarmed:
                                if (effects[b].Magnitude.Raw > 0) present[3] = true;
                                break;
                        }
                    }

                    int shown = 0;
                    for (int k = 0; k < present.Length; k++) if (present[k]) shown++;
                    if (shown == 0) continue;

                    // Badges present together are spread in a row centred over the unit.
                    int slot = 0;
                    for (int k = 0; k < present.Length; k++) {
                        if (!present[k]) continue;
                        // The offset is (slot - (shown - 1) / 2) * IconSpacing. For three badges
                        // that gives -32, 0 and +32, so the middle badge sits right above the
                        // unit.
                        Show(camera, entities[i], k, (slot - (shown - 1) * 0.5f) * IconSpacing,
                            transforms[i].Position, k == 0 ? urgent : -1f, time);
                        slot++;
                    }
                }
            }
        }

        // Pool whatever this frame did not re-enter.
        for (int i = 0; i < stale.Count; i++) {
            if (!icons.TryGetValue(stale[i], out VisualElement icon)) continue;
            icon.style.display = DisplayStyle.None;
            spare[stale[i].kind].Push(icon);
            icons.Remove(stale[i]);
        }
    }

    private void Show(Camera camera, Entity unit, int kind, float xOffset, float3 position,
        float remaining, float time) {
        (Entity, int) key = (unit, kind);
        // Takes the key out of this frame's stale list, so the pooling pass at the end of Update
        // leaves a badge that was shown again alone.
        stale.Remove(key);

        Vector3 screen = camera.WorldToScreenPoint(
            new Vector3(position.x, position.y + HeightAboveUnit, position.z));

        // Each kind reuses its own pooled element first. A new element is added to the layer only
        // once, and after that it is only hidden or shown.
        if (!icons.TryGetValue(key, out VisualElement icon)) {
            if (spare[kind].Count > 0) {
                icon = spare[kind].Pop();
            } else {
                // A fully transparent colour is passed, so the badge draws only its icon.
                icon = new CardStatusIcon(Kinds[kind], true, IconSize, new Color(0f, 0f, 0f, 0f));
                icon.style.position = Position.Absolute;
                layer.Add(icon);
            }
            icons[key] = icon;
        }

        // Behind the camera the projected point is mirrored, so the badge would reappear in the
        // corner of the screen.
        if (screen.z <= 0f) {
            icon.style.display = DisplayStyle.None;
            return;
        }

        // Screen (bottom-left) to panel-local (top-left).
        Vector2 local = RuntimePanelUtils.ScreenToPanel(layer.panel,
            new Vector2(screen.x, Screen.height - screen.y));

        // A quiet vertical drift.
        float drift = Mathf.Sin(time * 3f + unit.Index * 0.7f) * 2f;

        icon.style.display = DisplayStyle.Flex;
        icon.style.left = local.x - IconSize * 0.5f + xOffset;
        icon.style.top = local.y - IconSize * 0.5f + drift;
        // A remaining value of -1 means the badge has no timer, so it stays at full opacity. A
        // Mark in its last 1.5 s pulses between 0.35 and 1.0.
        icon.style.opacity = remaining < 0f || remaining > UrgentSeconds
            ? 0.95f
            : 0.35f + 0.65f * Mathf.Abs(Mathf.Sin(time * 12f));
    }

    private void HideAll() {
        // Hidden badges go back to their pools, and the query is kept, so the next valid frame
        // rebuilds everything from the current effects.
        foreach (KeyValuePair<(Entity unit, int kind), VisualElement> pair in icons) {
            pair.Value.style.display = DisplayStyle.None;
            spare[pair.Key.kind].Push(pair.Value);
        }
        icons.Clear();
    }
}
