/*
 * Adds hover and press feedback to a UI element. Pointer events drive a DOTween scale animation, a
 * glint sweep, a glow fade and hover/click sounds, while a stretched RawImage child carries a
 * material whose shader values are set through ButtonFXCore. OnEnable builds that overlay once,
 * and every value write goes through SetOnRenderedMat so the assigned material and the instance
 * actually rendered stay in step. UpdateAspectAndMask sends the rect's size and a corner radius to
 * the material on creation, on each hover and on resize. Update and OnPointerMove add per-frame
 * border-sweep or cursor-glow input only for the matching HoverMode, and OnDisable/OnDestroy kill
 * tweens and reset the effect.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.ButtonFX
{
    public class ButtonFX : MonoBehaviour,
        IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler, IPointerMoveHandler
    {
        [Tooltip("Override the global default config. Leave null to use ButtonFXConfig.Default.")]
        [SerializeField] private ButtonFXConfig configOverride;

        [Tooltip("Corner radius in UV-Y space (0.5 = circle). Negative means auto-detect from sprite border.")]
        [SerializeField] private float cornerRadiusOverride = -1f;

        private ButtonFXConfig Config => this.configOverride ?? ButtonFXConfig.Default;

        /// <summary>
        /// Only swaps the config used by later reads; the material already built by CreateOverlay
        /// from the earlier config is not rebuilt.
        /// </summary>
        public void SetConfig(ButtonFXConfig config) => this.configOverride = config;

        private RawImage overlayImage;
        private Material glintMat;       // our material (assigned to overlayImage)
        private Material renderedMat;     // the actual material being rendered (after Unity deep-copy)
        private RectTransform rectTransform;
        private Tween scaleTween, glintTween, glowFadeTween;
        /// <summary>
        /// Accumulated in degrees while hovered in BorderSweep mode and wrapped by Update.
        /// </summary>
        private float borderAngle;
        private bool isHovered;
        private bool isPressed;

        // Default insetBorder pixels if sprite.border is unexpectedly zero — gives a
        // safe-ish fallback that only gets clamped tighter if the widget is small.
        private const float DEFAULT_BORDER_PX = 50f;

        private void Awake()
        {
            this.rectTransform = GetComponent<RectTransform>();
        }

        private void OnEnable()
        {
            // Clears pointer state left behind if the object was disabled mid-hover or mid-press,
            // since no exit or up event arrives while disabled.
            this.isHovered = false;
            this.isPressed = false;
            transform.localScale = Vector3.one;

            // The overlay and its material survive disable/enable, so they are built once; if
            // CreateMaterial returned null, overlayImage stays null and creation is tried again on
            // the next enable.
            if (this.overlayImage == null) this.CreateOverlay();
        }

        private void OnDisable()
        {
            this.scaleTween?.Kill();
            this.scaleTween = null;
            this.glintTween?.Kill();
            this.glintTween = null;
            this.glowFadeTween?.Kill();
            this.glowFadeTween = null;
            transform.localScale = Vector3.one;

            // Killed tweens stop at whatever value they had reached, so glint and glow are zeroed
            // here to keep a re-enabled button from showing a leftover effect.
            SetOnRenderedMat(m =>
            {
                ButtonFXCore.ResetGlint(m);
                ButtonFXCore.SetGlowIntensity(m, 0f);
            });
        }

        private void CreateOverlay()
        {
            this.glintMat = ButtonFXCore.CreateMaterial(this.Config);
            if (this.glintMat == null) return;

            var go = new GameObject("ButtonFX_Overlay");
            // Passing false keeps the child's local layout rather than preserving a world
            // position.
            go.transform.SetParent(transform, false);
            var rt = go.AddComponent<RectTransform>();
            // Anchors spanning 0..1 with zero offsets stretch the overlay to fill the button
            // exactly, so its UVs cover the whole rect.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            this.overlayImage = go.AddComponent<RawImage>();
            this.overlayImage.material = this.glintMat;
            this.overlayImage.color = Color.white;
            // Keeps the overlay from taking pointer events that this component's handlers rely on.
            this.overlayImage.raycastTarget = false;

            this.UpdateAspectAndMask();
        }

        /// <summary>
        /// Returns the material that's actually being rendered.
        /// </summary>
        private Material GetRenderedMaterial()
        {
            if (this.overlayImage == null) return this.glintMat;
            var current = this.overlayImage.materialForRendering;
            // materialForRendering can be a different instance from glintMat when a material
            // modifier such as a mask is applied; properties are copied only when that instance
            // changes, so per-frame calls don't repeat the copy.
            if (current != null && current != this.renderedMat)
            {
                // Keep our material in sync with what Unity is rendering
                if (current != this.glintMat) current.CopyPropertiesFromMaterial(this.glintMat);
                this.renderedMat = current;
            }
            return this.renderedMat ?? this.glintMat;
        }

        /// <summary>
        /// Helper: calls action on the rendered material (and our original, so they stay in sync).
        /// </summary>
        private void SetOnRenderedMat(Action<Material> action)
        {
            var rendered = this.GetRenderedMaterial();
            if (rendered != null) action(rendered);
            // Also update our original in case Unity recreates the rendered copy
            if (rendered != this.glintMat && this.glintMat != null) action(this.glintMat);
        }

        /// <summary>
        /// Updates aspect ratio, corner radius, and rendered material sync.
        /// </summary>
        private void UpdateAspectAndMask()
        {
            if (this.glintMat == null || this.rectTransform == null) return;
            var rect = this.rectTransform.rect;
            // Sizes under one unit, as before layout has run, skip the update, which also keeps
            // height out of the divisions below.
            if (rect.width < 1f || rect.height < 1f) return;

            this.SetOnRenderedMat(m => ButtonFXCore.SetAspectRatio(m, rect.width, rect.height));

            float rRad;
            if (this.cornerRadiusOverride >= 0f)
            {
                rRad = this.cornerRadiusOverride;
            }
            else
            {
                // Match the SDF corner geometry to the Image's slicing border,
                // converted to local units via the pixels-per-unit multiplier.
                var image = this.GetComponent<Image>();
                if (image == null || image.sprite == null) return;
                var b = image.sprite.border;
                // The largest of the four sprite border sides sets the corner size.
                var corner = Mathf.Max(b.x, b.y, b.z, b.w);
                if (corner < 1f) corner = DEFAULT_BORDER_PX;

                float ppu = image.pixelsPerUnitMultiplier;
                // A multiplier near zero is treated as 1 so the division below cannot blow up.
                if (ppu < 0.01f) ppu = 1f;
                float cornerLocalUnit = corner / ppu;

                // Scale-clamp safety: if the widget is small (or the sprite's border is
                // bigger than the widget), clamp against half the smaller
                // edge of the rect (in local-space units).
                float minHalf = Mathf.Min(rect.width, rect.height) * 0.5f;
                var insetBorderLocal = Mathf.Min(cornerLocalUnit, minHalf);

                // The radius is stored as a fraction of rect height. For example, a border of 80
                // px with multiplier 1 on a 200×60 rect gives 80, clamped to 30, so rRad = 30/60 =
                // 0.5; a border of 12 on the same rect gives 12/60 = 0.2.
                rRad = insetBorderLocal / rect.height;
            }
            this.SetOnRenderedMat(m => ButtonFXCore.SetCornerRadius(m, rRad));
        }

        private void Update()
        {
            if (!this.isHovered || this.glintMat == null) return;
            if (this.Config.HoverEffect != HoverMode.BorderSweep) return;
            this.borderAngle += this.Config.BorderSweepSpeed * Time.deltaTime;
            // Subtracts one full turn at most per frame, keeping the angle from growing without
            // bound.
            if (this.borderAngle > 360f) this.borderAngle -= 360f;
            this.SetOnRenderedMat(m => ButtonFXCore.SetBorderAngle(m, this.borderAngle));
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            this.isHovered = true;
            this.AnimateScale(this.Config.HoverScale, this.Config.HoverDuration, this.Config.HoverEaseIn);
            this.StartGlint();
            this.FadeGlow(1f);
            ButtonFXCore.PlayHoverSound(this.Config);
            // Re-sends aspect and radius on each enter so the material matches the rect at the
            // moment the effect appears.
            this.UpdateAspectAndMask();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            this.isHovered = false;
            // Clearing the press here makes OnPointerUp ignore a release outside the button, so
            // the exit tween back to 1 is not overridden.
            this.isPressed = false;
            this.AnimateScale(1f, this.Config.HoverDuration, this.Config.HoverEaseOut);
            this.FadeGlow(0f);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            this.isPressed = true;
            this.AnimateScale(this.Config.ClickScale, this.Config.ClickDuration, this.Config.ClickEase);
            ButtonFXCore.PlayClickSound(this.Config);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (!this.isPressed) return;
            this.isPressed = false;
            // Returns to the hover scale if the pointer is still over the button, otherwise to
            // rest scale.
            this.AnimateScale(this.isHovered ? this.Config.HoverScale : 1f,
                this.Config.ReleaseDuration, this.Config.ReleaseEase);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (!this.isHovered || this.glintMat == null || this.Config.HoverEffect != HoverMode.CursorGlow) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                this.rectTransform, eventData.position, eventData.pressEventCamera, out var localPoint)) return;
            var rect = this.rectTransform.rect;
            // Maps the local point to 0..1 across the rect: with rect.x = -100 and width 200, a
            // local x of 50 gives (50 + 100) / 200 = 0.75.
            var uv = new Vector2(
                (localPoint.x - rect.x) / rect.width,
                (localPoint.y - rect.y) / rect.height);
            this.SetOnRenderedMat(m => ButtonFXCore.SetCursorUV(m, uv));
        }

        private void AnimateScale(float target, float duration, Ease ease)
        {
            this.scaleTween?.Kill();
            // Killing the previous tween lets a new state take over from the current scale
            // mid-animation; SetUpdate(true) runs it on unscaled time, so it still plays while
            // Time.timeScale is 0.
            this.scaleTween = transform.DOScale(target, duration).SetEase(ease).SetUpdate(true);
        }

        private void StartGlint()
        {
            if (this.glintMat == null) return;
            this.glintTween?.Kill();
            this.SetOnRenderedMat(m => ButtonFXCore.ResetGlint(m));
            // Progress runs from -0.2 to 1.2, past both ends of 0..1, and the glint is reset once
            // the sweep completes.
            this.glintTween = DOVirtual.Float(-0.2f, 1.2f, this.Config.GlintDuration, v =>
            {
                this.SetOnRenderedMat(m => ButtonFXCore.SetGlintProgress(m, v));
            }).SetDelay(this.Config.GlintDelay).SetEase(this.Config.GlintEase).SetUpdate(true)
              .OnComplete(() =>
              {
                  this.SetOnRenderedMat(m => ButtonFXCore.ResetGlint(m));
              });
        }

        private void FadeGlow(float target)
        {
            if (this.glintMat == null) return;
            this.glowFadeTween?.Kill();
            var rendered = this.GetRenderedMaterial();
            // Starting from the material's current intensity lets a fade reversed mid-way continue
            // without a jump.
            float current = rendered != null ? rendered.GetFloat(ButtonFXCore.PropGlowIntensity) : 0f;
            this.glowFadeTween = DOVirtual.Float(current, target, 0.2f, v =>
            {
                this.SetOnRenderedMat(m => ButtonFXCore.SetGlowIntensity(m, v));
            }).SetEase(Ease.OutQuad).SetUpdate(true);
        }

        private void OnDestroy()
        {
            this.scaleTween?.Kill();
            this.glintTween?.Kill();
            this.glowFadeTween?.Kill();
            // Only the material is destroyed here; the overlay child goes with this GameObject.
            // Destroy cannot run in edit mode, hence DestroyImmediate there.
            if (this.glintMat != null)
            {
                if (Application.isPlaying) Destroy(this.glintMat);
                else DestroyImmediate(this.glintMat);
            }
        }

        private void OnRectTransformDimensionsChange()
        {
            // Keeps aspect and corner radius current whenever the button is resized.
            this.UpdateAspectAndMask();
        }
    }
}
