// Stands in for Unity (UnityEngine.UIElements: the Style* wrappers of style values).
using System;

namespace UnityEngine.UIElements
{
    /// <summary>Style keywords: Undefined means "not set here".</summary>
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }

    /// <summary>A length style value or a keyword (auto, none...).</summary>
    public struct StyleLength : IEquatable<StyleLength>
    {
        /// <summary>
        /// In this stub value and keyword are independent auto-properties, here and in every Style
        /// wrapper below, so assigning value leaves an earlier keyword in place and the wrapper
        /// still reads as that keyword; in Unity, setting value resets keyword to Undefined.
        /// </summary>
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }

        /// <summary>
        /// A Length made by Length.Auto() or Length.None() keeps keyword Undefined here, whereas
        /// Unity's StyleLength turns it into the Auto or None keyword, so a check such as keyword
        /// == StyleKeyword.Auto gives false in this stub where Unity gives true.
        /// </summary>
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public StyleLength(float v) { value = new Length(v); keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleLength o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A number style value or a keyword.</summary>
    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFloat o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>An integer style value or a keyword.</summary>
    public struct StyleInt : IEquatable<StyleInt>
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword keyword) => new StyleInt(keyword);
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
        public bool Equals(StyleInt other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleInt o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A colour style value or a keyword.</summary>
    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleColor o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A translate style value or a keyword.</summary>
    public struct StyleTranslate : IEquatable<StyleTranslate>
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
        public bool Equals(StyleTranslate other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTranslate o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A rotate style value or a keyword.</summary>
    public struct StyleRotate : IEquatable<StyleRotate>
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static bool operator ==(StyleRotate a, StyleRotate b) => a.Equals(b);
        public static bool operator !=(StyleRotate a, StyleRotate b) => !a.Equals(b);
        public bool Equals(StyleRotate other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleRotate o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A scale style value or a keyword.</summary>
    public struct StyleScale : IEquatable<StyleScale>
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);
        public bool Equals(StyleScale other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleScale o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A transform-origin style value or a keyword.</summary>
    public struct StyleTransformOrigin : IEquatable<StyleTransformOrigin>
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword keyword) => new StyleTransformOrigin(keyword);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.Equals(b);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !a.Equals(b);
        public bool Equals(StyleTransformOrigin other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTransformOrigin o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A background-size style value or a keyword.</summary>
    public struct StyleBackgroundSize : IEquatable<StyleBackgroundSize>
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
        public static bool operator ==(StyleBackgroundSize a, StyleBackgroundSize b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundSize a, StyleBackgroundSize b) => !a.Equals(b);
        public bool Equals(StyleBackgroundSize other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleBackgroundSize o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A background-position style value or a keyword.</summary>
    public struct StyleBackgroundPosition : IEquatable<StyleBackgroundPosition>
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
        public static implicit operator StyleBackgroundPosition(StyleKeyword keyword) => new StyleBackgroundPosition(keyword);
        public static bool operator ==(StyleBackgroundPosition a, StyleBackgroundPosition b) => a.Equals(b);
        public static bool operator !=(StyleBackgroundPosition a, StyleBackgroundPosition b) => !a.Equals(b);
        public bool Equals(StyleBackgroundPosition other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleBackgroundPosition o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A text-shadow style value or a keyword.</summary>
    public struct StyleTextShadow : IEquatable<StyleTextShadow>
    {
        public TextShadow value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleTextShadow(TextShadow v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTextShadow(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleTextShadow(TextShadow v) => new StyleTextShadow(v);
        public static implicit operator StyleTextShadow(StyleKeyword keyword) => new StyleTextShadow(keyword);
        public static bool operator ==(StyleTextShadow a, StyleTextShadow b) => a.Equals(b);
        public static bool operator !=(StyleTextShadow a, StyleTextShadow b) => !a.Equals(b);
        public bool Equals(StyleTextShadow other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTextShadow o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>A background image style value or a keyword.</summary>
    public struct StyleBackground : IEquatable<StyleBackground>
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public StyleBackground(Texture2D v) { value = Background.FromTexture2D(v); keyword = StyleKeyword.Undefined; }
        public StyleBackground(RenderTexture v) { value = Background.FromRenderTexture(v); keyword = StyleKeyword.Undefined; }

        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.Equals(b);
        public static bool operator !=(StyleBackground a, StyleBackground b) => !a.Equals(b);
        public bool Equals(StyleBackground other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleBackground o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }

    /// <summary>An enum style value (display, position...) or a keyword.</summary>
    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }

        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : $"{value}";
    }
}
