/*
 * Drives the Game scene through a Harness to check the Settings overlay. OpenSettings waits for
 * the main menu, opens Settings, switches to a tab and returns the overlay so later button lookups
 * stay inside it. The rebinding test runs two harnesses on one temp folder, so the second one
 * reads what the first saved. The display test uses 0.25 s steps to time a mode change against its
 * 15 s revert window.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Xunit;

/// <summary>Settings: key bindings and the display review (issue 23).</summary>
public class SettingsTests
{
    /// <summary>Opens Settings from the main menu on the tab and returns its overlay.</summary>
    private static VisualElement OpenSettings(Harness run, string tab)
    {
        // Waits up to 120 harness steps because the menu button is not present on the first frame.
        run.StepUntil(() => Hud.Button("Settings") != null, 120);
        Hud.Click(Hud.Button("Settings"));
        Assert.True(SettingsPanel.IsOpen);
        var panel = Hud.Root.Q("SettingsOverlay");
        Hud.Click(Hud.Button(tab, panel));
        return panel;
    }

    /// <summary>The key button on the row of the action.</summary>
    private static Button KeyButton(VisualElement panel, GameAction action)
        => panel.Query(className: "set-row").ToList()
            .First(r => Hud.Shown(r) && r.Q<Label>().text == KeyBindings.ActionName(action)).Q<Button>();

    [Fact]
    public void RebindingToAKeyInUseSwapsTheTwoAndSurvivesARestart()
    {
        // A fresh folder per run keeps saved bindings from other runs out, and both harnesses
        // below share it.
        string folder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var run = new Harness("Game", 1f / 60f, folder))
            {
                var panel = OpenSettings(run, "Controls");
                // Clicking the key button puts that row into capture mode, which the next line
                // checks.
                Hud.Click(KeyButton(panel, GameAction.CameraUp));
                Assert.Equal("Press a key...", KeyButton(panel, GameAction.CameraUp).text);
                // S is already bound to CameraDown, as the swapped result shows, so the binding
                // must not change until Swap is clicked; Step(2) lets the press reach the capture.
                Keyboard.current.Press(Key.S);
                EngineHost.Step(2);
                Keyboard.current.Release(Key.S);
                Assert.Equal(Key.W, KeyBindings.Get(GameAction.CameraUp));
                Hud.Click(Hud.Button("Swap", panel));
                Assert.Equal(new[] { "S", "W" }, new[] { KeyButton(panel, GameAction.CameraUp).text, KeyButton(panel, GameAction.CameraDown).text });
            }
            // A second harness on the same folder acts as a restart, so the swap must come back
            // from disk.
            using (var run = new Harness("Game", 1f / 60f, folder))
            {
                var panel = OpenSettings(run, "Controls");
                Assert.Equal(new[] { "S", "W" }, new[] { KeyButton(panel, GameAction.CameraUp).text, KeyButton(panel, GameAction.CameraDown).text });
            }
        }
        finally
        {
            // Runs even when an assertion fails, and deletes recursively so no saved files are
            // left behind.
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ADisplayChangeRevertsAfterFifteenSecondsUnlessKept()
    {
        // Each step is 0.25 s, so 4 steps make one second: 13 * 4 = 52 steps is 13 s, and 2 * 4 +
        // 1 = 9 more steps reaches 15.25 s, just past the revert.
        using var run = new Harness("Game", 0.25f);
        var panel = OpenSettings(run, "Display");
        var before = DisplaySettings.Live();
        // Choosing the mode that is not live ensures Apply makes a real change.
        string other = before.Mode == DisplaySettings.ModeWindowed ? "Fullscreen" : "Windowed";

        Hud.Click(Hud.Button(other, panel));
        Hud.Click(Hud.Button("Apply", panel));
        Assert.NotEqual(before.Mode, DisplaySettings.Live().Mode);
        Assert.True(Hud.Shown(Hud.Button("Keep", panel)));
        run.StepUntil(() => false, 13 * 4);
        Assert.NotEqual(before.Mode, DisplaySettings.Live().Mode);
        run.StepUntil(() => false, 2 * 4 + 1);
        Assert.Equal(before.Mode, DisplaySettings.Live().Mode);
        Assert.Null(Hud.Button("Keep", panel));

        Hud.Click(Hud.Button(other, panel));
        Hud.Click(Hud.Button("Apply", panel));
        Hud.Click(Hud.Button("Keep", panel));
        // 16 s is past the 15 s window, so a kept change must still be live and also persisted.
        run.StepUntil(() => false, 16 * 4);
        Assert.NotEqual(before.Mode, DisplaySettings.Live().Mode);
        Assert.Equal(DisplaySettings.Live().Mode, DisplaySettings.Load().Mode);
    }
}
