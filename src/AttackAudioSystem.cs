using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Plays the weapon sounds: reads the AttackFiredEvent buffer after the simulation has
/// stepped and hands every shot to AudioManager.PlayAttack, with the shooter's race and
/// unit name from the unit catalogue. CombatSystem clears the buffer at the start of each
/// fixed step; this system also clears it once read, so a frame without a fixed step never
/// plays the same shots twice. Presentation-only, client-side.
/// </summary>
[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial struct AttackAudioSystem : ISystem
{
    public void OnUpdate(ref SystemState state)
    {
        // No listener in batch mode; CombatSystem's own clear keeps the buffer small there.
        if (Application.isBatchMode || !SystemAPI.HasSingleton<AttackFiredEvent>())
            return;
        DynamicBuffer<AttackFiredEvent> events = SystemAPI.GetSingletonBuffer<AttackFiredEvent>();
        if (events.Length == 0)
            return;
        // Copied first: playing a sound may touch the world, which could move the buffer.
        NativeArray<AttackFiredEvent> batch = events.ToNativeArray(Allocator.Temp);
        events.Clear();

        bool hasCatalog = SystemAPI.TryGetSingletonBuffer(out DynamicBuffer<UnitCatalogEntry> catalog);
        for (int i = 0; i < batch.Length; i++)
        {
            AttackFiredEvent evt = batch[i];
            // UnitTypePlusOne 0 means no unit type: no race, no unit clips, the style's sound.
            int unit = evt.UnitTypePlusOne - 1;
            int race = hasCatalog && unit >= 0 && unit < catalog.Length ? catalog[unit].Race : -1;
            string unitName = hasCatalog ? UnitNameCache.Of(catalog, unit) : null;
            AudioManager.PlayAttack(in evt, race, unit, unitName);
        }
        batch.Dispose();
    }
}
