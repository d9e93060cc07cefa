using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Leaves a match and reloads the current scene with fresh DOTS worlds ("Return to Main Menu"),
/// or leaves the match and quits to the desktop. Both run as a coroutine on a host object that
/// survives the scene load.
/// </summary>
public class MatchSession : MonoBehaviour
{
    /// <summary>
    /// Only ever set to true, by a completed reset.
    /// </summary>
    public static bool ReturnedToMenu { get; private set; }
    public static string OnlineDirectoryAddress;
    public static string HostedAddress;
    public static string OnlineServerName;
    public static bool ReopenBrowseOnLoad;
    public static bool Resetting => resetting;
    /// <summary>
    /// Guards every entry point so only one reset or quit coroutine runs at a time.
    /// </summary>
    private static bool resetting;

    public static string PendingNotice;

    // Replay to play after the next scene load, with its start tick (<= 0 = from the start),
    // speed and paused state.
    public static ReplayData PendingReplay;
    public static int PendingReplaySeek;
    public static float PendingReplaySpeed = 1f;
    public static bool PendingReplayPaused;

    /// <summary>
    /// Stores the replay to play and reloads the scene the same way as returning to the menu.
    /// </summary>
    public static void RestartReplay(ReplayData data, int seekTick, float speed, bool paused)
    {
        // A reset already in progress keeps its own pending replay; this call is ignored.
        if (resetting)
        {
            return;
        }

        PendingReplay = data;
        PendingReplaySeek = seekTick;
        PendingReplaySpeed = speed;
        PendingReplayPaused = paused;
        // Clearing the directory address makes ReopenBrowseOnLoad false after the reload, so the
        // replay opens instead of the server browser.
        OnlineDirectoryAddress = null;
        OnlineServerName = null;
        ReturnToMenu();
    }

    public static void ReturnToMenu()
    {
        if (resetting)
        {
            return;
        }

        resetting = true;
        HostedAddress = null;
        // A fresh host object marked DontDestroyOnLoad lets the coroutine outlive the scene it
        // reloads.
        var hostObject = new GameObject("MatchSession");
        DontDestroyOnLoad(hostObject);
        var session = hostObject.AddComponent<MatchSession>();
        session.StartCoroutine(session.ResetRoutine());
    }

    public static void QuitToDesktop()
    {
        if (resetting)
        {
            return;
        }

        resetting = true;
        var hostObject = new GameObject("MatchSessionQuit");
        DontDestroyOnLoad(hostObject);
        var session = hostObject.AddComponent<MatchSession>();
        session.StartCoroutine(session.QuitRoutine());
    }

    // Leave the connection first, then give it a moment before the process goes away.
    private IEnumerator QuitRoutine()
    {
        var lockstepClient = FindAnyObjectByType<LockstepClient>();
        if (lockstepClient != null)
        {
            // Saved before Leave().
            lockstepClient.SaveLocalReplay(-1, false, "left the match");
        }

        if (lockstepClient != null)
        {
            lockstepClient.Leave();
        }

        var server = FindAnyObjectByType<LockstepServer>();
        if (server != null && server.IsRunning)
        {
            server.StopHosting();
        }

        // Realtime wait, so a paused or zero timeScale does not stall the quit.
        yield return new WaitForSecondsRealtime(0.4f);
        QuitGame.Now();
    }

    private IEnumerator ResetRoutine()
    {
        var lockstepClient = FindAnyObjectByType<LockstepClient>();
        if (lockstepClient != null)
        {
            // Saved before Leave().
            lockstepClient.SaveLocalReplay(-1, false, "left the match");
        }

        if (lockstepClient != null)
        {
            lockstepClient.Leave();
        }

        // A client hosting its own game stops hosting before the reload.
        var server = FindAnyObjectByType<LockstepServer>();
        if (server != null && server.IsRunning)
        {
            server.StopHosting();
        }

        var currentScene = SceneManager.GetActiveScene();
        // A scene outside the build list has buildIndex -1 and can only be loaded by name.
        AsyncOperation load = currentScene.buildIndex >= 0
            ? SceneManager.LoadSceneAsync(currentScene.buildIndex)
            : SceneManager.LoadSceneAsync(currentScene.name);

        if (load == null)
        {
            Debug.LogError($"[MatchSession] Could not reload scene '{currentScene.name}' -- is it in the Build Settings scene list? Staying where we are.");
            // Clearing the flag lets a later ReturnToMenu or QuitToDesktop try again.
            resetting = false;
            Destroy(gameObject);
            yield break;
        }

        // Async loads stop at 0.9 progress while activation is held back, so the worlds can be
        // swapped before the new scene wakes up.
        load.allowSceneActivation = false;
        while (load.progress < 0.9f)
        {
            yield return null;
        }

        // Deactivate the old scene before the worlds it used are disposed.
        foreach (var root in currentScene.GetRootGameObjects())
        {
            root.SetActive(false);
        }

        // Two frames let disabled objects and pending system updates settle before their worlds
        // are disposed.
        yield return null;
        yield return null;

        // Snapshot first, then dispose -- disposing while iterating World.All would change it.
        var old = new List<World>();
        for (int i = 0; i < World.All.Count; i++)
        {
            old.Add(World.All[i]);
        }

        foreach (var world in old)
        {
            if (world.IsCreated)
            {
                // A disposed world must leave the player loop first or the loop would still call
                // into it.
                ScriptBehaviourUpdateOrder.RemoveWorldFromCurrentPlayerLoop(world);
                world.Dispose();
            }
        }

        yield return null;

        // The new default world must exist before activation so the new scene's objects find it.
        DefaultWorldInitialization.Initialize("Default World");

        ReturnedToMenu = true;
        ReopenBrowseOnLoad = OnlineDirectoryAddress != null;

        load.allowSceneActivation = true;
        while (!load.isDone)
        {
            yield return null;
        }

        resetting = false;
        Destroy(gameObject);
    }
}
