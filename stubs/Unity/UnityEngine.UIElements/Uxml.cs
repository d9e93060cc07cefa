// Stands in for Unity (UnityEngine.UIElements: reading .uxml files and inline styles into elements).
using System.Globalization;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>Builds an element tree from UXML (stand-in only): the elements Label, Button, TextField, ScrollView and
    /// Toggle (any other name is a plain VisualElement); the attributes name, text (text elements), label (Toggle)
    /// and inline style are applied. Style sheets (USS) are not read.</summary>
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
            VisualElement e = Create(x.Name.LocalName);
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
                case "TextField": return new TextField();
                case "ScrollView": return new ScrollView();
                case "Toggle": return new Toggle();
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
                    case "style": ApplyInlineStyle(e, v); break;
                    case "text": if (e is TextElement te) te.text = v; break;
                    case "label": if (e is Toggle tg) tg.label = v; break;
                }
            }
        }

        private static float Float(string v) =>
            float.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : 0f;

        /// <summary>Applies "prop: value; ..." declarations (display, position and the box's edges and size).</summary>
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
                case "left": s.left = Len(v); break;
                case "bottom": s.bottom = Len(v); break;
                case "width": s.width = Len(v); break;
                case "height": s.height = Len(v); break;
            }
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
    }

    /// <summary>The root of an instantiated UXML file.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }

        public TemplateContainer(string templateId) { this.templateId = templateId; }

        public string templateId { get; }
    }
}
