using UnityEngine;
using UnityEngine.UIElements;

// Hover tips for custom managed widgets (PickList, About actions) that the UIElements Tooltip extension cannot
// reach. One small card, parented to the panel above everything, sized to its text.
public static class TipOverlay
{
    /// <summary>
    /// Only one tip card exists at a time; owner is the anchor it was shown for, and both are null
    /// while nothing is shown.
    /// </summary>
    static VisualElement card, owner;

    public static bool IsShowingFor(VisualElement anchor) => card != null && owner == anchor;

    public static void Hide()
    {
        if (card != null) card.RemoveFromHierarchy();
        card = null; owner = null;
    }

    public static void Show(VisualElement anchor, string text)
    {
        // Removes any earlier card first, so a second Show replaces the tip instead of stacking
        // another card.
        Hide();
        var tree = anchor?.panel?.visualTree;
        // An anchor that is null or not attached to a panel shows nothing, and the earlier card
        // stays hidden.
        if (tree == null) return;

        var r = anchor.worldBound;                                              // world space equals panel space
        card = new VisualElement { pickingMode = PickingMode.Ignore };
        card.style.position = Position.Absolute;
        card.style.width = 280;
        card.style.right  = Mathf.Max(8f, tree.layout.width  - r.xMax);          // just above the anchor, right edge kept inside
        // The bottom offset sits 6 above the anchor's top edge: on a 1080 tall panel with the
        // anchor top at 900 the bottom is 186. Both offsets are held at 8 or more so the card
        // stays inside the panel.
        card.style.bottom = Mathf.Max(8f, tree.layout.height - r.yMin + 6f);
        card.style.paddingLeft = card.style.paddingRight = 10;
        card.style.paddingTop = card.style.paddingBottom = 8;
        card.style.backgroundColor = new Color(0.05f, 0.08f, 0.12f, 0.97f);
        card.style.borderTopWidth = card.style.borderBottomWidth = card.style.borderLeftWidth = card.style.borderRightWidth = 1f;
        card.style.borderTopColor = card.style.borderBottomColor = card.style.borderLeftColor = card.style.borderRightColor = new Color(0.27f, 0.59f, 0.86f);

        var label = new Label(text) { pickingMode = PickingMode.Ignore };
        label.style.whiteSpace = WhiteSpace.Normal;
        label.style.fontSize = 12;
        label.style.color = new Color(0.86f, 0.92f, 0.98f);
        card.Add(label);
        tree.Add(card);
        owner = anchor;
    }
}
