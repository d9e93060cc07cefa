using UnityEngine;

/// <summary>Ends the game from the menus (the main menu's Quit button, the in-match menu's quit).</summary>
public static class QuitGame
{
    /// <summary>Quits the application with exit code 0.</summary>
    public static void Now()
    {
        Debug.Log("[QuitGame] Quitting.");
        Application.Quit(0);
    }
}
