/*
 * Adds hover and press feedback to a UIToolkit element: a scale transition, a glint bar that
 * sweeps across, and either a radial glow that follows the cursor or a rotating tinted border. On
 * attach it registers pointer callbacks, adds a clipping layer holding the glint and glow overlays
 * to the target, and sets up the scale transition. On detach it pauses the animations but leaves
 * the overlays in the tree. Pointer handlers update the hover and press flags and start callbacks
 * that run every 16 ms and write inline styles.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;
using DG.Tweening;

namespace UI.ButtonFX
{
    /// <summary>
    /// UIToolkit manipulator for ButtonFX.
    /// </summary>
    internal class ButtonFXManipulator : Manipulator
    {
        /// <summary>
        /// May be null; Cfg then falls back to the shared default.
        /// </summary>
        private readonly ButtonFXConfig config;

        public ButtonFXManipulator(ButtonFXConfig config = null)
        {
            this.config = config;
        }

        /// <summary>
        /// Read on every access, so a manipulator built without a config follows later changes to
        /// ButtonFXConfig.Default.
        /// </summary>
        private ButtonFXConfig Cfg => config ?? ButtonFXConfig.Default;

        private VisualElement clipContainer;
        private VisualElement glintOverlay;
        private VisualElement glowOverlay;
        /// <summary>
        /// Each animation keeps its scheduled item so that starting it again can pause the old loop
        /// before replacing it.
        /// </summary>
        private IVisualElementScheduledItem glintSchedule;
        private IVisualElementScheduledItem glowSchedule;
        private IVisualElementScheduledItem borderSchedule;

        /// <summary>
        /// Absolute unscaled time when the sweep starts, delay included, so it can lie in the
        /// future.
        /// </summary>
        private float glintStartTime;
        private float glowTarget;
        /// <summary>
        /// Moves toward glowTarget at 5 units per second, so a full fade takes 0.2 s.
        /// </summary>
        private float glowCurrent;
        /// <summary>
        /// In degrees, kept within 0–360, and not reset on leave, so the next sweep resumes where
        /// the last one stopped.
        /// </summary>
        private float borderAngle;
        private bool isHovered;
        private bool isPressed;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
            target.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove);

            EnsureOverlays();
            SetupTransitions();
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerEnterEvent>(OnPointerEnter);
            target.UnregisterCallback<PointerLeaveEvent>(OnPointerLeave);
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);

            // The overlays stay in the tree. EnsureOverlays exits early on re-attach, so the same
            // manipulator reuses them.
            glintSchedule?.Pause();
            glowSchedule?.Pause();
            borderSchedule?.Pause();
        }

        /// <summary>
        /// Only scale is transitioned. Calling ApplyScale(1) here sets the duration and easing up
        /// front, so the very first hover already animates.
        /// </summary>
        private void SetupTransitions()
        {
            var style = target.style;

            style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("scale"),
            });
            ApplyScale(1f, Cfg.TK_HoverDuration, EasingMode.EaseOutCubic);
        }

        private void EnsureOverlays()
        {
            if (target == null) return;

            // A non-null glint overlay means the overlays were already built.
            if (glintOverlay != null) return;

            // Clip container: clips everything to element's rounded corners (including child animations)
            clipContainer = new VisualElement()
            {
                name = ButtonFXCore.CLIP_NAME,
                pickingMode = PickingMode.Ignore,
            };
            clipContainer.style.position = Position.Absolute;
            clipContainer.style.top = 0;
            clipContainer.style.bottom = 0;
            clipContainer.style.left = 0;
            clipContainer.style.right = 0;
            // Hidden overflow clips the glint bar, which reaches past the element, and the glow
            // square, which can be larger than the element.
            clipContainer.style.overflow = Overflow.Hidden;
            // The radius is copied after layout because resolvedStyle only has values then. It
            // updates when the clip container's geometry changes, not when the target's radius
            // alone changes.
            clipContainer.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                CopyBorderRadius(target, clipContainer);
            });

            glintOverlay = new VisualElement()
            {
                name = ButtonFXCore.GLINT_OVERLAY_NAME,
                pickingMode = PickingMode.Ignore,
            };
            glintOverlay.style.position = Position.Absolute;
            glintOverlay.style.top = 0;
            glintOverlay.style.bottom = 0;
            // Sizes are percentages of the element's width. A TK_GlintWidth of 0.2 gives a
            // 20%-wide overlay parked at -20%, fully outside the left edge.
            glintOverlay.style.width = new Length(Cfg.TK_GlintWidth * 100f, LengthUnit.Percent);
            glintOverlay.style.left = new Length(-Cfg.TK_GlintWidth * 100f, LengthUnit.Percent);
            glintOverlay.style.opacity = 0f;

            var glintBar = new VisualElement() { pickingMode = PickingMode.Ignore };
            glintBar.style.position = Position.Absolute;
            // The bar extends 50% above and below the overlay so that its ends still cover the
            // full height once it is rotated 15°.
            glintBar.style.top = new Length(-50, LengthUnit.Percent);
            glintBar.style.bottom = new Length(-50, LengthUnit.Percent);
            glintBar.style.left = 0;
            glintBar.style.right = 0;
            glintBar.style.rotate = new Rotate(Angle.Degrees(15f));

            // A texture is tinted with the glint colour; without one, the bar is a solid block of
            // that colour.
            var glintTex = Cfg.TK_GlintTexture;
            if (glintTex != null)
            {
                glintBar.style.backgroundImage = new StyleBackground(glintTex);
                glintBar.style.unityBackgroundImageTintColor = Cfg.TK_GlintColor;
            }
            else
            {
                glintBar.style.backgroundColor = Cfg.TK_GlintColor;
            }

            glintOverlay.Add(glintBar);
            clipContainer.Add(glintOverlay);

            // Glow overlay — UpdateGlowPosition() resizes it to cursor size
            glowOverlay = new VisualElement()
            {
                name = ButtonFXCore.GLOW_OVERLAY_NAME,
                pickingMode = PickingMode.Ignore,
            };
            glowOverlay.style.position = Position.Absolute;
            glowOverlay.style.opacity = 0f;
            var gc = Cfg.TK_GlowColor;
            glowOverlay.style.unityBackgroundImageTintColor = new Color(gc.r, gc.g, gc.b, gc.a);
            // Every manipulator shares the same lazily built radial texture.
            glowOverlay.style.backgroundImage = new StyleBackground(ButtonFXCore.GetRadialGlowTexture());
            clipContainer.Add(glowOverlay);

            // Clip container is added as full-size overlay; children positioned absolutely inside it
            target.Add(clipContainer);
        }

        /// <summary>
        /// These one-element lists are reused by every ApplyScale call on every instance instead of
        /// allocating new lists each time.
        /// </summary>
        private static readonly List<TimeValue> sharedTimeValues = new List<TimeValue>(1) { default };
        private static readonly List<EasingFunction> sharedEasingFunctions = new List<EasingFunction>(1) { default };

        private static void CopyBorderRadius(VisualElement from, VisualElement to)
        {
            to.style.borderTopLeftRadius = from.resolvedStyle.borderTopLeftRadius;
            to.style.borderTopRightRadius = from.resolvedStyle.borderTopRightRadius;
            to.style.borderBottomLeftRadius = from.resolvedStyle.borderBottomLeftRadius;
            to.style.borderBottomRightRadius = from.resolvedStyle.borderBottomRightRadius;
        }

        /// <summary>
        /// Enter scales up, restarts the glint, fades the glow in and places it under the cursor.
        /// The hover sound is throttled by the cooldown shared across all buttons.
        /// </summary>
        private void OnPointerEnter(PointerEnterEvent evt)
        {
            isHovered = true;
            ApplyScale(Cfg.TK_HoverScale, Cfg.TK_HoverDuration, EasingMode.EaseOutCubic);
            StartGlint();
            FadeGlow(1f);

            UpdateGlowPosition(evt.localPosition);

            ButtonFXCore.PlayHoverSound(Cfg);
        }

        private void OnPointerLeave(PointerLeaveEvent evt)
        {
            // Pressed is cleared too, so OnPointerUp ignores a release after the pointer has left.
            isHovered = false;
            isPressed = false;

            ApplyScale(1f, Cfg.TK_HoverDuration, EasingMode.EaseOutCubic);
            FadeGlow(0f);
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            isPressed = true;
            ApplyScale(Cfg.TK_ClickScale, Cfg.TK_ClickDuration, EasingMode.EaseInCubic);
            ButtonFXCore.PlayClickSound(Cfg);
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            // Acts only after a press on this element. A release while still hovered returns to
            // hover scale with an EaseOutBack overshoot; otherwise it returns to scale 1.
            if (!isPressed) return;
            isPressed = false;

            var endScale = isHovered ? Cfg.TK_HoverScale : 1f;
            var ease = isHovered ? EasingMode.EaseOutBack : EasingMode.EaseOutCubic;
            ApplyScale(endScale, Cfg.TK_ReleaseDuration, ease);
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (isHovered)
                UpdateGlowPosition(evt.localPosition);
        }

        private void ApplyScale(float scale, float duration, EasingMode easing)
        {
            // Duration and easing are written before scale so the scale change uses this call's
            // timing.
            sharedTimeValues[0] = new TimeValue(duration, TimeUnit.Second);
            sharedEasingFunctions[0] = new EasingFunction(easing);

            target.style.transitionDuration = new StyleList<TimeValue>(sharedTimeValues);
            target.style.transitionTimingFunction = new StyleList<EasingFunction>(sharedEasingFunctions);
            target.style.scale = new Scale(new Vector3(scale, scale, 1f));
        }

        private void StartGlint()
        {
            if (glintOverlay == null) return;
            // Opacity turns on at once, but the overlay is still parked off the left edge. The
            // loop returns early until the delay has passed.
            glintStartTime = Time.unscaledTime + Cfg.TK_GlintDelay;
            glintOverlay.style.opacity = 1f;

            glintSchedule?.Pause();
            glintSchedule = target.schedule.Execute(() =>
            {
                float elapsed = Time.unscaledTime - glintStartTime;
                if (elapsed < 0) return;

                // With width 0.2, duration 0.5 and linear easing, an elapsed time of 0.25 gives t
                // = 0.5 and left = Lerp(-20, 100, 0.5) = 40%.
                float t = elapsed / Cfg.TK_GlintDuration;
                if (t > 1f)
                {
                    // Hides the overlay and parks it again so the next hover starts from the left
                    // edge.
                    glintOverlay.style.opacity = 0f;
                    glintOverlay.style.left = new Length(-Cfg.TK_GlintWidth * 100f, LengthUnit.Percent);
                    glintSchedule?.Pause();
                    return;
                }

                // DOTween maps t through GlintEase before it is mapped to a position.
                float eased = DOVirtual.EasedValue(0f, 1f, t, Cfg.GlintEase);
                glintOverlay.style.left = new Length(
                    Mathf.Lerp(-Cfg.TK_GlintWidth * 100f, 100f, eased),
                    LengthUnit.Percent);
            }).Every(16);
        }

        /// <summary>
        /// Each call restarts the fade loop toward the new target, and the loop pauses itself once
        /// it arrives. The border sweep starts only on fade-in in BorderSweep mode.
        /// </summary>
        private void FadeGlow(float targetVal)
        {
            glowTarget = targetVal;
            glowSchedule?.Pause();
            glowSchedule = target.schedule.Execute(() =>
            {
                // The step uses the last frame's unscaled delta times 5, so going from 0 to 1
                // takes about 0.2 s.
                glowCurrent = Mathf.MoveTowards(glowCurrent, glowTarget, Time.unscaledDeltaTime * 5f);
                if (glowOverlay != null)
                    glowOverlay.style.opacity = glowCurrent;

                if (Mathf.Approximately(glowCurrent, glowTarget))
                    glowSchedule?.Pause();
            }).Every(16);

            // Border sweep animation (runs while hovered)
            if (targetVal > 0f && Cfg.HoverEffect == HoverMode.BorderSweep)
            {
                borderSchedule?.Pause();
                borderSchedule = target.schedule.Execute(() =>
                {
                    // The loop stops itself on its first tick after the pointer leaves, so a leave
                    // needs no separate stop call.
                    if (!isHovered) { borderSchedule?.Pause(); return; }
                    // Each tick adds a fixed 0.016 s worth of rotation. A speed of 180 advances
                    // 2.88° per tick.
                    borderAngle += Cfg.BorderSweepSpeed * 0.016f;
                    // A single subtraction is enough because one step adds far less than 360°.
                    if (borderAngle > 360f) borderAngle -= 360f;
                    UpdateBorderSweepVisual();
                }).Every(16);
            }
        }

        private void UpdateGlowPosition(Vector2 localPos)
        {
            // Only CursorGlow mode moves the glow with the cursor; BorderSweep lays it out in
            // UpdateBorderSweepVisual.
            if (glowOverlay == null || Cfg.HoverEffect != HoverMode.CursorGlow) return;

            var size = target.contentRect;
            // Skips positioning before layout, while the content rect is still empty.
            if (size.width < 1 || size.height < 1) return;

            // The square's side is the longest edge × radius × multiplier. For 200×50 with radius
            // 0.5 and multiplier 2, the side is 200, so a cursor at (30,20) gives left -70 and top
            // -80, centred on the cursor.
            float dim = Mathf.Max(size.width, size.height) * Cfg.TK_GlowRadius * Cfg.TK_GlowSizeMultiplier;

            float half = dim * 0.5f;
            glowOverlay.style.left = localPos.x - half;
            glowOverlay.style.top = localPos.y - half;
            // Right and bottom are set to auto so that width and height decide the size.
            glowOverlay.style.right = StyleKeyword.Auto;
            glowOverlay.style.bottom = StyleKeyword.Auto;
            glowOverlay.style.width = dim;
            glowOverlay.style.height = dim;
        }

        /// <summary>
        /// Turns the glow overlay into a full-size frame with no background and 2 px borders, whose
        /// alpha is set each tick. Top follows the cosine of the angle, right the sine, and bottom
        /// and left their negatives, each clamped to 0–1 and multiplied by 0.8. At 90° the right
        /// border is 0.8 and the others are about 0; at 45° top and right are about 0.57. The
        /// overlay's opacity is still set by the glow fade.
        /// </summary>
        private void UpdateBorderSweepVisual()
        {
            if (glowOverlay == null) return;

            // Reset to fill whole element
            glowOverlay.style.left = 0f;
            glowOverlay.style.top = 0f;
            glowOverlay.style.right = 0f;
            glowOverlay.style.bottom = 0f;
            glowOverlay.style.width = StyleKeyword.Auto;
            glowOverlay.style.height = StyleKeyword.Auto;

            glowOverlay.style.backgroundImage = StyleKeyword.None;

            // Only color borders matching the sweep angle
            Color c = Cfg.TK_GlowColor;
            float rad = borderAngle * Mathf.Deg2Rad;
            float sinVal = Mathf.Sin(rad);
            float cosVal = Mathf.Cos(rad);

            glowOverlay.style.borderTopColor = new Color(c.r, c.g, c.b, Mathf.Clamp01(cosVal) * 0.8f);
            glowOverlay.style.borderRightColor = new Color(c.r, c.g, c.b, Mathf.Clamp01(sinVal) * 0.8f);
            glowOverlay.style.borderBottomColor = new Color(c.r, c.g, c.b, Mathf.Clamp01(-cosVal) * 0.8f);
            glowOverlay.style.borderLeftColor = new Color(c.r, c.g, c.b, Mathf.Clamp01(-sinVal) * 0.8f);
            glowOverlay.style.borderTopWidth = 2f;
            glowOverlay.style.borderRightWidth = 2f;
            glowOverlay.style.borderBottomWidth = 2f;
            glowOverlay.style.borderLeftWidth = 2f;
        }
    }
}
