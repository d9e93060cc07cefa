/*
 * Sound identifiers.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Transforms;

/// <summary>
/// Values are implicit, running from 0 (UiHover) to 32 (ConnectionLost); adding a member mid-list
/// renumbers all later ones, which matters wherever these are stored as numbers.
/// </summary>
public enum SoundId
{
    UiHover,
    UiClick,
    UiBack,
    UiTab,
    UiToggle,
    UiSlider,
    UiError,
    UiConfirm,
    UiOpen,
    UiClose,
    ChatMessage,
    ChatWhisper,
    PartyInvite,
    FriendRequest,
    QueueJoined,
    MatchFound,
    RaceHover,
    RacePick,
    RaceLockIn,
    RaceAllLocked,
    MatchCountdown,
    MatchGo,
    WaveArrives,
    IncomeUpgrade,
    TierUnlocked,
    UnitPlaced,
    UpgradeBought,
    PingSent,
    WipeArmed,
    WipeFired,
    Victory,
    Defeat,
    ConnectionLost,
}
