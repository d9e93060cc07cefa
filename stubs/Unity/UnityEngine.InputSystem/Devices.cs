// Stands in for Unity (UnityEngine.InputSystem: input controls, the keyboard and mouse devices, frame stepping).
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>A named part of a device.</summary>
    public abstract class InputControl
    {
        protected InputControl(string name, string displayName)
        {
            this.name = name;
            this.displayName = displayName;
        }

        public string name { get; }

        /// <summary>The name shown to the player ("Tab", "A", "Down").</summary>
        public string displayName { get; }

        public override string ToString() => name;
    }

    /// <summary>A control with a typed value.</summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected InputControl(string name, string displayName) : base(name, displayName) { }

        public abstract TValue ReadValue();
    }

    /// <summary>A device: the stand-in always has one keyboard and one mouse, with nothing pressed until a caller
    /// (a test) sets their state.</summary>
    public abstract class InputDevice
    {
        public string name => GetType().Name;
        public bool added => true;
        public bool enabled => true;
    }

    /// <summary>The input frame count. Flags ("this frame") match the frame a change landed in: a change made
    /// inside a frame shows for the rest of it; one made between frames shows in the next frame; with no player
    /// loop running a change shows at once until Advance.</summary>
    public static class InputFrame
    {
        private static bool loopRunning;
        private static bool inFrame;

        /// <summary>The current input frame.</summary>
        public static int current { get; private set; }

        /// <summary>The frame a change made now belongs to.</summary>
        internal static int stamp => loopRunning && !inFrame ? current + 1 : current;

        /// <summary>Starts the next input frame (the player loop calls it at the start of each frame).</summary>
        public static void Advance()
        {
            current++;
            Mouse.current.EndFrameDeltas();
        }

        private static void BeginFrame()
        {
            loopRunning = true;
            inFrame = true;
            Advance();
        }

        private static void EndFrame() => inFrame = false;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            loopRunning = false;
            inFrame = false;
            Keyboard.current.ResetState();
            Mouse.current.ResetState();
            EngineHost.AddPhaseCallback(EngineHost.Phase.Initialization, BeginFrame);
            EngineHost.AddPhaseCallback(EngineHost.Phase.PostLateUpdate, EndFrame);
        }
    }

    /// <summary>The keyboard: one KeyControl per Key, anyKey, and the typed-text stream.</summary>
    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] keys;
        private readonly HashSet<Key> held = new HashSet<Key>();

        /// <summary>The keyboard (always present in the stand-in).</summary>
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>Stand-in hook: the UI sends key presses and typed text to the focused element.</summary>
        internal static Action<Key, bool> uiKeySink;
        internal static Action<char> uiTextSink;

        public Keyboard()
        {
            var list = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None) list.Add(new KeyControl(k, DisplayName(k)));
            }
            keys = list.ToArray();
            anyKey = new AnyKeyControl();
        }

        /// <summary>Raised for each character typed.</summary>
        public event Action<char> onTextInput;

        public AnyKeyControl anyKey { get; }

        /// <summary>Every key, in Key order.</summary>
        public IReadOnlyList<KeyControl> allKeys => keys;

        public KeyControl this[Key key] => key > Key.None && (int)key <= keys.Length ? keys[(int)key - 1] : null;

        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];

        /// <summary>Holds a key down (stand-in driver; also a KeyDownEvent for the focused UI element).</summary>
        public void Press(Key key)
        {
            KeyControl k = this[key];
            if (k == null || k.isPressed) return;
            k.SetDown(true);
            held.Add(key);
            anyKey.SetDown(true);
            uiKeySink?.Invoke(key, true);
        }

        /// <summary>Lets a key go (stand-in driver).</summary>
        public void Release(Key key)
        {
            KeyControl k = this[key];
            if (k == null || !k.isPressed) return;
            k.SetDown(false);
            held.Remove(key);
            if (held.Count == 0) anyKey.SetDown(false);
            uiKeySink?.Invoke(key, false);
        }

        /// <summary>Types text: onTextInput for each character, and the characters go into the focused text field.</summary>
        public void TypeText(string text)
        {
            if (text == null) return;
            foreach (char c in text)
            {
                onTextInput?.Invoke(c);
                uiTextSink?.Invoke(c);
            }
        }

        internal void ResetState()
        {
            foreach (KeyControl k in keys) k.Reset();
            anyKey.Reset();
            held.Clear();
        }

        private static string DisplayName(Key k)
        {
            switch (k)
            {
                case Key.Space: return "Space";
                case Key.Enter: return "Enter";
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.LeftArrow: return "Left";
                case Key.RightArrow: return "Right";
                case Key.UpArrow: return "Up";
                case Key.DownArrow: return "Down";
                case Key.LeftCtrl: return "Left Control";
                case Key.RightCtrl: return "Right Control";
                case Key.LeftShift: return "Left Shift";
                case Key.RightShift: return "Right Shift";
                case Key.LeftAlt: return "Left Alt";
                case Key.RightAlt: return "Right Alt";
                case Key.PageUp: return "Page Up";
                case Key.PageDown: return "Page Down";
                case Key.CapsLock: return "Caps Lock";
                case Key.NumpadEnter: return "Numpad Enter";
            }
            string n = k.ToString();
            if (n.StartsWith("Digit")) return n.Substring(5);
            if (n.Length == 1) return n.ToLowerInvariant();
            return n;
        }
    }

    /// <summary>The mouse: position, per-frame delta and scroll, three buttons.</summary>
    public class Mouse : InputDevice
    {
        /// <summary>The mouse (always present in the stand-in).</summary>
        public static Mouse current { get; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control("position", "Position");
        public DeltaControl delta { get; } = new DeltaControl("delta", "Delta");
        public DeltaControl scroll { get; } = new DeltaControl("scroll", "Scroll");
        public ButtonControl leftButton { get; } = new ButtonControl("leftButton", "Left Button");
        public ButtonControl rightButton { get; } = new ButtonControl("rightButton", "Right Button");
        public ButtonControl middleButton { get; } = new ButtonControl("middleButton", "Middle Button");

        private Vector2 pendingDelta;

        /// <summary>Moves the pointer (screen pixels, origin bottom left); the move adds to this frame's delta.</summary>
        public void SetPosition(Vector2 screenPosition)
        {
            Vector2 old = position.ReadValue();
            position.Set(screenPosition);
            pendingDelta += screenPosition - old;
            delta.Set(pendingDelta);
        }

        /// <summary>Stand-in hook: the UI turns button changes into pointer events at the pointer's position.</summary>
        internal static Action<Vector2, int, bool> uiButtonSink;

        /// <summary>Presses a button (0 left, 1 right, 2 middle); the UI under the pointer gets PointerDownEvent.</summary>
        public void Press(int button = 0)
        {
            ButtonControl b = Button(button);
            if (b == null || b.isPressed) return;
            b.SetDown(true);
            uiButtonSink?.Invoke(position.ReadValue(), button, true);
        }

        /// <summary>Releases a button; the UI gets PointerUpEvent, and ClickEvent when it lands on the pressed element.</summary>
        public void Release(int button = 0)
        {
            ButtonControl b = Button(button);
            if (b == null || !b.isPressed) return;
            b.SetDown(false);
            uiButtonSink?.Invoke(position.ReadValue(), button, false);
        }

        private ButtonControl Button(int i) => i == 0 ? leftButton : i == 1 ? rightButton : i == 2 ? middleButton : null;

        /// <summary>Delta is per frame: what happened before this frame started reads now, then clears. Nothing
        /// scrolls the wheel here, so scroll reads zero.</summary>
        internal void EndFrameDeltas()
        {
            delta.Set(pendingDelta);
            scroll.Set(Vector2.zero);
            pendingDelta = Vector2.zero;
        }

        internal void ResetState()
        {
            leftButton.Reset();
            rightButton.Reset();
            middleButton.Reset();
            position.Set(Vector2.zero);
            delta.Set(Vector2.zero);
            scroll.Set(Vector2.zero);
            pendingDelta = Vector2.zero;
        }
    }
}
