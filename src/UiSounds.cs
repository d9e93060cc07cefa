using UnityEngine;
using UnityEngine.UIElements;

// Wires the interface sounds onto every widget of a screen, once per root. Rather than
// touching every screen (and every widget it creates afterwards), it listens on the
// root itself: PointerOver catches any button hover, Click catches any button or toggle
// and plays the sound matching what the button is — race cards get their own pick
// sound, back-style buttons the close sound, filter segments and chat tabs the tab tap.
public static class UiSounds
{
    /// <summary>
    /// A class on the root marks it as wired; attaching twice would otherwise play every sound
    /// twice.
    /// </summary>
    private const string Marker = "cs-ui-sounds";
    /// <summary>
    /// Shared across all roots; it keeps one hover sound per button entry instead of one per child
    /// element crossed.
    /// </summary>
    private static Button lastHover;

    public static void Attach(VisualElement root)
    {
        if (root == null || root.ClassListContains(Marker))
            return;
        root.AddToClassList(Marker);
        // Trickle-down makes the root see events before the widgets' own handlers, which could
        // stop propagation.
        root.RegisterCallback<ClickEvent>(OnClick, TrickleDown.TrickleDown);
        root.RegisterCallback<PointerOverEvent>(OnOver, TrickleDown.TrickleDown);
    }

    private static void OnClick(ClickEvent e)
    {
        // Walks up from the element hit to the nearest toggle or button, since clicks often land
        // on a label or icon inside it.
        for (VisualElement v = e.target as VisualElement; v != null; v = v.parent)
        {
            // Checked before Button, so a button nested inside a toggle makes the toggle sound.
            if (v is Toggle)
            {
                Sfx.Play(SoundId.UiToggle);
                return;
            }
            if (v is Button b)
            {
                Sfx.Play(ClickSoundFor(b));
                return;
            }
        }
    }

    private static SoundId ClickSoundFor(Button button)
    {
        if (button.ClassListContains("race-card"))
            return SoundId.RacePick;
        if (button.name == "RaceLockInButton")
            return SoundId.RaceLockIn;
        string label = button.text ?? string.Empty;
        // Assumes the button has a name; a button without one may throw here. Label matches are
        // exact and case-sensitive.
        if (button.name.EndsWith("BackButton") || label == "Back" || label == "Close"
            || label == "Cancel" || label == "Done" || label == "No" || label == "Revert")
            return SoundId.UiBack;
        if (button.ClassListContains("set-seg") || button.ClassListContains("chat-tab"))
            return SoundId.UiTab;
        return SoundId.UiClick;
    }

    private static void OnOver(PointerOverEvent e)
    {
        for (VisualElement v = e.target as VisualElement; v != null; v = v.parent)
        {
            if (v is Button b)
            {
                // A disabled button neither plays a sound nor becomes lastHover, so hovering it
                // again after it is enabled still sounds.
                if (b == lastHover || !b.enabledInHierarchy)
                    return;
                lastHover = b;
                Sfx.Play(b.ClassListContains("race-card") ? SoundId.RaceHover : SoundId.UiHover);
                return;
            }
        }
        // Reset when the pointer is over no button, so re-entering the same button plays again.
        lastHover = null;
    }
}
