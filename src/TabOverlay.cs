using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

/// <summary>
/// The in-game player list: a compact card pinned under the top strip that stays up while the Show
/// Players key is held. The rows come from the shared comms panel, whose Mute and Report buttons open
/// the report panel on the HUD. The card lives on the shared HUD as a root-level panel so it is never
/// squeezed inside the top strip.
/// </summary>
public class TabOverlay {
    private readonly VisualElement card;
    private readonly CommsPanel panel;
    private readonly Label title;

    public bool IsShown { get; private set; }

    /// <summary>The player-list card, for the shared HUD to attach the full-screen report panel to.</summary>
    public VisualElement Card { get { return card; } }

    /// <summary>Builds the player-list card and adds it to <paramref name="hudRoot"/>.</summary>
    public TabOverlay(VisualElement hudRoot) {
        card = new VisualElement();
        // Pinned under the top strip, centred, and taller than it so it reads as a separate window
        // (opaque dark with an accent border) rather than part of the status bar.
        card.style.position = Position.Absolute;
        card.style.top = 70f;
        card.style.left = new Length(50f, LengthUnit.Percent);
        // Half of the 470 width, so with left at 50% the card sits centred whatever the screen
        // width.
        card.style.marginLeft = -235f;
        card.style.width = 470f;
        card.style.paddingTop = 10f; card.style.paddingBottom = 10f;
        card.style.paddingLeft = 14f; card.style.paddingRight = 14f;
        card.style.backgroundColor = new Color(0.03f, 0.055f, 0.095f, 0.96f);
        card.style.borderTopWidth = card.style.borderBottomWidth = card.style.borderLeftWidth = card.style.borderRightWidth = 2f;
        card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = new Color(0.3f, 0.8f, 1f);
        card.style.borderTopLeftRadius = card.style.borderTopRightRadius = card.style.borderBottomLeftRadius = card.style.borderBottomRightRadius = 8f;
        card.style.display = DisplayStyle.None;

        title = new Label("");
        title.style.color = new Color(0.75f, 0.94f, 1f);
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        title.style.marginBottom = 6f;
        card.Add(title);

        // The Mute and Report buttons open the shared report panel.
        panel = new CommsPanel { ReportRoot = hudRoot };
        card.Add(panel.Root);
        hudRoot.Add(card);
    }

    /// <summary>
    /// Per-frame: shows the player list while the Show Players key is held and the engine window is
    /// focused (<paramref name="allowed"/>), refreshing the rows from <paramref name="client"/> each
    /// time it opens.
    /// </summary>
    public void Update(LockstepClient client, bool allowed) {
        // The list opens only while the key is held, a keyboard exists and the client has a player
        // id other than 255; losing any of these closes it on the next frame.
        bool want = allowed && Keyboard.current != null && KeyBindings.IsPressed(GameAction.ShowPlayers)
                    && client != null && client.PlayerId != 255;
        // Acting only on a change of state means the title and rows are rebuilt once per opening,
        // not every frame the key stays down.
        if (want == IsShown) return;
        IsShown = want;
        // The title is rebuilt on each opening so it names the key as currently bound.
        if (want) title.text = "Players   (hold " + KeyBindings.Label(KeyBindings.Get(GameAction.ShowPlayers)) + ", click an icon to mute, Report for a problem player)";
        if (want) panel.Refresh(client);
        card.style.display = want ? DisplayStyle.Flex : DisplayStyle.None;
        // Brought to the front on each opening so panels added to the HUD later do not cover it.
        if (want) card.BringToFront();
    }
}
