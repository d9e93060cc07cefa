/*
 * Assembles a fixed effects panel with four sample status rows. Each row holds an icon, then name,
 * strength and time labels, styled through the unit-fx classes.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>A believable stand-in for the live unit card's effects section (same classes, so it
/// picks up every style the live one has): the tutorial's reference for what a status row
/// looks like. The overlay variant is absolutely positioned, hidden and click-through.</summary>
public static class TutorialFakeUnit
{
    public static VisualElement CreateEffects(bool overlay)
    {
        var root = new VisualElement();
        root.AddToClassList("unit-card");
        root.AddToClassList("unit-effects");
        var head = new VisualElement();
        head.AddToClassList("unit-card-header");
        var title = new Label(overlay ? "Effects (example)" : "Effects");
        title.AddToClassList("unit-card-name");
        head.Add(title);
        root.Add(head);
        var rows = new VisualElement();
        rows.AddToClassList("unit-fx-rows");
        rows.Add(Fx("Burning", "-0.5/s", "2.4s", "bad", CardStatusIcon.Kind.Burn));
        // An empty strength still adds the strength label, which just shows nothing.
        rows.Add(Fx("Rooted", "", "1.2s", "ctl", CardStatusIcon.Kind.Root));
        rows.Add(Fx("Mending", "+1.2/s", "0.3s", "good", CardStatusIcon.Kind.HealthRegen));
        rows.Add(Fx("Marked", "12", "3.1s", "bad", CardStatusIcon.Kind.Mark));
        root.Add(rows);
        if (overlay)
        {
            root.style.position = Position.Absolute;
            root.style.marginLeft = 0f;
            root.style.display = DisplayStyle.None;
            root.style.borderTopColor = root.style.borderLeftColor = root.style.borderBottomColor = root.style.borderRightColor = new Color(1f, 0.84f, 0.5f);
            MakeClickThrough(root);
        }
        return root;
    }

    static VisualElement Fx(string name, string strength, string time, string kind, CardStatusIcon.Kind icon)
    {
        var row = new VisualElement();
        row.AddToClassList("unit-fx-row");
        // The kind becomes a class suffix, so "bad" gives unit-fx-bad.
        row.AddToClassList("unit-fx-" + kind);
        var iconHost = new VisualElement();
        iconHost.AddToClassList("unit-fx-icon");
        iconHost.Add(new CardStatusIcon(icon, true, 16f, new Color(0f, 0f, 0f, 0f), null, false));
        row.Add(iconHost);
        var n = new Label(name); n.AddToClassList("unit-fx-name");
        var s = new Label(strength); s.AddToClassList("unit-fx-strength");
        var t = new Label(time); t.AddToClassList("unit-fx-time");
        row.Add(n); row.Add(s); row.Add(t);
        return row;
    }

    static void MakeClickThrough(VisualElement e)
    {
        // Picking mode applies per element, so the whole subtree is walked.
        e.pickingMode = PickingMode.Ignore;
        foreach (VisualElement child in e.Children()) MakeClickThrough(child);
    }
}
