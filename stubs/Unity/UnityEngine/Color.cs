// Stands in for Unity (UnityEngine.Color, Color32 and ColorUtility).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>An RGBA colour with float components (0..1 normally).</summary>
    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Opaque colour (alpha 1).</summary>
        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        /// <summary>Component-wise blend from a to b, t clamped to 0..1.</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator *(Color a, float f) => new Color(a.r * f, a.g * f, a.b * f, a.a * f);
        /// <summary>
        /// In this stub, == compares each component exactly, so colours that differ only by float
        /// rounding (for example after a Lerp or a Color32 round trip) are unequal here. Unity's ==
        /// converts both colours to Vector4 and counts them equal when the squared length of their
        /// difference is below a tiny epsilon, so it tolerates such rounding.
        /// </summary>
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);

        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    /// <summary>An RGBA colour with byte components (0..255).</summary>
    [Serializable]
    public struct Color32 : IEquatable<Color32>
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>Each component clamped to 0..1 and scaled to 0..255, rounded.</summary>
        public static implicit operator Color32(Color c)
        {
            return new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        }

        public static implicit operator Color(Color32 c)
        {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        }

        internal static byte ToByte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);

        public bool Equals(Color32 other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object obj) => obj is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
    }

    /// <summary>Conversions between colours and HTML colour strings.</summary>
    public static class ColorUtility
    {
        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a basic colour name; false (and clear) when it cannot.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 0f);
            if (string.IsNullOrEmpty(htmlString)) return false;
            string s = htmlString.Trim();
            if (s[0] != '#') return TryNamed(s.ToLowerInvariant(), out color);
            string hex = s.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                // Short form: each digit doubled.
                var expanded = new System.Text.StringBuilder();
                foreach (char ch in hex) expanded.Append(ch).Append(ch);
                hex = expanded.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8) return false;
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }

        /// <summary>"RRGGBB" (upper-case hex, no '#').</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}", c.r, c.g, c.b);
        }

        private static bool TryNamed(string name, out Color color)
        {
            switch (name)
            {
                case "red": color = new Color(1f, 0f, 0f, 1f); return true;
                case "cyan": color = new Color(0f, 1f, 1f, 1f); return true;
                case "blue": color = new Color(0f, 0f, 1f, 1f); return true;
                case "darkblue": color = new Color32(0, 0, 160, 255); return true;
                case "lightblue": color = new Color32(173, 216, 230, 255); return true;
                case "purple": color = new Color32(128, 0, 128, 255); return true;
                case "yellow": color = new Color(1f, 1f, 0f, 1f); return true;
                case "lime": color = new Color(0f, 1f, 0f, 1f); return true;
                case "fuchsia":
                case "magenta": color = new Color(1f, 0f, 1f, 1f); return true;
                case "white": color = new Color(1f, 1f, 1f, 1f); return true;
                case "silver": color = new Color32(192, 192, 192, 255); return true;
                case "grey":
                case "gray": color = new Color32(128, 128, 128, 255); return true;
                case "black": color = new Color(0f, 0f, 0f, 1f); return true;
                case "orange": color = new Color32(255, 165, 0, 255); return true;
                case "brown": color = new Color32(165, 42, 42, 255); return true;
                case "maroon": color = new Color32(128, 0, 0, 255); return true;
                case "green": color = new Color32(0, 128, 0, 255); return true;
                case "olive": color = new Color32(128, 128, 0, 255); return true;
                case "navy": color = new Color32(0, 0, 128, 255); return true;
                case "teal": color = new Color32(0, 128, 128, 255); return true;
                case "aqua": color = new Color(0f, 1f, 1f, 1f); return true;
                default: color = new Color(0f, 0f, 0f, 0f); return false;
            }
        }
    }
}
