/*
 * Tests music and sound effects on the Game scene, run through a Harness. The playlist test steps
 * the engine and records each change of the playing track's name. The other two tests find the
 * AudioSources on the AudioManager's own object with Voices. They then use Played to read and
 * clear the clips handed to those sources. Because the clip is cleared, each read sees only plays
 * made since the previous read.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Music and sound (issue 25).</summary>
public class AudioTests
{
    [Fact]
    public void MenuPlaylistMovesToKeyCompatibleTracks()
    {
        using var run = new Harness("Game");
        // Fixes UnityEngine.Random's state before the playlist is made, so any random choice it
        // makes repeats from run to run.
        UnityEngine.Random.InitState(1);
        var list = new MusicPlaylist(new GameObject("Music"), () => Resources.LoadAll<AudioClip>("Audio/Music/Menu"), 1f, 4f, 1f);
        var played = new List<string>();
        for (int i = 0; i < 1800; i++)
        {
            list.Update(true, Time.unscaledDeltaTime);
            // A name is added only when it differs from the last entry, so played holds the
            // sequence of distinct consecutive tracks.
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
            // Gmaj must fill exactly the entries whose distance from its first index is even. For
            // example, g = 1 means Gmaj at 1, 3, 5 and another track at 0, 2, 4. For i < g, C#
            // gives -1 % 2 == -1, which correctly counts as odd.
            Assert.Equal((i - g) % 2 == 0, played[i] == "2__124_Gmaj");
        }
        Assert.Contains("1__120_Cmaj", played);
        Assert.Contains("3__128_Dmaj", played);
    }

    /// <summary>The sources of the AudioManager (made at BeforeSceneLoad outside batch mode).</summary>
    private static AudioSource[] Voices()
    {
        var manager = Object.FindAnyObjectByType<AudioManager>();
        Assert.NotNull(manager);
        // Only sources on the manager's own GameObject count, so sources elsewhere in the scene
        // are ignored.
        return System.Array.FindAll(Object.FindObjectsByType<AudioSource>(), s => s.gameObject == manager.gameObject);
    }

    /// <summary>The clips the sources were handed whose names start with the prefix, with their volumes;
    /// each is taken off its source, so the next play shows anew.</summary>
    private static List<(string Clip, float Volume)> Played(AudioSource[] voices, string prefix)
    {
        var played = new List<(string, float)>();
        foreach (var s in voices)
        {
            // An empty prefix matches every clip name.
            if (s.clip != null && s.clip.name.StartsWith(prefix))
            {
                played.Add((s.clip.name, s.volume));
                // Clearing the clip is what lets a later call count new plays.
                s.clip = null;
            }
        }
        return played;
    }

    [Fact]
    public void ClickPlaysItsCueAtTheSetVolumeAndMutedMasterSilencesAll()
    {
        using var run = new Harness("Game", 1f / 30, null, false);
        Assert.True(run.StepUntil(() => Hud.Button("Settings") != null, 120));
        var voices = Voices();
        Hud.Click(Hud.Button("Settings"));
        var panel = Hud.Root.Q("SettingsOverlay");
        Hud.Click(Hud.Button("Audio", panel));
        // Finds the Audio page's visible settings row whose label matches, and takes its integer
        // slider.
        SliderInt Slider(string row) => panel.Query(className: "set-row").ToList()
            .Find(r => Hud.Shown(r) && r.Q<Label>().text == row).Q<SliderInt>();
        Slider("Effects").value = 50;
        Slider("Master volume").value = 0;
        // The empty prefix clears every clip already queued, so only the click remains to be seen.
        Played(voices, "");
        EngineHost.Step();

        Hud.Click(Hud.Button("Solo Modes"));
        var click = Played(voices, "click_");
        // Exactly one source received a click cue.
        Assert.Single(click);
        Assert.Equal(0.55f * 0.5f, click[0].Volume, 3);  // the click's own volume times Effects
        // A master volume of 0 shows on AudioListener.volume, while the source keeps its own
        // Effects-scaled volume.
        Assert.Equal(0f, AudioListener.volume);
    }

    [Fact]
    public void WeaponFirePlaysNoFasterThanTheRateLimit()
    {
        using var run = new Harness("Game", 1f / 30, null, false);
        Assert.True(run.StepUntil(() => Camera.main != null, 60));
        var voices = Voices();
        var cam = Camera.main.transform;
        var shot = new AttackFiredEvent
        {
            WorldPos = cam.position + cam.forward * 10f,
            Style = 0,  // laser
            Shot = true,
        };
        int plays = 0;
        // 10 frames of 5 calls each make 50 fire requests.
        for (int frame = 0; frame < 10; frame++)
        {
            for (int i = 0; i < 5; i++)
            {
                AudioManager.PlayAttack(in shot, 0, -1, null);
            }
            // Played clears what it counts, so each frame adds only the sounds started since the
            // last step.
            plays += Played(voices, "cb_gun_shot_high_tonal").Count;
            EngineHost.Step();
        }

        // 50 shots in a third of a second: one laser sound per 0.05 s at most, every second frame.
        Assert.Equal(5, plays);
    }
}
