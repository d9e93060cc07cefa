/*
 * Builds a hidden warning bar once, attaches it to the given HUD root, and reveals it the first
 * time a polled lockstep client reports a desync. The constructor must run first. Update is then
 * meant to be called repeatedly, and after one reveal it does nothing more, so a dismissed bar
 * stays hidden.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Drops a banner into the shared HUD layer when the match goes out of
/// step, telling the player when it happened and that the match will
/// not count for ranking.
/// </summary>
public class DesyncBanner
{
    static readonly Color Amber = new Color(0.94f, 0.64f, 0.29f);

    readonly VisualElement bar;
    readonly Label body;
    /// <summary>
    /// Set on the first reveal and never cleared, so Update fills and shows the bar at most once
    /// per instance.
    /// </summary>
    bool shown;

    public DesyncBanner(VisualElement hudRoot)
    {
        bar = new VisualElement();
        bar.style.position = Position.Absolute;
        bar.style.top = 10;
        bar.style.left = new Length(50, LengthUnit.Percent);
        // Left at 50% plus a -50% translate of the bar's own width centers it horizontally,
        // whatever the length of its text.
        bar.style.translate = new Translate(new Length(-50, LengthUnit.Percent), 0);
        bar.style.maxWidth = new Length(70, LengthUnit.Percent);
        bar.style.flexDirection = FlexDirection.Row;
        bar.style.alignItems = Align.Center;
        bar.style.paddingLeft = bar.style.paddingRight = 12;
        bar.style.paddingTop = bar.style.paddingBottom = 8;
        bar.style.backgroundColor = new Color(0.165f, 0.100f, 0.063f, 0.96f);
        bar.style.borderTopWidth = bar.style.borderBottomWidth =
            bar.style.borderLeftWidth = bar.style.borderRightWidth = 1;
        bar.style.borderTopColor = bar.style.borderBottomColor =
            bar.style.borderLeftColor = bar.style.borderRightColor = new Color(0.85f, 0.51f, 0.17f);
        bar.style.borderTopLeftRadius = bar.style.borderTopRightRadius =
            bar.style.borderBottomLeftRadius = bar.style.borderBottomRightRadius = 6;
        // Starts hidden; only Update or the dismiss button change its display afterwards.
        bar.style.display = DisplayStyle.None;

        var text = new VisualElement();
        text.style.flexGrow = 1;
        text.style.flexShrink = 1;

        var title = new Label("Match out of sync");
        title.pickingMode = PickingMode.Ignore;
        title.style.color = new Color(0.96f, 0.78f, 0.57f);
        title.style.fontSize = 15;
        title.style.unityFontStyleAndWeight = FontStyle.Bold;
        text.Add(title);

        body = new Label("");
        body.pickingMode = PickingMode.Ignore;
        body.style.color = new Color(0.79f, 0.71f, 0.61f);
        body.style.fontSize = 12;
        body.style.whiteSpace = WhiteSpace.Normal;
        text.Add(body);

        // Dismiss only hides the bar; shown stays true, so later Update calls will not bring it
        // back.
        var dismiss = new Button(() => bar.style.display = DisplayStyle.None) { text = "Dismiss" };
        dismiss.style.marginLeft = 12;
        dismiss.style.color = new Color(0.96f, 0.78f, 0.57f);
        dismiss.style.backgroundColor = new Color(0.16f, 0.10f, 0.06f);
        dismiss.style.borderTopColor = dismiss.style.borderBottomColor =
            dismiss.style.borderLeftColor = dismiss.style.borderRightColor = Amber;

        bar.Add(text);
        bar.Add(dismiss);
        hudRoot.Add(bar);
    }

    public void Update(LockstepClient client)
    {
        if (shown || client == null || !client.Desynced) return;

        shown = true;
        // Dividing by 60 turns ticks into whole seconds, assuming 60 ticks per second, and
        // negative results clamp to 0. For example, tick 7500 gives 125 seconds, shown as 2:05.
        var at = Mathf.Max(0, client.DesyncTick / 60);
        body.text = $"The players' games stopped agreeing at {at / 60}:{at % 60:00}. " +
                    "You can keep playing, but this match will not count for ranking.";
        bar.style.display = DisplayStyle.Flex;
        // Moves the bar last among its HUD siblings so it draws over them.
        bar.BringToFront();
        Sfx.Play(SoundId.UiError);
    }
}
