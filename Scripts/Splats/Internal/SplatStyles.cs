/*
 * Holds a fixed color palette and static factory helpers that create UI Toolkit elements, set
 * their inline styles, and return them so callers can add or adjust them further. SetPadding and
 * SetRadius apply one value to all four sides or corners and are reused by the other builders.
 * StyleField reaches into the label and input children Unity generates for a field. ShowFullImage
 * adds a temporary overlay that removes itself on click.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Splats.Internal
{
    /// <summary>
    /// Shared look of the splat tool's panels: the palette and small builders for labels,
    /// buttons, rows, cells and fields, all styled inline so no style sheet is needed.
    /// </summary>
    internal static class SplatStyles
    {
        /// <summary>
        /// Darkest tone, used behind the window and inside field inputs; PaneBg is the lighter card
        /// and dialog background.
        /// </summary>
        public static readonly Color WindowBg = new Color(0.13f, 0.13f, 0.14f);
        public static readonly Color PaneBg = new Color(0.18f, 0.18f, 0.19f);
        public static readonly Color Neutral = new Color(0.27f, 0.27f, 0.29f);
        /// <summary>
        /// Accent marks primary actions and AccentDim the selected tab or tool; Danger marks
        /// cancel, delete and confirm buttons.
        /// </summary>
        public static readonly Color Accent = new Color(0.2f, 0.45f, 0.85f);
        public static readonly Color AccentDim = new Color(0.16f, 0.32f, 0.58f);
        public static readonly Color Danger = new Color(0.72f, 0.22f, 0.2f);
        /// <summary>
        /// Text is the default label color; Muted is for secondary text and field labels.
        /// </summary>
        public static readonly Color Text = new Color(0.88f, 0.88f, 0.9f);
        public static readonly Color Muted = new Color(0.6f, 0.6f, 0.64f);

        public static Label SectionHeader(string text)
        {
            // Builds on Label so the header gets bold 12 point type in the default text color,
            // then adds spacing above and below.
            var label = Label(text, 12, FontStyle.Bold, Text);
            label.style.marginTop = 10;
            label.style.marginBottom = 4;
            return label;
        }

        public static Label Label(string text, int size, FontStyle fontStyle = FontStyle.Normal, Color? color = null)
        {
            var label = new Label(text);
            label.style.fontSize = size;
            label.style.unityFontStyleAndWeight = fontStyle;
            // A null color falls back to Text, the palette's default label color.
            label.style.color = color ?? Text;
            return label;
        }

        public static Button Button(string text, Action onClick, Color background, Color textColor, float height = 24f)
        {
            // The click handler is wired through the Button constructor; height defaults to 24.
            var button = new Button(onClick) { text = text };
            button.style.height = height;
            button.style.backgroundColor = background;
            button.style.color = textColor;
            SetRadius(button, 4);
            return button;
        }

        /// <summary>A horizontal row whose children sit <paramref name="gap"/> apart vertically from what is around it.</summary>
        public static VisualElement Row(float gap = 4f)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            // Centers children on the cross axis so buttons and labels of different heights line
            // up.
            row.style.alignItems = Align.Center;
            row.style.marginTop = gap;
            row.style.marginBottom = gap;
            return row;
        }

        /// <summary>A fixed-width card for grids (e.g. library thumbnails).</summary>
        public static VisualElement Cell(float width)
        {
            var cell = new VisualElement();
            cell.style.width = width;
            cell.style.backgroundColor = PaneBg;
            // Right and bottom margins space out adjacent cells when they wrap in a grid.
            cell.style.marginRight = 6;
            cell.style.marginBottom = 6;
            SetPadding(cell, 6);
            SetRadius(cell, 4);
            return cell;
        }

        public static VisualElement Separator()
        {
            var line = new VisualElement();
            line.style.height = 1;
            line.style.backgroundColor = Neutral;
            line.style.marginTop = 4;
            line.style.marginBottom = 4;
            return line;
        }

        /// <summary>Dark input look; <paramref name="labelWidth"/> sizes the field's own label.</summary>
        public static T StyleField<T>(T field, float labelWidth) where T : VisualElement
        {
            field.style.color = Text;
            field.style.marginTop = 2;
            field.style.marginBottom = 2;
            // Looks up the children Unity creates for base fields by their class names; when an
            // element has no such child, that part is left unstyled.
            var label = field.Q<Label>(className: "unity-base-field__label");
            if (label != null)
            {
                // Both minWidth and width are set so the labels of all fields line up in one
                // column.
                label.style.minWidth = labelWidth;
                label.style.width = labelWidth;
                label.style.color = Muted;
            }
            var input = field.Q(className: "unity-base-field__input");
            if (input != null)
                input.style.backgroundColor = WindowBg;
            return field;
        }

        public static void SetPadding(VisualElement element, float padding)
        {
            element.style.paddingLeft = padding;
            element.style.paddingRight = padding;
            element.style.paddingTop = padding;
            element.style.paddingBottom = padding;
        }

        public static void SetRadius(VisualElement element, float radius)
        {
            element.style.borderTopLeftRadius = radius;
            element.style.borderTopRightRadius = radius;
            element.style.borderBottomLeftRadius = radius;
            element.style.borderBottomRightRadius = radius;
        }

        /// <summary>
        /// Covers the whole window that holds <paramref name="from"/> with the texture at full size;
        /// a click anywhere on the overlay closes it.
        /// </summary>
        public static void ShowFullImage(VisualElement from, Texture2D texture)
        {
            // Prefers the root of the panel the element is attached to, so the overlay covers the
            // whole window. An element not yet in a panel falls back to its parent. With no host
            // or no texture, nothing is shown.
            var host = from.panel?.visualTree ?? from.parent;
            if (host == null || texture == null) return;
            var overlay = new VisualElement { name = "splat-full-image" };
            // Absolute position with zero insets stretches the overlay over the host regardless of
            // the host's layout.
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0;
            overlay.style.top = 0;
            overlay.style.right = 0;
            overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.85f);
            var image = new Image { image = texture, scaleMode = ScaleMode.ScaleToFit };
            image.style.flexGrow = 1;
            overlay.Add(image);
            // The overlay removes itself on any click, including one on the image.
            overlay.RegisterCallback<ClickEvent>(_ => overlay.RemoveFromHierarchy());
            host.Add(overlay);
        }
    }
}
