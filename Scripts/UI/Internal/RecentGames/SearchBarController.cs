/*
 * Drives a search field. It keeps the trimmed text as Query, shows the clear icon only while the
 * query is non-empty, and calls back once typing pauses for 300 ms or immediately when the clear
 * icon is clicked. Focus changes ease a single blend value between 0 and 1 in a short repeating
 * job. ApplyFocusVisual maps that value onto the bar's scale, tints, background, borders, icon
 * tint and text alpha. Pressing the bar outside the input and clear icon moves focus into the
 * input. Dispose stops both scheduled jobs.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Search field; debounced <see cref="Query"/> callback. Focus is eased by writing a scalar <c>blend</c> on <see cref="bar"/> and interpolating colors/scale/borders. Reads typed state from the <see cref="TextField"/> (UIToolkit <see cref="INotifyValueChanged{T}"/>), not internal InputField child visuals.
    /// </summary>
    internal class SearchBarController : System.IDisposable
    {
        /// <summary>
        /// Each Rest/Focus pair is interpolated by the blend value. BorderRest has zero alpha, so
        /// borders are invisible at rest.
        /// </summary>
        static readonly Color TintRest = new(0.96f, 0.97f, 1f, 0.86f);
        static readonly Color TintFocus = new(1f, 1f, 1f, 1f);
        static readonly Color VeilRest = new(1f, 1f, 1f, 0f);
        static readonly Color VeilFocus = new(0.72f, 0.84f, 0.98f, 0.055f);
        static readonly Color BorderRest = new(0.55f, 0.75f, 1f, 0f);
        static readonly Color BorderFocus = new(0.52f, 0.74f, 0.98f, 0.26f);
        static readonly Color IconRest = new(0.82f, 0.855f, 0.895f, 0.52f);
        static readonly Color IconFocus = new(0.43f, 0.74f, 0.98f, 0.82f);

        /// <summary>
        /// ApplyFocusVisual picks the placeholder pair or the typed-text pair depending on whether
        /// the field is empty, then lerps within that pair.
        /// </summary>
        const float PlaceholderAlphaRest = 0.57f;
        const float PlaceholderAlphaFocus = 0.62f;
        const float TypedTextAlphaRest = 0.92f;
        const float TypedTextAlphaFocus = 0.98f;
        const float ScaleRest = 1f;
        const float ScaleFocus = 1.015f;

        readonly VisualElement bar;
        readonly TextField input;
        readonly VisualElement textInputEl;
        readonly VisualElement searchIcon;
        readonly VisualElement clearIcon;
        readonly VisualElement root;

        /// <summary>
        /// debounce holds the pending query callback and is replaced on every keystroke. focusTick
        /// holds the running focus ease, if any.
        /// </summary>
        IVisualElementScheduledItem debounce;
        IVisualElementScheduledItem focusTick;
        /// <summary>
        /// 0 means rest and 1 means focused. The value sits in between while an ease runs or after
        /// one is interrupted.
        /// </summary>
        float focusBlend;

        public string Query => query;
        /// <summary>
        /// Always trimmed and never null.
        /// </summary>
        string query = "";

        /// <summary>
        /// <paramref name="onQueryChanged"/> fires once after typing settles (~300 ms), or on clear.
        /// </summary>
        public SearchBarController(VisualElement root, System.Action onQueryChanged)
        {
            this.root = root;
            bar = root.Q<VisualElement>("search-bar");
            input = root.Q<TextField>("search-input");
            // The inner text element is found by Unity's class name and colored along with the
            // field, so typed text follows the alpha too.
            textInputEl = input?.Q(className: "unity-text-field__input");
            searchIcon = root.Q<VisualElement>("search-icon");
            clearIcon = root.Q<VisualElement>("search-clear-icon");

            if (input != null)
            {
                input.hideMobileInput = true;
            }

            if (bar != null)
            {
                // A centered origin makes the focus scale grow evenly from the middle of the bar.
                bar.style.transformOrigin = new StyleTransformOrigin(
                    new TransformOrigin(Length.Percent(50), Length.Percent(50)));
                focusBlend = 0f;
                // Rest styles are applied up front so the initial look matches a blend of 0.
                ApplyFocusVisual(0f);
            }

            input?.RegisterValueChangedCallback(evt =>
            {
                // A null value becomes "". Whitespace-only input gives an empty query and hides
                // the clear icon.
                query = evt.newValue?.Trim() ?? "";
                UpdateClearVisibility();
                // The visuals are reapplied because text alpha depends on emptiness. The first
                // typed character switches from placeholder to typed-text alpha.
                ApplyFocusVisual(focusBlend);

                // Pausing the old item and scheduling a fresh one restarts the 300 ms wait on each
                // change. Typing "abc" quickly fires onQueryChanged once, 300 ms after "c".
                debounce?.Pause();
                debounce = root.schedule.Execute(() => onQueryChanged());
                debounce.ExecuteLater(300);
            });

            input?.RegisterCallback<FocusInEvent>(_ => AnimateFocusToward(1f), TrickleDown.NoTrickleDown);
            input?.RegisterCallback<FocusOutEvent>(_ => AnimateFocusToward(0f), TrickleDown.NoTrickleDown);

            // TrickleDown lets the bar see the press before its children. Presses inside the input
            // or clear icon are left alone so caret placement and clearing behave normally.
            bar?.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target is not VisualElement targetElement || input == null)
                {
                    return;
                }

                if (clearIcon != null && IsInsideSubtree(clearIcon, targetElement))
                {
                    return;
                }

                if (IsInsideSubtree(input, targetElement))
                {
                    return;
                }

                input.Focus();
            }, TrickleDown.TrickleDown);

            // Clearing resets query and the icon here and calls onQueryChanged right away instead
            // of waiting for the debounce.
            clearIcon?.RegisterCallback<ClickEvent>(_ =>
            {
                if (input != null)
                {
                    input.value = "";
                }

                query = "";
                UpdateClearVisibility();
                onQueryChanged();
            });
        }

        public void Dispose()
        {
            debounce?.Pause();
            debounce = null;
            focusTick?.Pause();
            focusTick = null;
        }

        /// <summary>
        /// Clears text and query (e.g. after category tab change) without notifying value listeners.
        /// </summary>
        public void Reset()
        {
            // SetValueWithoutNotify skips the value-changed handler, so no debounce starts and no
            // callback fires.
            query = "";
            input?.SetValueWithoutNotify("");
            UpdateClearVisibility();
            ApplyFocusVisual(focusBlend);
        }

        /// <summary>
        /// Eases <see cref="focusBlend"/> toward 0 or 1; writes styles only while ticking (~60 Hz).
        /// </summary>
        void AnimateFocusToward(float targetBlend)
        {
            if (bar == null)
            {
                return;
            }

            // Any running ease is stopped. The new one starts from the current blend, so focusing
            // out mid-ease continues from the partial value without a jump.
            focusTick?.Pause();
            focusTick = null;

            float startBlend = focusBlend;
            // If the blend is already at the target, nothing is scheduled.
            if (Mathf.Approximately(startBlend, targetBlend))
            {
                return;
            }

            // Slightly faster ease when dimming (focus off).
            float durSec = targetBlend > startBlend ? 0.185f : 0.165f;
            double t0 = Time.realtimeSinceStartupAsDouble;

            focusTick = bar.schedule.Execute(() =>
            {
                // If the bar has left its panel, the ease stops, leaving the blend wherever it
                // was.
                if (bar.panel == null)
                {
                    focusTick?.Pause();
                    focusTick = null;
                    return;
                }

                // Progress comes from real elapsed time, not tick count. At 0.09 s into a focus-in
                // from 0, t ≈ 0.486, e ≈ 1 − 0.514³ ≈ 0.864, so the blend is about 0.864.
                float t = Mathf.Clamp01((float)((Time.realtimeSinceStartupAsDouble - t0) / durSec));
                float e = EaseOutCubic(t);
                focusBlend = Mathf.Lerp(startBlend, targetBlend, e);
                ApplyFocusVisual(focusBlend);

                // The last tick snaps exactly to the target so no float residue remains for the
                // next ease.
                if (t >= 1f)
                {
                    focusBlend = targetBlend;
                    ApplyFocusVisual(focusBlend);
                    focusTick.Pause();
                    focusTick = null;
                }
            }).Every(16);
        }

        /// <summary>Applies all visual state from <see cref="focusBlend"/> (0 = rest, 1 = focus). Keep opacity ranges close so .unity-text does not flash.</summary>
        void ApplyFocusVisual(float k)
        {
            if (bar == null)
            {
                return;
            }

            float scale = Mathf.Lerp(ScaleRest, ScaleFocus, k);
            bar.style.scale = new Scale(new Vector3(scale, scale, 1f));

            bar.style.unityBackgroundImageTintColor = Color.Lerp(TintRest, TintFocus, k);
            bar.style.backgroundColor = Color.Lerp(VeilRest, VeilFocus, k);

            // The border grows from 0 to 1 px as focus blends in.
            float borderW = Mathf.Lerp(0f, 1f, k);
            bar.style.borderTopWidth = borderW;
            bar.style.borderBottomWidth = borderW;
            bar.style.borderLeftWidth = borderW;
            bar.style.borderRightWidth = borderW;
            Color borderC = Color.Lerp(BorderRest, BorderFocus, k);
            bar.style.borderTopColor = borderC;
            bar.style.borderBottomColor = borderC;
            bar.style.borderLeftColor = borderC;
            bar.style.borderRightColor = borderC;

            if (searchIcon != null)
            {
                searchIcon.style.unityBackgroundImageTintColor = Color.Lerp(IconRest, IconFocus, k);
            }

            if (input == null)
            {
                return;
            }

            // Whitespace-only text counts as empty here, matching the trimmed query.
            bool empty = string.IsNullOrWhiteSpace(input.value);
            float aRest = empty ? PlaceholderAlphaRest : TypedTextAlphaRest;
            float aFocus = empty ? PlaceholderAlphaFocus : TypedTextAlphaFocus;
            float a = Mathf.Lerp(aRest, aFocus, k);
            // The text is white with an interpolated alpha. For an empty field at k = 0.5, alpha
            // is 0.595.
            var textColor = new Color(1f, 1f, 1f, a);
            input.style.color = textColor;
            if (textInputEl != null)
            {
                textInputEl.style.color = textColor;
            }
        }

        void UpdateClearVisibility()
        {
            if (clearIcon != null)
            {
                clearIcon.style.display = string.IsNullOrEmpty(query)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;
            }
        }

        static bool IsInsideSubtree(VisualElement subtreeRoot, VisualElement node)
        {
            if (subtreeRoot == null || node == null)
            {
                return false;
            }

            // The walk climbs the parent chain from node and returns true when it reaches
            // subtreeRoot, including when node itself is the root.
            for (VisualElement current = node; current != null; current = current.parent)
            {
                if (current == subtreeRoot)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps 0 to 0 and 1 to 1, fast at first and slow at the end. For example, 0.5 gives 0.875.
        /// </summary>
        static float EaseOutCubic(float x) => 1f - Mathf.Pow(1f - x, 3f);
    }
}
