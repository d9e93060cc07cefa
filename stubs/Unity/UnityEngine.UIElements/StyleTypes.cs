// Stands in for Unity (UnityEngine.UIElements: style value types and style enums).
using System;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4, SpaceEvenly = 5 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1, Pre = 2, PreWrap = 3 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum TextOverflow { Clip = 0, Ellipsis = 1 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum AngleUnit { Degree = 0, Gradian = 1, Radian = 2, Turn = 3 }
    public enum BackgroundPositionKeyword { Center = 0, Top = 1, Bottom = 2, Left = 3, Right = 4 }
    public enum BackgroundSizeType { Length = 0, Cover = 1, Contain = 2 }

    /// <summary>A length in pixels or percent (of the parent's size), or auto/none.</summary>
    public struct Length : IEquatable<Length>
    {
        private enum Mode { Value, Auto, None }

        private Mode mode;

        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value) : this(value, LengthUnit.Pixel) { }

        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
            mode = Mode.Value;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length { mode = Mode.Auto };
        public static Length None() => new Length { mode = Mode.None };

        public bool IsAuto() => mode == Mode.Auto;
        public bool IsNone() => mode == Mode.None;

        /// <summary>The length in pixels, percentages taken of the given size.</summary>
        internal float Resolve(float of) => mode != Mode.Value ? 0f : unit == LengthUnit.Percent ? value * of / 100f : value;

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length other) => mode == other.mode && value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(mode, value, unit);
        public override string ToString() => mode == Mode.Auto ? "auto" : mode == Mode.None ? "none" : value + (unit == LengthUnit.Percent ? "%" : "px");
    }

    /// <summary>An angle with its unit.</summary>
    public struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }

        public Angle(float value) : this(value, AngleUnit.Degree) { }

        public Angle(float value, AngleUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);

        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        /// <summary>
        /// Each unit is written as its lower-cased enum name, so 90 degrees prints as "90degree" in
        /// this stub, whereas Unity writes short suffixes such as "deg", "grad", "rad" and "turn".
        /// </summary>
        public override string ToString() => value + unit.ToString().ToLowerInvariant();
    }

    /// <summary>A translation (x, y as lengths, z in pixels).</summary>
    public struct Translate : IEquatable<Translate>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public Translate(Length x, Length y) : this(x, y, 0f) { }

        public Translate(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Translate None() => new Translate(0f, 0f, 0f);

        public static bool operator ==(Translate a, Translate b) => a.Equals(b);
        public static bool operator !=(Translate a, Translate b) => !a.Equals(b);
        public bool Equals(Translate other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Translate t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => x + " " + y + " " + z;
    }

    /// <summary>A rotation by an angle about an axis (z by default).</summary>
    public struct Rotate : IEquatable<Rotate>
    {
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }

        public Rotate(Angle angle) : this(angle, new Vector3(0f, 0f, 1f)) { }

        public Rotate(Angle angle, Vector3 axis)
        {
            this.angle = angle;
            this.axis = axis;
        }

        public static Rotate None() => new Rotate(new Angle(0f));

        public static bool operator ==(Rotate a, Rotate b) => a.Equals(b);
        public static bool operator !=(Rotate a, Rotate b) => !a.Equals(b);
        public bool Equals(Rotate other) => angle == other.angle && axis == other.axis;
        public override bool Equals(object obj) => obj is Rotate r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(angle, axis);
        public override string ToString() => angle.ToString();
    }

    /// <summary>A scale factor per axis.</summary>
    public struct Scale : IEquatable<Scale>
    {
        public Vector3 value { get; set; }

        public Scale(Vector2 scale) : this(new Vector3(scale.x, scale.y, 1f)) { }

        public Scale(Vector3 scale) { value = scale; }

        public static Scale None() => new Scale(new Vector3(1f, 1f, 1f));

        public static bool operator ==(Scale a, Scale b) => a.Equals(b);
        public static bool operator !=(Scale a, Scale b) => !a.Equals(b);
        public bool Equals(Scale other) => value == other.value;
        public override bool Equals(object obj) => obj is Scale s && Equals(s);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => value.ToString();
    }

    /// <summary>The point that rotate and scale turn around (50% 50% by default).</summary>
    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }

        public TransformOrigin(Length x, Length y) : this(x, y, 0f) { }

        public TransformOrigin(Length x, Length y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50f), Length.Percent(50f), 0f);

        public static bool operator ==(TransformOrigin a, TransformOrigin b) => a.Equals(b);
        public static bool operator !=(TransformOrigin a, TransformOrigin b) => !a.Equals(b);
        public bool Equals(TransformOrigin other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is TransformOrigin t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => x + " " + y + " " + z;
    }

    /// <summary>A background image: a texture or a render texture.</summary>
    public struct Background : IEquatable<Background>
    {
        public Texture2D texture { get; set; }
        public RenderTexture renderTexture { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };

        /// <summary>Whichever image is set.</summary>
        public Object GetSelectedImage() => texture != null ? texture : (Object)renderTexture;

        public bool IsEmpty() => GetSelectedImage() == null;

        public static implicit operator Background(Texture2D v) => FromTexture2D(v);
        public static bool operator ==(Background a, Background b) => a.Equals(b);
        public static bool operator !=(Background a, Background b) => !a.Equals(b);
        public bool Equals(Background other) => texture == other.texture && renderTexture == other.renderTexture;
        public override bool Equals(object obj) => obj is Background b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(texture, renderTexture);
    }

    /// <summary>Where the background sits along one axis: a keyword and an offset.</summary>
    public struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }

        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, new Length(0f)) { }

        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset)
        {
            this.keyword = keyword;
            this.offset = offset;
        }

        public static bool operator ==(BackgroundPosition a, BackgroundPosition b) => a.Equals(b);
        public static bool operator !=(BackgroundPosition a, BackgroundPosition b) => !a.Equals(b);
        public bool Equals(BackgroundPosition other) => keyword == other.keyword && offset == other.offset;
        public override bool Equals(object obj) => obj is BackgroundPosition b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(keyword, offset);
    }

    /// <summary>How big the background is drawn: cover, contain or given lengths.</summary>
    public struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }

        public BackgroundSize(BackgroundSizeType sizeType)
        {
            this.sizeType = sizeType;
            x = Length.Auto();
            y = Length.Auto();
        }

        public BackgroundSize(Length sizeX, Length sizeY)
        {
            sizeType = BackgroundSizeType.Length;
            x = sizeX;
            y = sizeY;
        }

        public static bool operator ==(BackgroundSize a, BackgroundSize b) => a.Equals(b);
        public static bool operator !=(BackgroundSize a, BackgroundSize b) => !a.Equals(b);
        public bool Equals(BackgroundSize other) => sizeType == other.sizeType && x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is BackgroundSize b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(sizeType, x, y);
    }

    /// <summary>A text shadow: offset, blur radius and colour.</summary>
    public struct TextShadow : IEquatable<TextShadow>
    {
        public Vector2 offset;
        public float blurRadius;
        public Color color;

        public static bool operator ==(TextShadow a, TextShadow b) => a.Equals(b);
        public static bool operator !=(TextShadow a, TextShadow b) => !a.Equals(b);
        public bool Equals(TextShadow other) => offset == other.offset && blurRadius == other.blurRadius && color == other.color;
        public override bool Equals(object obj) => obj is TextShadow t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(offset, blurRadius, color);
    }
}
