// The start: does the Unity host's part. It registers the game's scenes, composes the chosen one
// (-scene NAME, default Game) and runs the stand-in's player loop until Application.Quit.
using System;
using UnityEngine;

/// <summary>Entry point of the start.</summary>
public static class Program
{
    /// <summary>Runs the chosen scene; the exit code is the one given to Application.Quit.</summary>
    public static int Main(string[] args)
    {
        string scene = "Game";
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "-scene")
            {
                scene = args[i + 1];
            }
        }
        Scenes.RegisterAll();
        return EngineHost.Run(scene);
    }
}
