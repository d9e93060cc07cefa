/*
 * Builds a modal overlay on the HUD that shows a staff warning and one acknowledge button, and
 * returns that overlay to the caller. Pressing the button disables it and sends the warning id
 * through the account client. The reply callback then goes one of two ways: on an error it
 * re-enables the button and shows the message, and on success it detaches the overlay and runs the
 * done callback. If the HUD root or the account client is missing, nothing is built and null is
 * returned.
 */
using System;

using UnityEngine;
using UnityEngine.UIElements;

// Blocking warning overlay, shown when staff sent the player a warning.
// Modal: they must read it and Acknowledge, which the game requires before
// start/join.
public static class WarningUi
{
    static readonly Color Amber = new Color(0.95f, 0.76f, 0.37f);

    public static VisualElement Show(VisualElement hudRoot, AccountClient account,
                                     string text, int id, Action done)
    {
        // With no root to attach to or no client to send through, the caller gets null and done is
        // never invoked.
        if (hudRoot == null || account == null) return null;

        var overlay = new VisualElement();
        overlay.AddToClassList("game-menu-overlay");
        overlay.style.backgroundColor = new Color(0.010f, 0.020f, 0.035f, 0.94f);

        var panel = new VisualElement();
        panel.AddToClassList("game-menu-panel");
        panel.style.width = 500;
        panel.style.maxHeight = new Length(92, LengthUnit.Percent);
        panel.style.borderTopColor = panel.style.borderLeftColor =
            panel.style.borderRightColor = panel.style.borderBottomColor = Amber;

        // BringToFront moves the overlay to the end of hudRoot's children, so it draws above HUD
        // elements that were added earlier.
        hudRoot.Add(overlay);
        overlay.Add(panel);
        overlay.BringToFront();

        var title = new Label("Warning from staff");
        title.AddToClassList("game-menu-title");
        title.style.color = Amber;
        panel.Add(title);

        panel.Add(Hint(
            "A staff member looked into a report about your behavior and sent you this warning:",
            13, new Color(0.79f, 0.84f, 0.89f)));

        var bodyBox = new ScrollView(ScrollViewMode.Vertical);
        bodyBox.style.maxHeight = 220;
        bodyBox.style.marginTop = 4;
        bodyBox.style.marginBottom = 8;
        bodyBox.style.backgroundColor = new Color(0.040f, 0.065f, 0.095f, 1);
        bodyBox.style.borderTopWidth = bodyBox.style.borderLeftWidth =
            bodyBox.style.borderRightWidth = bodyBox.style.borderBottomWidth = 1;
        bodyBox.style.borderTopColor = bodyBox.style.borderLeftColor =
            bodyBox.style.borderRightColor = bodyBox.style.borderBottomColor =
            new Color(0.14f, 0.20f, 0.27f);
        // A null message shows as an empty body. Rich text is off, so any tags in the staff text
        // appear literally and are not interpreted.
        var bodyLabel = new Label(text ?? string.Empty);
        bodyLabel.enableRichText = false;
        bodyLabel.style.whiteSpace = WhiteSpace.Normal;
        bodyLabel.style.fontSize = 14;
        bodyLabel.style.color = new Color(0.91f, 0.94f, 0.97f);
        bodyLabel.style.paddingLeft = bodyLabel.style.paddingRight = 10;
        bodyLabel.style.paddingTop = bodyLabel.style.paddingBottom = 8;
        bodyBox.Add(bodyLabel);
        panel.Add(bodyBox);

        panel.Add(Hint(
            "You can't start or join a game until you acknowledge this. " +
            "Your acknowledgement is saved with the report.", 12,
            new Color(0.55f, 0.64f, 0.71f)));

        // The status line starts empty and later holds either "Saving..." or the error string
        // returned by the acknowledge call.
        var status = Hint(string.Empty, 12, new Color(1f, 0.55f, 0.50f));
        panel.Add(status);

        // The button is declared before it is created so the click lambda can capture and disable
        // the very button it belongs to.
        Button ack = null;
        ack = new Button(() =>
        {
            // Disabling the button first stops a second request from being sent while the first is
            // still pending.
            ack.SetEnabled(false);
            status.text = "Saving...";
            account.AcknowledgeWarning(id, error =>
            {
                // A non-null error means the save failed. The overlay stays up and the button is
                // re-enabled so the player can retry.
                if (error != null)
                {
                    ack.SetEnabled(true);
                    status.text = error;
                    return;
                }
                overlay.RemoveFromHierarchy();
                done?.Invoke();
            });
        }) { text = "Acknowledged" };
        ack.AddToClassList("game-menu-item");
        ack.style.color = Amber;
        panel.Add(ack);

        return overlay;
    }

    /// <summary>
    /// This is the shared style for the wrapping explanatory lines, including the status line,
    /// whose text is replaced later.
    /// </summary>
    static Label Hint(string text, int size, Color color)
    {
        var label = new Label(text);
        label.AddToClassList("game-menu-hint");
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.fontSize = size;
        label.style.color = color;
        label.style.marginTop = 6;
        label.style.marginBottom = 4;
        return label;
    }
}
