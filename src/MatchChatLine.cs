/*
 * A byte-backed chat channel enum and a serializable chat line record.
 */
using System;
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

public enum ChatChannel : byte { Team, All }

/// <summary>
/// Being [Serializable], with string fields, this is a managed type that Unity serializers such as
/// JsonUtility can write.
/// </summary>
[Serializable]
public struct MatchChatLine
{
    public int Slot;
    public int AccountId;
    public string Name;
    /// <summary>
    /// Channel is an int while ChatChannel is a byte enum (Team 0, All 1), so a cast is needed
    /// between them.
    /// </summary>
    public int Channel;
    public int Second;
    public string Text;
}
