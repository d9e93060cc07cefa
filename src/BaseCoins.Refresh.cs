using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

/// <summary>The slow half of BaseCoins: which seats have a coin and what
/// each coin shows, rebuilt from the simulation twice a second.</summary>
public partial class BaseCoins
{
    /// <summary>The race id each seat's coin was last given (the icon is looked up only on a change).</summary>
    private readonly string[] shownRaceId = new string[6];

    /// <summary>
    /// Finds the two main bases, makes a coin for every seat that has chosen a race and drops the
    /// coins of seats that are gone. The front shows the race (an enemy's hidden pick only once
    /// it has fielded units), the back the player's rank badge.
    /// </summary>
    private void Refresh(World world, LockstepClient client)
    {
        // No template material yet (no ZoneGridRenderer): nothing can be built; try next time.
        if (!EnsureAssets()) return;
        if (root == null) root = new GameObject("BaseCoins");
        if (!haveBase[0] || !haveBase[1]) FindBases(world);

        string[] raceIds = ReadRaceIds(world, out bool[] unchosen);
        bool[] played = ReadHasSpawned(world);
        bool[] hiddenPick = ReadHiddenPicks(world);
        int localTeam = client.LocalTeam == TeamID.A ? 0 : 1;

        teamSeats[0].Clear();
        teamSeats[1].Clear();
        for (int seat = 0; seat < 6; seat++)
        {
            if (unchosen[seat]) continue;
            int team = seat < 3 ? 0 : 1;
            teamSeats[team].Add(seat);
            if (!coins.TryGetValue(seat, out Coin coin))
            {
                coin = MakeCoin(seat, team);
                coins.Add(seat, coin);
                shownRaceId[seat] = null;
            }
            // A hidden pick stays secret from the other team until that seat has fielded units.
            bool showRace = !hiddenPick[seat] || played[seat] || team == localTeam || client.IsSpectator || client.IsReplay;
            string raceId = showRace ? raceIds[seat] : "";
            if (raceId != shownRaceId[seat])
            {
                shownRaceId[seat] = raceId;
                coin.Race = RaceCatalog.Icon(raceId);
                SetDecal(coin.FrontDecal, coin.Race);
            }
            Texture rank = RankStyle.Badge(client.BadgeOfPlayer(seat));
            if (rank != coin.Rank) { coin.Rank = rank; SetDecal(coin.BackDecal, rank); }
        }

        // Seats that left the match lose their coin.
        var gone = new List<int>();
        foreach (int seat in coins.Keys) if (unchosen[seat]) gone.Add(seat);
        foreach (int seat in gone)
        {
            Object.Destroy(coins[seat].Root);
            coins.Remove(seat);
        }
    }

    /// <summary>Which seats asked for their race to stay hidden.</summary>
    private static bool[] ReadHiddenPicks(World world)
    {
        var hidden = new bool[6];
        var query = world.EntityManager.CreateEntityQuery(typeof(MatchPhase), typeof(PlayerRace));
        if (!query.IsEmptyIgnoreFilter)
        {
            var races = world.EntityManager.GetBuffer<PlayerRace>(query.GetSingletonEntity(), true);
            for (int i = 0; i < races.Length && i < hidden.Length; i++) hidden[i] = races[i].Hidden;
        }
        query.Dispose();
        return hidden;
    }
}
