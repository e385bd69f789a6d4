// Stand-in for UI Toolkit (UnityEngine.UIElements): inline styles (IStyle) and the resolved values read back (IResolvedStyle).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>An element's inline style: each property is Undefined until set.</summary>
    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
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
        StyleLength flexBasis { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleLength wordSpacing { get; set; }
        StyleLength unityParagraphSpacing { get; set; }
        StyleFloat opacity { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat unityTextOutlineWidth { get; set; }
        StyleFloat unitySliceScale { get; set; }
        StyleInt unitySliceLeft { get; set; }
        StyleInt unitySliceTop { get; set; }
        StyleInt unitySliceRight { get; set; }
        StyleInt unitySliceBottom { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleColor unityTextOutlineColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<ScaleMode> unityBackgroundScaleMode { get; set; }
        StyleEnum<OverflowClipBox> unityOverflowClipBox { get; set; }
        StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleBackgroundRepeat backgroundRepeat { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleRotate rotate { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
        StyleList<StylePropertyName> transitionProperty { get; set; }
        StyleList<TimeValue> transitionDuration { get; set; }
        StyleList<TimeValue> transitionDelay { get; set; }
        StyleList<EasingFunction> transitionTimingFunction { get; set; }
        StyleFont unityFont { get; set; }
        StyleCursor cursor { get; set; }
    }

    /// <summary>
    /// Every setter stores the value and calls the owner's StyleChanged with the property name,
    /// even when the new value equals the one already stored; Unity's inline style ignores an
    /// assignment equal to the current inline value and marks the element for a style update only
    /// when the value actually changes.
    /// </summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly VisualElement m_Owner;
        internal InlineStyle(VisualElement owner) { m_Owner = owner; }
        private StyleLength m_width = StyleKeyword.Null;
        public StyleLength width { get => m_width; set { m_width = value; m_Owner.StyleChanged(nameof(width)); } }
        private StyleLength m_height = StyleKeyword.Null;
        public StyleLength height { get => m_height; set { m_height = value; m_Owner.StyleChanged(nameof(height)); } }
        private StyleLength m_minWidth = StyleKeyword.Null;
        public StyleLength minWidth { get => m_minWidth; set { m_minWidth = value; m_Owner.StyleChanged(nameof(minWidth)); } }
        private StyleLength m_minHeight = StyleKeyword.Null;
        public StyleLength minHeight { get => m_minHeight; set { m_minHeight = value; m_Owner.StyleChanged(nameof(minHeight)); } }
        private StyleLength m_maxWidth = StyleKeyword.Null;
        public StyleLength maxWidth { get => m_maxWidth; set { m_maxWidth = value; m_Owner.StyleChanged(nameof(maxWidth)); } }
        private StyleLength m_maxHeight = StyleKeyword.Null;
        public StyleLength maxHeight { get => m_maxHeight; set { m_maxHeight = value; m_Owner.StyleChanged(nameof(maxHeight)); } }
        private StyleLength m_left = StyleKeyword.Null;
        public StyleLength left { get => m_left; set { m_left = value; m_Owner.StyleChanged(nameof(left)); } }
        private StyleLength m_top = StyleKeyword.Null;
        public StyleLength top { get => m_top; set { m_top = value; m_Owner.StyleChanged(nameof(top)); } }
        private StyleLength m_right = StyleKeyword.Null;
        public StyleLength right { get => m_right; set { m_right = value; m_Owner.StyleChanged(nameof(right)); } }
        private StyleLength m_bottom = StyleKeyword.Null;
        public StyleLength bottom { get => m_bottom; set { m_bottom = value; m_Owner.StyleChanged(nameof(bottom)); } }
        private StyleLength m_marginLeft = StyleKeyword.Null;
        public StyleLength marginLeft { get => m_marginLeft; set { m_marginLeft = value; m_Owner.StyleChanged(nameof(marginLeft)); } }
        private StyleLength m_marginTop = StyleKeyword.Null;
        public StyleLength marginTop { get => m_marginTop; set { m_marginTop = value; m_Owner.StyleChanged(nameof(marginTop)); } }
        private StyleLength m_marginRight = StyleKeyword.Null;
        public StyleLength marginRight { get => m_marginRight; set { m_marginRight = value; m_Owner.StyleChanged(nameof(marginRight)); } }
        private StyleLength m_marginBottom = StyleKeyword.Null;
        public StyleLength marginBottom { get => m_marginBottom; set { m_marginBottom = value; m_Owner.StyleChanged(nameof(marginBottom)); } }
        private StyleLength m_paddingLeft = StyleKeyword.Null;
        public StyleLength paddingLeft { get => m_paddingLeft; set { m_paddingLeft = value; m_Owner.StyleChanged(nameof(paddingLeft)); } }
        private StyleLength m_paddingTop = StyleKeyword.Null;
        public StyleLength paddingTop { get => m_paddingTop; set { m_paddingTop = value; m_Owner.StyleChanged(nameof(paddingTop)); } }
        private StyleLength m_paddingRight = StyleKeyword.Null;
        public StyleLength paddingRight { get => m_paddingRight; set { m_paddingRight = value; m_Owner.StyleChanged(nameof(paddingRight)); } }
        private StyleLength m_paddingBottom = StyleKeyword.Null;
        public StyleLength paddingBottom { get => m_paddingBottom; set { m_paddingBottom = value; m_Owner.StyleChanged(nameof(paddingBottom)); } }
        private StyleLength m_flexBasis = StyleKeyword.Null;
        public StyleLength flexBasis { get => m_flexBasis; set { m_flexBasis = value; m_Owner.StyleChanged(nameof(flexBasis)); } }
        private StyleLength m_fontSize = StyleKeyword.Null;
        public StyleLength fontSize { get => m_fontSize; set { m_fontSize = value; m_Owner.StyleChanged(nameof(fontSize)); } }
        private StyleLength m_borderTopLeftRadius = StyleKeyword.Null;
        public StyleLength borderTopLeftRadius { get => m_borderTopLeftRadius; set { m_borderTopLeftRadius = value; m_Owner.StyleChanged(nameof(borderTopLeftRadius)); } }
        private StyleLength m_borderTopRightRadius = StyleKeyword.Null;
        public StyleLength borderTopRightRadius { get => m_borderTopRightRadius; set { m_borderTopRightRadius = value; m_Owner.StyleChanged(nameof(borderTopRightRadius)); } }
        private StyleLength m_borderBottomLeftRadius = StyleKeyword.Null;
        public StyleLength borderBottomLeftRadius { get => m_borderBottomLeftRadius; set { m_borderBottomLeftRadius = value; m_Owner.StyleChanged(nameof(borderBottomLeftRadius)); } }
        private StyleLength m_borderBottomRightRadius = StyleKeyword.Null;
        public StyleLength borderBottomRightRadius { get => m_borderBottomRightRadius; set { m_borderBottomRightRadius = value; m_Owner.StyleChanged(nameof(borderBottomRightRadius)); } }
        private StyleLength m_letterSpacing = StyleKeyword.Null;
        public StyleLength letterSpacing { get => m_letterSpacing; set { m_letterSpacing = value; m_Owner.StyleChanged(nameof(letterSpacing)); } }
        private StyleLength m_wordSpacing = StyleKeyword.Null;
        public StyleLength wordSpacing { get => m_wordSpacing; set { m_wordSpacing = value; m_Owner.StyleChanged(nameof(wordSpacing)); } }
        private StyleLength m_unityParagraphSpacing = StyleKeyword.Null;
        public StyleLength unityParagraphSpacing { get => m_unityParagraphSpacing; set { m_unityParagraphSpacing = value; m_Owner.StyleChanged(nameof(unityParagraphSpacing)); } }
        private StyleFloat m_opacity = StyleKeyword.Null;
        public StyleFloat opacity { get => m_opacity; set { m_opacity = value; m_Owner.StyleChanged(nameof(opacity)); } }
        private StyleFloat m_flexGrow = StyleKeyword.Null;
        public StyleFloat flexGrow { get => m_flexGrow; set { m_flexGrow = value; m_Owner.StyleChanged(nameof(flexGrow)); } }
        private StyleFloat m_flexShrink = StyleKeyword.Null;
        public StyleFloat flexShrink { get => m_flexShrink; set { m_flexShrink = value; m_Owner.StyleChanged(nameof(flexShrink)); } }
        private StyleFloat m_borderLeftWidth = StyleKeyword.Null;
        public StyleFloat borderLeftWidth { get => m_borderLeftWidth; set { m_borderLeftWidth = value; m_Owner.StyleChanged(nameof(borderLeftWidth)); } }
        private StyleFloat m_borderTopWidth = StyleKeyword.Null;
        public StyleFloat borderTopWidth { get => m_borderTopWidth; set { m_borderTopWidth = value; m_Owner.StyleChanged(nameof(borderTopWidth)); } }
        private StyleFloat m_borderRightWidth = StyleKeyword.Null;
        public StyleFloat borderRightWidth { get => m_borderRightWidth; set { m_borderRightWidth = value; m_Owner.StyleChanged(nameof(borderRightWidth)); } }
        private StyleFloat m_borderBottomWidth = StyleKeyword.Null;
        public StyleFloat borderBottomWidth { get => m_borderBottomWidth; set { m_borderBottomWidth = value; m_Owner.StyleChanged(nameof(borderBottomWidth)); } }
        private StyleFloat m_unityTextOutlineWidth = StyleKeyword.Null;
        public StyleFloat unityTextOutlineWidth { get => m_unityTextOutlineWidth; set { m_unityTextOutlineWidth = value; m_Owner.StyleChanged(nameof(unityTextOutlineWidth)); } }
        private StyleFloat m_unitySliceScale = StyleKeyword.Null;
        public StyleFloat unitySliceScale { get => m_unitySliceScale; set { m_unitySliceScale = value; m_Owner.StyleChanged(nameof(unitySliceScale)); } }
        private StyleInt m_unitySliceLeft = StyleKeyword.Null;
        public StyleInt unitySliceLeft { get => m_unitySliceLeft; set { m_unitySliceLeft = value; m_Owner.StyleChanged(nameof(unitySliceLeft)); } }
        private StyleInt m_unitySliceTop = StyleKeyword.Null;
        public StyleInt unitySliceTop { get => m_unitySliceTop; set { m_unitySliceTop = value; m_Owner.StyleChanged(nameof(unitySliceTop)); } }
        private StyleInt m_unitySliceRight = StyleKeyword.Null;
        public StyleInt unitySliceRight { get => m_unitySliceRight; set { m_unitySliceRight = value; m_Owner.StyleChanged(nameof(unitySliceRight)); } }
        private StyleInt m_unitySliceBottom = StyleKeyword.Null;
        public StyleInt unitySliceBottom { get => m_unitySliceBottom; set { m_unitySliceBottom = value; m_Owner.StyleChanged(nameof(unitySliceBottom)); } }
        private StyleColor m_color = StyleKeyword.Null;
        public StyleColor color { get => m_color; set { m_color = value; m_Owner.StyleChanged(nameof(color)); } }
        private StyleColor m_backgroundColor = StyleKeyword.Null;
        public StyleColor backgroundColor { get => m_backgroundColor; set { m_backgroundColor = value; m_Owner.StyleChanged(nameof(backgroundColor)); } }
        private StyleColor m_borderLeftColor = StyleKeyword.Null;
        public StyleColor borderLeftColor { get => m_borderLeftColor; set { m_borderLeftColor = value; m_Owner.StyleChanged(nameof(borderLeftColor)); } }
        private StyleColor m_borderTopColor = StyleKeyword.Null;
        public StyleColor borderTopColor { get => m_borderTopColor; set { m_borderTopColor = value; m_Owner.StyleChanged(nameof(borderTopColor)); } }
        private StyleColor m_borderRightColor = StyleKeyword.Null;
        public StyleColor borderRightColor { get => m_borderRightColor; set { m_borderRightColor = value; m_Owner.StyleChanged(nameof(borderRightColor)); } }
        private StyleColor m_borderBottomColor = StyleKeyword.Null;
        public StyleColor borderBottomColor { get => m_borderBottomColor; set { m_borderBottomColor = value; m_Owner.StyleChanged(nameof(borderBottomColor)); } }
        private StyleColor m_unityBackgroundImageTintColor = StyleKeyword.Null;
        public StyleColor unityBackgroundImageTintColor { get => m_unityBackgroundImageTintColor; set { m_unityBackgroundImageTintColor = value; m_Owner.StyleChanged(nameof(unityBackgroundImageTintColor)); } }
        private StyleColor m_unityTextOutlineColor = StyleKeyword.Null;
        public StyleColor unityTextOutlineColor { get => m_unityTextOutlineColor; set { m_unityTextOutlineColor = value; m_Owner.StyleChanged(nameof(unityTextOutlineColor)); } }
        private StyleEnum<DisplayStyle> m_display = StyleKeyword.Null;
        public StyleEnum<DisplayStyle> display { get => m_display; set { m_display = value; m_Owner.StyleChanged(nameof(display)); } }
        private StyleEnum<Position> m_position = StyleKeyword.Null;
        public StyleEnum<Position> position { get => m_position; set { m_position = value; m_Owner.StyleChanged(nameof(position)); } }
        private StyleEnum<Align> m_alignItems = StyleKeyword.Null;
        public StyleEnum<Align> alignItems { get => m_alignItems; set { m_alignItems = value; m_Owner.StyleChanged(nameof(alignItems)); } }
        private StyleEnum<Align> m_alignSelf = StyleKeyword.Null;
        public StyleEnum<Align> alignSelf { get => m_alignSelf; set { m_alignSelf = value; m_Owner.StyleChanged(nameof(alignSelf)); } }
        private StyleEnum<Align> m_alignContent = StyleKeyword.Null;
        public StyleEnum<Align> alignContent { get => m_alignContent; set { m_alignContent = value; m_Owner.StyleChanged(nameof(alignContent)); } }
        private StyleEnum<Justify> m_justifyContent = StyleKeyword.Null;
        public StyleEnum<Justify> justifyContent { get => m_justifyContent; set { m_justifyContent = value; m_Owner.StyleChanged(nameof(justifyContent)); } }
        private StyleEnum<FlexDirection> m_flexDirection = StyleKeyword.Null;
        public StyleEnum<FlexDirection> flexDirection { get => m_flexDirection; set { m_flexDirection = value; m_Owner.StyleChanged(nameof(flexDirection)); } }
        private StyleEnum<Wrap> m_flexWrap = StyleKeyword.Null;
        public StyleEnum<Wrap> flexWrap { get => m_flexWrap; set { m_flexWrap = value; m_Owner.StyleChanged(nameof(flexWrap)); } }
        private StyleEnum<Visibility> m_visibility = StyleKeyword.Null;
        public StyleEnum<Visibility> visibility { get => m_visibility; set { m_visibility = value; m_Owner.StyleChanged(nameof(visibility)); } }
        private StyleEnum<Overflow> m_overflow = StyleKeyword.Null;
        public StyleEnum<Overflow> overflow { get => m_overflow; set { m_overflow = value; m_Owner.StyleChanged(nameof(overflow)); } }
        private StyleEnum<WhiteSpace> m_whiteSpace = StyleKeyword.Null;
        public StyleEnum<WhiteSpace> whiteSpace { get => m_whiteSpace; set { m_whiteSpace = value; m_Owner.StyleChanged(nameof(whiteSpace)); } }
        private StyleEnum<TextOverflow> m_textOverflow = StyleKeyword.Null;
        public StyleEnum<TextOverflow> textOverflow { get => m_textOverflow; set { m_textOverflow = value; m_Owner.StyleChanged(nameof(textOverflow)); } }
        private StyleEnum<FontStyle> m_unityFontStyleAndWeight = StyleKeyword.Null;
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => m_unityFontStyleAndWeight; set { m_unityFontStyleAndWeight = value; m_Owner.StyleChanged(nameof(unityFontStyleAndWeight)); } }
        private StyleEnum<TextAnchor> m_unityTextAlign = StyleKeyword.Null;
        public StyleEnum<TextAnchor> unityTextAlign { get => m_unityTextAlign; set { m_unityTextAlign = value; m_Owner.StyleChanged(nameof(unityTextAlign)); } }
        private StyleEnum<ScaleMode> m_unityBackgroundScaleMode = StyleKeyword.Null;
        public StyleEnum<ScaleMode> unityBackgroundScaleMode { get => m_unityBackgroundScaleMode; set { m_unityBackgroundScaleMode = value; m_Owner.StyleChanged(nameof(unityBackgroundScaleMode)); } }
        private StyleEnum<OverflowClipBox> m_unityOverflowClipBox = StyleKeyword.Null;
        public StyleEnum<OverflowClipBox> unityOverflowClipBox { get => m_unityOverflowClipBox; set { m_unityOverflowClipBox = value; m_Owner.StyleChanged(nameof(unityOverflowClipBox)); } }
        private StyleEnum<TextOverflowPosition> m_unityTextOverflowPosition = StyleKeyword.Null;
        public StyleEnum<TextOverflowPosition> unityTextOverflowPosition { get => m_unityTextOverflowPosition; set { m_unityTextOverflowPosition = value; m_Owner.StyleChanged(nameof(unityTextOverflowPosition)); } }
        private StyleBackground m_backgroundImage = StyleKeyword.Null;
        public StyleBackground backgroundImage { get => m_backgroundImage; set { m_backgroundImage = value; m_Owner.StyleChanged(nameof(backgroundImage)); } }
        private StyleBackgroundSize m_backgroundSize = StyleKeyword.Null;
        public StyleBackgroundSize backgroundSize { get => m_backgroundSize; set { m_backgroundSize = value; m_Owner.StyleChanged(nameof(backgroundSize)); } }
        private StyleBackgroundPosition m_backgroundPositionX = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionX { get => m_backgroundPositionX; set { m_backgroundPositionX = value; m_Owner.StyleChanged(nameof(backgroundPositionX)); } }
        private StyleBackgroundPosition m_backgroundPositionY = StyleKeyword.Null;
        public StyleBackgroundPosition backgroundPositionY { get => m_backgroundPositionY; set { m_backgroundPositionY = value; m_Owner.StyleChanged(nameof(backgroundPositionY)); } }
        private StyleBackgroundRepeat m_backgroundRepeat = StyleKeyword.Null;
        public StyleBackgroundRepeat backgroundRepeat { get => m_backgroundRepeat; set { m_backgroundRepeat = value; m_Owner.StyleChanged(nameof(backgroundRepeat)); } }
        private StyleTranslate m_translate = StyleKeyword.Null;
        public StyleTranslate translate { get => m_translate; set { m_translate = value; m_Owner.StyleChanged(nameof(translate)); } }
        private StyleScale m_scale = StyleKeyword.Null;
        public StyleScale scale { get => m_scale; set { m_scale = value; m_Owner.StyleChanged(nameof(scale)); } }
        private StyleRotate m_rotate = StyleKeyword.Null;
        public StyleRotate rotate { get => m_rotate; set { m_rotate = value; m_Owner.StyleChanged(nameof(rotate)); } }
        private StyleTransformOrigin m_transformOrigin = StyleKeyword.Null;
        public StyleTransformOrigin transformOrigin { get => m_transformOrigin; set { m_transformOrigin = value; m_Owner.StyleChanged(nameof(transformOrigin)); } }
        private StyleList<StylePropertyName> m_transitionProperty = StyleKeyword.Null;
        public StyleList<StylePropertyName> transitionProperty { get => m_transitionProperty; set { m_transitionProperty = value; m_Owner.StyleChanged(nameof(transitionProperty)); } }
        private StyleList<TimeValue> m_transitionDuration = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDuration { get => m_transitionDuration; set { m_transitionDuration = value; m_Owner.StyleChanged(nameof(transitionDuration)); } }
        private StyleList<TimeValue> m_transitionDelay = StyleKeyword.Null;
        public StyleList<TimeValue> transitionDelay { get => m_transitionDelay; set { m_transitionDelay = value; m_Owner.StyleChanged(nameof(transitionDelay)); } }
        private StyleList<EasingFunction> m_transitionTimingFunction = StyleKeyword.Null;
        public StyleList<EasingFunction> transitionTimingFunction { get => m_transitionTimingFunction; set { m_transitionTimingFunction = value; m_Owner.StyleChanged(nameof(transitionTimingFunction)); } }
        private StyleFont m_unityFont = StyleKeyword.Null;
        public StyleFont unityFont { get => m_unityFont; set { m_unityFont = value; m_Owner.StyleChanged(nameof(unityFont)); } }
        private StyleCursor m_cursor = StyleKeyword.Null;
        public StyleCursor cursor { get => m_cursor; set { m_cursor = value; m_Owner.StyleChanged(nameof(cursor)); } }
    }

    /// <summary>Style values as they apply to the element: inline style, else the matching style sheet rule, else the default.</summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float minWidth { get; }
        float minHeight { get; }
        float maxWidth { get; }
        float maxHeight { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float flexBasis { get; }
        float fontSize { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        float letterSpacing { get; }
        float wordSpacing { get; }
        float unityParagraphSpacing { get; }
        float opacity { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        float unityTextOutlineWidth { get; }
        float unitySliceScale { get; }
        int unitySliceLeft { get; }
        int unitySliceTop { get; }
        int unitySliceRight { get; }
        int unitySliceBottom { get; }
        Color color { get; }
        Color backgroundColor { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Color borderRightColor { get; }
        Color borderBottomColor { get; }
        Color unityBackgroundImageTintColor { get; }
        Color unityTextOutlineColor { get; }
        DisplayStyle display { get; }
        Position position { get; }
        Align alignItems { get; }
        Align alignSelf { get; }
        Align alignContent { get; }
        Justify justifyContent { get; }
        FlexDirection flexDirection { get; }
        Wrap flexWrap { get; }
        Visibility visibility { get; }
        Overflow overflow { get; }
        WhiteSpace whiteSpace { get; }
        TextOverflow textOverflow { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        ScaleMode unityBackgroundScaleMode { get; }
        OverflowClipBox unityOverflowClipBox { get; }
        TextOverflowPosition unityTextOverflowPosition { get; }
        Background backgroundImage { get; }
        BackgroundSize backgroundSize { get; }
        BackgroundPosition backgroundPositionX { get; }
        BackgroundPosition backgroundPositionY { get; }
        BackgroundRepeat backgroundRepeat { get; }
        Translate translate { get; }
        Scale scale { get; }
        Rotate rotate { get; }
        TransformOrigin transformOrigin { get; }
        Font unityFont { get; }
        /// <summary>
        /// Only transitionProperty and transitionDuration are declared here, whereas Unity's
        /// IResolvedStyle also exposes transitionDelay and transitionTimingFunction, so code that
        /// reads those two from resolvedStyle does not compile against this stub.
        /// </summary>
        IEnumerable<StylePropertyName> transitionProperty { get; }
        IEnumerable<TimeValue> transitionDuration { get; }
    }

}
