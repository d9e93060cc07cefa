/*
 * Builds a banner under the HUD root that stays hidden until Show(true) fills in its hint text,
 * button glyphs, tooltips and colours from the camera's free-cam state and UiHidden. The right
 * button flips UiHidden, and Apply then hides or shows the whole HUD root. The hint text, tooltips
 * and colours are written only in Show, so a toggle alone does not update them. Show(false) hides
 * the banner and brings the interface back.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The banner shown while driving a unit in first person. Shows the key hints, and has a
/// button that hides the whole game interface. To bring the interface back, hit the same
/// button again on the banner that is still shown.
/// </summary>
public class FirstPersonBanner
{
    readonly VisualElement hudRoot;
    readonly RtsCameraController camera;
    readonly VisualElement panel;
    readonly Label label;
    readonly Button freeButton;
    readonly Button uiButton;

    /// <summary>
    /// OffColor is the resting button colour; OnColor marks an active mode, either free cam or a
    /// hidden interface.
    /// </summary>
    static readonly Color OffColor = new Color(0.12f, 0.20f, 0.30f, 0.88f);
    static readonly Color OnColor = new Color(0.20f, 0.42f, 0.62f, 0.95f);

    public bool UiHidden { get; private set; }

    public FirstPersonBanner(VisualElement hudRoot, RtsCameraController camera)
    {
        this.hudRoot = hudRoot;
        this.camera = camera;

        // Ignore lets clicks pass through the panel, label and row to the game view. The buttons
        // keep the default picking mode, so they still take clicks.
        panel = new VisualElement { pickingMode = PickingMode.Ignore };
        panel.style.position = Position.Absolute;
        panel.style.top = 12f;
        panel.style.left = 0f;
        panel.style.right = 0f;
        panel.style.alignItems = Align.Center;
        // Starts hidden; only Show(true) switches it to Flex.
        panel.style.display = DisplayStyle.None;
        // Visibility is inherited in UI Toolkit, so this explicit Visible keeps the banner and its
        // buttons on screen when Apply sets its parent hudRoot to Hidden.
        panel.style.visibility = Visibility.Visible;

        label = new Label("") { pickingMode = PickingMode.Ignore };
        label.style.fontSize = 14f;
        label.style.unityTextAlign = TextAnchor.UpperCenter;
        label.style.color = new Color(0.86f, 0.94f, 1f, 0.92f);
        label.style.marginBottom = 6f;
        panel.Add(label);

        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.style.flexDirection = FlexDirection.Row;

        // The lambda reads the camera's current state on each click, so every press flips between
        // auto-aim and free cam.
        freeButton = MakeButton(() => camera.SetFirstPersonFree(!camera.FirstPersonFree));
        uiButton = MakeButton(ToggleUi);
        row.Add(freeButton);
        row.Add(uiButton);
        panel.Add(row);

        hudRoot.Add(panel);
    }

    static Button MakeButton(System.Action click) => new Button(click)
    {
        style =
        {
            height = 26f,
            minWidth = 34f,
            marginLeft = 4f,
            marginRight = 4f,
            fontSize = 13f,
            backgroundColor = OffColor,
            color = new Color(0.86f, 0.94f, 1f),
        },
    };

    /// <summary>Hide or show the game interface from the banner.</summary>
    public void ToggleUi()
    {
        UiHidden = !UiHidden;
        Apply();
    }

    void Apply()
    {
        // This hides everything under hudRoot except the banner, which stays visible because of
        // its own explicit setting.
        hudRoot.style.visibility = UiHidden ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>Shows or hides the banner. Hiding it also brings the interface back.</summary>
    public void Show(bool on, string notice = "")
    {
        // Turns the key bound to an action into the text shown inside the brackets.
        string K(GameAction a) => KeyBindings.Label(KeyBindings.Get(a));

        if (on)
        {
            label.text = $"FIRST PERSON   [{K(GameAction.FirstPerson)}] or Esc to leave" +
                         (string.IsNullOrEmpty(notice) ? "" : "\n" + notice) +
                         $"\n<  {(camera.FirstPersonFree ? "free cam" : "auto-aim")} [{K(GameAction.FirstPersonFree)}]     >  {(UiHidden ? "show" : "hide")} UI [{K(GameAction.FirstPersonHideUi)}]     (hold Ctrl to click)";
            freeButton.text = "<";
            uiButton.text = ">";
            freeButton.tooltip = (camera.FirstPersonFree
                                     ? "Free cam (the view goes only where the mouse looks). Click for auto-aim"
                                     : "Auto-aim (the view follows the unit's target). Click for free cam") +
                                 $"  [{K(GameAction.FirstPersonFree)}]";
            uiButton.tooltip = (UiHidden ? "UI hidden. Click to show it" : "Click to hide the UI") +
                               $"  [{K(GameAction.FirstPersonHideUi)}]";
            freeButton.style.backgroundColor = camera.FirstPersonFree ? OnColor : OffColor;
            uiButton.style.backgroundColor = UiHidden ? OnColor : OffColor;
            panel.style.display = DisplayStyle.Flex;
            Apply();
        }
        else
        {
            if (panel.style.display != DisplayStyle.None) panel.style.display = DisplayStyle.None;
            // Once the banner is gone, nothing on screen can bring the interface back, so it is
            // always restored here.
            UiHidden = false;
            if (hudRoot.style.visibility != Visibility.Visible) hudRoot.style.visibility = Visibility.Visible;
        }
    }
}
