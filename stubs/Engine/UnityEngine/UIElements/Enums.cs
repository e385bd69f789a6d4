// Stand-in for UI Toolkit (UnityEngine.UIElements): the enums of styles, events and controls.
namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4, SpaceEvenly = 5 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum OverflowClipBox { PaddingBox = 0, ContentBox = 1 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1, Pre = 2, PreWrap = 3 }
    public enum TextOverflow { Clip = 0, Ellipsis = 1 }
    public enum TextOverflowPosition { End = 0, Start = 1, Middle = 2 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum LengthUnit { Pixel = 0, Percent = 1, Auto = 2, None = 3 }
    public enum TimeUnit { Second = 0, Millisecond = 1 }
    public enum AngleUnit { Degree = 0, Gradian = 1, Radian = 2, Turn = 3 }
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
    public enum EasingMode
    {
        Ease, EaseIn, EaseOut, EaseInOut, Linear,
        EaseInSine, EaseOutSine, EaseInOutSine, EaseInCubic, EaseOutCubic, EaseInOutCubic,
        EaseInCirc, EaseOutCirc, EaseInOutCirc, EaseInElastic, EaseOutElastic, EaseInOutElastic,
        EaseInBack, EaseOutBack, EaseInOutBack, EaseInBounce, EaseOutBounce, EaseInOutBounce,
    }
    public enum BackgroundSizeType { Length = 0, Cover = 1, Contain = 2 }
    public enum BackgroundPositionKeyword { Center = 0, Top = 1, Bottom = 2, Left = 3, Right = 4 }
    public enum Repeat { NoRepeat = 0, Space = 1, Round = 2, RepeatBoth = 3 }
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
    public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, DefaultActionAtTarget = 5, BubbleUp = 3, DefaultAction = 4 }
    public enum LineCap { Butt = 0, Round = 1 }
    public enum LineJoin { Miter = 0, Bevel = 1, Round = 2 }
    public enum ArcDirection { Clockwise = 0, CounterClockwise = 1 }
    public enum PanelScaleMode { ConstantPixelSize = 0, ConstantPhysicalSize = 1, ScaleWithScreenSize = 2 }
    public enum PanelScreenMatchMode { MatchWidthOrHeight = 0, Shrink = 1, Expand = 2 }
    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }
    public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }
    public enum TouchScrollBehavior { Unrestricted = 0, Elastic = 1, Clamped = 2 }
    public enum SliderDirection { Horizontal = 0, Vertical = 1 }
    public enum SelectionType { None = 0, Single = 1, Multiple = 2 }
    /// <summary>
    /// Declared without the Flags attribute, unlike Unity's UsageHints. Combinations such as
    /// DynamicTransform | DynamicColor still work bitwise, but ToString prints such a combined
    /// value as a number (9).
    /// </summary>
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2, MaskContainer = 4, DynamicColor = 8, DynamicPostProcessing = 16 }
    public enum ContextType { Player = 0, Editor = 1 }
}
