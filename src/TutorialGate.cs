using System.Collections.Generic;
using UnityEngine;

/// What the tutorial lets the player do, and nothing else. Unset means no limit -- which is every other mode.
///
/// Static: set where the lesson is chosen, read by the MonoBehaviours drawing the wheel, overlays and units. Gates what the player may REQUEST;
/// the requests still go through the simulation's own validation.
public static class TutorialGate
{
    /// <summary>
    /// ClearLimits puts every field below back to its "no limit" value; add any new limit there
    /// too.
    /// </summary>
    public static int OnlyRace = -1; // wheel index; -1 = any
    public static bool ClickLock;
    public static List<Rect> LitRects; // wheel-local, GUI space (y down); null = no highlight.
    // Purchase limits (null = no limit).
    public static string OnlyUnit;                // set -> only this build is claimable
    /// <summary>
    /// Zero means no slot limit, which is the value ClearLimits restores.
    /// </summary>
    public static int OnlyTier;                   // set -> only this slot may be bought
    public static bool BlockFlavors;              // flavor cards off
    public static bool BlockEconomy;
    public static bool BlockTier;
    /// <summary>
    /// Zero allows no placements at all, which is different from -1.
    /// </summary>
    public static int PlaceBudget = -1;           // placements allowed; -1 no limit
    public static bool PlaceBottomThird;          // may only land in the grid's bottom third
    public static bool NoMarkerSelect;            // markers can't be selected

    /// Which kinds of request are allowed at all.
    public static bool AllowWipe = true;
    public static bool AllowTier = true;
    public static bool AllowEconomy = true;
    public static bool AllowUpgrade = true;
    public static bool AllowPlace = true;

    // UI state reported to the tutorial; not limits.
    public static int MenuState;
    public static int SelectedBattleUnits;
    public static bool PointerOverCard;
    public static int SelectedMarkers;

    public static void ClearLimits()
    {
        OnlyRace = -1; OnlyUnit = null; OnlyTier = 0;
        BlockFlavors = false; BlockEconomy = false; BlockTier = false;
        NoMarkerSelect = false;
        ClickLock = false; LitRects = null; PlaceBudget = -1; PlaceBottomThird = false;
        // Every Allow flag goes back on, so only the lesson that is set next can narrow them
        // again.
        bool on = true; AllowWipe = on; AllowTier = on; AllowEconomy = on; AllowUpgrade = on; AllowPlace = on;
    }

    /// Part of the wheel's cache stamp: changes whenever the card limits change.
    public static int CardStamp => OnlyTier * 4 + (BlockFlavors ? 1 : 0) + (OnlyUnit != null ? 2 : 0);

    /// <summary>
    /// Empty, not null, when nothing is in hand.
    /// </summary>
    public static string UnitInHand = ""; // UI state for redrawing the summoner chip; not a limit
    /// What the cursor is over right now, whether or not anything has been picked yet.
    public static string HoveredUnit = "";
}

/// The content files the mode loads from: unit files, the race file, model prefabs and upgrade library files, in one place to review before shipping.
public class UnitContentManifest : ScriptableObject
{
    public TextAsset[] unitFiles;
    public TextAsset racesFile;
    public GameObject[] modelPrefabs;
    public TextAsset[] upgradeLibraryFiles;
}
