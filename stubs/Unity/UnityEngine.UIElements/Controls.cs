// Stands in for Unity (UnityEngine.UIElements: text elements, buttons, images and value fields).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Something holding a value that reports its changes with ChangeEvent.</summary>
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    /// <summary>Value-change helpers for every INotifyValueChanged element.</summary>
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    /// <summary>An element showing text.</summary>
    public class TextElement : VisualElement, INotifyValueChanged<string>
    {
        public static readonly string ussClassName = "unity-text-element";
        private string textValue = string.Empty;

        public TextElement()
        {
            AddToClassList(ussClassName);
        }

        public virtual string text
        {
            get => textValue;
            set => ((INotifyValueChanged<string>)this).value = value;
        }

        public bool enableRichText { get; set; } = true;

        string INotifyValueChanged<string>.value
        {
            get => textValue ?? string.Empty;
            set
            {
                string old = textValue;
                if (old == value) return;
                ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
                if (panel == null) return;
                using var e = ChangeEvent<string>.GetPooled(old, value);
                e.target = this;
                SendEvent(e);
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue)
        {
            textValue = newValue;
            MarkDirtyRepaint();
        }

        /// <summary>A rough size for the text: 0.6 em per character, 1.3 em per line.</summary>
        internal override Vector2 MeasureContent()
        {
            string t = textValue ?? string.Empty;
            if (t.Length == 0) return Vector2.zero;
            float size = style.fontSize.keyword == StyleKeyword.Undefined && style.fontSize.value.unit == LengthUnit.Pixel && style.fontSize.value.value > 0f
                ? style.fontSize.value.value : 12f;
            string[] lines = t.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * size * 0.6f, lines.Length * size * 1.3f);
        }
    }

    /// <summary>A text label.</summary>
    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";

        public Label() : this(string.Empty) { }

        public Label(string text)
        {
            AddToClassList(ussClassName);
            this.text = text;
        }
    }

    /// <summary>A clickable text button: a ClickEvent reaching it (while enabled) raises clicked.</summary>
    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            clickable = new Clickable(clickEvent);
            // Setting target here only stores the element. Unlike Unity, where attaching a
            // manipulator registers its pointer callbacks on the target, this stub relies on the
            // ClickEvent callback registered next.
            clickable.target = this;
            // A click on the button or on anything inside it (bubbling up) clicks it.
            RegisterCallback<ClickEvent>(e =>
            {
                // This stub turns a ClickEvent straight into clicked and never tracks pointer down
                // and up as Unity's Clickable manipulator does. An element that sends itself a
                // ClickEvent therefore fires the button, as long as it is enabled in the
                // hierarchy.
                if (enabledInHierarchy) clickable?.Invoke(e);
            });
        }

        /// <summary>The manipulator that turns clicks into the clicked event.</summary>
        public Clickable clickable { get; set; }

        /// <summary>Raised when the button is clicked.</summary>
        public event Action clicked
        {
            // When clickable has been set to null, the handler is silently dropped in this stub.
            // Unity's Button creates a new Clickable for the handler instead.
            add { if (clickable != null) clickable.clicked += value; }
            remove { if (clickable != null) clickable.clicked -= value; }
        }

    }

    /// <summary>Turns a click on its target into the clicked event.</summary>
    public class Clickable
    {
        public Clickable(Action handler)
        {
            if (handler != null) clicked += handler;
        }

        public VisualElement target { get; set; }

        public event Action clicked;

        internal void Invoke(EventBase evt)
        {
            clicked?.Invoke();
        }
    }

    /// <summary>A plain container.</summary>
    public class Box : VisualElement
    {
        public static readonly string ussClassName = "unity-box";

        public Box() { AddToClassList(ussClassName); }
    }

    /// <summary>Shows a texture or sprite.</summary>
    public class Image : VisualElement
    {
        public static readonly string ussClassName = "unity-image";

        public Image() { AddToClassList(ussClassName); }

        public Texture image { get; set; }
        public Rect uv { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;

        internal override Vector2 MeasureContent() => image != null ? new Vector2(image.width, image.height) : Vector2.zero;
    }

    /// <summary>A field: an optional label and a value reported with ChangeEvent.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";

        private TValueType rawValue;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label(label ?? string.Empty);
            labelElement.AddToClassList(labelUssClassName);
            if (string.IsNullOrEmpty(label)) labelElement.style.display = DisplayStyle.None;
            hierarchy.Add(labelElement);
            if (visualInput != null)
            {
                visualInput.AddToClassList(inputUssClassName);
                hierarchy.Add(visualInput);
            }
            this.visualInput = visualInput;
        }

        /// <summary>The element showing the value (the part beside the label).</summary>
        internal VisualElement visualInput { get; }

        public Label labelElement { get; }

        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value ?? string.Empty;
                labelElement.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        /// <summary>The value as stored (no clamping or conversion).</summary>
        protected TValueType rawValueStored
        {
            get => rawValue;
            set => rawValue = value;
        }

        /// <summary>Sets the value and sends ChangeEvent when it differs (and the field is in a panel, as in Unity).</summary>
        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                TValueType old = rawValue;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(old, rawValue) || panel == null) return;
                using var e = ChangeEvent<TValueType>.GetPooled(old, rawValue);
                e.target = this;
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            rawValue = newValue;
            MarkDirtyRepaint();
        }
    }

    /// <summary>A single- or multi-line text entry field.</summary>
    public class TextField : BaseField<string>
    {
        public new static readonly string ussClassName = "unity-text-field";
        public new static readonly string labelUssClassName = ussClassName + "__label";
        public new static readonly string inputUssClassName = ussClassName + "__input";

        public TextField() : this(null) { }

        public TextField(string label) : this(label, -1, false, false, '*') { }

        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }

        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, new TextInput())
        {
            AddToClassList(ussClassName);
            labelElement.AddToClassList(labelUssClassName);
            visualInput.AddToClassList(inputUssClassName);
            ((TextInput)visualInput).field = this;
            this.maxLength = maxLength;
            this.multiline = multiline;
            this.isPasswordField = isPasswordField;
            this.maskChar = maskChar;
            SetValueWithoutNotify(string.Empty);
        }

        public int maxLength { get; set; } = -1;
        public bool multiline { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isReadOnly { get; set; }

        /// <summary>The caret position in the text.</summary>
        public int cursorIndex { get; set; }

        /// <summary>The other end of the selection (equal to cursorIndex when nothing is selected).</summary>
        public int selectIndex { get; set; }

        public string text => value;

        public override void SetValueWithoutNotify(string newValue)
        {
            string v = newValue ?? string.Empty;
            if (maxLength >= 0 && v.Length > maxLength) v = v.Substring(0, maxLength);
            base.SetValueWithoutNotify(v);
            cursorIndex = Math.Min(cursorIndex, v.Length);
            selectIndex = Math.Min(selectIndex, v.Length);
        }

        /// <summary>Types one character at the caret (backspace deletes), as the focused field does with keyboard text.</summary>
        internal void TypeCharacter(char c)
        {
            if (isReadOnly) return;
            string v = value;
            int lo = Math.Clamp(Math.Min(cursorIndex, selectIndex), 0, v.Length);
            int hi = Math.Clamp(Math.Max(cursorIndex, selectIndex), 0, v.Length);
            if (c == '\b')
            {
                if (hi > lo) v = v.Remove(lo, hi - lo);
                else if (lo > 0) { v = v.Remove(lo - 1, 1); lo--; }
            }
            else if (c == '\n' && !multiline || char.IsControl(c) && c != '\n')
            {
                return;
            }
            else
            {
                if (maxLength >= 0 && v.Length - (hi - lo) >= maxLength) return;
                v = v.Remove(lo, hi - lo).Insert(lo, c.ToString());
                lo++;
            }
            value = v;
            cursorIndex = selectIndex = lo;
        }

        /// <summary>The inner text input element (takes the focus on behalf of the field).</summary>
        internal sealed class TextInput : TextElement
        {
            public TextField field;

            public TextInput()
            {
                focusable = true;
            }

            internal override Vector2 MeasureContent() => Vector2.zero;
        }

        internal override Vector2 MeasureContent()
        {
            float size = style.fontSize.keyword == StyleKeyword.Undefined && style.fontSize.value.value > 0f ? style.fontSize.value.value : 12f;
            return new Vector2(0f, size * 1.6f);
        }
    }

    /// <summary>A check box with an optional label and text.</summary>
    public class Toggle : BaseField<bool>
    {
        public new static readonly string ussClassName = "unity-toggle";

        public Toggle() : this(null) { }

        public Toggle(string label) : base(label, new VisualElement())
        {
            AddToClassList(ussClassName);
            // A click on the toggle or anything inside it flips the value.
            RegisterCallback<ClickEvent>(e =>
            {
                if (enabledInHierarchy) value = !value;
            });
        }

        /// <summary>Text shown beside the check mark.</summary>
        public string text { get; set; }
    }

    /// <summary>Which way a slider runs.</summary>
    public enum SliderDirection { Horizontal = 0, Vertical = 1 }

    /// <summary>A slider between lowValue and highValue; the value is clamped into that range.</summary>
    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        private TValueType low;
        private TValueType high;

        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize)
            : base(label, new VisualElement())
        {
            this.direction = direction;
            this.pageSize = pageSize;
            low = start;
            high = end;
            SetValueWithoutNotify(start);
        }

        public TValueType lowValue
        {
            get => low;
            set { low = value; SetValueWithoutNotify(rawValueStored); }
        }

        public TValueType highValue
        {
            get => high;
            set { high = value; SetValueWithoutNotify(rawValueStored); }
        }

        public SliderDirection direction { get; set; }
        public virtual float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }

        public override void SetValueWithoutNotify(TValueType newValue)
        {
            TValueType min = low.CompareTo(high) <= 0 ? low : high;
            TValueType max = low.CompareTo(high) <= 0 ? high : low;
            if (newValue.CompareTo(min) < 0) newValue = min;
            if (newValue.CompareTo(max) > 0) newValue = max;
            base.SetValueWithoutNotify(newValue);
        }
    }

    /// <summary>A float slider.</summary>
    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }

        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : this(null, start, end, direction, pageSize) { }

        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList("unity-slider");
        }
    }

    /// <summary>An integer slider.</summary>
    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }

        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : this(null, start, end, direction, pageSize) { }

        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end, direction, pageSize)
        {
            AddToClassList("unity-slider-int");
        }
    }

    /// <summary>A number entry field for floats.</summary>
    public class FloatField : BaseField<float>
    {
        public FloatField() : this(null) { }

        /// <summary>
        /// The input part here is a plain VisualElement with no text entry, so this field cannot be
        /// typed into. Unity's FloatField parses typed text into its value.
        /// </summary>
        public FloatField(string label) : base(label, new VisualElement())
        {
            AddToClassList("unity-float-field");
        }
    }

    /// <summary>A drop-down: one of choices is the value; index follows it.</summary>
    public class DropdownField : BaseField<string>
    {
        private List<string> choiceList = new List<string>();

        public DropdownField() : this(null) { }

        public DropdownField(string label) : base(label, new VisualElement())
        {
            AddToClassList("unity-dropdown-field");
        }

        public DropdownField(List<string> choices, string defaultValue) : this(null, choices, defaultValue) { }

        public DropdownField(string label, List<string> choices, string defaultValue) : this(label)
        {
            this.choices = choices;
            SetValueWithoutNotify(defaultValue);
        }

        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }

        public DropdownField(string label, List<string> choices, int defaultIndex) : this(label)
        {
            this.choices = choices;
            index = defaultIndex;
            SetValueWithoutNotify(index >= 0 && index < choiceList.Count ? choiceList[index] : null);
        }

        public List<string> choices
        {
            get => choiceList;
            set => choiceList = value ?? new List<string>();
        }

        /// <summary>The position of the value in choices (-1 when it is not one of them); setting it sets the value.</summary>
        public int index
        {
            get => value == null ? -1 : choiceList.IndexOf(value);
            set
            {
                if (value >= 0 && value < choiceList.Count) this.value = choiceList[value];
                else this.value = null;
            }
        }
    }
}
