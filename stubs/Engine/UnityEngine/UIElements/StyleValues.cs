// Stand-in for UI Toolkit (UnityEngine.UIElements): style value types (lengths, colours, backgrounds, transforms, transitions).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's style value types: plain value structs such as Length, Angle,
    /// Background and Translate, and Style* wrappers that pair one of them with a StyleKeyword.
    /// Assigning a wrapper's value resets its keyword to Undefined, so a wrapper holds either an
    /// explicit value or a keyword. Implicit conversions from raw values and keywords let callers
    /// assign a float, a Color or a keyword straight to a style property.
    /// </summary>
    public struct Length : IEquatable<Length>
    {
        private float m_Value;
        private LengthUnit m_Unit;

        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { m_Value = value; m_Unit = unit; }

        public float value { get => m_Value; set => m_Value = value; }
        public LengthUnit unit { get => m_Unit; set => m_Unit = value; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Pixels(float value) => new Length(value, LengthUnit.Pixel);
        public static Length Auto() => new Length(0, LengthUnit.Auto);
        public static Length None() => new Length(0, LengthUnit.None);
        public bool IsAuto() => m_Unit == LengthUnit.Auto;
        public bool IsNone() => m_Unit == LengthUnit.None;

        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.m_Value == b.m_Value && a.m_Unit == b.m_Unit;
        public static bool operator !=(Length a, Length b) => !(a == b);
        public bool Equals(Length other) => this == other;
        public override bool Equals(object obj) => obj is Length l && this == l;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Unit);
        public override string ToString() => m_Unit switch
        {
            LengthUnit.Percent => m_Value + "%",
            LengthUnit.Auto => "auto",
            LengthUnit.None => "none",
            _ => m_Value + "px",
        };
    }

    /// <summary>A style property value: a value, or a keyword (Null = not set inline).</summary>
    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>, IEquatable<StyleLength>
    {
        private Length m_Value;
        private StyleKeyword m_Keyword;
        public StyleLength(float v) : this(new Length(v), StyleKeyword.Undefined) { }
        public StyleLength(Length v) : this(v, StyleKeyword.Undefined) { }
        public StyleLength(StyleKeyword keyword) : this(default, keyword) { }
        private StyleLength(Length v, StyleKeyword k) { m_Value = v; m_Keyword = k; }
        public Length value { get => m_Keyword == StyleKeyword.Auto ? Length.Auto() : m_Keyword == StyleKeyword.None ? Length.None() : m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static bool operator ==(StyleLength a, StyleLength b) => a.m_Keyword == b.m_Keyword && a.m_Value == b.m_Value;
        public static bool operator !=(StyleLength a, StyleLength b) => !(a == b);
        public bool Equals(StyleLength other) => this == other;
        public override bool Equals(object obj) => obj is StyleLength s && this == s;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Keyword);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString() : m_Keyword.ToString();
    }

    public struct StyleFloat : IStyleValue<float>, IEquatable<StyleFloat>
    {
        private float m_Value;
        private StyleKeyword m_Keyword;
        public StyleFloat(float v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { m_Value = 0; m_Keyword = keyword; }
        public float value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.m_Keyword == b.m_Keyword && a.m_Value == b.m_Value;
        public static bool operator !=(StyleFloat a, StyleFloat b) => !(a == b);
        public bool Equals(StyleFloat other) => this == other;
        public override bool Equals(object obj) => obj is StyleFloat s && this == s;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Keyword);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString() : m_Keyword.ToString();
    }

    /// <summary>
    /// This stub does not override ToString, so a StyleInt prints only its type name. Unity's
    /// StyleInt prints its value or its keyword.
    /// </summary>
    public struct StyleInt : IStyleValue<int>, IEquatable<StyleInt>
    {
        private int m_Value;
        private StyleKeyword m_Keyword;
        public StyleInt(int v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword keyword) { m_Value = 0; m_Keyword = keyword; }
        public int value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleInt(StyleKeyword keyword) => new StyleInt(keyword);
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static bool operator ==(StyleInt a, StyleInt b) => a.m_Keyword == b.m_Keyword && a.m_Value == b.m_Value;
        public static bool operator !=(StyleInt a, StyleInt b) => !(a == b);
        public bool Equals(StyleInt other) => this == other;
        public override bool Equals(object obj) => obj is StyleInt s && this == s;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Keyword);
    }

    /// <summary>
    /// Like StyleInt, this stub does not override ToString and prints only the type name. Unity's
    /// StyleColor prints its value or its keyword.
    /// </summary>
    public struct StyleColor : IStyleValue<Color>, IEquatable<StyleColor>
    {
        private Color m_Value;
        private StyleKeyword m_Keyword;
        public StyleColor(Color v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Color value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static bool operator ==(StyleColor a, StyleColor b) => a.m_Keyword == b.m_Keyword && a.m_Value == b.m_Value;
        public static bool operator !=(StyleColor a, StyleColor b) => !(a == b);
        public bool Equals(StyleColor other) => this == other;
        public override bool Equals(object obj) => obj is StyleColor s && this == s;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Keyword);
    }

    public struct StyleEnum<T> : IStyleValue<T>, IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        private T m_Value;
        private StyleKeyword m_Keyword;
        public StyleEnum(T v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public T value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.m_Keyword == b.m_Keyword && EqualityComparer<T>.Default.Equals(a.m_Value, b.m_Value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public bool Equals(StyleEnum<T> other) => this == other;
        public override bool Equals(object obj) => obj is StyleEnum<T> s && this == s;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Keyword);
        public override string ToString() => m_Keyword == StyleKeyword.Undefined ? m_Value.ToString() : m_Keyword.ToString();
    }

    /// <summary>An image for a background: a texture, sprite, render texture or vector image.</summary>
    public struct Background : IEquatable<Background>
    {
        /// <summary>
        /// These four image properties are plain auto-properties, so setting one does not clear the
        /// others. In Unity, setting one of them clears the other three. Here, FromSprite(s)
        /// followed by texture = t keeps both fields: GetSelectedImage then returns t, since it
        /// tries texture, sprite, render texture and vector image in that order, and == still
        /// compares all four fields.
        /// </summary>
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public RenderTexture renderTexture { get; set; }
        public VectorImage vectorImage { get; set; }

        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
        public Object GetSelectedImage() => (Object)texture ?? (Object)sprite ?? (Object)renderTexture ?? vectorImage;
        public bool IsEmpty() => GetSelectedImage() == null;

        public static implicit operator Background(Texture2D v) => FromTexture2D(v);
        public static bool operator ==(Background a, Background b) => a.texture == b.texture && a.sprite == b.sprite && a.renderTexture == b.renderTexture && a.vectorImage == b.vectorImage;
        public static bool operator !=(Background a, Background b) => !(a == b);
        public bool Equals(Background other) => this == other;
        public override bool Equals(object obj) => obj is Background b && this == b;
        public override int GetHashCode() => HashCode.Combine(texture, sprite, renderTexture, vectorImage);
    }

    public class VectorImage : ScriptableObject
    {
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct StyleBackground : IStyleValue<Background>, IEquatable<StyleBackground>
    {
        private Background m_Value;
        private StyleKeyword m_Keyword;
        public StyleBackground(Background v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Background value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
        public static bool operator ==(StyleBackground a, StyleBackground b) => a.m_Keyword == b.m_Keyword && a.m_Value == b.m_Value;
        public static bool operator !=(StyleBackground a, StyleBackground b) => !(a == b);
        public bool Equals(StyleBackground other) => this == other;
        public override bool Equals(object obj) => obj is StyleBackground s && this == s;
        public override int GetHashCode() => HashCode.Combine(m_Value, m_Keyword);
    }

    public struct BackgroundSize : IEquatable<BackgroundSize>
    {
        public BackgroundSize(Length sizeX, Length sizeY) { sizeType = BackgroundSizeType.Length; x = sizeX; y = sizeY; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public static bool operator ==(BackgroundSize a, BackgroundSize b) => a.sizeType == b.sizeType && a.x == b.x && a.y == b.y;
        public static bool operator !=(BackgroundSize a, BackgroundSize b) => !(a == b);
        public bool Equals(BackgroundSize other) => this == other;
        public override bool Equals(object obj) => obj is BackgroundSize b && this == b;
        public override int GetHashCode() => HashCode.Combine(sizeType, x, y);
    }

    /// <summary>
    /// Unity's StyleBackgroundSize implements IEquatable and defines == and !=, but this stub does
    /// neither. Here, == between two values does not compile, and Equals falls back to the default
    /// field-by-field ValueType comparison. The same holds below for StyleBackgroundPosition,
    /// BackgroundRepeat, StyleBackgroundRepeat, StyleTranslate, StyleScale, StyleRotate,
    /// StyleTransformOrigin, StyleList, StyleFont, Cursor and StyleCursor.
    /// </summary>
    public struct StyleBackgroundSize : IStyleValue<BackgroundSize>
    {
        private BackgroundSize m_Value;
        private StyleKeyword m_Keyword;
        public StyleBackgroundSize(BackgroundSize v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public BackgroundSize value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleBackgroundSize(StyleKeyword keyword) => new StyleBackgroundSize(keyword);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public struct BackgroundPosition : IEquatable<BackgroundPosition>
    {
        public BackgroundPosition(BackgroundPositionKeyword keyword) { this.keyword = keyword; offset = default; }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
        public static bool operator ==(BackgroundPosition a, BackgroundPosition b) => a.keyword == b.keyword && a.offset == b.offset;
        public static bool operator !=(BackgroundPosition a, BackgroundPosition b) => !(a == b);
        public bool Equals(BackgroundPosition other) => this == other;
        public override bool Equals(object obj) => obj is BackgroundPosition b && this == b;
        public override int GetHashCode() => HashCode.Combine(keyword, offset);
    }

    public struct StyleBackgroundPosition : IStyleValue<BackgroundPosition>
    {
        private BackgroundPosition m_Value;
        private StyleKeyword m_Keyword;
        public StyleBackgroundPosition(BackgroundPosition v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public BackgroundPosition value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleBackgroundPosition(StyleKeyword keyword) => new StyleBackgroundPosition(keyword);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
    }

    public struct BackgroundRepeat
    {
        public BackgroundRepeat(Repeat x, Repeat y) { this.x = x; this.y = y; }
        public Repeat x { get; set; }
        public Repeat y { get; set; }
    }

    public struct StyleBackgroundRepeat : IStyleValue<BackgroundRepeat>
    {
        private BackgroundRepeat m_Value;
        private StyleKeyword m_Keyword;
        public StyleBackgroundRepeat(BackgroundRepeat v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleBackgroundRepeat(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public BackgroundRepeat value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleBackgroundRepeat(StyleKeyword keyword) => new StyleBackgroundRepeat(keyword);
        public static implicit operator StyleBackgroundRepeat(BackgroundRepeat v) => new StyleBackgroundRepeat(v);
    }

    public struct Translate : IEquatable<Translate>
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; z = 0; }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static Translate None() => new Translate(0, 0);
        public static bool operator ==(Translate a, Translate b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Translate a, Translate b) => !(a == b);
        public bool Equals(Translate other) => this == other;
        public override bool Equals(object obj) => obj is Translate t && this == t;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct StyleTranslate : IStyleValue<Translate>
    {
        private Translate m_Value;
        private StyleKeyword m_Keyword;
        public StyleTranslate(Translate v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Translate value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleTranslate(StyleKeyword keyword) => new StyleTranslate(keyword);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(Vector2 v) => new StyleTranslate(new Translate(v.x, v.y));
        public static implicit operator StyleTranslate(Vector3 v) => new StyleTranslate(new Translate(v.x, v.y, v.z));
    }

    public struct Scale : IEquatable<Scale>
    {
        private Vector3 m_Scale;
        public Scale(Vector2 scale) { m_Scale = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { m_Scale = scale; }
        public Vector3 value { get => m_Scale; set => m_Scale = value; }
        public static Scale None() => new Scale(Vector3.one);
        public static bool operator ==(Scale a, Scale b) => a.m_Scale == b.m_Scale;
        public static bool operator !=(Scale a, Scale b) => !(a == b);
        public bool Equals(Scale other) => this == other;
        public override bool Equals(object obj) => obj is Scale s && this == s;
        public override int GetHashCode() => m_Scale.GetHashCode();
    }

    public struct StyleScale : IStyleValue<Scale>
    {
        private Scale m_Value;
        private StyleKeyword m_Keyword;
        public StyleScale(Scale v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleScale(Vector2 v) : this(new Scale(v)) { }
        public StyleScale(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Scale value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(Vector2 v) => new StyleScale(new Scale(v));
    }

    public struct Angle : IEquatable<Angle>
    {
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static Angle Radians(float value) => new Angle(value, AngleUnit.Radian);
        public static Angle Turns(float value) => new Angle(value, AngleUnit.Turn);
        public static Angle None() => new Angle(0);
        public float ToDegrees() => unit switch
        {
            AngleUnit.Radian => value * Mathf.Rad2Deg,
            AngleUnit.Gradian => value * 0.9f,
            AngleUnit.Turn => value * 360f,
            _ => value,
        };
        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.ToDegrees() == b.ToDegrees();
        public static bool operator !=(Angle a, Angle b) => !(a == b);
        public bool Equals(Angle other) => this == other;
        public override bool Equals(object obj) => obj is Angle a && this == a;
        public override int GetHashCode() => ToDegrees().GetHashCode();
    }

    public struct Rotate : IEquatable<Rotate>
    {
        public Rotate(Angle angle) { this.angle = angle; axis = Vector3.forward; }
        public Rotate(Angle angle, Vector3 axis) { this.angle = angle; this.axis = axis; }
        public Angle angle { get; set; }
        public Vector3 axis { get; set; }
        public static Rotate None() => new Rotate(Angle.None());
        public static bool operator ==(Rotate a, Rotate b) => a.angle == b.angle && a.axis == b.axis;
        public static bool operator !=(Rotate a, Rotate b) => !(a == b);
        public bool Equals(Rotate other) => this == other;
        public override bool Equals(object obj) => obj is Rotate r && this == r;
        public override int GetHashCode() => HashCode.Combine(angle, axis);
    }

    public struct StyleRotate : IStyleValue<Rotate>
    {
        private Rotate m_Value;
        private StyleKeyword m_Keyword;
        public StyleRotate(Rotate v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Rotate value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(Quaternion v)
        {
            v.ToAngleAxis(out float deg, out var axis);
            return new StyleRotate(new Rotate(deg, axis));
        }
    }

    public struct TransformOrigin : IEquatable<TransformOrigin>
    {
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; z = 0; }
        public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public static TransformOrigin Initial() => new TransformOrigin(Length.Percent(50), Length.Percent(50));
        public static bool operator ==(TransformOrigin a, TransformOrigin b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(TransformOrigin a, TransformOrigin b) => !(a == b);
        public bool Equals(TransformOrigin other) => this == other;
        public override bool Equals(object obj) => obj is TransformOrigin t && this == t;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
    }

    public struct StyleTransformOrigin : IStyleValue<TransformOrigin>
    {
        private TransformOrigin m_Value;
        private StyleKeyword m_Keyword;
        public StyleTransformOrigin(TransformOrigin v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public TransformOrigin value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleTransformOrigin(StyleKeyword keyword) => new StyleTransformOrigin(keyword);
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
    }

    public struct TimeValue : IEquatable<TimeValue>
    {
        public TimeValue(float value) : this(value, TimeUnit.Second) { }
        public TimeValue(float value, TimeUnit unit) { this.value = value; this.unit = unit; }
        public float value { get; set; }
        public TimeUnit unit { get; set; }
        public float Seconds => unit == TimeUnit.Millisecond ? value / 1000f : value;
        public static implicit operator TimeValue(float value) => new TimeValue(value);
        public static bool operator ==(TimeValue a, TimeValue b) => a.Seconds == b.Seconds;
        public static bool operator !=(TimeValue a, TimeValue b) => !(a == b);
        public bool Equals(TimeValue other) => this == other;
        public override bool Equals(object obj) => obj is TimeValue t && this == t;
        public override int GetHashCode() => Seconds.GetHashCode();
    }

    public struct StylePropertyName : IEquatable<StylePropertyName>
    {
        private readonly string m_Name;
        public StylePropertyName(string name) { m_Name = name; }
        public static bool IsNullOrEmpty(StylePropertyName n) => string.IsNullOrEmpty(n.m_Name);
        public static implicit operator StylePropertyName(string name) => new StylePropertyName(name);
        public static bool operator ==(StylePropertyName a, StylePropertyName b) => a.m_Name == b.m_Name;
        public static bool operator !=(StylePropertyName a, StylePropertyName b) => !(a == b);
        public bool Equals(StylePropertyName other) => this == other;
        public override bool Equals(object obj) => obj is StylePropertyName n && this == n;
        public override int GetHashCode() => m_Name?.GetHashCode() ?? 0;
        public override string ToString() => m_Name;
    }

    public struct EasingFunction : IEquatable<EasingFunction>
    {
        public EasingFunction(EasingMode mode) { this.mode = mode; }
        public EasingMode mode { get; set; }
        public static implicit operator EasingFunction(EasingMode mode) => new EasingFunction(mode);
        public static bool operator ==(EasingFunction a, EasingFunction b) => a.mode == b.mode;
        public static bool operator !=(EasingFunction a, EasingFunction b) => !(a == b);
        public bool Equals(EasingFunction other) => this == other;
        public override bool Equals(object obj) => obj is EasingFunction e && this == e;
        public override int GetHashCode() => mode.GetHashCode();
    }

    public struct StyleList<T> : IStyleValue<List<T>>
    {
        private List<T> m_Value;
        private StyleKeyword m_Keyword;
        public StyleList(List<T> v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        // The unused optional parameter keeps `new StyleList<T>(new() { … })` choosing the list constructor.
        public StyleList(StyleKeyword keyword, int unused = 0) { m_Value = null; m_Keyword = keyword; }
        public List<T> value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleList<T>(StyleKeyword keyword) => new StyleList<T>(keyword);
        public static implicit operator StyleList<T>(List<T> v) => new StyleList<T>(v);
    }

    public struct StyleFont : IStyleValue<Font>
    {
        private Font m_Value;
        private StyleKeyword m_Keyword;
        public StyleFont(Font v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword keyword) { m_Value = null; m_Keyword = keyword; }
        public Font value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleFont(StyleKeyword keyword) => new StyleFont(keyword);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
    }

    public struct Cursor
    {
        public Texture2D texture { get; set; }
        public Vector2 hotspot { get; set; }
    }

    public struct StyleCursor : IStyleValue<Cursor>
    {
        private Cursor m_Value;
        private StyleKeyword m_Keyword;
        public StyleCursor(Cursor v) { m_Value = v; m_Keyword = StyleKeyword.Undefined; }
        public StyleCursor(StyleKeyword keyword) { m_Value = default; m_Keyword = keyword; }
        public Cursor value { get => m_Value; set { m_Value = value; m_Keyword = StyleKeyword.Undefined; } }
        public StyleKeyword keyword { get => m_Keyword; set => m_Keyword = value; }
        public static implicit operator StyleCursor(StyleKeyword keyword) => new StyleCursor(keyword);
        public static implicit operator StyleCursor(Cursor v) => new StyleCursor(v);
    }
}
