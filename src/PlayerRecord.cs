/*
 * A buffer element of owned unit upgrades, and a serializable per-player record with account,
 * name, party, race and flags.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

public struct PlayerUnitUpgrades : IBufferElementData
{
    public uint OwnedMask;
    public int LastAbilityPlusOne;

    /// <summary>
    /// 32 matches the bit count of the uint OwnedMask; indices must stay below it, since in C# 1u
    /// &lt;&lt; 32 wraps to 1u &lt;&lt; 0.
    /// </summary>
    public const int MaxUpgradesPerUnit = 32;
}

[System.Serializable]
public struct PlayerRecord
{
    public int Slot;
    public int Team;
    public bool LeftEarly;
    public bool ReportedResult;
    public int AccountId;
    public string Username;
    public string PartyCode;
    public string Race;
    public bool IsComputer;
    public bool RandomPick;
}
