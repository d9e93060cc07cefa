using UnityEngine;
using UnityEngine.UIElements;

// Shows a dropdown list as an overlay parented to the panel above everything, positioned under an anchor.
// This avoids the UIElements ScrollView-PopupWindow layering problem, so the list is clickable and never clipped.
public static class DropdownOverlay
{
    static VisualElement layer;
    static VisualElement shown;

    /// <summary>
    /// A list counts as open only while the layer exists and it was the last list passed to Show.
    /// </summary>
    public static bool IsOpen(VisualElement list) => layer != null && shown == list;

    // Closes any open list. Used when leaving the Bind page (via Dispose), since the overlay would
    // otherwise outlive the page's own panel.
    public static void Close()
    {
        if (layer != null) layer.RemoveFromHierarchy();
        layer = null; shown = null;
    }

    public static void Show(VisualElement anchor, VisualElement list, float minWidth = 0)
    {
        // Only one list is open at a time; opening another closes the first.
        Close();
        var tree = anchor?.panel?.visualTree;
        if (tree == null) return;

        // Full screen layer that catches any pointer press and closes the list.
        layer = new VisualElement { pickingMode = PickingMode.Position };
        layer.style.position = Position.Absolute;
        layer.style.left = 0; layer.style.top = 0; layer.style.right = 0; layer.style.bottom = 0;
        // A press anywhere outside the list reaches the layer and closes it; stopping propagation
        // keeps that press from also reaching the page below.
        layer.RegisterCallback<PointerDownEvent>(e => { Close(); e.StopPropagation(); });

        // Absolute coordinates: the list root is full screen at position 0, so its local space is page space.
        var r = anchor.worldBound;
        var scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.style.position = Position.Absolute;
        scroll.style.left = r.xMin;
        scroll.style.top  = r.yMax + 1f;
        scroll.style.width = Mathf.Max(r.width, minWidth);
        // Room below the anchor minus an 8 margin, or 320 while the panel has no layout yet. With
        // a 1080 tall panel and the anchor bottom at 700, 372 stays as is, while 40 would be
        // raised to 90.
        float below = tree.layout.height > 0 ? tree.layout.height - r.yMax - 8f : 320f;
        scroll.style.maxHeight = Mathf.Clamp(below, 90f, 420f);
        scroll.style.backgroundColor = new Color(0.05f, 0.08f, 0.12f, 1f);
        scroll.style.borderTopWidth = scroll.style.borderBottomWidth = scroll.style.borderLeftWidth = scroll.style.borderRightWidth = 1f;
        scroll.style.borderTopColor = scroll.style.borderBottomColor = scroll.style.borderLeftColor = scroll.style.borderRightColor = new Color(0.27f, 0.59f, 0.86f);

        // The same list element is shown again on each open, so it is reset here to be visible
        // with no top margin.
        list.style.marginTop = 0;
        list.style.display = DisplayStyle.Flex;
        scroll.Add(list);
        layer.Add(scroll);
        tree.Add(layer);
        shown = list;
    }
}
