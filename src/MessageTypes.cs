/*
 * Byte-backed network message kinds and the reasons an auth request can be rejected.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Networking.Transport;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Values are implicit, running from 0 (AssignPlayer) to 32 (SpectatorCount); adding a member
/// anywhere but the end renumbers every later one, which changes what each byte means wherever
/// these are sent or stored.
/// </summary>
public enum MessageType : byte
{
    AssignPlayer,
    RosterComplete,
    TickData,
    Hello,
    HistoryTickData,
    HistoryAck,
    MatchConfig,
    RequestGameList,
    GameList,
    CreateGame,
    GameCreated,
    RacePreview,
    RacePreviewBroadcast,
    StartGame,
    LobbyState,
    MatchResult,
    AuthRejected,
    RequestTeam,
    RequestRandomRace,
    RandomRace,
    VersionMismatch,
    Chat,
    ChatBroadcast,
    PlayerNames,
    Ping,
    PingBroadcast,
    TelemetryChunk,
    StateHash,
    DesyncNotice,
    MoveSeat,
    RequestWatchList,
    WatchList,
    SpectatorCount
}

/// <summary>
/// Reasons start at 1, so 0, the default, is no named reason; WrongVersion is 6 and SpectatorsFull
/// is 8.
/// </summary>
public enum AuthRejectReason : byte
{
    LoginRequired = 1,
    AlreadyInMatch = 2,
    MatchFull = 3,
    PrivateGame = 4,
    PartyDoesNotFit = 5,
    WrongVersion = 6,
    NotStarted = 7,
    SpectatorsFull = 8
}
