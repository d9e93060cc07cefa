/*
 * Keeps chat and ping filtering for a match as shared static state: a chat view plus chat-mute and
 * ping-mute flags for six player slots. Each mutating method raises Changed afterwards, even when
 * no value changes. ShowChat and ShowPing read this state to decide what the local player sees
 * from each slot.
 */
using System;
using UnityEngine.UIElements;

// Per-match chat view and per-player chat/ping mute settings.
public static class MatchComms
{
    private const int TeamSize = 3;

    public enum ChatView { Team, All, Off }          // which chat channels this player sees

    public static ChatView View = ChatView.Team;
    /// <summary>
    /// Slots 0 to 2 form one team and 3 to 5 the other, since InGroup compares each slot against
    /// TeamSize.
    /// </summary>
    public static readonly bool[] ChatMuted = new bool[TeamSize * 2];
    public static readonly bool[] PingMuted = new bool[TeamSize * 2];
    public static event Action Changed;

    public static void Reset()
    {
        View = ChatView.Team;
        Array.Clear(ChatMuted, 0, ChatMuted.Length);
        Array.Clear(PingMuted, 0, PingMuted.Length);
        Changed?.Invoke();
    }

    public static void SetView(ChatView view) { View = view; Changed?.Invoke(); }

    public static void ToggleChatMute(int player)
    {
        if (InRange(player)) { ChatMuted[player] = !ChatMuted[player]; Changed?.Invoke(); }
    }
    public static void TogglePingMute(int player)
    {
        if (InRange(player)) { PingMuted[player] = !PingMuted[player]; Changed?.Invoke(); }
    }
    // Mute the whole group, or unmute it when every targeted member is already muted on both channels.
    public static void ToggleGroup(int localPlayer, bool teammates, bool opponents)
    {
        var anyAudible = false;
        for (var p = 0; p < ChatMuted.Length; p++)
            if (InGroup(p, localPlayer, teammates, opponents) && (!ChatMuted[p] || !PingMuted[p])) anyAudible = true;
        // Example: if teammates 1 and 2 are muted on both channels, anyAudible is false and both
        // are unmuted; if 2 still has pings on, both are muted.
        for (var p = 0; p < ChatMuted.Length; p++)
            if (InGroup(p, localPlayer, teammates, opponents)) { ChatMuted[p] = anyAudible; PingMuted[p] = anyAudible; }
        Changed?.Invoke();
    }
    public static bool GroupFullyMuted(int localPlayer, bool teammates, bool opponents)
    {
        var any = false;
        for (var p = 0; p < ChatMuted.Length; p++)
        {
            if (!InGroup(p, localPlayer, teammates, opponents)) continue;
            any = true;
            if (!ChatMuted[p] || !PingMuted[p]) return false;
        }
        // An empty group, such as one from an out-of-range localPlayer, reports false.
        return any;
    }

    public static bool ShowChat(int from, ChatChannel channel, int localPlayer)
    {
        if (from == localPlayer) return true;
        // Senders outside the slot range skip the mute check and go to the view rule; with View
        // Off only the local player's own messages pass.
        if (InRange(from) && ChatMuted[from]) return false;
        return View == ChatView.All || (View == ChatView.Team && channel == ChatChannel.Team);
    }

    public static bool ShowPing(int from, int localPlayer) =>
        from == localPlayer || !InRange(from) || !PingMuted[from];

    private static bool InRange(int player) => player >= 0 && player < TeamSize * 2;
    private static bool InGroup(int player, int localPlayer, bool teammates, bool opponents)
    {
        // The local player is never part of a group, and an invalid localPlayer gives an empty
        // group.
        if (player == localPlayer || localPlayer < 0 || localPlayer >= 2 * TeamSize) return false;
        return player < TeamSize == localPlayer < TeamSize ? teammates : opponents;
    }
}
