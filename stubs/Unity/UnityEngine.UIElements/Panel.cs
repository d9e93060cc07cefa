// Stands in for Unity (UnityEngine.UIElements: panels, their per-frame update, RuntimePanelUtils).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
    /// <summary>Whether a panel belongs to the player or the editor.</summary>
    public enum ContextType { Player = 0, Editor = 1 }

    /// <summary>A surface showing one tree of elements.</summary>
    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>A runtime panel the size of the screen; updated once a frame (schedule, layout, repaint).</summary>
    public sealed class Panel : IPanel
    {
        private static readonly List<Panel> panels = new List<Panel>();
        private static bool hooked;

        /// <summary>Makes a panel whose tree is root (root is laid out at the screen's size).</summary>
        public Panel(VisualElement root)
        {
            visualTree = root;
            focusController = new FocusController();
            panels.Add(this);
            root.RemoveFromHierarchy();
            root.ownPanel = this;
            VisualElement.PanelChanged(root, null, this);
            Hook();
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;

        /// <summary>The live panels (stand-in only).</summary>
        public static IReadOnlyList<Panel> all => panels;

        /// <summary>The top-most pickable element under a panel point, or null.</summary>
        public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

        private static VisualElement PickIn(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = e.HierarchyChildren.Count - 1; i >= 0; i--)
            {
                VisualElement hit = PickIn(e.HierarchyChildren[i], point);
                if (hit != null) return hit;
            }
            if (e.pickingMode == PickingMode.Ignore || e.resolvedStyle.visibility != Visibility.Visible) return null;
            return e.worldBound.Contains(point) ? e : null;
        }

        /// <summary>Detaches the tree and forgets the panel.</summary>
        public void Dispose()
        {
            if (!panels.Remove(this)) return;
            VisualElement.PanelChanged(visualTree, this, null);
            visualTree.ownPanel = null;
        }

        internal void OnDetached(List<VisualElement> leaving)
        {
            if (focusController.focusedElement is VisualElement f && leaving.Contains(f)) focusController.SwitchFocus(null);
        }

        /// <summary>One panel frame: scheduled items, layout (with GeometryChangedEvent), then repaint of dirty elements.</summary>
        public void Update()
        {
            LayoutEngine.LayoutRoot(visualTree, Screen.width, Screen.height);
            var all = new List<VisualElement>();
            VisualElement.Collect(visualTree, all);
            foreach (VisualElement e in all)
            {
                Rect now = e.LayoutRect;
                if (e.reportedLayout != now)
                {
                    Rect old = e.reportedLayout;
                    e.reportedLayout = now;
                    using var g = GeometryChangedEvent.GetPooled(old, now);
                    e.SendEvent(g);
                    e.repaintDirty = true;
                }
            }
            foreach (VisualElement e in all)
            {
                if (!e.repaintDirty || e.panel != this) continue;
                e.repaintDirty = false;
                Action<MeshGenerationContext> draw = e.generateVisualContent;
                if (draw == null) continue;
                try
                {
                    draw(new MeshGenerationContext(e));
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        /// <summary>Updates every panel: the stand-in's UI frame, run from the player loop after LateUpdate.</summary>
        public static void UpdateAll()
        {
            try
            {
                Scheduler.Tick();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            foreach (Panel p in panels.ToArray()) p.Update();
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineHost.AddPhaseCallback(EngineHost.Phase.PostLateUpdate, UpdateAll);
            Keyboard.uiKeySink = SendKey;
            Keyboard.uiTextSink = SendText;
            Mouse.uiButtonSink = SendButton;
        }

        private VisualElement pressedElement;

        /// <summary>A mouse button change at a screen point (origin bottom left) becomes pointer events on the
        /// top-most pickable element there; a release on the element that was pressed also sends ClickEvent.</summary>
        private static void SendButton(Vector2 screen, int button, bool down)
        {
            var at = new Vector2(screen.x, Screen.height - screen.y);
            foreach (Panel p in panels.ToArray())
            {
                VisualElement hit = p.Pick(at);
                if (down)
                {
                    p.pressedElement = hit;
                    if (hit == null) continue;
                    if (hit.focusable) hit.Focus();
                    using var e = PointerDownEvent.GetPooled(at, button);
                    hit.SendEvent(e);
                }
                else
                {
                    VisualElement target = PointerCaptureHelper.Captured(0) ?? hit;
                    if (target != null)
                    {
                        using var e = PointerUpEvent.GetPooled(at, button);
                        target.SendEvent(e);
                    }
                    if (hit != null && hit == p.pressedElement)
                    {
                        using var c = ClickEvent.GetPooled(at, button);
                        hit.SendEvent(c);
                    }
                    p.pressedElement = null;
                }
            }
        }

        /// <summary>A key press or release from the keyboard goes to each panel's focused element (else its root).</summary>
        private static void SendKey(Key key, bool down)
        {
            KeyCode code = ToKeyCode(key);
            EventModifiers mods = Modifiers();
            foreach (Panel p in panels.ToArray())
            {
                Focusable target = p.focusController.focusedElement ?? p.visualTree;
                if (down)
                {
                    using var e = KeyDownEvent.GetPooled('\0', code, mods);
                    target.SendEvent(e);
                }
                else
                {
                    using var e = KeyUpEvent.GetPooled('\0', code, mods);
                    target.SendEvent(e);
                }
            }
        }

        /// <summary>Typed text goes into the focused text field of each panel.</summary>
        private static void SendText(char c)
        {
            foreach (Panel p in panels.ToArray())
            {
                VisualElement f = p.focusController.focusedElement as VisualElement;
                TextField field = f as TextField ?? (f as TextField.TextInput)?.field;
                field?.TypeCharacter(c);
            }
        }

        private static EventModifiers Modifiers()
        {
            Keyboard k = Keyboard.current;
            EventModifiers m = EventModifiers.None;
            if (k.leftShiftKey.isPressed || k.rightShiftKey.isPressed) m |= EventModifiers.Shift;
            if (k.leftCtrlKey.isPressed || k.rightCtrlKey.isPressed) m |= EventModifiers.Control;
            if (k.leftAltKey.isPressed || k.rightAltKey.isPressed) m |= EventModifiers.Alt;
            return m;
        }

        /// <summary>The legacy key code of an Input System key (by name; the few renamed keys mapped here).</summary>
        internal static KeyCode ToKeyCode(Key key)
        {
            string n = key.ToString();
            switch (key)
            {
                case Key.Enter: n = "Return"; break;
                case Key.NumpadEnter: n = "KeypadEnter"; break;
                case Key.LeftCtrl: n = "LeftControl"; break;
                case Key.RightCtrl: n = "RightControl"; break;
                case Key.Backquote: n = "BackQuote"; break;
                case Key.NumLock: n = "Numlock"; break;
                case Key.PrintScreen: n = "Print"; break;
                case Key.ContextMenu: n = "Menu"; break;
                case Key.LeftMeta: n = "LeftCommand"; break;
                case Key.RightMeta: n = "RightCommand"; break;
                default:
                    if (n.StartsWith("Digit")) n = "Alpha" + n.Substring(5);
                    else if (n.StartsWith("Numpad")) n = "Keypad" + n.Substring(6);
                    break;
            }
            return Enum.TryParse(n, out KeyCode code) ? code : KeyCode.None;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            hooked = false;
            foreach (Panel p in panels.ToArray()) p.Dispose();
            panels.Clear();
            Hook();
        }
    }

    /// <summary>Converts between screen, world and panel coordinates (runtime panels are screen-sized, scale 1).</summary>
    public static class RuntimePanelUtils
    {
        /// <summary>A screen position with its origin at the top left (as the callers pass it) in panel space.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }
}
