// Stand-in for the engine's UI Toolkit styles: the inline style values the game's scripts set and read back.
namespace UnityEngine.UIElements
{
    public enum LengthUnit
    {
        Pixel,
        Percent
    }

    public enum DisplayStyle
    {
        Flex,
        None
    }

    public enum Position
    {
        Relative,
        Absolute
    }

    /// <summary>
    /// Only Column and Row exist here; Unity's FlexDirection also has ColumnReverse and RowReverse.
    /// </summary>
    public enum FlexDirection
    {
        Column,
        Row
    }

    public enum Align
    {
        Auto,
        FlexStart,
        Center,
        FlexEnd,
        Stretch
    }

    public enum PickingMode
    {
        Position,
        Ignore
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; }

        public LengthUnit unit { get; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);

        /// <summary>Pixels of a length measured against a parent extent (percent of it, or the pixels themselves).</summary>
        internal float Resolve(float extent) => unit == LengthUnit.Percent ? extent * value / 100f : value;
    }

    public struct Translate
    {
        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }

        public Length x { get; }

        public Length y { get; }
    }

    /// <summary>A style length; the default value means "not set" (the element keeps its layout's own size or place).</summary>
    public struct StyleLength
    {
        public StyleLength(Length value)
        {
            this.value = value;
            isSet = true;
        }

        public Length value { get; }

        internal bool isSet { get; }

        public static implicit operator StyleLength(Length value) => new StyleLength(value);

        public static implicit operator StyleLength(float value) => new StyleLength(new Length(value));
    }

    /// <summary>
    /// Holds only a value; Unity's StyleFloat, StyleEnum and StyleLength also carry a StyleKeyword
    /// such as Auto, Initial or Null, which this stub cannot express.
    /// </summary>
    public struct StyleFloat
    {
        public StyleFloat(float value)
        {
            this.value = value;
        }

        public float value { get; }

        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
    }

    public struct StyleEnum<T> where T : struct
    {
        public StyleEnum(T value)
        {
            this.value = value;
        }

        public T value { get; }

        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
    }

    public struct StyleTranslate
    {
        public StyleTranslate(Translate value)
        {
            this.value = value;
            isSet = true;
        }

        public Translate value { get; }

        internal bool isSet { get; }

        public static implicit operator StyleTranslate(Translate value) => new StyleTranslate(value);
    }

    /// <summary>The element's inline style; what is set here reads back, and display, position and the box lengths drive Pick.</summary>
    public interface IStyle
    {
        /// <summary>
        /// Only these properties exist in this stub; Unity's IStyle has many more, such as colors,
        /// margins, padding and fonts.
        /// </summary>
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleTranslate translate { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
    }

    /// <summary>The laid-out values of an element (see VisualElement.resolvedStyle).</summary>
    public interface IResolvedStyle
    {
        /// <summary>
        /// Only left and top are given here; Unity's IResolvedStyle also gives width, height and
        /// other laid-out values.
        /// </summary>
        float left { get; }
        float top { get; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleTranslate translate { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleEnum<Align> alignItems { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
    }
}
