// Stands in for Unity (UnityEngine.UIElements: ScrollView).
using System;

namespace UnityEngine.UIElements
{
    /// <summary>Which ways a scroll view scrolls.</summary>
    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }

    /// <summary>When a scroll bar shows.</summary>
    public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }

    /// <summary>A viewport over a content container; scrollOffset shifts the content (clamped to what overflows).</summary>
    public class ScrollView : VisualElement
    {
        public static readonly string ussClassName = "unity-scroll-view";
        public static readonly string viewportUssClassName = ussClassName + "__content-viewport";
        public static readonly string contentUssClassName = ussClassName + "__content-container";

        private readonly ContentContainer content;
        private Vector2 offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList(ussClassName);
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            contentViewport.AddToClassList(viewportUssClassName);
            contentViewport.style.flexGrow = 1f;
            contentViewport.style.overflow = Overflow.Hidden;
            hierarchy.Add(contentViewport);
            content = new ContentContainer(this) { name = "unity-content-container" };
            content.AddToClassList(contentUssClassName);
            contentViewport.hierarchy.Add(content);
            mode = scrollViewMode;
        }

        public override VisualElement contentContainer => content;

        public VisualElement contentViewport { get; }

        /// <summary>
        /// The setter only stores the mode, which MaxOffset and ContentContainer read when sizing
        /// and clamping. Unity's setter also switches the view's mode USS classes, such as the
        /// vertical variant class, and this stub adds none of them.
        /// </summary>
        public ScrollViewMode mode { get; set; }
        /// <summary>
        /// This setting is only stored. This stub has no scroll bars, so it changes nothing, while
        /// Unity uses it to show or hide the horizontal scroller.
        /// </summary>
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }

        /// <summary>How far the content is scrolled (x right, y down), clamped to the overflow.</summary>
        public Vector2 scrollOffset
        {
            get => offset;
            set
            {
                Vector2 max = MaxOffset();
                offset = new Vector2(Math.Clamp(value.x, 0f, max.x), Math.Clamp(value.y, 0f, max.y));
                content.childShiftFromScroll = -offset;
            }
        }

        private Vector2 MaxOffset()
        {
            Rect view = contentViewport.layout;
            Rect c = content.layout;
            float mx = mode == ScrollViewMode.Vertical ? 0f : Math.Max(0f, c.width - view.width);
            float my = mode == ScrollViewMode.Horizontal ? 0f : Math.Max(0f, c.height - view.height);
            return new Vector2(mx, my);
        }

        /// <summary>Scrolls the least needed so that child shows inside the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) return;
            Rect view = contentViewport.worldBound;
            Rect r = child.worldBound;
            Vector2 o = offset;
            if (r.yMin < view.yMin) o.y -= view.yMin - r.yMin;
            else if (r.yMax > view.yMax) o.y += r.yMax - view.yMax;
            if (r.xMin < view.xMin) o.x -= view.xMin - r.xMin;
            else if (r.xMax > view.xMax) o.x += r.xMax - view.xMax;
            scrollOffset = o;
        }

        /// <summary>The content: as tall (vertical mode) as its children need, shifted by the scroll offset.</summary>
        private sealed class ContentContainer : VisualElement
        {
            private readonly ScrollView owner;

            public ContentContainer(ScrollView owner) { this.owner = owner; }

            public Vector2 childShiftFromScroll
            {
                set => childShift = value;
            }

            internal override void AfterChildrenLaidOut()
            {
                Rect r = LayoutRect;
                float bottom = r.height, right = r.width;
                foreach (VisualElement c in HierarchyChildren)
                {
                    Rect k = c.LayoutRect;
                    bottom = Math.Max(bottom, k.yMax + LayoutEngine.Px(c.style.marginBottom, r.width));
                    right = Math.Max(right, k.xMax + LayoutEngine.Px(c.style.marginRight, r.width));
                }
                if (owner.mode != ScrollViewMode.Horizontal) r.height = bottom;
                if (owner.mode != ScrollViewMode.Vertical) r.width = right;
                LayoutRect = r;
            }
        }
    }
}
