using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// A compact picker built out of plain buttons: one always visible box that shows the current
// choice, and a popup overlay with a row per option. The overlay list is reused and shown through
// DropdownOverlay, so there is no UIElements.Toggle to fight (BaseField.AlignLabel crashes every
// frame on one) and no ScrollView-PopupWindow layering problem.
public class PickList
{
    public struct Item
    {
        public string Text;
        public Texture2D Icon;            // drawn after the text when set
        public string After;              // dimmed text at the far right, used by the bind list only
    }

    /// <summary>
    /// The index refers to the list passed to the latest SetItems, not to any earlier list.
    /// </summary>
    public System.Action<int> OnPick;     // index chosen in the currently shown items
    public readonly VisualElement Root = new VisualElement();

    readonly Button head;
    readonly VisualElement list = new VisualElement();
    List<Item> items = new List<Item>();

    public PickList()
    {
        Root.style.flexGrow = 1; Root.style.flexBasis = 0; Root.style.minWidth = 0;
        // Clicking the head opens the overlay, and clicking it again while open closes it.
        head = new Button(Toggle) { text = "" };
        head.focusable = false;
        Style(head, true);
        head.style.flexDirection = FlexDirection.Row;
        head.style.alignItems = Align.Center;
        head.style.justifyContent = Justify.FlexStart;
        head.style.marginBottom = 0; head.style.height = 28; head.style.minWidth = 0;
        Root.Add(head);
    }

    static void Style(Button b, bool strong)
    {
        b.style.marginRight = 0;  b.style.marginBottom = 2; b.style.marginTop = 0; b.style.marginLeft = 0;
        b.style.paddingLeft = b.style.paddingRight = 8; b.style.paddingTop = b.style.paddingBottom = 3;
        b.style.fontSize = 13;
        b.style.color = new Color(0.86f, 0.92f, 0.98f);
        b.style.backgroundColor = strong ? new Color(0.14f, 0.24f, 0.36f) : new Color(0.10f, 0.18f, 0.28f);
        b.style.borderTopWidth = b.style.borderBottomWidth = b.style.borderLeftWidth = b.style.borderRightWidth = 1f;
        b.style.borderTopColor = b.style.borderBottomColor = b.style.borderLeftColor = b.style.borderRightColor = new Color(0.25f, 0.45f, 0.65f);
        b.style.unityTextAlign = TextAnchor.MiddleLeft;
    }

    static void Fill(Button b, Item item)
    {
        // Clearing text and children lets one button be filled again without keeping the labels or
        // icon of an earlier item.
        b.text = "";
        b.Clear();
        b.style.flexDirection = FlexDirection.Row;
        b.style.alignItems = Align.Center;
        var t = new Label(item.Text) { pickingMode = PickingMode.Ignore };
        t.style.marginRight = 6;
        b.Add(t);
        if (item.Icon != null)
        {
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.style.width = icon.style.height = 20;
            icon.style.backgroundImage = new StyleBackground(item.Icon);
            icon.style.marginRight = 6;
            b.Add(icon);
        }
        if (!string.IsNullOrEmpty(item.After))
        {
            var after = new Label(item.After) { pickingMode = PickingMode.Ignore };
            after.style.color = new Color(0.62f, 0.72f, 0.82f);
            b.Add(after);
        }
    }

    public void SetItems(List<Item> newItems, int selected, bool iconAfter)
    {
        // The caller's list is kept as given, not copied.
        items = newItems;
        list.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            int index = i;
            // The loop index is copied into index so that each row reports its own position. The
            // overlay closes before OnPick runs.
            var b = new Button(() => { DropdownOverlay.Close(); OnPick?.Invoke(index); }) { text = "" };
            b.focusable = false;
            Style(b, false);
            Fill(b, items[i]);
            list.Add(b);
        }

        // With no items the head keeps whatever it showed before.
        if (items.Count > 0)
        {
            // A selected index out of range is clamped, so -1 shows the first item and a too large
            // index shows the last.
            var shown = items[Mathf.Clamp(selected, 0, items.Count - 1)];
            // Item is a struct, so clearing After here changes only this copy and leaves the
            // stored item as it was.
            shown.After = null;                                      // the closed head never shows bind states
            Fill(head, shown);
        }
        // Closes an open overlay because its rows were just rebuilt under it.
        if (DropdownOverlay.IsOpen(list)) DropdownOverlay.Close();   // the overlay shows the old items
    }

    void Toggle()
    {
        if (DropdownOverlay.IsOpen(list)) DropdownOverlay.Close();
        else DropdownOverlay.Show(head, list);
    }
}
