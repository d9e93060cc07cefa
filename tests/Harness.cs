// Test harness: boots the stand-in's player loop and composes a scene exactly as the start does.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One scene run by the stand-in's engine loop, on a virtual clock, with its log captured.</summary>
public sealed class Harness : IDisposable
{
    /// <summary>Every line logged since the scene was composed.</summary>
    public readonly List<string> Log = new List<string>();

    /// <summary>The run's own persistent-data folder.</summary>
    public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>Boots the engine in batch mode and composes the scene; each frame lasts frameSeconds.</summary>
    public Harness(string scene, float frameSeconds = 1f / 60f)
    {
        Directory.CreateDirectory(DataFolder);
        EngineHost.PersistentDataRoot = DataFolder;
        EngineHost.BatchModeOverride = true;
        EngineHost.FixedFrameTime = frameSeconds;
        EngineHost.LogReceived += OnLog;
        Scenes.RegisterAll();
        EngineHost.Boot();
        Assert.True(EngineHost.LoadFirstScene(scene));
    }

    /// <summary>Steps frames until the condition holds; false when it never did.</summary>
    public bool StepUntil(Func<bool> condition, int maxFrames)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (condition())
            {
                return true;
            }
            EngineHost.Step();
        }
        return condition();
    }

    /// <summary>Whether a logged line contains the text.</summary>
    public bool Logged(string text) => Log.Exists(l => l.Contains(text));

    private void OnLog(string text, EngineHost.LogKind kind)
    {
        lock (Log)
        {
            Log.Add(text);
        }
    }

    public void Dispose()
    {
        EngineHost.LogReceived -= OnLog;
        EngineHost.Shutdown();
        EngineHost.FixedFrameTime = 0f;
        EngineHost.BatchModeOverride = null;
        try
        {
            Directory.Delete(DataFolder, true);
        }
        catch (IOException)
        {
        }
    }
}

/// <summary>Walks the HUD's element tree as a player reads the screen.</summary>
public static class Hud
{
    /// <summary>The root the PanelRenderer loaded Hud.uxml into.</summary>
    public static UnityEngine.UIElements.VisualElement Root
        => UnityEngine.Object.FindAnyObjectByType<UnityEngine.UIElements.PanelRenderer>().rootVisualElement;

    /// <summary>The first visible button whose text (or a label inside it) reads exactly the text.</summary>
    public static UnityEngine.UIElements.Button Button(string text, UnityEngine.UIElements.VisualElement under = null)
    {
        foreach (var b in (under ?? Root).Query<UnityEngine.UIElements.Button>().ToList())
        {
            if (Shown(b) && (b.text == text || b.Query<UnityEngine.UIElements.Label>().ToList().Exists(l => l.text == text)))
            {
                return b;
            }
        }
        return null;
    }

    /// <summary>Whether the element and its parents are displayed.</summary>
    public static bool Shown(UnityEngine.UIElements.VisualElement e)
    {
        for (; e != null; e = e.parent)
        {
            if (e.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.None)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Clicks the element as the mouse would, then lets a frame pass.</summary>
    public static void Click(UnityEngine.UIElements.VisualElement e)
    {
        using (var click = UnityEngine.UIElements.ClickEvent.GetPooled())
        {
            click.target = e;
            e.SendEvent(click);
        }
        EngineHost.Step();
    }
}
