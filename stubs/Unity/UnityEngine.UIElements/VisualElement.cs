// Stands in for Unity (UnityEngine.UIElements: the VisualElement tree).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Whether an element can be the target of pointer events.</summary>
    public enum PickingMode { Position = 0, Ignore = 1 }

    /// <summary>An event handler that can hold keyboard focus.</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        /// <summary>True when the element can take focus.</summary>
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable;
        public virtual FocusController focusController => null;

        /// <summary>Gives this element keyboard focus (when it is in a panel and can take it).</summary>
        public virtual void Focus()
        {
            focusController?.SwitchFocus(canGrabFocus ? this : null);
        }

        /// <summary>Takes keyboard focus away from this element.</summary>
        public virtual void Blur()
        {
            FocusController fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }
    }

    /// <summary>The UI tree node: children, name, classes, style, layout, events, schedule.</summary>
    public partial class VisualElement : Focusable
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private VisualElement hierarchyParent;
        internal Panel ownPanel;
        private bool enabledSelfValue = true;
        private string nameValue = string.Empty;

        public VisualElement()
        {
            style = new InlineStyle();
            resolvedStyle = new ResolvedStyle(this);
            focusable = false;
        }

        /// <summary>The element's name (empty by default).</summary>
        public string name
        {
            get => nameValue;
            set => nameValue = value ?? string.Empty;
        }

        public object userData { get; set; }
        public string tooltip { get; set; } = string.Empty;
        public PickingMode pickingMode { get; set; } = PickingMode.Position;

        /// <summary>The inline style values set on this element.</summary>
        public IStyle style { get; }

        /// <summary>Style values as the element is shown (set values, else defaults).</summary>
        public IResolvedStyle resolvedStyle { get; }

        /// <summary>The parent in the hierarchy (for an element added to a ScrollView, its content container).</summary>
        public VisualElement parent => hierarchyParent;

        /// <summary>The element children added with Add go into (this one, unless a control says otherwise).</summary>
        public virtual VisualElement contentContainer => this;

        /// <summary>The real children of this element, without the content-container indirection.</summary>
        public Hierarchy hierarchy => new Hierarchy(this);

        /// <summary>The panel this element's tree is attached to, or null.</summary>
        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e.hierarchyParent != null) e = e.hierarchyParent;
                return e.ownPanel;
            }
        }

        internal Panel panelImpl => (Panel)panel;

        public override FocusController focusController => panelImpl?.focusController;

        // ---- children (through the content container) ----

        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;

        public VisualElement this[int key] => contentContainer == this ? children[key] : contentContainer[key];

        public void Add(VisualElement child)
        {
            if (contentContainer == this) hierarchy.Add(child);
            else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) hierarchy.Insert(index, element);
            else contentContainer.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) hierarchy.Remove(element);
            else contentContainer.Remove(element);
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this) hierarchy.RemoveAt(index);
            else contentContainer.RemoveAt(index);
        }

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear();
            else contentContainer.Clear();
        }

        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);

        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();

        /// <summary>Sorts the children with the comparison.</summary>
        public void Sort(Comparison<VisualElement> comp)
        {
            if (contentContainer != this) { contentContainer.Sort(comp); return; }
            var copy = new List<VisualElement>(children);
            copy.Sort(comp);
            children.Clear();
            children.AddRange(copy);
        }

        /// <summary>True when child is this element or one of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e.hierarchyParent)
            {
                if (e == this) return true;
            }
            return false;
        }

        public void RemoveFromHierarchy() => hierarchyParent?.hierarchy.Remove(this);

        /// <summary>Moves this element last among its siblings (drawn on top).</summary>
        public void BringToFront()
        {
            VisualElement p = hierarchyParent;
            if (p == null) return;
            p.children.Remove(this);
            p.children.Add(this);
        }

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (VisualElement e = hierarchyParent; e != null; e = e.hierarchyParent)
            {
                if (e is T t) return t;
            }
            return null;
        }

        /// <summary>The real child list, without the content-container indirection.</summary>
        public readonly struct Hierarchy
        {
            private readonly VisualElement owner;

            internal Hierarchy(VisualElement owner) { this.owner = owner; }

            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int key] => owner.children[key];

            public void Add(VisualElement child) => Insert(owner.children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child == owner || child.Contains(owner)) throw new ArgumentException("Cannot add an element to itself or its descendants.");
                if (child.hierarchyParent == owner)
                {
                    int old = owner.children.IndexOf(child);
                    owner.children.RemoveAt(old);
                    if (old < index) index--;
                    owner.children.Insert(Math.Clamp(index, 0, owner.children.Count), child);
                    return;
                }
                IPanel before = child.panel;
                child.hierarchyParent?.hierarchy.Unlink(child, false);
                owner.children.Insert(Math.Clamp(index, 0, owner.children.Count), child);
                child.hierarchyParent = owner;
                IPanel after = owner.panel;
                if (before != after) VisualElement.PanelChanged(child, before, after);
            }

            public void Remove(VisualElement child)
            {
                if (child == null || child.hierarchyParent != owner) throw new ArgumentException("This element is not my child.");
                Unlink(child, true);
            }

            public void RemoveAt(int index) => Remove(owner.children[index]);

            public void Clear()
            {
                foreach (VisualElement c in owner.children.ToArray()) Unlink(c, true);
            }

            public int IndexOf(VisualElement element) => owner.children.IndexOf(element);

            public IEnumerable<VisualElement> Children() => owner.children.ToArray();

            /// <summary>Unlinks child; with notify, sends detach events when it leaves a panel.</summary>
            internal void Unlink(VisualElement child, bool notify)
            {
                IPanel before = child.panel;
                owner.children.Remove(child);
                child.hierarchyParent = null;
                if (notify && before != null) VisualElement.PanelChanged(child, before, null);
            }
        }

        /// <summary>Sends detach/attach events to a subtree that moved between panels.</summary>
        internal static void PanelChanged(VisualElement root, IPanel before, IPanel after)
        {
            var all = new List<VisualElement>();
            Collect(root, all);
            if (before is Panel pb) pb.OnDetached(all);
            if (before != null)
            {
                foreach (VisualElement e in all)
                {
                    using var d = DetachFromPanelEvent.GetPooled();
                    d.originPanel = before;
                    d.destinationPanel = after;
                    e.SendEvent(d);
                }
            }
            if (after != null)
            {
                foreach (VisualElement e in all)
                {
                    e.MarkDirtyRepaint();
                    using var a = AttachToPanelEvent.GetPooled();
                    a.originPanel = before;
                    a.destinationPanel = after;
                    e.SendEvent(a);
                }
            }
        }

        internal static void Collect(VisualElement root, List<VisualElement> into)
        {
            into.Add(root);
            foreach (VisualElement c in root.children) Collect(c, into);
        }

        internal List<VisualElement> HierarchyChildren => children;

        internal override List<CallbackEventHandler> PropagationPath()
        {
            var path = new List<CallbackEventHandler>();
            for (VisualElement e = this; e != null; e = e.hierarchyParent) path.Add(e);
            path.Reverse();
            return path;
        }

        // ---- classes ----

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || classes.Contains(className)) return;
            classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);

        public bool ClassListContains(string cls) => cls != null && classes.Contains(cls);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public IEnumerable<string> GetClasses() => classes.ToArray();

        // ---- enabled ----

        /// <summary>The class Unity gives disabled elements.</summary>
        public static readonly string disabledUssClassName = "unity-disabled";

        public bool enabledSelf => enabledSelfValue;

        /// <summary>True when this element and all its parents are enabled.</summary>
        public bool enabledInHierarchy
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.hierarchyParent)
                {
                    if (!e.enabledSelfValue) return false;
                }
                return true;
            }
        }

        public void SetEnabled(bool value)
        {
            enabledSelfValue = value;
            EnableInClassList(disabledUssClassName, !value);
        }

        // ---- pointer capture ----

        public void CapturePointer(int pointerId) => PointerCaptureHelper.Capture(pointerId, this);

        public void ReleasePointer(int pointerId) => PointerCaptureHelper.Release(pointerId, this);

        // ---- repaint ----

        /// <summary>Called with a context to record drawing when the element repaints.</summary>
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        internal bool repaintDirty = true;

        /// <summary>Asks for generateVisualContent to run again at the next panel update.</summary>
        public void MarkDirtyRepaint() => repaintDirty = true;

        // ---- schedule ----

        private Scheduler scheduler;

        /// <summary>Runs actions later and repeatedly while the element is in a panel.</summary>
        public IVisualElementScheduler schedule => scheduler ??= new Scheduler(this);

        public override string ToString() => GetType().Name + " " + name;
    }

    /// <summary>Which element holds each pointer's capture.</summary>
    internal static class PointerCaptureHelper
    {
        private static readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();

        public static void Capture(int id, VisualElement e) => captures[id] = e;

        public static void Release(int id, VisualElement e)
        {
            if (captures.TryGetValue(id, out VisualElement c) && c == e) captures.Remove(id);
        }

        public static VisualElement Captured(int id) => captures.TryGetValue(id, out VisualElement c) ? c : null;
    }

    /// <summary>Keeps which element of a panel has keyboard focus.</summary>
    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            Focusable prev = focusedElement;
            if (prev == next) return;
            focusedElement = next;
            if (prev != null)
            {
                using (var e = BlurEvent.GetPooled()) { e.relatedTarget = next; prev.SendEvent(e); }
                using (var e = FocusOutEvent.GetPooled()) { e.relatedTarget = next; prev.SendEvent(e); }
            }
            if (next != null)
            {
                using (var e = FocusEvent.GetPooled()) { e.relatedTarget = prev; next.SendEvent(e); }
                using (var e = FocusInEvent.GetPooled()) { e.relatedTarget = prev; next.SendEvent(e); }
            }
        }
    }
}
