// Stands in for Unity (UnityEngine.InputSystem.Controls: buttons, keys and vector controls of input devices).
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>A button: held state plus pressed/released-this-frame flags that last one frame.</summary>
    public class ButtonControl : InputControl<float>
    {
        private bool down;
        private int pressFrame = int.MinValue;
        private int releaseFrame = int.MinValue;

        public ButtonControl(string name, string displayName) : base(name, displayName) { }

        public bool isPressed => down;
        public bool wasPressedThisFrame => pressFrame == InputFrame.current;
        public bool wasReleasedThisFrame => releaseFrame == InputFrame.current;

        public override float ReadValue() => down ? 1f : 0f;

        /// <summary>Holds the button down (stand-in driver). Between frames the press shows in the next frame.</summary>
        internal virtual void SetDown(bool value)
        {
            if (down == value) return;
            down = value;
            if (value) pressFrame = InputFrame.stamp;
            else releaseFrame = InputFrame.stamp;
        }

        internal void Reset()
        {
            down = false;
            pressFrame = int.MinValue;
            releaseFrame = int.MinValue;
        }
    }

    /// <summary>One keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        public KeyControl(Key key, string displayName) : base(key.ToString(), displayName)
        {
            keyCode = key;
        }

        /// <summary>Which key this is.</summary>
        public Key keyCode { get; }
    }

    /// <summary>Down while any key is down.</summary>
    public class AnyKeyControl : ButtonControl
    {
        public AnyKeyControl() : base("anyKey", "Any Key") { }
    }

    /// <summary>A 2D value (mouse position, delta, scroll).</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        private Vector2 value;

        public Vector2Control(string name, string displayName) : base(name, displayName) { }

        public override Vector2 ReadValue() => value;

        internal void Set(Vector2 v) => value = v;
    }

    /// <summary>A 2D movement that reads zero again in the frame after it happened.</summary>
    public class DeltaControl : Vector2Control
    {
        public DeltaControl(string name, string displayName) : base(name, displayName) { }
    }
}
