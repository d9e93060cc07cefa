using System;
using Unity.Entities;

/// <summary>
/// Bitmask tags identifying what a unit is made of and how it moves/fights.
/// Bonus damage lists (DamageBonuses) match against these.
/// </summary>
public struct UnitTags : IComponentData, IQueryTypeParameter
{
    public UnitTag Value;

    /// <summary>Comma-separated tag names, or "None".</summary>
    public static string Describe(UnitTag tags)
    {
        System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
        foreach (UnitTag flag in Enum.GetValues(typeof(UnitTag)))
        {
            // Skipping the zero flag stops None from being listed; combined enum values would also
            // be listed if they are fully present.
            if ((ushort)flag != 0 && (tags & flag) != 0)
            {
                names.Add(flag.ToString());
            }
        }

        return names.Count > 0 ? string.Join(", ", names) : "None";
    }

    /// <summary>
    /// Each entry ORs two tags together into one mask per pair.
    /// </summary>
    public static readonly UnitTag[] OpposingPairs =
    {
        UnitTag.Light | UnitTag.Heavy,
        UnitTag.Biological | UnitTag.Mechanical,
        UnitTag.Swarm | UnitTag.Elite,
        UnitTag.Ranged | UnitTag.Melee,
        UnitTag.Nimble | UnitTag.Lumbering,
    };
}
