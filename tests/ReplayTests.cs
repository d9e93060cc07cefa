/*
 * Records a Versus AI match by leaving it for the menu and reads back the single replay file it
 * leaves. The tests then drive playback through the Replays panel and its control bar. They check
 * file round-trips, the recorded winner, speed changes, seeking, taking over into the sandbox, and
 * a backward seek that reloads the scene. RecordVersusAi and OpenFromPanel must run in that order,
 * because the panel expects exactly one replay row.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Replays (scene Game): the file, the Replays panel, watching, seeking, take-over, restarting.</summary>
public class ReplayTests
{
    /// <summary>
    /// Plays a Versus AI match for some ticks and leaves it for the menu, which keeps its replay.
    /// With a loser, that team's main base falls there and the match steps on a second before leaving.
    /// </summary>
    private static string RecordVersusAi(Harness run, int ticks, TeamID? loser = null)
    {
        LockstepClient client = MatchEndTests.StartVersusAi(run);
        Assert.True(run.StepUntil(() => client.CurrentTick >= ticks, 400));
        if (loser.HasValue)
        {
            MatchEndTests.DestroyMainBase(loser.Value);
            // After the base is destroyed, the match must advance 60 more ticks within 20 steps,
            // so the end is recorded before leaving.
            Assert.True(run.StepUntil(() => client.CurrentTick >= ticks + 60, 20));
        }
        MatchSession.ReturnToMenu();
        Assert.True(run.StepUntil(() => !MatchSession.Resetting && Hud.Button("Replays") != null, 60));
        // Single throws unless exactly one replay file exists, so each test must start with an
        // empty client replay folder.
        return Directory.GetFiles(ReplayFile.ClientFolder, "*" + ReplayFile.Extension).Single();
    }

    /// <summary>Replays panel, then the row of the replay.</summary>
    private static LockstepClient OpenFromPanel(string gameId)
    {
        Hud.Click(Hud.Button("Replays"));
        Button row = Hud.Root.Query<Button>(className: "replay-file-row").ToList().Single();
        Assert.StartsWith(gameId, row.text);
        Hud.Click(row);
        LockstepClient client = Object.FindAnyObjectByType<LockstepClient>();
        Assert.True(client.IsReplay);
        return client;
    }

    private static Button BarButton(string text)
        => Hud.Button(text, Hud.Root.Query<VisualElement>(className: "replay-bar").ToList().Single());

    [Fact]
    public void AReplayReadsBackEqualAndPlaysToItsRecordedWinner()
    {
        using var run = new Harness("Game", 0.25f);
        string path = RecordVersusAi(run, 2400);
        Assert.True(ReplayFile.TryRead(path, out ReplayData kept, out string why), why);
        Assert.Equal(path, kept.SourcePath);
        Assert.True(kept.Ticks.Count >= 2400);
        Assert.Contains(kept.Ticks, t => t.Bundle.Any(b => b.Any(c => c.Type == CommandType.PlaceMarker)));

        // The relay's record of a match Team A left: its forfeit, given on a seat of Team B.
        var forfeit = new ReplayTick { DisconnectMask = kept.Ticks[0].DisconnectMask, Bundle = new InputCommand[6][] };
        for (int s = 0; s < 6; s++) forfeit.Bundle[s] = new InputCommand[0];
        forfeit.Bundle[3] = new[] { new InputCommand { Team = TeamID.A, Type = CommandType.Forfeit, ParamA = (int)TeamID.A } };
        kept.Ticks.Add(forfeit);
        kept.Header.WinnerTeam = 1;
        kept.Header.ForfeitWin = true;
        ReplayFile.Write(path, kept.Header, kept.Ticks);

        Assert.True(ReplayFile.TryRead(path, out ReplayData back, out why), why);
        Assert.Equal(JsonUtility.ToJson(kept.Header), JsonUtility.ToJson(back.Header));
        // TickCount in the rewritten header must follow the appended tick, going from the recorded
        // count to that count plus one.
        Assert.Equal(kept.Ticks.Count, back.Header.TickCount);
        Assert.Equal(kept.Ticks.Count, back.Ticks.Count);
        for (int i = 0; i < kept.Ticks.Count; i++)
        {
            Assert.Equal(kept.Ticks[i].DisconnectMask, back.Ticks[i].DisconnectMask);
            for (int s = 0; s < 6; s++) Assert.Equal(kept.Ticks[i].Bundle[s], back.Ticks[i].Bundle[s]);
        }

        LockstepClient client = OpenFromPanel(kept.Header.GameId);
        // At 16x the replay should reach the added forfeit tick within 60 steps, and match over
        // must then report the header's winner.
        Hud.Click(BarButton("16x"));
        Assert.True(run.StepUntil(() => MatchEndTests.State().MatchOver, 60));
        Assert.Equal(back.Header.WinnerTeam, (int)MatchEndTests.State().Winner);
        Assert.True(client.ReplayFinished);
    }

    [Fact]
    public void ALocalMatchLeftAfterItsEndKeepsItsWinner()
    {
        using var run = new Harness("Game", 0.25f);
        string path = RecordVersusAi(run, 60, TeamID.A);
        Assert.True(ReplayFile.TryRead(path, out ReplayData kept, out string why), why);
        Assert.Equal((int)TeamID.B, kept.Header.WinnerTeam);
    }

    [Fact]
    public void ReplayBarSeeksChangesSpeedAndHandsTheBoardToTheSandbox()
    {
        using var run = new Harness("Game", 0.25f);
        string path = RecordVersusAi(run, 600);
        LockstepClient client = OpenFromPanel(Path.GetFileNameWithoutExtension(path));
        Assert.Single(Hud.Root.Query<VisualElement>(className: "replay-bar").ToList());

        // Played counts the replay ticks that pass in four steps at a given speed. If 1x plays 10
        // ticks, 4x must play between 32 and 48, since the window is four times plus or minus 8.
        int Played(string speed)
        {
            Hud.Click(BarButton(speed));
            int before = client.ReplayCurrentTick;
            run.StepUntil(() => false, 4);
            return client.ReplayCurrentTick - before;
        }
        int normal = Played("1x");
        int fast = Played("4x");
        Assert.Equal(4f, client.ReplaySpeed);
        Assert.InRange(fast, 4 * normal - 8, 4 * normal + 8);

        Hud.Click(BarButton("Pause"));
        // A forward seek while paused finishes in place: only ReplaySeeking is awaited, and the
        // tick lands exactly on 500.
        client.ReplaySeek(500);
        Assert.True(run.StepUntil(() => !client.ReplaySeeking, 30));
        Assert.Equal(500, client.ReplayCurrentTick);

        // Taking over turns the same client from a replay into a sandbox and hides the replay bar.
        // The sandbox label may take a few steps to appear.
        Hud.Click(BarButton("Take over"));
        Assert.False(client.IsReplay);
        Assert.True(client.IsSandbox && client.SandboxTakeover);
        Assert.True(run.StepUntil(() => Hud.Root.Query<Label>().ToList().Any(l => l.text == "Sandbox and Replay" && Hud.Shown(l)), 5));
        Assert.False(Hud.Shown(Hud.Root.Query<VisualElement>(className: "replay-bar").ToList().Single()));
    }

    [Fact]
    public void RestartingFromATickResumesThereAfterTheReload()
    {
        using var run = new Harness("Game", 0.25f);
        string path = RecordVersusAi(run, 600);
        LockstepClient client = OpenFromPanel(Path.GetFileNameWithoutExtension(path));
        Hud.Click(BarButton("16x"));
        Assert.True(run.StepUntil(() => client.ReplayCurrentTick >= 500, 60));

        // A backward seek restarts the replay after a reload and runs it on to the tick.
        Hud.Click(BarButton("Pause"));
        // A backward seek goes through a scene reset, so a new LockstepClient replaces the old
        // one.
        client.ReplaySeek(300);
        Assert.True(run.StepUntil(() => !MatchSession.Resetting, 60));
        LockstepClient after = Object.FindAnyObjectByType<LockstepClient>();
        Assert.NotSame(client, after);
        Assert.True(run.StepUntil(() => after.IsReplay && !after.ReplaySeeking && after.ReplayCurrentTick >= 300, 60));
        // PendingReplay is null once the reloaded client has picked up the replay.
        Assert.Null(MatchSession.PendingReplay);
        // Four extra steps leave the tick at 300, which proves the paused state and the 16x speed
        // carried over through the reload.
        run.StepUntil(() => false, 4);
        Assert.Equal(300, after.ReplayCurrentTick);
        Assert.True(after.ReplayPaused);
        Assert.Equal(16f, after.ReplaySpeed);
        Assert.False(Hud.Shown(Hud.Root.Q<VisualElement>("MainMenuRoot")));
    }
}
