// Stands in for Unity (UnityEngine.UIElements: reading .uxml files and inline styles into elements).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Builds an element tree from UXML (stand-in only): element names map to the control types, attributes
    /// name, class, text, tooltip, value, label, picking-mode, focusable, enabled and inline style are applied.
    /// Style sheets (USS) are not read.</summary>
    public static class UxmlLoader
    {
        /// <summary>Reads the file into a new root element holding the file's top-level elements.</summary>
        public static VisualElement LoadFile(string path) => LoadString(System.IO.File.ReadAllText(path));

        /// <summary>Reads UXML text into a new root element holding its top-level elements.</summary>
        public static VisualElement LoadString(string uxml)
        {
            XDocument doc = XDocument.Parse(uxml);
            var root = new TemplateContainer();
            XElement top = doc.Root;
            if (top == null) return root;
            if (top.Name.LocalName == "UXML")
            {
                foreach (XElement x in top.Elements()) AddElement(root, x);
            }
            else
            {
                AddElement(root, top);
            }
            return root;
        }

        private static void AddElement(VisualElement parent, XElement x)
        {
            string kind = x.Name.LocalName;
            if (kind == "Style" || kind == "Template" || kind == "Instance" || kind == "AttributeOverrides") return;
            VisualElement e = Create(kind);
            Apply(e, x);
            parent.Add(e);
            foreach (XElement child in x.Elements()) AddElement(e, child);
        }

        private static VisualElement Create(string kind)
        {
            switch (kind)
            {
                case "Label": return new Label();
                case "Button": return new Button();
                case "TextElement": return new TextElement();
                case "TextField": return new TextField();
                case "ScrollView": return new ScrollView();
                case "Toggle": return new Toggle();
                case "Image": return new Image();
                case "Slider": return new Slider();
                case "SliderInt": return new SliderInt();
                case "FloatField": return new FloatField();
                case "IntegerField": return new IntegerField();
                case "DropdownField": return new DropdownField();
                case "Box": return new Box();
                case "TemplateContainer": return new TemplateContainer();
                default: return new VisualElement();
            }
        }

        private static void Apply(VisualElement e, XElement x)
        {
            foreach (XAttribute a in x.Attributes())
            {
                string v = a.Value;
                switch (a.Name.LocalName)
                {
                    case "name": e.name = v; break;
                    case "class":
                        foreach (string c in v.Split(new[] { ' ', '\t', '\n' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                        break;
                    case "tooltip": e.tooltip = v; break;
                    case "picking-mode": e.pickingMode = v.Equals("Ignore", StringComparison.OrdinalIgnoreCase) ? PickingMode.Ignore : PickingMode.Position; break;
                    case "focusable": e.focusable = Bool(v); break;
                    case "enabled": e.SetEnabled(Bool(v)); break;
                    case "style": ApplyInlineStyle(e, v); break;
                    case "text":
                        if (e is TextElement te) te.text = v;
                        else if (e is Toggle tg) tg.text = v;
                        break;
                    case "label": SetLabel(e, v); break;
                    case "value": SetValue(e, v); break;
                    case "low-value":
                        if (e is Slider s1) s1.lowValue = Float(v);
                        else if (e is SliderInt s2) s2.lowValue = (int)Float(v);
                        break;
                    case "high-value":
                        if (e is Slider s3) s3.highValue = Float(v);
                        else if (e is SliderInt s4) s4.highValue = (int)Float(v);
                        break;
                    case "max-length": if (e is TextField t1) t1.maxLength = (int)Float(v); break;
                    case "multiline": if (e is TextField t2) t2.multiline = Bool(v); break;
                    case "password": if (e is TextField t3) t3.isPasswordField = Bool(v); break;
                    case "readonly": case "is-read-only": if (e is TextField t4) t4.isReadOnly = Bool(v); break;
                    case "mode": if (e is ScrollView sv && TryEnum(v, out ScrollViewMode m)) sv.mode = m; break;
                    case "choices": if (e is DropdownField d1) d1.choices = new List<string>(v.Split(',')); break;
                    case "index": if (e is DropdownField d2) d2.SetValueWithoutNotify(IndexValue(d2, (int)Float(v))); break;
                }
            }
        }

        private static string IndexValue(DropdownField d, int i) => i >= 0 && i < d.choices.Count ? d.choices[i] : null;

        private static void SetLabel(VisualElement e, string v)
        {
            switch (e)
            {
                case TextField f: f.label = v; break;
                case Toggle f: f.label = v; break;
                case Slider f: f.label = v; break;
                case SliderInt f: f.label = v; break;
                case FloatField f: f.label = v; break;
                case IntegerField f: f.label = v; break;
                case DropdownField f: f.label = v; break;
            }
        }

        private static void SetValue(VisualElement e, string v)
        {
            switch (e)
            {
                case TextField f: f.SetValueWithoutNotify(v); break;
                case Toggle f: f.SetValueWithoutNotify(Bool(v)); break;
                case Slider f: f.SetValueWithoutNotify(Float(v)); break;
                case SliderInt f: f.SetValueWithoutNotify((int)Float(v)); break;
                case FloatField f: f.SetValueWithoutNotify(Float(v)); break;
                case IntegerField f: f.SetValueWithoutNotify((int)Float(v)); break;
                case DropdownField f: f.SetValueWithoutNotify(v); break;
            }
        }

        private static bool Bool(string v) => v.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        private static float Float(string v) =>
            float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;

        private static bool TryEnum<T>(string v, out T value) where T : struct =>
            Enum.TryParse(v.Replace("-", string.Empty).Trim(), true, out value);

        /// <summary>Applies "prop: value; ..." declarations (the common layout, colour and text properties).</summary>
        public static void ApplyInlineStyle(VisualElement e, string css)
        {
            foreach (string decl in css.Split(';'))
            {
                int colon = decl.IndexOf(':');
                if (colon <= 0) continue;
                string prop = decl.Substring(0, colon).Trim().ToLowerInvariant();
                string val = decl.Substring(colon + 1).Trim();
                if (val.Length == 0) continue;
                ApplyProperty(e.style, prop, val);
            }
        }

        private static void ApplyProperty(IStyle s, string prop, string v)
        {
            switch (prop)
            {
                case "display": s.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                case "position": s.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                case "visibility": s.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                case "overflow": s.overflow = v == "hidden" ? Overflow.Hidden : Overflow.Visible; break;
                case "left": s.left = Len(v); break;
                case "top": s.top = Len(v); break;
                case "right": s.right = Len(v); break;
                case "bottom": s.bottom = Len(v); break;
                case "width": s.width = Len(v); break;
                case "height": s.height = Len(v); break;
                case "min-width": s.minWidth = Len(v); break;
                case "min-height": s.minHeight = Len(v); break;
                case "max-width": s.maxWidth = Len(v); break;
                case "max-height": s.maxHeight = Len(v); break;
                case "margin-left": s.marginLeft = Len(v); break;
                case "margin-top": s.marginTop = Len(v); break;
                case "margin-right": s.marginRight = Len(v); break;
                case "margin-bottom": s.marginBottom = Len(v); break;
                case "padding-left": s.paddingLeft = Len(v); break;
                case "padding-top": s.paddingTop = Len(v); break;
                case "padding-right": s.paddingRight = Len(v); break;
                case "padding-bottom": s.paddingBottom = Len(v); break;
                case "margin":
                    Box4(v, out StyleLength mt, out StyleLength mr, out StyleLength mb, out StyleLength ml);
                    s.marginTop = mt; s.marginRight = mr; s.marginBottom = mb; s.marginLeft = ml;
                    break;
                case "padding":
                    Box4(v, out StyleLength pt, out StyleLength pr, out StyleLength pb, out StyleLength pl);
                    s.paddingTop = pt; s.paddingRight = pr; s.paddingBottom = pb; s.paddingLeft = pl;
                    break;
                case "border-width":
                    float bw = Len(v).value.value;
                    s.borderLeftWidth = bw; s.borderTopWidth = bw; s.borderRightWidth = bw; s.borderBottomWidth = bw;
                    break;
                case "border-color":
                    Color bc = Col(v);
                    s.borderLeftColor = bc; s.borderTopColor = bc; s.borderRightColor = bc; s.borderBottomColor = bc;
                    break;
                case "border-radius":
                    StyleLength br = Len(v);
                    s.borderTopLeftRadius = br; s.borderTopRightRadius = br; s.borderBottomLeftRadius = br; s.borderBottomRightRadius = br;
                    break;
                case "flex-direction": if (TryEnum(v, out FlexDirection fd)) s.flexDirection = fd; break;
                case "flex-wrap": if (TryEnum(v, out Wrap w)) s.flexWrap = w; break;
                case "flex-grow": s.flexGrow = Float(v); break;
                case "flex-shrink": s.flexShrink = Float(v); break;
                case "flex-basis": s.flexBasis = Len(v); break;
                case "align-items": if (TryEnum(v, out Align ai)) s.alignItems = ai; break;
                case "align-self": if (TryEnum(v, out Align asf)) s.alignSelf = asf; break;
                case "justify-content": if (TryEnum(v, out Justify j)) s.justifyContent = j; break;
                case "opacity": s.opacity = Float(v); break;
                case "color": s.color = Col(v); break;
                case "background-color": s.backgroundColor = Col(v); break;
                case "font-size": s.fontSize = Len(v); break;
                case "letter-spacing": s.letterSpacing = Len(v); break;
                case "white-space": if (TryEnum(v, out WhiteSpace ws)) s.whiteSpace = ws; break;
                case "-unity-text-align": if (TryEnum(v, out TextAnchor ta)) s.unityTextAlign = ta; break;
                case "-unity-font-style": if (TryEnum(v, out FontStyle fs)) s.unityFontStyleAndWeight = fs; break;
            }
        }

        private static void Box4(string v, out StyleLength t, out StyleLength r, out StyleLength b, out StyleLength l)
        {
            string[] p = v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            t = Len(p[0]);
            r = p.Length > 1 ? Len(p[1]) : t;
            b = p.Length > 2 ? Len(p[2]) : t;
            l = p.Length > 3 ? Len(p[3]) : r;
        }

        private static StyleLength Len(string v)
        {
            v = v.Trim().ToLowerInvariant();
            if (v == "auto") return new StyleLength(StyleKeyword.Auto);
            if (v == "none") return new StyleLength(StyleKeyword.None);
            if (v.EndsWith("%")) return Length.Percent(Float(v.Substring(0, v.Length - 1)));
            if (v.EndsWith("px")) v = v.Substring(0, v.Length - 2);
            return new Length(Float(v));
        }

        private static Color Col(string v)
        {
            v = v.Trim().ToLowerInvariant();
            if (v.StartsWith("#"))
            {
                string h = v.Substring(1);
                if (h.Length == 3 || h.Length == 4)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (char c in h) sb.Append(c).Append(c);
                    h = sb.ToString();
                }
                float Hex(int i) => int.Parse(h.Substring(i, 2), NumberStyles.HexNumber) / 255f;
                return new Color(Hex(0), Hex(2), Hex(4), h.Length >= 8 ? Hex(6) : 1f);
            }
            if (v.StartsWith("rgb"))
            {
                int open = v.IndexOf('('), close = v.IndexOf(')');
                string[] p = v.Substring(open + 1, close - open - 1).Split(',');
                return new Color(Float(p[0]) / 255f, Float(p[1]) / 255f, Float(p[2]) / 255f, p.Length > 3 ? Float(p[3]) : 1f);
            }
            switch (v)
            {
                case "white": return new Color(1f, 1f, 1f, 1f);
                case "red": return new Color(1f, 0f, 0f, 1f);
                case "green": return new Color(0f, 1f, 0f, 1f);
                case "blue": return new Color(0f, 0f, 1f, 1f);
                case "yellow": return new Color(1f, 0.92f, 0.016f, 1f);
                case "transparent": return new Color(0f, 0f, 0f, 0f);
                default: return new Color(0f, 0f, 0f, 1f);
            }
        }
    }

    /// <summary>The root of an instantiated UXML file.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }

        public TemplateContainer(string templateId) { this.templateId = templateId; }

        public string templateId { get; }
    }
}
