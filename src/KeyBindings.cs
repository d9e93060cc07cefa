using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// The keyboard shortcuts, and which key triggers each of them. They are
/// player settings, remembered from one session to the next.
public static class KeyBindings
{
    /// <summary>
    /// Must equal the length of Defaults and Names and the number of GameAction values: every loop
    /// runs to Count and indexes both arrays by the action's integer value.
    /// </summary>
    public const int Count = 26;

    // PlayerPrefs key per slot: the prefix plus the action's name.
    private const string PrefPrefix = "cs_key_";
    /// <summary>
    /// Not one of the slots, so ResetAll clears it separately; the getter reads a missing value as
    /// 1, on by default.
    /// </summary>
    private const string PrefKeeps = "cs_ctrl_keeps_unit";

    /// <summary>
    /// Indexed by (int)GameAction, so the order here is the order of the enum; inserting a key
    /// shifts every later slot and every stored preference.
    /// </summary>
    private static readonly Key[] Defaults =
    {
        Key.W, Key.S, Key.A, Key.D, Key.Q, Key.E,      // camera move / rotate
        Key.Space, // centre on my base
        // Slots 1 to 9.
        Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
        Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9,
        Key.Tab, Key.Enter, Key.Z, Key.C, // players / chat / zoom
        Key.P, // pause
        // Snap to the newest wave, and snap to the action.
        Key.N, Key.M,
        // First person view.
        Key.L,
        // Same view: auto-aim, or free cam.
        Key.F,
        // Same view: hide the UI, and bring it back.
        Key.H
    };

    private static readonly string[] Names =
    {
        "Move up", "Move down", "Move left", "Move right",
        "Rotate left", "Rotate right", "Centre on my base",
        "Slot 1", "Slot 2", "Slot 3", "Slot 4", "Slot 5",
        "Slot 6", "Slot 7", "Slot 8", "Slot 9",
        "Show players (hold)", "Chat", "Zoom in", "Zoom out",
        "Pause the battle (Sandbox and Replay)",
        "Snap to the newest wave",
        "Snap to the action",
        "First person view (selected unit)",
        "First person: auto-aim / free cam",
        "First person: hide / show the UI"
    };

    // A setting with its own prefs key, apart from the key slots.
    public static bool ShiftKeepsSelection
    {
        get => PlayerPrefs.GetInt(PrefKeeps, 1) != 0;
        set { PlayerPrefs.SetInt(PrefKeeps, value ? 1 : 0); PlayerPrefs.Save(); }
    }

    /// <summary>
    /// Null until the first read; EnsureLoaded fills it from Defaults and the saved preferences.
    /// </summary>
    private static Key[] current;

    /// Name of an action, for the Settings screen.
    public static string ActionName(GameAction action) => Names[(int)action];

    public static Key Get(GameAction action)
    {
        EnsureLoaded();
        return current[(int)action];
    }

    /// True while the key is held down.
    public static bool IsPressed(GameAction action)
    {
        // Null when no keyboard is connected, which reads as not pressed.
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return false;
        KeyControl control = keyboard[Get(action)];
        return control != null && control.isPressed;
    }

    public static bool WasPressedThisFrame(GameAction action)
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return false;
        Key key = Get(action);
        KeyControl control = keyboard[key];
        if (control != null && control.wasPressedThisFrame) return true;
        // Enter also answers to the numpad's Enter.
        return key == Key.Enter && keyboard.numpadEnterKey.wasPressedThisFrame;
    }

    /// The key as the player sees it ("Tab", "-", "Down"). Falls back to the
    /// enum name if the layout has no display name for it.
    public static string Label(Key key)
    {
        Keyboard keyboard = Keyboard.current;
        KeyControl control = keyboard != null ? keyboard[key] : null;
        string label = control != null ? control.displayName : null;
        if (string.IsNullOrEmpty(label)) label = key.ToString();
        // Single characters are uppercased so a letter reads "W" and not "w"; longer names stay as
        // the layout gives them.
        return label.Length == 1 ? label.ToUpperInvariant() : label;
    }

    /// Any key the game can read that does not serve a fixed purpose. Shift,
    /// Ctrl, Alt, the Windows / Command keys, the context menu key, Escape and
    /// the lock, print screen and pause keys are not offered.
    public static bool IsAllowed(Key key)
    {
        if (key == Key.None) return false;
        // Relies on the order of the Key enum: everything from LeftShift to Escape is one run of
        // values, so inserting or reordering members there changes what is refused.
        if (key >= Key.LeftShift && key <= Key.Escape) return false;
        // Same reliance on enum order for the run from CapsLock to Pause.
        if (key >= Key.CapsLock && key <= Key.Pause) return false;
        return true;
    }

    // Keys that type no character into the chat line: Enter, the editing
    // keys, the function keys, the arrows and the navigation keys.
    private static bool TypesNothing(Key key) =>
        key == Key.Enter || key == Key.NumpadEnter || key == Key.Backspace
        || key == Key.Delete || key == Key.Insert
        || (key >= Key.F1 && key <= Key.F12)
        || (key >= Key.LeftArrow && key <= Key.DownArrow)
        || key == Key.PageUp || key == Key.PageDown || key == Key.Home || key == Key.End;

    /// <summary>
    /// Chat also needs a key that types nothing, or pressing it to open the chat line would write
    /// that character into it.
    /// </summary>
    public static bool IsAllowedFor(GameAction action, Key key)
        => IsAllowed(key) && (action != GameAction.Chat || TypesNothing(key));

    /// Why a key was refused: either the game keeps it, or chat needs one
    /// that types no character.
    public static string WhyNot(GameAction action, Key key)
        => !IsAllowed(key) ? Label(key) + " can't be used: it is kept for the game (Esc, Shift, Ctrl, Alt, Windows and the lock keys)."
           : "Chat needs a key that doesn't type a character: Enter, a function key, an arrow key or similar.";

    /// <summary>
    /// Finds another slot already holding `key`. On false, `other` is set to `action` only because
    /// out parameters must be assigned, and means nothing.
    /// </summary>
    public static bool TryGetConflict(GameAction action, Key key, out GameAction other)
    {
        EnsureLoaded();
        for (int i = 0; i < Count; i++)
            if (i != (int)action && current[i] == key) { other = (GameAction)i; return true; }
        other = action;
        return false;
    }

    /// Binds `key` to an action that no other action already uses. `Swap` is
    /// the version that gives the other action this one's previous key.
    public static void Set(GameAction action, Key key)
    {
        EnsureLoaded();
        // Refuses silently: callers that need to know why should ask IsAllowedFor, WhyNot or
        // TryGetConflict first.
        if (!IsAllowedFor(action, key) || TryGetConflict(action, key, out _)) return;
        current[(int)action] = key;
        Save((int)action);
    }

    /// Binds `key` to `action` and, if something else used it, gives that this
    /// action's previous key instead of failing: two actions never share one.
    public static void Swap(GameAction action, Key key)
    {
        EnsureLoaded();
        if (!IsAllowedFor(action, key)) return;
        if (TryGetConflict(action, key, out GameAction other))
        {
            // The previous key of the action given away has to be allowed for
            // it, or this would strand an action on a key it can not use.
            if (!IsAllowedFor(other, current[(int)action])) return;
            // The other action takes this one's old key before this one takes the new key, so no
            // two slots ever share a key, and both changes are saved.
            current[(int)other] = current[(int)action];
            Save((int)other);
        }
        current[(int)action] = key;
        Save((int)action);
    }

    public static void ResetAll()
    {
        // A copy, so later rebinding never writes into Defaults.
        current = (Key[])Defaults.Clone();
        // Deleting the stored keys instead of writing the defaults means a later change to
        // Defaults reaches players who reset.
        for (int i = 0; i < Count; i++) PlayerPrefs.DeleteKey(PrefPrefix + (GameAction)i);
        PlayerPrefs.DeleteKey(PrefKeeps);
        PlayerPrefs.Save();
    }

    private static void Save(int index)
    {
        // Stored under the action's enum name, so renaming a GameAction member drops that slot's
        // saved key back to its default.
        PlayerPrefs.SetInt(PrefPrefix + (GameAction)index, (int)current[index]);
        PlayerPrefs.Save();
    }

    private static void EnsureLoaded()
    {
        if (current != null) return;
        current = (Key[])Defaults.Clone();
        for (int i = 0; i < Count; i++)
        {
            string key = PrefPrefix + (GameAction)i;
            if (!PlayerPrefs.HasKey(key)) continue;
            // IsDefined guards against integers no Key member has, before the value is cast and
            // used.
            int value = PlayerPrefs.GetInt(key, (int)Defaults[i]);
            // A stored key this build does not offer for the slot is dropped
            // for the default rather than read back.
            if (System.Enum.IsDefined(typeof(Key), value) && IsAllowedFor((GameAction)i, (Key)value))
                current[i] = (Key)value;
        }
        // Two slots sharing a key: reset everything rather than carry a broken
        // binding forever.
        for (int i = 0; i < Count; i++)
            for (int j = i + 1; j < Count; j++)
                if (current[i] == current[j]) { current = (Key[])Defaults.Clone(); return; }
    }
}
