using System.Collections.Generic;
using UnityEngine;
using Xunit;

/// <summary>Music and sound (issue 25).</summary>
public class AudioTests
{
    [Fact]
    public void MenuPlaylistMovesToKeyCompatibleTracks()
    {
        using var run = new Harness("Game");
        UnityEngine.Random.InitState(1);
        var list = new MusicPlaylist(new GameObject("Music"), () => Resources.LoadAll<AudioClip>("Audio/Music/Menu"), 1f, 4f, 1f);
        var played = new List<string>();
        for (int i = 0; i < 1800; i++)
        {
            list.Update(true, Time.unscaledDeltaTime);
            if (played.Count == 0 || played[played.Count - 1] != list.NowPlaying)
            {
                played.Add(list.NowPlaying);
            }
            EngineHost.Step();
        }

        Assert.True(played.Count >= 10, string.Join(", ", played));
        int g = played.IndexOf("2__124_Gmaj");
        for (int i = 0; i < played.Count; i++)
        {
            Assert.Equal((i - g) % 2 == 0, played[i] == "2__124_Gmaj");
        }
        Assert.Contains("1__120_Cmaj", played);
        Assert.Contains("3__128_Dmaj", played);
    }
}
