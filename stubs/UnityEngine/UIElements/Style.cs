// A plain stand-in for the Unity engine: inline styles and the style value types of UI Toolkit.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements
{
    // Null comes first, so a default style value (an unset inline property) reads as keyword Null.
    public enum StyleKeyword { Null, Undefined, Auto, None, Initial }

    public enum LengthUnit { Pixel, Percent }

    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    /// <summary>
    /// Angle carries no unit here, so Degrees stores the number unchanged and every angle reads as
    /// degrees; Unity's Angle also holds an AngleUnit (degree, gradian, radian or turn).
    /// </summary>
    public struct Angle
    {
        public float value { get; set; }
        public Angle(float value) { this.value = value; }
        public static Angle Degrees(float value) => new Angle(value);
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct Rotate
    {
        public Angle angle { get; set; }
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector3 scale) { value = scale; }
    }

    public struct TransformOrigin
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public TransformOrigin(Length x, Length y) { this.x = x; this.y = y; }
    }

    /// <summary>
    /// Background holds only a texture in this stub; Unity's Background can also hold a sprite, a
    /// render texture or a vector image.
    /// </summary>
    public struct Background
    {
        public Texture2D texture { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
    }

    // Every Style* value: a value, or a keyword (Undefined when the value counts).
    public struct StyleLength : IEquatable<StyleLength>
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
        public bool Equals(StyleLength o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleLength s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleFloat : IEquatable<StyleFloat>
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword keyword) { value = 0; this.keyword = keyword; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
        public bool Equals(StyleFloat o) => keyword == o.keyword && value == o.value;
        public override bool Equals(object obj) => obj is StyleFloat s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleColor : IEquatable<StyleColor>
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
        public bool Equals(StyleColor o) => keyword == o.keyword && value.Equals(o.value);
        public override bool Equals(object obj) => obj is StyleColor s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public struct StyleEnum<T> : IEquatable<StyleEnum<T>> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
        public bool Equals(StyleEnum<T> o) => keyword == o.keyword && EqualityComparer<T>.Default.Equals(value, o.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> s && Equals(s);
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    /// <summary>
    /// StyleBackground, and likewise StyleTranslate, StyleRotate, StyleScale and
    /// StyleTransformOrigin below, defines no == or != and no IEquatable, unlike Unity's versions.
    /// Here == between two of them does not compile, and Equals falls back to the default
    /// field-by-field comparison of ValueType.
    /// </summary>
    public struct StyleBackground
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
    }

    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
    }

    public struct StyleRotate
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
    }

    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);
    }

    // The inline style of an element. Property names double as the keys of USS declarations.
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleTranslate translate { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
    }

    // Inline values kept by property name; setting keyword Null removes one (USS applies again).
    internal sealed class InlineStyle : IStyle
    {
        // Properties that change only the look, not the layout.
        private static readonly HashSet<string> LookOnly = new HashSet<string>
        {
            "visibility", "overflow", "unityTextAlign", "unityFontStyleAndWeight", "unityBackgroundScaleMode",
            "borderTopLeftRadius", "borderTopRightRadius", "borderBottomLeftRadius", "borderBottomRightRadius",
            "opacity", "unityTextOutlineWidth", "color", "backgroundColor", "borderLeftColor", "borderTopColor",
            "borderRightColor", "borderBottomColor", "unityTextOutlineColor", "backgroundImage", "translate", "rotate",
            "scale", "transformOrigin",
        };

        private readonly VisualElement _owner;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        internal InlineStyle(VisualElement owner) { _owner = owner; }

        private T Get<T>([CallerMemberName] string name = null) =>
            Values.TryGetValue(name, out var v) ? (T)v : default;

        private void Set(object value, StyleKeyword keyword, [CallerMemberName] string name = null)
        {
            if (keyword == StyleKeyword.Null) Values.Remove(name);
            else Values[name] = value;
            _owner.StyleChanged(!LookOnly.Contains(name));
        }

        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value, value.keyword); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value, value.keyword); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value, value.keyword); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value, value.keyword); }
        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value, value.keyword); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value, value.keyword); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value, value.keyword); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value, value.keyword); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value, value.keyword); }
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => Get<StyleEnum<ScaleMode>>(); set => Set(value, value.keyword); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength letterSpacing { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value, value.keyword); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleFloat unityTextOutlineWidth { get => Get<StyleFloat>(); set => Set(value, value.keyword); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleColor unityTextOutlineColor { get => Get<StyleColor>(); set => Set(value, value.keyword); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value, value.keyword); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value, value.keyword); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value, value.keyword); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value, value.keyword); }
        public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Set(value, value.keyword); }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float flexGrow { get; }
        float fontSize { get; }
        Color color { get; }
        Color backgroundColor { get; }
    }

    // Reads the element's computed style (inline over USS) and its layout.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement _e;
        internal ResolvedStyle(VisualElement e) { _e = e; }
        public DisplayStyle display => _e.computedStyle.display;
        public Visibility visibility => _e.computedStyle.visibility;
        public float opacity => _e.computedStyle.Float("opacity", 1f);
        public float width => _e.layout.width;
        public float height => _e.layout.height;
        public float left => _e.layout.x;
        public float top => _e.layout.y;
        public float flexGrow => _e.computedStyle.flexGrow;
        public float fontSize => _e.computedStyle.fontSize;
        public Color color => _e.computedStyle.color;
        public Color backgroundColor => _e.computedStyle.Color("backgroundColor", new Color(0f, 0f, 0f, 0f));
    }
}
