// Test harness: boots the stand-in's player loop and composes a scene exactly as the start does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One scene run by the stand-in's engine loop, on a virtual clock, with its log captured.</summary>
public sealed class Harness : IDisposable
{
    /// <summary>Every line logged since the scene was composed.</summary>
    public readonly List<string> Log = new List<string>();

    /// <summary>The run's persistent-data folder: its own, or the one given (which outlives the run).</summary>
    public readonly string DataFolder;

    private readonly bool ownFolder;

    /// <summary>Every static field of the game's types as the run found it, with a copy of a list's or
    /// dictionary's contents: Dispose puts them back, as the next process would start from them.</summary>
    private readonly List<(FieldInfo Field, object Value, object[] Items)> statics = new List<(FieldInfo, object, object[])>();

    /// <summary>Boots the engine (in batch mode unless told otherwise) and composes the scene; each frame lasts
    /// frameSeconds. A dataFolder given is kept after the run, so a second run can start from it.</summary>
    public Harness(string scene, float frameSeconds = 1f / 60f, string dataFolder = null, bool batchMode = true)
    {
        foreach (Type type in typeof(MatchSession).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                object value = field.IsLiteral ? null : field.GetValue(null);
                if (!field.IsLiteral && (!field.IsInitOnly || value is IList || value is IDictionary))
                {
                    statics.Add((field, value, value is IDictionary d ? d.Keys.Cast<object>().Select(k => (object)new DictionaryEntry(k, d[k])).ToArray()
                        : (value as IList)?.Cast<object>().ToArray()));
                }
            }
        }
        ownFolder = dataFolder == null;
        DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataFolder);
        EngineHost.PersistentDataRoot = DataFolder;
        EngineHost.BatchModeOverride = batchMode;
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

    private void OnLog(string text, LogType kind)
    {
        lock (Log)
        {
            Log.Add(text);
        }
    }

    public void Dispose()
    {
        // A scene reload the game started finishes first; then the session's statics go, as they
        // would with the process (a quit never clears them).
        StepUntil(() => !MatchSession.Resetting, 600);
        EngineHost.LogReceived -= OnLog;
        EngineHost.Shutdown();
        foreach (var (field, value, items) in statics)
        {
            if (!field.IsInitOnly)
            {
                field.SetValue(null, value);
            }
            if (value is IDictionary dictionary)
            {
                dictionary.Clear();
                foreach (DictionaryEntry entry in items)
                {
                    dictionary.Add(entry.Key, entry.Value);
                }
            }
            else if (value is IList list && !list.IsReadOnly && !(value is Array { Rank: > 1 }))
            {
                for (int i = 0; list.IsFixedSize && i < items.Length; i++)
                {
                    list[i] = items[i];
                }
                if (!list.IsFixedSize)
                {
                    list.Clear();
                    Array.ForEach(items, item => list.Add(item));
                }
            }
        }
        foreach (var field in typeof(MatchSession).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!field.IsLiteral && !field.IsInitOnly)
            {
                field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }
        MatchSession.PendingReplaySpeed = 1f;
        EngineHost.FixedFrameTime = 0f;
        EngineHost.BatchModeOverride = null;
        // The player loop only logs what a system throws, such as a buffer read after a structural change.
        Assert.False(Logged("has been deallocated"), Log.Find(l => l.Contains("has been deallocated")));
        if (!ownFolder)
        {
            return;
        }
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
