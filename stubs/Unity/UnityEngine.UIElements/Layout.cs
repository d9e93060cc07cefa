// Stands in for Unity (UnityEngine.UIElements: resolved style, layout rectangles and coordinates).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Style values as shown: what was set, else the default; sizes come from the layout.</summary>
    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
    }

    /// <summary>
    /// Reads only the element's inline style, so values that come from style sheets never show up
    /// here, unlike Unity, whose resolved style also applies USS rules.
    /// </summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement owner;

        public ResolvedStyle(VisualElement owner) { this.owner = owner; }

        public DisplayStyle display => owner.style.display.keyword == StyleKeyword.Undefined ? owner.style.display.value : DisplayStyle.Flex;
        public Visibility visibility
        {
            get
            {
                // Visibility is inherited: the nearest element that sets it decides.
                for (VisualElement e = owner; e != null; e = e.parent)
                {
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value;
                }
                return Visibility.Visible;
            }
        }
        public float opacity => owner.style.opacity.keyword == StyleKeyword.Undefined ? owner.style.opacity.value : 1f;
        public float width => owner.layout.width;
        public float height => owner.layout.height;
        public float left => owner.layout.x;
        public float top => owner.layout.y;
    }

    public partial class VisualElement
    {
        private Rect layoutRect;
        private bool laidOut;
        /// <summary>Shift applied to the children's positions (a scroll view's content scrolls this way).</summary>
        internal Vector2 childShift;
        /// <summary>The layout last reported with GeometryChangedEvent.</summary>
        internal Rect reportedLayout;

        /// <summary>The rectangle in the parent's space from the last layout pass (plain: no flex solver).</summary>
        public Rect layout
        {
            get
            {
                // Reading the layout of an element that is in no panel lays out its whole detached
                // tree here on demand, with the top element sized only by its own width and height
                // styles (else zero), unlike Unity, which computes layout only in a panel's layout
                // pass.
                if (!laidOut && panel == null) LayoutEngine.LayoutDetached(this);
                return layoutRect;
            }
        }

        internal Rect LayoutRect
        {
            get => layoutRect;
            set { layoutRect = value; laidOut = true; }
        }

        /// <summary>The rectangle inside the padding and borders, in this element's space.</summary>
        public Rect contentRect
        {
            get
            {
                Rect r = layout;
                float l = LayoutEngine.Px(style.paddingLeft, r.width) + LayoutEngine.F(style.borderLeftWidth, 0f);
                float t = LayoutEngine.Px(style.paddingTop, r.height) + LayoutEngine.F(style.borderTopWidth, 0f);
                float rr = LayoutEngine.Px(style.paddingRight, r.width) + LayoutEngine.F(style.borderRightWidth, 0f);
                float b = LayoutEngine.Px(style.paddingBottom, r.height) + LayoutEngine.F(style.borderBottomWidth, 0f);
                return new Rect(l, t, Math.Max(0f, r.width - l - rr), Math.Max(0f, r.height - t - b));
            }
        }

        /// <summary>The rectangle in panel space (parents' positions, shifts and transforms applied; rotation ignored).</summary>
        public Rect worldBound
        {
            get
            {
                Vector2 a = LocalToWorld(Vector2.zero);
                Vector2 b = LocalToWorld(new Vector2(layout.width, layout.height));
                return RectFrom(a, b);
            }
        }

        private static Rect RectFrom(Vector2 a, Vector2 b) =>
            new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));

        /// <summary>Maps a point of this element's space into its parent's (scale about the origin, then translate).</summary>
        private Vector2 LocalToParent(Vector2 p)
        {
            Rect r = layout;
            Vector2 origin = Origin(r);
            // A scale of zero falls back to 1 here, so the element keeps its full size in world
            // space, unlike Unity, where a zero scale shrinks it to nothing.
            Vector3 s = style.scale.keyword == StyleKeyword.Undefined && style.scale.value.value != Vector3.zero ? style.scale.value.value : new Vector3(1f, 1f, 1f);
            Vector2 t = Translation(r);
            float x = origin.x + (p.x - origin.x) * s.x + t.x + r.x;
            float y = origin.y + (p.y - origin.y) * s.y + t.y + r.y;
            return new Vector2(x, y);
        }

        private Vector2 ParentToLocal(Vector2 p)
        {
            Rect r = layout;
            Vector2 origin = Origin(r);
            Vector3 s = style.scale.keyword == StyleKeyword.Undefined && style.scale.value.value != Vector3.zero ? style.scale.value.value : new Vector3(1f, 1f, 1f);
            Vector2 t = Translation(r);
            float x = (p.x - r.x - t.x - origin.x) / (s.x == 0f ? 1f : s.x) + origin.x;
            float y = (p.y - r.y - t.y - origin.y) / (s.y == 0f ? 1f : s.y) + origin.y;
            return new Vector2(x, y);
        }

        private Vector2 Origin(Rect r)
        {
            if (style.transformOrigin.keyword != StyleKeyword.Undefined) return new Vector2(r.width / 2f, r.height / 2f);
            TransformOrigin o = style.transformOrigin.value;
            return new Vector2(o.x.Resolve(r.width), o.y.Resolve(r.height));
        }

        private Vector2 Translation(Rect r)
        {
            if (style.translate.keyword != StyleKeyword.Undefined) return Vector2.zero;
            Translate t = style.translate.value;
            return new Vector2(t.x.Resolve(r.width), t.y.Resolve(r.height));
        }

        /// <summary>Maps a point from this element's space to panel space.</summary>
        public Vector2 LocalToWorld(Vector2 p)
        {
            Vector2 q = LocalToParent(p);
            return parent != null ? parent.LocalToWorld(q + parent.childShift) : q;
        }

        /// <summary>Maps a point from panel space to this element's space.</summary>
        public Vector2 WorldToLocal(Vector2 p)
        {
            Vector2 q = parent != null ? parent.WorldToLocal(p) - parent.childShift : p;
            return ParentToLocal(q);
        }

        public Rect LocalToWorld(Rect r)
        {
            Vector2 a = LocalToWorld(new Vector2(r.x, r.y));
            Vector2 b = LocalToWorld(new Vector2(r.xMax, r.yMax));
            return RectFrom(a, b);
        }

        public Rect WorldToLocal(Rect r)
        {
            Vector2 a = WorldToLocal(new Vector2(r.x, r.y));
            Vector2 b = WorldToLocal(new Vector2(r.xMax, r.yMax));
            return RectFrom(a, b);
        }

        public virtual bool Overlaps(Rect rectangle) => new Rect(0f, 0f, layout.width, layout.height).Overlaps(rectangle);

        /// <summary>The size this element asks for when no width/height is set (text elements measure their text).</summary>
        internal virtual Vector2 MeasureContent() => Vector2.zero;

        /// <summary>Called after the layout pass placed this element's children.</summary>
        internal virtual void AfterChildrenLaidOut() { }
    }

    /// <summary>The plain layout pass: sizes from the styles, stacking along the flex direction, grow, stretch and
    /// simple justify/align; absolute elements placed by left/top/right/bottom. No wrapping, no content sizing.</summary>
    internal static class LayoutEngine
    {
        public static float Px(StyleLength l, float of) =>
            l.keyword == StyleKeyword.Undefined && !l.value.IsAuto() && !l.value.IsNone() ? l.value.Resolve(of) : 0f;

        private static bool IsSet(StyleLength l) => l.keyword == StyleKeyword.Undefined && !l.value.IsAuto() && !l.value.IsNone();

        public static float F(StyleFloat f, float fallback) => f.keyword == StyleKeyword.Undefined ? f.value : fallback;

        private static T E<T>(StyleEnum<T> e, T fallback) where T : struct, IConvertible =>
            e.keyword == StyleKeyword.Undefined ? e.value : fallback;

        /// <summary>Lays out a tree attached to a panel of the given size.</summary>
        public static void LayoutRoot(VisualElement root, float width, float height)
        {
            root.LayoutRect = new Rect(0f, 0f, width, height);
            LayoutChildren(root);
        }

        /// <summary>Lays out an element that is in no panel (its parents first, or itself as a 0-sized root).</summary>
        public static void LayoutDetached(VisualElement e)
        {
            VisualElement top = e;
            while (top.parent != null) top = top.parent;
            float w = Px(top.style.width, 0f);
            float h = Px(top.style.height, 0f);
            top.LayoutRect = new Rect(Px(top.style.left, 0f), Px(top.style.top, 0f), w, h);
            LayoutChildren(top);
        }

        private static float Clamp(float v, StyleLength min, StyleLength max, float of)
        {
            if (IsSet(max)) v = Math.Min(v, Px(max, of));
            if (IsSet(min)) v = Math.Max(v, Px(min, of));
            return Math.Max(0f, v);
        }

        public static void LayoutChildren(VisualElement p)
        {
            Rect pr = p.LayoutRect;
            IStyle ps = p.style;
            // p is laid out already, so contentRect reads the rectangle just set.
            Rect c = p.contentRect;
            float padL = c.x, padT = c.y, cw = c.width, ch = c.height;
            FlexDirection dir = E(ps.flexDirection, FlexDirection.Column);
            // The reverse directions only choose the axis here: children still stack from the
            // start in hierarchy order, unlike Unity, which places them from the end in reverse
            // order.
            bool row = dir == FlexDirection.Row || dir == FlexDirection.RowReverse;
            Align alignItems = E(ps.alignItems, Align.Stretch);

            List<VisualElement> kids = p.HierarchyChildren;
            var flow = new List<VisualElement>();
            var sizes = new List<Vector2>();
            float used = 0f, grow = 0f;
            foreach (VisualElement k in kids)
            {
                IStyle s = k.style;
                if (E(s.display, DisplayStyle.Flex) == DisplayStyle.None)
                {
                    k.LayoutRect = new Rect(0f, 0f, 0f, 0f);
                    continue;
                }
                float ml = Px(s.marginLeft, cw), mr = Px(s.marginRight, cw), mt = Px(s.marginTop, ch), mb = Px(s.marginBottom, ch);
                Vector2 measured = k.MeasureContent();
                if (E(s.position, Position.Relative) == Position.Absolute)
                {
                    float w = IsSet(s.width) ? Px(s.width, pr.width)
                        : IsSet(s.left) && IsSet(s.right) ? pr.width - Px(s.left, pr.width) - Px(s.right, pr.width) - ml - mr : measured.x;
                    float h = IsSet(s.height) ? Px(s.height, pr.height)
                        : IsSet(s.top) && IsSet(s.bottom) ? pr.height - Px(s.top, pr.height) - Px(s.bottom, pr.height) - mt - mb : measured.y;
                    w = Clamp(w, s.minWidth, s.maxWidth, pr.width);
                    h = Clamp(h, s.minHeight, s.maxHeight, pr.height);
                    float x = IsSet(s.left) ? Px(s.left, pr.width) + ml : IsSet(s.right) ? pr.width - Px(s.right, pr.width) - w - mr : padL + ml;
                    float y = IsSet(s.top) ? Px(s.top, pr.height) + mt : IsSet(s.bottom) ? pr.height - Px(s.bottom, pr.height) - h - mb : padT + mt;
                    k.LayoutRect = new Rect(x, y, w, h);
                    continue;
                }
                Align self = E(s.alignSelf, Align.Auto);
                bool stretch = (self == Align.Auto ? alignItems : self) == Align.Stretch;
                float kw, kh;
                if (IsSet(s.width)) kw = Px(s.width, cw);
                else if (row) kw = IsSet(s.flexBasis) ? Px(s.flexBasis, cw) : measured.x;
                else kw = stretch ? cw - ml - mr : measured.x;
                if (IsSet(s.height)) kh = Px(s.height, ch);
                else if (!row) kh = IsSet(s.flexBasis) ? Px(s.flexBasis, ch) : measured.y;
                else kh = stretch ? ch - mt - mb : measured.y;
                flow.Add(k);
                sizes.Add(new Vector2(kw, kh));
                used += row ? kw + ml + mr : kh + mt + mb;
                grow += Math.Max(0f, F(s.flexGrow, 0f));
            }

            float main = row ? cw : ch;
            float free = main - used;
            // flexShrink is never read, so children that need more than the main size keep their
            // full sizes and overflow with free below zero, unlike Unity, where flex-shrink (1 by
            // default) shrinks them to fit.
            if (free > 0f && grow > 0f)
            {
                for (int i = 0; i < flow.Count; i++)
                {
                    float g = Math.Max(0f, F(flow[i].style.flexGrow, 0f));
                    if (g <= 0f) continue;
                    float add = free * g / grow;
                    sizes[i] = row ? new Vector2(sizes[i].x + add, sizes[i].y) : new Vector2(sizes[i].x, sizes[i].y + add);
                }
                free = 0f;
            }

            Justify justify = E(ps.justifyContent, Justify.FlexStart);
            float cursor = row ? padL : padT;
            float gap = 0f;
            if (free > 0f)
            {
                if (justify == Justify.Center) cursor += free / 2f;
                else if (justify == Justify.FlexEnd) cursor += free;
                else if (justify == Justify.SpaceBetween && flow.Count > 1) gap = free / (flow.Count - 1);
                else if (justify == Justify.SpaceAround && flow.Count > 0) { gap = free / flow.Count; cursor += gap / 2f; }
                else if (justify == Justify.SpaceEvenly) { gap = free / (flow.Count + 1); cursor += gap; }
            }

            for (int i = 0; i < flow.Count; i++)
            {
                VisualElement k = flow[i];
                IStyle s = k.style;
                float ml = Px(s.marginLeft, cw), mr = Px(s.marginRight, cw), mt = Px(s.marginTop, ch), mb = Px(s.marginBottom, ch);
                float w = Clamp(sizes[i].x, s.minWidth, s.maxWidth, cw);
                float h = Clamp(sizes[i].y, s.minHeight, s.maxHeight, ch);
                Align self = E(s.alignSelf, Align.Auto);
                Align a = self == Align.Auto ? alignItems : self;
                float x, y;
                if (row)
                {
                    x = cursor + ml;
                    cursor = x + w + mr + gap;
                    y = a == Align.Center ? padT + (ch - h) / 2f : a == Align.FlexEnd ? padT + ch - h - mb : padT + mt;
                }
                else
                {
                    y = cursor + mt;
                    cursor = y + h + mb + gap;
                    x = a == Align.Center ? padL + (cw - w) / 2f : a == Align.FlexEnd ? padL + cw - w - mr : padL + ml;
                }
                // Relative offsets move the element without moving its siblings.
                x += IsSet(s.left) ? Px(s.left, cw) : IsSet(s.right) ? -Px(s.right, cw) : 0f;
                y += IsSet(s.top) ? Px(s.top, ch) : IsSet(s.bottom) ? -Px(s.bottom, ch) : 0f;
                k.LayoutRect = new Rect(x, y, w, h);
            }

            foreach (VisualElement k in kids)
            {
                if (E(k.style.display, DisplayStyle.Flex) != DisplayStyle.None) LayoutChildren(k);
            }
            p.AfterChildrenLaidOut();
        }
    }
}
