using System;

/// <summary>
/// What a unit is made of and how it moves and fights; a unit carries at most one of each
/// opposing pair (UnitTags.OpposingPairs). Bit f lines up with the AI's tag share f.
/// </summary>
[Flags]
public enum UnitTag : ushort
{
    /// <summary>No tag.</summary>
    None = 0,
    /// <summary>Light.</summary>
    Light = 1 << 0,
    /// <summary>Heavy.</summary>
    Heavy = 1 << 1,
    /// <summary>Biological.</summary>
    Biological = 1 << 2,
    /// <summary>Mechanical.</summary>
    Mechanical = 1 << 3,
    /// <summary>Swarm.</summary>
    Swarm = 1 << 4,
    /// <summary>Elite.</summary>
    Elite = 1 << 5,
    /// <summary>Ranged.</summary>
    Ranged = 1 << 6,
    /// <summary>Melee.</summary>
    Melee = 1 << 7,
    /// <summary>Nimble.</summary>
    Nimble = 1 << 8,
    /// <summary>Lumbering.</summary>
    Lumbering = 1 << 9,
}
