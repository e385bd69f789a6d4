/*
 * Positions, sizes and restyles existing UI objects for the Credits shop and VIP subscription
 * screens. It finds them by GameObject name under a layout root and writes RectTransform, TMP
 * text, Image and Button settings. ApplyCreditsLayout and ApplyVipLayout are the entry points;
 * each applies the shared font first, then the header band, close button and title row, then
 * platform-specific content. That order matters because later steps read rects, styles and sibling
 * order set by earlier ones. Mobile Credits values are in a 720 × 1280 reference; on the VIP
 * portrait canvas (1920 × 2160, height-matched) header offsets go through VipPortraitRefScale and
 * sizes and fonts through VipMatchCreditsCanvasScale. Shared static state is only the medium font
 * and the sprite slots, which, when null, leave the fonts or sprites already on the targets in
 * place.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UI.NewUI.Profile.Internal;
using UnityEngine;
using UnityEngine.UI;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Shared layout/styling for Credit Shop (CreditsScreen) and Credit Subscription (SubscriptionScreen),
    /// mobile and desktop.
    /// </summary>
    public static class ProfileScreenUiStyle
    {
        /// <summary>
        /// Font installed by SetMediumFont and applied by ApplyMediumFont; while it is null,
        /// ApplyMediumFont returns without touching any label.
        /// </summary>
        private static TMP_FontAsset _mediumFont;
        /// <summary>
        /// Sprite slots read through the private properties below; wherever one is null, the
        /// styling methods keep the sprite already on the target Image instead of clearing it.
        /// </summary>
        private static Sprite _closeSprite;
        private static Sprite _desktopBandSprite;
        private static Sprite _mobileBandSprite;
        private static Sprite _vipCardSprite;
        private static Sprite _vipBadgeSprite;
        private static Sprite _mainButtonSprite;
        private static Sprite _glassCardFrameSprite;

        /// <summary>
        /// Close metrics: desktop uses a 36-unit square inset 12 from the top-right corner; mobile
        /// uses a 48-unit square offset 32 from the right and 52 from the top, later re-centred on
        /// the title row by StyleMobileCreditsClose.
        /// </summary>
        public const float CloseSize = 36f;
        public const float MobileCloseSize = 48f;
        public const float CloseIconSize = 24f;
        public const float CloseInset = 12f;
        public const float MobileCloseTop = 52f;
        public const float MobileCloseRight = 32f;

        /// <summary>
        /// The mobile band is 300 tall and shifted 80 up past the canvas top, so its bottom edge
        /// lands 220 below the top, which is where LayoutMobileCreditsContent starts stacking
        /// cards.
        /// </summary>
        public const float MobileBandHeight = 300f;
        public const float MobileBannerUpOffset = 80f;
        public const float DesktopBandWidth = 1950f;
        public const float DesktopBandHeight = 188f;

        /// <summary>
        /// Vertical centre of the mobile title, measured down from the canvas top in the 1280-tall
        /// reference; the close button, balance row and VIP badge row are all derived from it.
        /// </summary>
        public const float MobileCreditsHeaderCenterY = 108f;
        public const float MobileSafeTop = 44f;
        public const float MobileCreditsTitleSize = 28f;
        public const float TitleSizeMobile = 24f;
        public const float TitleSizeDesktop = 22f;

        public const float CreditsBalanceDesktop = 22f;
        public const float CreditsBalanceMobile = 24f;
        public const float PackCreditsDesktop = 20f;
        public const float PackCreditsMobile = 22f;
        public const float PackPriceDesktop = 18f;
        public const float PackPriceMobile = 18f;
        public const float PackMetaDesktop = 14f;
        public const float PackMetaMobile = 14f;

        public const float CtaFontDesktop = 18f;
        public const float CtaFontMobile = 18f;

        /// <summary>
        /// Mini-button metrics are shared by the Credits pack CTAs in StyleCreditsPackCtaButtons
        /// and the VIP subscription content, which scales them through VipCanvasSize and
        /// VipCanvasFont.
        /// </summary>
        private const float MobileCardWidth = 680f;
        private const float ProfileMiniBtnW = 250f;
        private const float ProfileMiniBtnH = 78f;
        private const float ProfileMiniBtnFont = 24f;
        private const float ProfileMiniBtnDesktopW = 200f;
        private const float ProfileMiniBtnDesktopH = 58f;
        private const float ProfileMiniBtnDesktopFont = 18f;
        private const float ProfileVipBtnW = 220f;
        private const float ProfileVipBtnH = 72f;
        private const float ProfileVipBtnFont = 26f;

        private const float ProfileVipManageBtnW = 300f;

        private const float ProfileVipManageBtnFont = 18f;
        private const float CreditsPackCtaFontMobile = 26f;
        private const float CreditsPackCtaFontDesktop = 20f;
        private const float CreditsEarnCtaWMobile = 320f;
        private const float CreditsEarnCtaWDesktop = 260f;
        private const float CreditsVipFontSubscribe = 28f;
        private const float CreditsVipFontManage = 20f;
        private const float CreditsVipFontDesktop = 20f;

        /// <summary>Canvas scale for mobile Credits/Sub layouts; VipProfile uses taller reference (design-only).</summary>
        private const float VipPortraitRefScale = 2160f / 1280f;

        /// <summary>
        /// VIP subscription card metrics in CreditsScreen units; StyleVipSubscriptionContent scales
        /// each through VipCanvasSize or VipCanvasFont, so they keep their proportions on the
        /// 2160-tall canvas.
        /// </summary>
        private const float VipSubHeadingCredits = 36f;
        private const float VipSubPremiumCredits = 20f;
        private const float VipSubPriceCredits = 48f;
        private const float VipSubMonthCredits = 16f;
        private const float VipSubBenefitCredits = 20f;
        private const float VipSubCardWidthCredits = 520f;
        private const float VipSubCardHeightCredits = 720f;
        private const float VipSubCardTopCredits = 20f;
        private const float VipSubCardPadCredits = 28f;
        private const float VipSubBenefitRowCredits = 36f;
        private const float VipSubBenefitGapCredits = 10f;
        private const float VipSubBtnGapCredits = 56f;
        private const float VipSubBtnExtraGapCredits = 32f;
        private const float VipSubCardBottomPadCredits = 44f;
        private const float VipSubBgMaxWidthCredits = 1200f;

        private const float GapBelowTitleDesktop = 30f;
        private const float GapBelowTitleMobile = 20f;
        /// <summary>
        /// Coin, gap and balance text form one centred row in StyleMobileCreditsBalancePair; the
        /// -11 left offset shifts the whole pair, not a single element.
        /// </summary>
        private const float MobileCoinTextGap = 6f;
        private const float MobileBalanceUpOffset = 28f;
        private const float MobileBalanceLeftOffset = -11f;
        private const float MobileCoinSize = 88f;
        private const float MobileBalanceFontSize = 32f;
        /// <summary>
        /// Each mobile card slot is 150 tall with 24 between slots, as consumed by
        /// PlaceTopCenterCard.
        /// </summary>
        private const float MobilePackHeight = 150f;
        private const float MobileContentGap = 24f;
        private const float MobileVipTopGap = 20f;
        /// <summary>Vip/Premium card width in layout (same as profile mobile VIP).</summary>
        private const float VipCardWidth = 640f;
        private const float VipCardHeight = 220f;
        private const float VipBadgeSize = 140f;
        private const float VipSubscriptionHeaderBadgeSize = 135f;
        private const float VipSubscribeW = 280f;
        private const float VipSubscribeH = 80f;
        private const float VipSubscribeFont = 28f;
        private const float VipTextPadLeft = 40f;
        private const float VipTextActionGap = 16f;
        /// <summary>
        /// X of the price and Subscribe button column, measured from the VIP card's centre.
        /// </summary>
        private const float VipActionColumnX = 195f;

        /// <summary>Alpha of the close icon.</summary>
        public const float CloseIconAlpha = 0.75f;

        /// <summary>
        /// Fallback title position used by TitleBottomFromTop when no title rect exists or the
        /// title is not top-anchored.
        /// </summary>
        private static float MobileTitleRowY => 76f;

        public static TMP_FontAsset MediumFont => _mediumFont;

        static Sprite CloseSprite => _closeSprite;

        static Sprite DesktopBandSprite => _desktopBandSprite;

        static Sprite MobileBandSprite => _mobileBandSprite;

        static Sprite VipCardSprite => _vipCardSprite;

        static Sprite VipBadgeSprite => _vipBadgeSprite;

        static Sprite MainButtonSprite => _mainButtonSprite;

        static Sprite GlassCardFrameSprite => _glassCardFrameSprite;

        /// <summary>
        /// Until this is called, ApplyMediumFont and both layout entry points skip the font swap.
        /// </summary>
        public static void SetMediumFont(TMP_FontAsset font)
        {
            _mediumFont = font;
        }

        /// <summary>
        /// Returns 20 on desktop and 26 on mobile, the same sizes StyleCreditsPackCtaButtons writes
        /// to pack CTA labels.
        /// </summary>
        public static float CreditsPackCtaFontSize(bool desktop)
            => desktop ? CreditsPackCtaFontDesktop : CreditsPackCtaFontMobile;

        /// <summary>
        /// CanvasScaler reference for profile-family scenes: desktop 1920 × 1080,
        /// VIP subscription portrait mobile 1920 × 2160, otherwise 720 × 1280.
        /// </summary>
        public static void ApplyProfileFamilyCanvasScaler(CanvasScaler scaler, bool desktop, bool vipPortraitMobile = false)
        {
            // A null scaler leaves the canvas untouched.
            if (scaler == null)
                return;

            if (desktop)
            {
                // Desktop blends width and height matching equally against 1920 × 1080.
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                return;
            }

            if (vipPortraitMobile)
            {
                // VIP portrait matches height only, so 2160 reference units always span the screen
                // height; VipMatchCreditsCanvasScale relies on this.
                scaler.referenceResolution = new Vector2(1920f, 2160f);
                scaler.matchWidthOrHeight = 1f;
                return;
            }

            // The width comes from a constant whose value is 720, giving a 720 × 1280 reference
            // matched fully on width, which VipMatchCreditsCanvasScale assumes for Credits-sized
            // values.
            scaler.referenceResolution = new Vector2(VipSubCardHeightCredits, 1280f);
            scaler.matchWidthOrHeight = 0f;
        }

        /// <summary>Map Credits 1280-tall mobile layout values onto a 2160-tall reference (VIP portrait only).</summary>
        private static float MobileYForPortraitRef(float creditsMobileY, bool vipPortraitRef)
            => vipPortraitRef ? creditsMobileY * VipPortraitRefScale : creditsMobileY;

        /// <summary>
        /// Inspector TMP sizes are at CreditsScreen display; VIP portrait mobile (1920×2160 ref) matches
        /// <c>width/720/(height/2160)</c> canvas scale.
        /// </summary>
        private static float VipMatchCreditsCanvasScale()
        {
            // Clamping to at least 1 keeps the division finite if Screen reports a zero dimension.
            float w = Mathf.Max(1f, Screen.width);
            float h = Mathf.Max(1f, Screen.height);
            // The Credits canvas scales by width/720 and the VIP portrait canvas by height/2160,
            // so this ratio turns a Credits-sized value into VIP canvas units that look the same
            // on screen. Example: on 1080 × 1920, (1080/720) / (1920/2160) = 1.5 / 0.8889 =
            // 1.6875.
            return (w / 720f) / (h / 2160f);
        }

        /// <summary>
        /// Screen is read on every call, so the result follows the current screen size rather than
        /// a cached value.
        /// </summary>
        private static float VipCanvasFont(float creditsMobileFont)
            => creditsMobileFont * VipMatchCreditsCanvasScale();

        /// <summary>Scale pixel layout (TMP width/padding) in sync with <see cref="VipCanvasFont"/>.</summary>
        private static float VipCanvasSize(float creditsMobileSize)
            => creditsMobileSize * VipMatchCreditsCanvasScale();

        /// <summary>CreditsScreen mobile: title/coin/balance row center measured from scaled canvas TOP.</summary>
        private static float MobileCreditsBalanceRowCenterY(RectTransform titleRt, float coinSize)
        {
            // Uses half the title's live height, falling back to 15.4 (44 × 0.35) before the rect
            // has a real size.
            float titleHalf = titleRt != null && titleRt.rect.height > 1f
                ? titleRt.rect.height * 0.5f
                : 44f * 0.35f;
            const float gap = 20f;
            float lift = 28f;
            // Example: a 60-tall title and an 88 coin give 108 + 30 + 20 + 44 − 28 = 174 units
            // down from the top for the row centre.
            return MobileCreditsHeaderCenterY + titleHalf + gap + coinSize * 0.5f - lift;
        }

        public static void ApplyMediumFont(Transform root, bool titlesBold = true)
        {
            // Inactive children are included, so hidden labels are restyled too and keep the font
            // when shown later.
            var f = _mediumFont;
            if (f == null || root == null)
                return;

            foreach (var t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                t.font = f;
                // A material whose name contains "Bold" is swapped for the new font's default
                // material, so the label does not keep a material tied to a different font asset.
                if (t.fontSharedMaterial != null && t.fontSharedMaterial.name.Contains("Bold"))
                    t.fontSharedMaterial = f.material;
                // Title labels keep their current style while titlesBold is true; every other
                // label, and titles too when it is false, is forced to Normal. Later steps set
                // Bold again where needed, which is why the entry points run this first.
                if (!titlesBold || !IsTitleLabel(t))
                    t.fontStyle = FontStyles.Normal;
            }
        }

        static bool IsTitleLabel(TMP_Text t)
        {
            string n = t.gameObject.name;
            // Any object name containing "Title" counts as a title, for example "VipTitle" or
            // "SubTitle".
            return n == "Title" || n == "VipTitle" || n.Contains("Title");
        }

        /// <summary>Profile-family close: icon-only button pinned to the top-right corner (same on every screen).</summary>
        public static void StyleClose(Transform close, bool desktop = false)
        {
            if (close == null)
                return;

            float size = desktop ? CloseSize : MobileCloseSize;
            if (close is RectTransform rt)
            {
                // Top-right anchor and pivot make anchoredPosition an inset from that corner:
                // (-12, -12) on desktop, (-32, -52) on mobile.
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                rt.anchoredPosition = desktop
                    ? new Vector2(-CloseInset, -CloseInset)
                    : new Vector2(-MobileCloseRight, -MobileCloseTop);
                rt.sizeDelta = new Vector2(size, size);
            }

            // Text children are hidden so only the icon shows.
            foreach (var tmp in close.GetComponentsInChildren<TMP_Text>(true))
                tmp.gameObject.SetActive(false);

            // Behaviours are matched by type name, so one called ButtonFX is disabled without a
            // compile-time reference to its type.
            foreach (var mb in close.GetComponents<MonoBehaviour>())
            {
                if (mb != null && mb.GetType().Name == "ButtonFX")
                    mb.enabled = false;
            }

            // An Image is added when missing, so the close always has a graphic to receive clicks.
            if (!close.TryGetComponent(out Image closeImg))
                closeImg = close.gameObject.AddComponent<Image>();

            // Keeps the existing sprite when no close sprite is set.
            closeImg.sprite = CloseSprite ?? closeImg.sprite;
            closeImg.type = Image.Type.Simple;
            closeImg.preserveAspect = true;
            closeImg.color = new Color(1f, 1f, 1f, CloseIconAlpha);
            closeImg.raycastTarget = true;

            // With transition None and every state colour white, pressing or hovering does not
            // tint the icon.
            if (close.TryGetComponent(out Button closeBtn))
            {
                closeBtn.transition = Selectable.Transition.None;
                closeBtn.targetGraphic = closeImg;
                var cb = closeBtn.colors;
                cb.normalColor = cb.highlightedColor = cb.pressedColor = cb.selectedColor = Color.white;
                closeBtn.colors = cb;
            }

            // As last sibling it renders above its siblings and receives clicks first.
            close.SetAsLastSibling();
        }

        /// <summary>Dashboard inset close, but reparented into the scaled mobile header.</summary>
        public static Button EnsureMobileClose(Transform layoutRoot, Transform searchRoot, Transform header, Action onClose)
        {
            // Returns null when no object named Close is found or when it has no Button, so
            // callers must handle a missing close.
            Transform close = FindMobileClose(layoutRoot, searchRoot);
            if (close == null)
                return null;

            // With a null header the close goes under layoutRoot; SetParent with false keeps local
            // values, which StyleClose then overwrites.
            Transform parent = header ?? layoutRoot;
            if (parent != null && close.parent != parent)
                close.SetParent(parent, false);

            close.gameObject.SetActive(true);
            StyleClose(close, false);

            if (!close.TryGetComponent(out Button closeBtn))
                return null;

            // RemoveAllListeners drops listeners added from code earlier, so calling this again
            // replaces the handler instead of stacking it; a null onClose leaves no code-added
            // handler.
            closeBtn.onClick.RemoveAllListeners();
            if (onClose != null)
                closeBtn.onClick.AddListener(() => onClose());
            return closeBtn;
        }

        /// <summary>
        /// layoutRoot is searched first; searchRoot is only tried when layoutRoot has no object
        /// named Close. Both searches include inactive objects.
        /// </summary>
        static Transform FindMobileClose(Transform layoutRoot, Transform searchRoot)
        {
            if (layoutRoot != null)
            {
                var t = FindDeepIncludeInactive(layoutRoot, "Close");
                if (t != null)
                    return t;
            }
            if (searchRoot != null)
                return FindDeepIncludeInactive(searchRoot, "Close");
            return null;
        }

        /// <summary>CreditsScreen top title row (mobile measured from reference top; rect in scaled canvas).</summary>
        public static void StyleScreenTitle(TMP_Text title, bool desktop)
        {
            // The null-conditional keeps a null title from throwing; the inner overload skips each
            // null part separately.
            StyleProfileFamilyTitleRow(title?.transform as RectTransform, title, desktop, false);
        }

        /// <summary>Title row: anchors top-center so band/icons align by scaled height (VIP portrait).</summary>
        static void StyleProfileFamilyTitleRow(RectTransform titleRt, TMP_Text title, bool desktop, bool vipPortraitRef = false)
        {
            if (title != null)
            {
                title.enableAutoSizing = false;
                // Auto sizing is turned off so the fixed size sticks. On the VIP portrait canvas
                // the 28 mobile size goes through VipCanvasFont, e.g. 28 × 1.6875 = 47.25 on 1080
                // × 1920.
                title.fontSize = desktop ? TitleSizeDesktop : (vipPortraitRef ? VipCanvasFont(MobileCreditsTitleSize) : MobileCreditsTitleSize);
                title.fontStyle = FontStyles.Bold;
                title.alignment = TextAlignmentOptions.Center;
                title.color = Color.white;
                title.gameObject.SetActive(true);
            }

            if (titleRt != null)
            {
                // Top-centre anchor with a centre pivot puts the title's middle 38 below the top
                // on desktop, 108 on Credits mobile, or 182.25 on the VIP portrait canvas.
                titleRt.anchorMin = titleRt.anchorMax = new Vector2(0.5f, 1f);
                titleRt.pivot = new Vector2(0.5f, 0.5f);
                titleRt.anchoredPosition = desktop
                    ? new Vector2(0f, -38f)
                    : new Vector2(0f, -MobileYForPortraitRef(MobileCreditsHeaderCenterY, vipPortraitRef));
                // Desktop keeps the title's existing size; mobile forces 800 × 60, scaled through
                // VipCanvasSize on the portrait canvas.
                if (!desktop)
                    titleRt.sizeDelta = vipPortraitRef
                        ? new Vector2(VipCanvasSize(800f), VipCanvasSize(60f))
                        : new Vector2(800f, 60f);
            }
        }

        static void StyleProfileFamilyTitleRow(Transform layoutRoot, bool desktop, bool vipPortraitRef = false)
        {
            // Looks up the first object named Title; a missing one leaves both arguments null and
            // nothing is styled.
            var titleT = FindDeep(layoutRoot, "Title");
            StyleProfileFamilyTitleRow(titleT as RectTransform, titleT?.GetComponent<TMP_Text>(), desktop, vipPortraitRef);
        }

        /// <summary>Center Y of coin/balance row below <paramref name="titleRt"/>.</summary>
        static float ProfileFamilyIconRowCenterY(RectTransform titleRt, bool desktop, float iconSize)
        {
            // Mobile uses the fixed header formula; desktop stacks the row under the measured
            // title bottom. Example: title at -38, 60 tall, centre pivot gives a bottom of 68, so
            // an 88 icon is centred at 68 + 30 + 44 = 142.
            if (!desktop)
                return MobileCreditsBalanceRowCenterY(titleRt, iconSize);
            return TitleBottomFromTop(titleRt, true) + GapBelowTitleDesktop + iconSize * 0.5f;
        }

        /// <summary>VIP: center of the header badge row below the visible title height.</summary>
        static float VipHeaderBadgeRowCenterY(RectTransform titleRt, float badgeSize, bool vipPortraitRef)
        {
            // Same shape as MobileCreditsBalanceRowCenterY, but the header centre and gap are
            // scaled for the portrait canvas, and the 28 nudge applies only on the unscaled
            // canvas.
            float titleHalf = titleRt != null && titleRt.rect.height > 1f
                ? titleRt.rect.height * 0.5f
                : 44f * 0.35f;
            float titleToBadgeGap = MobileYForPortraitRef(MobileVipTopGap, vipPortraitRef);
            float nudge = vipPortraitRef ? 0f : 28f;
            // Example at scale 1.6875 with a 101.25-tall title and a 227.8125 badge: 182.25 +
            // 50.625 + 33.75 + 113.906 ≈ 380.5 units down.
            return MobileYForPortraitRef(MobileCreditsHeaderCenterY, vipPortraitRef)
                + titleHalf
                + titleToBadgeGap
                + badgeSize * 0.5f
                - nudge;
        }

        static void StyleVipSubscriptionHeader(Transform layoutRoot, bool desktop, bool vipPortraitRef = false)
        {
            // The title is styled first because the badge row is measured from the title rect's
            // size.
            StyleProfileFamilyTitleRow(layoutRoot, desktop, vipPortraitRef);

            var badgeT = FindDeep(layoutRoot, "Badge");
            if (!(badgeT is RectTransform badgeRt))
                return;

            // Desktop uses a fixed 180 badge; mobile scales 135 through VipCanvasSize.
            float badgeSize = desktop ? 180f : VipCanvasSize(VipSubscriptionHeaderBadgeSize);
            var titleRt = FindDeep(layoutRoot, "Title") as RectTransform;
            float barY = desktop
                ? ProfileFamilyIconRowCenterY(titleRt, true, badgeSize)
                : VipHeaderBadgeRowCenterY(titleRt, badgeSize, vipPortraitRef);

            badgeRt.anchorMin = badgeRt.anchorMax = new Vector2(0.5f, 1f);
            badgeRt.sizeDelta = new Vector2(badgeSize, badgeSize);
            badgeRt.pivot = new Vector2(0.5f, 0.5f);
            badgeRt.anchoredPosition = new Vector2(0f, -barY);

            if (badgeT.TryGetComponent(out Image badgeImg) && VipBadgeSprite != null)
            {
                badgeImg.sprite = VipBadgeSprite;
                badgeImg.preserveAspect = true;
            }

            badgeT.gameObject.SetActive(true);
            // Moving the title and then the badge to the end draws the badge above the title, and
            // both above the band and background.
            var titleT = FindDeep(layoutRoot, "Title");
            if (titleT != null)
                titleT.SetAsLastSibling();
            badgeT.SetAsLastSibling();
        }

        /// <summary>Profile VIP root: move Frame/Title/Badge/Close onto the layout root and hide the duplicate header.</summary>
        static void NormalizeVipHeader(Transform layoutRoot, bool desktop)
        {
            if (layoutRoot == null)
                return;

            // Desktop looks for DHeader, mobile for Header; either may be missing, in which case
            // only the root-level search below applies.
            var header = FindDeep(layoutRoot, desktop ? "DHeader" : "Header");
            foreach (var name in new[] { "Frame", "Title", "Badge", "Close" })
            {
                // Prefers a match inside the header and falls back to the first match anywhere
                // under layoutRoot; objects already directly under layoutRoot are left where they
                // are.
                var t = (header != null ? FindDeep(header, name) : null) ?? FindDeep(layoutRoot, name);
                if (t == null || t.parent == layoutRoot)
                    continue;
                t.SetParent(layoutRoot, false);
            }

            // The header is hidden only after its pieces are moved out, so they stay visible, and
            // FindHeaderBand later finds Frame as a direct child of layoutRoot.
            if (header != null)
                header.gameObject.SetActive(false);

            HideDuplicateVipCloseButtons(layoutRoot);
            HideVipSafeAreaBackOverlay(layoutRoot);
        }

        static void HideVipSafeAreaBackOverlay(Transform layoutRoot)
        {
            // Stops at the first behaviour whose type is named SafeArea and hides its whole
            // GameObject, including everything under it.
            foreach (var mb in layoutRoot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb != null && mb.GetType().Name == "SafeArea")
                {
                    mb.gameObject.SetActive(false);
                    break;
                }
            }
        }

        /// <summary>
        /// Bottom edge of the header: badge centre plus half the badge plus a 24 gap, which is 40.5
        /// on the portrait canvas. LayoutMobileVipContent uses it as the content's top inset.
        /// </summary>
        static float VipMobileHeaderBottom(Transform layoutRoot, bool vipPortraitRef)
        {
            var titleRt = FindDeep(layoutRoot, "Title") as RectTransform;
            float size = VipCanvasSize(VipSubscriptionHeaderBadgeSize);
            float barY = VipHeaderBadgeRowCenterY(titleRt, size, vipPortraitRef);
            return barY + size * 0.5f + MobileYForPortraitRef(24f, vipPortraitRef);
        }

        static void LayoutMobileVipContent(Transform layoutRoot, bool vipPortraitRef = false)
        {
            var layout = FindDeep(layoutRoot, "Layout") as RectTransform;
            if (layout == null)
                return;

            // Stretch anchors with offsetMax.y = -headerBottom and offsetMin.y = 44 scaled make
            // Layout fill the space between the header and a bottom margin.
            float headerBottom = VipMobileHeaderBottom(layoutRoot, vipPortraitRef);
            layout.localScale = Vector3.one;
            layout.anchorMin = Vector2.zero;
            layout.anchorMax = Vector2.one;
            layout.pivot = new Vector2(0.5f, 0.5f);
            layout.anchoredPosition = Vector2.zero;
            float bottomInset = VipCanvasSize(44f);
            layout.offsetMin = new Vector2(0f, bottomInset);
            layout.offsetMax = new Vector2(0f, -headerBottom);
        }

        static void LayoutMobileVipBackground(Transform layoutRoot)
        {
            // Inside Layout, every RawImage, every object named Character and Layout's own Image
            // are hidden, leaving the root-level Character art as the only background.
            var avatar = FindDeep(layoutRoot, "Avatar");
            if (avatar != null)
                avatar.gameObject.SetActive(false);

            var layout = FindDeep(layoutRoot, "Layout");
            if (layout != null)
            {
                foreach (var ri in layout.GetComponentsInChildren<RawImage>(true))
                    ri.gameObject.SetActive(false);

                foreach (var img in layout.GetComponentsInChildren<Image>(true))
                {
                    if (img.gameObject.name == "Character")
                        img.gameObject.SetActive(false);
                }

                if (layout.TryGetComponent(out Image layoutFrame))
                    layoutFrame.enabled = false;
            }

            // -1 when there is no Layout, which skips the reorder below.
            int layoutSibling = layout != null ? layout.GetSiblingIndex() : -1;
            foreach (var raw in layoutRoot.GetComponentsInChildren<RawImage>(true))
            {
                // Only RawImages named Character that are direct children of layoutRoot are used
                // as the background art.
                if (raw.transform.parent != layoutRoot || raw.gameObject.name != "Character")
                    continue;

                raw.gameObject.SetActive(true);
                if (raw.transform is not RectTransform artRt)
                    continue;

                // Height follows the texture's aspect; without a texture a fixed fallback aspect
                // is used. Example: width 1200 × 1.6875 = 2025 with aspect 2 gives 1012.5 tall.
                float aspect = raw.texture != null ? (float)raw.texture.width / raw.texture.height : 1.7768519f;
                float bgWidth = VipCanvasSize(VipSubBgMaxWidthCredits);
                // Bottom-centre anchor and pivot pin the art to the canvas bottom.
                artRt.anchorMin = artRt.anchorMax = new Vector2(0.5f, 0f);
                artRt.pivot = new Vector2(0.5f, 0f);
                artRt.anchoredPosition = Vector2.zero;
                artRt.sizeDelta = new Vector2(bgWidth, bgWidth / aspect);
                raw.raycastTarget = false;
                raw.color = new Color(0.72f, 0.72f, 0.82f, 1f);

                // Placed just before Layout in sibling order so it draws behind the content.
                if (layoutSibling >= 0)
                    raw.transform.SetSiblingIndex(Mathf.Max(0, layoutSibling - 1));
            }
        }

        /// <summary>
        /// Matched by text content rather than name, returning the first hit, inactive labels
        /// included; null when no label contains that phrase.
        /// </summary>
        static TMP_Text FindPremiumSubtitle(Transform layout)
        {
            foreach (var t in layout.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t.text.Contains("Premium access"))
                    return t;
            }
            return null;
        }

        static void StyleVipTmp(TMP_Text text, float creditsFont, bool bold = false, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            if (text == null)
                return;
            text.enableAutoSizing = false;
            text.fontSize = VipCanvasFont(creditsFont);
            text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
            text.alignment = align;
        }

        /// <summary>
        /// The cursor is the distance down from Layout's top. The row's centre goes half a row
        /// below the cursor, then the cursor moves past the row. Example at scale 1: cursor 48, row
        /// 44 gives centre -70 and cursor 92. A null rect leaves the cursor unchanged.
        /// </summary>
        static void PlaceVipLayoutTopRow(RectTransform rt, ref float cursorY, float creditsRowH)
        {
            if (rt == null)
                return;
            float rowH = VipCanvasSize(creditsRowH);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, -(cursorY + rowH * 0.5f));
            cursorY += rowH;
        }

        static void EnsureVipBenefitRows(Transform detail)
        {
            // Only direct children whose names start with "Element" count as rows.
            var elements = new List<Transform>();
            foreach (Transform child in detail)
            {
                if (child.name.StartsWith("Element"))
                    elements.Add(child);
            }

            // Clones the last row until there is one per benefit line; with no rows at all nothing
            // is cloned and no text is set. Example: 2 rows become 5, with clones named Element
            // (2), Element (3) and Element (4).
            while (elements.Count < VipBenefitLines.Length && elements.Count > 0)
            {
                var clone = UnityEngine.Object.Instantiate(elements[elements.Count - 1].gameObject, detail);
                clone.name = $"Element ({elements.Count})";
                clone.transform.SetAsLastSibling();
                elements.Add(clone.transform);
            }

            // Spacing uses the same scaled gap that StyleVipSubscriptionContent adds per row when
            // sizing the detail block.
            if (detail.TryGetComponent(out VerticalLayoutGroup vlg))
            {
                vlg.childAlignment = TextAnchor.UpperCenter;
                vlg.spacing = VipCanvasSize(VipSubBenefitGapCredits);
                vlg.padding = new RectOffset(
                    Mathf.RoundToInt(VipCanvasSize(24f)),
                    0,
                    Mathf.RoundToInt(VipCanvasSize(8f)),
                    0);
            }

            // Rows beyond the number of benefit lines are left untouched.
            for (int i = 0; i < elements.Count && i < VipBenefitLines.Length; i++)
            {
                if (elements[i] is RectTransform el)
                    el.sizeDelta = new Vector2(el.sizeDelta.x, VipCanvasSize(VipSubBenefitRowCredits));

                var tmp = elements[i].GetComponentInChildren<TMP_Text>(true);
                if (tmp != null)
                {
                    tmp.text = VipBenefitLines[i];
                    StyleVipTmp(tmp, VipSubBenefitCredits, false, TextAlignmentOptions.Left);
                }
            }
        }

        /// <summary>
        /// Mobile VIP Subscription — CreditsScreen-sized text for rects/spacing;
        /// TMP sizes scaled separately (<see cref="VipCanvasFont"/>) for the 2160-tall canvas.
        /// </summary>
        static void StyleVipSubscriptionContent(Transform layoutRoot)
        {
            var layout = FindDeep(layoutRoot, "Layout");
            if (layout == null)
                return;

            // These three objects are hidden when present; missing ones are skipped.
            foreach (var n in new[] { "Early User Price", "MoneyUsedToBe", "Restore" })
            {
                var t = FindDeep(layout, n);
                if (t != null)
                    t.gameObject.SetActive(false);
            }

            // cur walks downward from Layout's top in VIP canvas units. Every step is a Credits
            // value times the same scale, so the final card height is scaled consistently too.
            float cardW = VipCanvasSize(VipSubCardWidthCredits);
            float cardTop = VipCanvasSize(VipSubCardTopCredits);
            float cur = cardTop;
            var cardT = FindDeep(layout, "Image");
            // The card is top-anchored at the start of the walk and made first sibling so it draws
            // behind the texts and buttons; its height is set at the end once the walk is done.
            if (cardT is RectTransform cardRt)
            {
                cardRt.anchorMin = cardRt.anchorMax = new Vector2(0.5f, 1f);
                cardRt.pivot = new Vector2(0.5f, 1f);
                cardRt.anchoredPosition = new Vector2(0f, -cur);
                cardRt.SetAsFirstSibling();
                StyleVipSubscriptionCardFrame(cardT);
            }

            float pad = VipCanvasSize(VipSubCardPadCredits);
            cur = cur + pad;

            var titleTmp = FindDeep(layout, "Vip")?.GetComponent<TMP_Text>();
            StyleVipTmp(titleTmp, VipSubHeadingCredits, true);
            PlaceVipLayoutTopRow(titleTmp?.transform as RectTransform, ref cur, 44f);
            cur += VipCanvasSize(8f);

            var subTmp = FindPremiumSubtitle(layout);
            StyleVipTmp(subTmp, VipSubPremiumCredits);
            PlaceVipLayoutTopRow(subTmp?.transform as RectTransform, ref cur, 28f);
            cur += VipCanvasSize(12f);

            var priceTmp = FindDeep(layout, "Price")?.GetComponent<TMP_Text>();
            StyleVipTmp(priceTmp, VipSubPriceCredits, true);
            PlaceVipLayoutTopRow(priceTmp?.transform as RectTransform, ref cur, 52f);
            cur += VipCanvasSize(4f);

            var monthTmp = FindDeep(layout, "Month")?.GetComponent<TMP_Text>();
            StyleVipTmp(monthTmp, VipSubMonthCredits);
            // Any month text not already starting with "/" is replaced.
            if (monthTmp != null && !monthTmp.text.StartsWith("/"))
                monthTmp.text = "/ Month";
            PlaceVipLayoutTopRow(monthTmp?.transform as RectTransform, ref cur, 22f);
            cur += VipCanvasSize(16f);

            var detailT = FindDeep(layout, "Detail");
            if (detailT is RectTransform detailRt)
            {
                EnsureVipBenefitRows(detailT);
                // Five lines × (36 + 10) = 230 units before scaling.
                float detailH = VipBenefitLines.Length * VipCanvasSize(VipSubBenefitRowCredits + VipSubBenefitGapCredits);
                detailRt.anchorMin = detailRt.anchorMax = new Vector2(0.5f, 1f);
                detailRt.pivot = new Vector2(0.5f, 1f);
                detailRt.sizeDelta = new Vector2(cardW - VipCanvasSize(ProfileVipBtnH), detailH);
                detailRt.anchoredPosition = new Vector2(0f, -cur);
                // Example at scale 1: 20 top, +28 pad, title 44, +8, subtitle 28, +12, price 52,
                // +4, month 22, +16 reaches 234; the detail block adds 230 + 56 + 32, giving 552.
                cur += detailH + VipCanvasSize(VipSubBtnGapCredits) + VipCanvasSize(VipSubBtnExtraGapCredits);
            }

            float btnH = VipCanvasSize(ProfileMiniBtnH);
            // Every button named SubscribeButton or Subscribe is stacked in turn below the detail,
            // each 78 tall (scaled) with a scaled 44 gap after it.
            foreach (var btn in layout.GetComponentsInChildren<Button>(true))
            {
                if (btn.gameObject.name != "SubscribeButton" && btn.gameObject.name != "Subscribe")
                    continue;

                var lbl = btn.GetComponentInChildren<TMP_Text>(true);
                if (lbl != null)
                {
                    lbl.enableAutoSizing = false;
                    lbl.fontSize = VipCanvasFont(ProfileVipBtnFont);
                    lbl.fontStyle = FontStyles.Bold;
                }

                if (btn.transform is RectTransform rt)
                {
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = new Vector2(
                        VipCanvasSize(ProfileMiniBtnW),
                        btnH);
                    rt.anchoredPosition = new Vector2(0f, -(cur + btnH * 0.5f));
                }

                StyleVipSubscribeCta(btn);
                cur += btnH + VipCanvasSize(44f);
            }

            // Card height is the walk length from its top edge: at scale 1, one button gives 552 +
            // 78 + 44 − 20 = 654.
            if (cardT is RectTransform cardSizeRt)
                cardSizeRt.sizeDelta = new Vector2(cardW, cur - cardTop);
        }

        /// <summary>Mobile VIP subscription card: sliced glass frame.</summary>
        static void StyleVipSubscriptionCardFrame(Transform cardImg)
        {
            if (cardImg == null)
                return;
            // Without an Image on the card nothing is restyled.
            if (!cardImg.TryGetComponent(out Image img))
                return;

            img.enabled = true;
            img.raycastTarget = false;
            img.color = Color.white;
            if (GlassCardFrameSprite != null)
            {
                img.sprite = GlassCardFrameSprite;
                img.type = Image.Type.Sliced;
                img.preserveAspect = false;
                // A multiplier of 2 draws the slice borders at half the size a multiplier of 1
                // would.
                img.pixelsPerUnitMultiplier = 2f;
            }
        }

        static void HideDuplicateVipCloseButtons(Transform layoutRoot)
        {
            // Every button whose name starts with BTN_Back is hidden, inactive ones included.
            foreach (var btn in layoutRoot.GetComponentsInChildren<Button>(true))
            {
                string name = btn.gameObject.name;
                if (name.StartsWith("BTN_Back") || name == "BTN_Back")
                    btn.gameObject.SetActive(false);
            }
        }

        public static void StyleCreditsBalance(TMP_Text text, bool desktop)
        {
            if (text == null)
                return;
            // Mobile uses the 32 balance size rather than CreditsBalanceMobile.
            text.fontSize = desktop ? CreditsBalanceDesktop : MobileBalanceFontSize;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.Center;
        }

        public static void StyleProductButtons(Transform root, bool desktop)
        {
            float cta = desktop ? CtaFontDesktop : CtaFontMobile;
            var vipBar = FindDeep(root, "VipBar");
            // Skips the close, anything under VipBar (styled by StyleVipProfileCard) and pack CTAs
            // (styled by StyleCreditsPackCtaButtons), so running this last does not undo those
            // sizes. IsChildOf is also true for VipBar itself.
            foreach (var btn in root.GetComponentsInChildren<Button>(true))
            {
                if (btn.gameObject.name == "Close")
                    continue;
                if (vipBar != null && btn.transform.IsChildOf(vipBar))
                    continue;
                if (IsPackCta(btn.gameObject.name))
                    continue;

                var label = btn.GetComponentInChildren<TMP_Text>(true);
                if (label == null)
                    continue;
                label.fontSize = cta;
                label.fontStyle = FontStyles.Bold;
            }
        }

        /// <summary>
        /// Credits Screen profile-family: pack/earn CTAs get a fixed size and font per platform
        /// (earn card wider than the packs).
        /// </summary>
        static void StyleCreditsPackCtaButtons(Transform layoutRoot, bool desktop)
        {
            // Mobile packs get 250 × 78 with font 26 and the earn button 320 wide; desktop packs
            // get 200 × 58 with font 20 and the earn button 260 wide.
            float w = desktop ? ProfileMiniBtnDesktopW : ProfileMiniBtnW;
            float earnW = desktop ? CreditsEarnCtaWDesktop : CreditsEarnCtaWMobile;
            float h = desktop ? ProfileMiniBtnDesktopH : ProfileMiniBtnH;
            float fs = desktop ? CreditsPackCtaFontDesktop : CreditsPackCtaFontMobile;

            string[] rowRoots =
            {
                "EarnCard",
                "MobilePack0", "MobilePack1", "MobilePack2",
                "DesktopPack0", "DesktopPack1", "DesktopPack2",
            };

            foreach (var rowName in rowRoots)
            {
                var row = FindDeep(layoutRoot, rowName);
                if (row == null)
                    continue;

                // EarnCard gets the wider width; every pack row uses the standard one.
                float rowW = rowName == "EarnCard" ? earnW : w;
                foreach (var btn in row.GetComponentsInChildren<Button>(true))
                {
                    // Only buttons named PriceBtn or Btn inside these rows are resized.
                    if (!IsPackCta(btn.gameObject.name))
                        continue;

                    if (btn.transform is RectTransform rt)
                        rt.sizeDelta = new Vector2(rowW, h);

                    var lbl = btn.GetComponentInChildren<TMP_Text>(true);
                    if (lbl != null)
                    {
                        lbl.enableAutoSizing = false;
                        lbl.fontSize = fs;
                        lbl.fontStyle = FontStyles.Bold;
                    }
                }
            }
        }

        static bool IsPackCta(string name) => name == "PriceBtn" || name == "Btn";

        public static void StyleCreditPacks(Transform root, bool desktop)
        {
            float labelSize = desktop ? PackCreditsDesktop : PackCreditsMobile;

            // Each IAPProductUI styles itself through ApplyProfileStyle; the loop below then
            // resizes only labels whose text is exactly "Earn Credits".
            foreach (var view in root.GetComponentsInChildren<IAPProductUI>(true))
                view.ApplyProfileStyle(desktop);

            foreach (var tmp in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp.text == "Earn Credits")
                {
                    tmp.fontSize = labelSize;
                    tmp.fontStyle = FontStyles.Bold;
                }
            }
        }

        /// <summary>CreditsScreen: centered title, coin and balance row under it.</summary>
        public static void StyleCreditsHeader(Transform layoutRoot, bool desktop)
        {
            StyleProfileFamilyTitleRow(layoutRoot, desktop);
            var titleRt = FindDeep(layoutRoot, "Title") as RectTransform;

            float coinSize = desktop ? MobileCoinSize : MobileCoinSize;
            float barY = ProfileFamilyIconRowCenterY(titleRt, desktop, coinSize);
            // Mobile hands positioning to StyleMobileCreditsBalancePair, which centres coin and
            // text together using the measured text width.
            if (!desktop)
            {
                StyleMobileCreditsBalancePair(layoutRoot, barY, coinSize);
                return;
            }

            // Desktop places every CoinOrb and every Balance label at fixed offsets around the
            // centre line, so the pair does not recentre as the text changes. The coin spans -156
            // to -68 and the text starts at -58, a 10-unit gap.
            foreach (var rt in layoutRoot.GetComponentsInChildren<RectTransform>(true))
            {
                if (rt.name != "CoinOrb")
                    continue;
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(coinSize, coinSize);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(-112f, -barY);
            }

            foreach (var tmp in layoutRoot.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp.gameObject.name != "Balance")
                    continue;
                StyleCreditsBalance(tmp, true);
                tmp.alignment = TextAlignmentOptions.MidlineLeft;
                if (tmp.transform is RectTransform rtT)
                {
                    rtT.anchorMin = rtT.anchorMax = new Vector2(0.5f, 1f);
                    rtT.pivot = new Vector2(0f, 0.5f);
                    rtT.anchoredPosition = new Vector2(-58f, -barY);
                }
            }
        }

        /// <summary>
        /// Mobile Credits balance: TotalCredits + coin share one centered row.
        /// </summary>
        public static void RefreshMobileCreditsBalanceRow(Transform layoutRoot)
        {
            // Because the row's positions depend on the balance text's measured width, running
            // this again after the text changes re-centres the pair.
            if (layoutRoot == null)
                return;
            var titleRt = FindDeep(layoutRoot, "Title") as RectTransform;
            float coinSize = MobileCoinSize;
            StyleMobileCreditsBalancePair(layoutRoot, MobileCreditsBalanceRowCenterY(titleRt, coinSize), coinSize);
        }

        static void StyleMobileCreditsBalancePair(Transform layoutRoot, float rowCenterY, float coinSize)
        {
            RectTransform coinRt = null;
            TMP_Text balance = null;
            // Only the first CoinOrb and first Balance found are used; if either is missing
            // nothing moves.
            foreach (var rt in layoutRoot.GetComponentsInChildren<RectTransform>(true))
            {
                if (rt.name == "CoinOrb")
                {
                    coinRt = rt;
                    break;
                }
            }
            foreach (var tmp in layoutRoot.GetComponentsInChildren<TMP_Text>(true))
            {
                if (tmp.gameObject.name == "Balance")
                {
                    balance = tmp;
                    break;
                }
            }
            if (coinRt == null || balance == null)
                return;

            StyleCreditsBalance(balance, false);
            balance.alignment = TextAlignmentOptions.MidlineLeft;
            // Forcing a mesh update makes preferredWidth reflect the current text before it is
            // measured.
            balance.ForceMeshUpdate(true, false);
            float textW = balance.preferredWidth;
            // Example: coin 88, gap 6, text 100 wide gives pairW 194; the coin centre lands at -97
            // + 44 − 11 = -64 and the text centre at -97 + 88 + 6 + 50 − 11 = 36.
            float pairW = coinSize + MobileCoinTextGap + textW;

            coinRt.anchorMin = coinRt.anchorMax = new Vector2(0.5f, 1f);
            coinRt.sizeDelta = new Vector2(coinSize, coinSize);
            coinRt.pivot = new Vector2(0.5f, 0.5f);
            coinRt.anchoredPosition = new Vector2(-pairW * 0.5f + coinSize * 0.5f + MobileBalanceLeftOffset, -rowCenterY);

            if (balance.transform is RectTransform balanceRt)
            {
                balanceRt.anchorMin = balanceRt.anchorMax = new Vector2(0.5f, 1f);
                balanceRt.pivot = new Vector2(0.5f, 0.5f);
                // Width is the text width plus 8; an existing height above 1 is kept, otherwise
                // 56.
                balanceRt.sizeDelta = new Vector2(textW + 8f, balanceRt.sizeDelta.y > 1f ? balanceRt.sizeDelta.y : 56f);
                balanceRt.anchoredPosition = new Vector2(
                    -pairW * 0.5f + coinSize + MobileCoinTextGap + textW * 0.5f + MobileBalanceLeftOffset,
                    -rowCenterY);
            }
        }

        /// <summary>Mobile close pinned top-right, centered on the title row.</summary>
        static void StyleMobileCreditsClose(Transform layoutRoot, Transform searchRoot, bool vipPortraitRef = false)
        {
            var close = FindMobileClose(layoutRoot, searchRoot);
            if (!(close is RectTransform rt))
                return;

            // Scale is 1 on the Credits canvas and the screen-derived VIP factor on the portrait
            // canvas, so the button looks the same size on both.
            float scale = vipPortraitRef ? VipMatchCreditsCanvasScale() : 1f;
            float size = MobileCloseSize * scale;
            float right = MobileCloseRight * scale;
            // Top edge sits half the button above the title centre, so the button is centred on
            // the title row. Example: 108 − 24 = 84 on Credits; at scale 1.6875, 182.25 − 40.5 =
            // 141.75 with an 81 button.
            float top = MobileYForPortraitRef(MobileCreditsHeaderCenterY, vipPortraitRef) - size * 0.5f;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-right, -top);
            rt.sizeDelta = new Vector2(size, size);
            close.SetAsLastSibling();
        }

        /// <summary>
        /// Header bands live in layout root and must sit directly above the background
        /// images (BG/Base/DBase/BgGradient) in sibling order.
        /// </summary>
        static void PlaceHeaderBandAboveBackground(Transform layoutRoot, Transform band)
        {
            if (band == null)
                return;
            band.gameObject.SetActive(true);

            // Only background objects that share the band's parent count; the band goes right
            // after the highest of them. With none found the index stays -1 and the band becomes
            // the first sibling.
            int bgIdx = -1;
            foreach (var bgName in new[] { "BG", "Base", "DBase", "BgGradient" })
            {
                var bg = FindDeep(layoutRoot, bgName);
                if (bg != null && bg.parent == band.parent)
                    bgIdx = Mathf.Max(bgIdx, bg.GetSiblingIndex());
            }

            band.SetSiblingIndex(bgIdx + 1);
        }

        /// <summary>Top header band for mobile / desktop.</summary>
        public static void StyleCreditsBanner(Transform layoutRoot, bool desktop, bool vipPortraitRef = false)
        {
            var band = FindHeaderBand(layoutRoot);
            if (!(band is RectTransform rt))
                return;

            if (band.TryGetComponent(out Image img))
            {
                // A null sprite for the platform keeps the Image's current sprite.
                var s = desktop ? DesktopBandSprite : MobileBandSprite;
                if (s != null)
                    img.sprite = s;
                img.preserveAspect = false;
                img.type = Image.Type.Simple;
                img.raycastTarget = false;
                img.color = Color.white;
                img.enabled = true;
            }

            rt.pivot = new Vector2(0.5f, 1f);

            if (desktop)
            {
                // Desktop: band 1950×188 top-center (not stretch-wide).
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(DesktopBandWidth, DesktopBandHeight);
                rt.anchoredPosition = Vector2.zero;
            }
            else
            {
                // Mobile stretches across the full width with height 300 shifted up 80, or 506.25
                // and 135 on the portrait canvas, then reorders it just above the background.
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.sizeDelta = new Vector2(0f, MobileYForPortraitRef(MobileBandHeight, vipPortraitRef));
                rt.anchoredPosition = new Vector2(0f, MobileYForPortraitRef(MobileBannerUpOffset, vipPortraitRef));
                PlaceHeaderBandAboveBackground(layoutRoot, rt);
            }

            // BG is preferred over DBase, then Base; the found Image is handed to
            // ProfileScreenBackground.Apply.
            var bgTransform = FindDeep(layoutRoot, "BG")
                           ?? FindDeep(layoutRoot, "DBase")
                           ?? FindDeep(layoutRoot, "Base");
            if (bgTransform != null && bgTransform.TryGetComponent(out Image bgImg))
                ProfileScreenBackground.Apply(bgImg);
        }

        /// <summary>VIP card: sizes in CreditsScreen units.</summary>
        public static void StyleVipProfileCard(Transform cardRoot, bool subscriptionScreen = false, float cardWidth = VipCardWidth)
        {
            if (cardRoot == null)
                return;

            if (cardRoot is RectTransform rt)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(cardWidth, VipCardHeight);
            }

            if (cardRoot.TryGetComponent(out Image img) && VipCardSprite != null)
            {
                img.sprite = VipCardSprite;
                img.type = Image.Type.Sliced;
                img.raycastTarget = false;
            }

            // VipBadge is preferred and Badge is the fallback.
            StyleVipCardBadge(FindDeep(cardRoot, "VipBadge") ?? FindDeep(cardRoot, "Badge"));

            // Texts are placed relative to the card centre: the left edge sits 40 in from the
            // card's left side and the width runs to the action column. Example with 640: x =
            // -280, width 349.
            float vipTextX = -cardWidth * 0.5f + VipTextPadLeft;
            float vipTextMaxW = VipCreditsTextMaxWidth(cardWidth);
            StyleVipCardWrappedText(FindDeep(cardRoot, "VipTitle")?.GetComponent<TMP_Text>(), 34f, vipTextMaxW, vipTextX, 48f, 40f);
            StyleVipCardWrappedText(FindDeep(cardRoot, "VipFeatures")?.GetComponent<TMP_Text>(), 18f, vipTextMaxW, vipTextX, 6f, 72f);

            var priceTmp = FindDeep(cardRoot, "VipPrice")?.GetComponent<TMP_Text>()
                          ?? FindDeep(cardRoot, "Price")?.GetComponent<TMP_Text>();
            StyleVipCardText(priceTmp, 38f, TextAlignmentOptions.Center,
                VipActionColumnX, 32f);

            foreach (var btn in cardRoot.GetComponentsInChildren<Button>(true))
            {
                string n = btn.gameObject.name;
                if (n != "Subscribe" && n != "SubscribeButton")
                    continue;

                var lbl = btn.GetComponentInChildren<TMP_Text>(true);
                // The subscription screen uses 280 × 80 with font 28; otherwise 220 × 72 with font
                // 26.
                float subW = subscriptionScreen ? VipSubscribeW : ProfileVipBtnW;
                float subH = subscriptionScreen ? VipSubscribeH : ProfileVipBtnH;
                float subFs = subscriptionScreen ? VipSubscribeFont : 26f;
                if (lbl != null)
                {
                    lbl.enableAutoSizing = false;
                    lbl.fontSize = subFs;
                    lbl.fontStyle = FontStyles.Bold;
                    lbl.color = Color.white;
                }

                if (btn.transform is RectTransform btnRt)
                {
                    btnRt.sizeDelta = new Vector2(subW, subH);
                    // Only size and position are set; the button keeps its existing anchors, so
                    // this position is relative to them.
                    btnRt.anchoredPosition = new Vector2(VipActionColumnX, -38f);
                }

                StyleVipSubscribeCta(btn);
            }
        }

        /// <summary>Shared size and font for profile Manage/Subscribe VIP buttons.</summary>
        public static (Vector2 size, float fontSize) ProfileVipCtaMetrics(
            bool manageState,
            bool desktop,
            bool subscriptionScreen = false)
        {
            // Precedence is subscription screen, then desktop, then manage state; the default is
            // the mobile Subscribe size 220 × 72 with font 28.
            if (subscriptionScreen)
                return (new Vector2(VipSubscribeW, VipSubscribeH), VipSubscribeFont);
            if (desktop)
                return (new Vector2(ProfileMiniBtnDesktopW, ProfileMiniBtnDesktopH), CreditsVipFontDesktop);
            if (manageState)
                return (new Vector2(ProfileVipManageBtnW, ProfileVipBtnH), CreditsVipFontManage);
            return (new Vector2(ProfileVipBtnW, ProfileVipBtnH), CreditsVipFontSubscribe);
        }

        public static void StyleVipSubscribeCta(Button btn)
        {
            if (btn == null)
                return;

            // Forces the button clickable and removes colour transitions so states do not tint the
            // sprite.
            btn.interactable = true;
            btn.transition = Selectable.Transition.None;
            var colors = btn.colors;
            colors.normalColor = colors.highlightedColor = colors.pressedColor = colors.selectedColor = Color.white;
            btn.colors = colors;

            foreach (MonoBehaviour mb in btn.GetComponents<MonoBehaviour>())
            {
                if (mb != null && mb.GetType().Name == "ButtonFX")
                    mb.enabled = false;
            }

            // A button with no Image keeps its target graphic, sprite and label colours.
            if (!btn.TryGetComponent(out Image img))
                return;

            if (MainButtonSprite != null)
                img.sprite = MainButtonSprite;
            img.type = Image.Type.Sliced;
            img.color = Color.white;
            btn.targetGraphic = img;

            foreach (var label in btn.GetComponentsInChildren<TMP_Text>(true))
                label.color = Color.white;
        }

        static float VipCreditsTextMaxWidth(float cardWidth = VipCardWidth)
        {
            // Text ends at x 85 from the card centre, less a 16 gap before the action column.
            // Example for 640: 85 − 16 − (−280) = 349; for 680: 369.
            const float textRightEdge = 85f;
            float textLeftEdge = -cardWidth * 0.5f + VipTextPadLeft;
            return textRightEdge - VipTextActionGap - textLeftEdge;
        }

        static void StyleVipCardWrappedText(TMP_Text text, float size, float width, float x, float y, float height)
        {
            if (text == null)
                return;

            text.fontSize = size;
            text.fontStyle = FontStyles.Bold;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;

            if (text.transform is RectTransform rt)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                // Pivot top-left with a centre anchor means x and y place the text block's
                // top-left corner relative to the card centre; overflow lets wrapped lines run
                // below the given height.
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, y);
                rt.sizeDelta = new Vector2(width, height);
            }
        }

        static void StyleVipCardBadge(Transform badge)
        {
            if (!(badge is RectTransform rt))
                return;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(VipBadgeSize, VipBadgeSize);
            // Top pivot with y 64 puts the badge's top 64 above the card's top edge, so 76 of its
            // 140 overlap the card.
            rt.anchoredPosition = new Vector2(0f, 64f);
            if (badge.TryGetComponent(out Image img) && VipBadgeSprite != null)
            {
                img.sprite = VipBadgeSprite;
                img.preserveAspect = true;
            }
        }

        static void StyleVipCardText(TMP_Text text, float size, TextAlignmentOptions align, float x, float y)
        {
            if (text == null)
                return;
            text.fontSize = size;
            text.fontStyle = FontStyles.Bold;
            text.alignment = align;
            if (text.transform is RectTransform rt)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(x, y);
            }
        }

        /// <summary>Bottom edge of the title block measured from container top (reference units).</summary>
        static float TitleBottomFromTop(RectTransform titleRt, bool desktop)
        {
            // Without a title rect, desktop assumes a bottom at 48 and mobile at 76.
            if (titleRt == null)
                return desktop ? 48f : MobileTitleRowY;

            // Uses the rect height, then the sizeDelta height, then 1.35 × the platform title
            // size, e.g. 29.7 on desktop.
            float titleHeight = titleRt.rect.height > 1f ? titleRt.rect.height : titleRt.sizeDelta.y;
            if (titleHeight < 1f)
                titleHeight = (desktop ? TitleSizeDesktop : TitleSizeMobile) * 1.35f;

            // For a top-anchored title the bottom is the downward offset plus the part of the
            // height below the pivot. Example: y -38, height 60, pivot 0.5 gives 38 + 30 = 68.
            if (titleRt.anchorMax.y > 0.99f)
            {
                float bottomFromAnchorTop = -titleRt.anchoredPosition.y + titleHeight * (1f - titleRt.pivot.y);
                return bottomFromAnchorTop;
            }

            if (!desktop)
                return MobileTitleRowY + titleHeight * 0.5f;

            return GapBelowTitleDesktop + titleHeight * 0.5f;
        }

        static Transform FindHeaderBand(Transform layoutRoot)
        {
            // Precedence: any Connector, then a Frame directly under layoutRoot, then a Frame
            // directly inside Header, then inside DHeader; null if none.
            var connector = FindDeep(layoutRoot, "Connector");
            if (connector != null)
                return connector;

            var frame = FindDeep(layoutRoot, "Frame");
            if (frame != null && frame.parent == layoutRoot)
                return frame;

            foreach (var headerName in new[] { "Header", "DHeader" })
            {
                var header = FindDeep(layoutRoot, headerName);
                if (header == null)
                    continue;
                for (int i = 0; i < header.childCount; i++)
                {
                    var child = header.GetChild(i);
                    if (child.name == "Frame")
                        return child;
                }
            }

            return null;
        }

        static void LayoutMobileCreditsContent(Transform layoutRoot, ProfileVipCardHost vipHost)
        {
            // Starts 24 below 220, the bottom edge of the mobile band set by StyleCreditsBanner.
            float cursorY = -220f - MobileContentGap;

            // Each card is centred in a 150 slot; missing cards are skipped without advancing the
            // cursor. With all four present the cursor ends at -244 − 4 × 174 = -940.
            foreach (string packName in new[] { "EarnCard", "MobilePack0", "MobilePack1", "MobilePack2" })
            {
                PlaceTopCenterCard(FindDeep(layoutRoot, packName), ref cursorY, MobilePackHeight, MobileCardWidth);
            }

            var vipBar = FindDeep(layoutRoot, "VipBar");
            // The separate VIP host is hidden on mobile; VipBar takes its place below the packs.
            if (vipHost != null)
                vipHost.gameObject.SetActive(false);

            if (vipBar == null)
                return;

            vipBar.gameObject.SetActive(true);
            if (vipBar is RectTransform rt)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.sizeDelta = new Vector2(MobileCardWidth, VipCardHeight);
                // VipBar has a top pivot, so its top edge sits 20 below the last slot's trailing
                // gap, at -960 when all four cards exist.
                cursorY -= MobileVipTopGap;
                rt.anchoredPosition = new Vector2(0f, cursorY);
                rt.SetAsLastSibling();
            }

            StyleVipProfileCard(vipBar, false, MobileCardWidth);
        }

        static void PlaceTopCenterCard(Transform card, ref float cursorY, float height, float width = 0f)
        {
            // Width 0 keeps the card's current width. Example: cursor -244 and height 150 give a
            // centre of -319 and leave the cursor at -418.
            if (!(card is RectTransform rt))
                return;

            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            if (width > 0f)
            {
                var size = rt.sizeDelta;
                size.x = width;
                rt.sizeDelta = size;
            }

            cursorY -= height * 0.5f;
            rt.anchoredPosition = new Vector2(0f, cursorY);
            cursorY -= height * 0.5f + MobileContentGap;
        }

        /// <summary>
        /// Credit Shop: shared band, profile-family close, title, balance row and pack layout.
        /// </summary>
        public static void ApplyCreditsLayout(Transform layoutRoot, Transform searchRoot, bool desktop, Action onClose,
            ProfileVipCardHost mobileVipCard = null)
        {
            if (layoutRoot == null)
                return;

            // Font goes first because it resets non-title labels to Normal; later steps then set
            // Bold where needed.
            ApplyMediumFont(layoutRoot);
            StyleCreditsBanner(layoutRoot, desktop);

            if (!desktop)
            {
                // EnsureMobileClose positions the close through StyleClose;
                // StyleMobileCreditsClose then overrides that position to centre it on the title
                // row.
                EnsureMobileClose(layoutRoot, searchRoot ?? layoutRoot, FindDeep(layoutRoot, "Header"), onClose);
                StyleMobileCreditsClose(layoutRoot, searchRoot ?? layoutRoot);
            }
            else
            {
                StyleClose(FindDeep(layoutRoot, "Close"), true);
            }

            StyleCreditsHeader(layoutRoot, desktop);
            if (!desktop)
                LayoutMobileCreditsContent(layoutRoot, mobileVipCard);

            // Pack styling follows the mobile layout; StyleProductButtons runs last and skips pack
            // CTAs and VipBar, so their earlier sizes survive.
            StyleCreditPacks(layoutRoot, desktop);
            StyleCreditsPackCtaButtons(layoutRoot, desktop);
            StyleProductButtons(layoutRoot, desktop);
        }

        /// <summary>
        /// Credit Subscription: shared band/close/title; on mobile the layout uses the taller
        /// VIP portrait reference (see <see cref="ApplyProfileFamilyCanvasScaler"/>).
        /// </summary>
        public static void ApplyVipLayout(Transform layoutRoot, Transform searchRoot, bool desktop, Action onClose)
        {
            if (layoutRoot == null)
                return;

            ApplyMediumFont(layoutRoot);
            // The header is normalized before the banner, so FindHeaderBand sees Frame as a direct
            // child of layoutRoot.
            NormalizeVipHeader(layoutRoot, desktop);
            StyleCreditsBanner(layoutRoot, desktop, vipPortraitRef: !desktop);

            if (!desktop)
            {
                // The close goes directly under layoutRoot, since the header has been hidden.
                EnsureMobileClose(layoutRoot, searchRoot ?? layoutRoot, layoutRoot, onClose);
            }
            else
            {
                StyleClose(FindDeep(layoutRoot, "Close"), true);
            }

            StyleVipSubscriptionHeader(layoutRoot, desktop, vipPortraitRef: !desktop);
            if (!desktop)
            {
                // Background first, then the Layout rect is fitted below the header, then its
                // contents are walked top-down; the close is restyled last for the portrait scale.
                LayoutMobileVipBackground(layoutRoot);
                LayoutMobileVipContent(layoutRoot, vipPortraitRef: true);
                StyleVipSubscriptionContent(layoutRoot);
                StyleMobileCreditsClose(layoutRoot, searchRoot ?? layoutRoot, vipPortraitRef: true);
            }
        }

        public static Transform FindDeep(Transform root, string name)
        {
            // Depth-first: checks root itself first and returns the first match. Inactive children
            // are searched too, because GetChild ignores active state. A null root gives null.
            if (root == null)
                return null;
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var t = FindDeep(root.GetChild(i), name);
                if (t != null)
                    return t;
            }
            return null;
        }

        public static Transform FindDeepIncludeInactive(Transform root, string name)
        {
            if (root == null)
                return null;
            // Scans root and every descendant, active or not, and returns the first Transform with
            // exactly that name.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// Its length sets how many Element rows EnsureVipBenefitRows fills and the detail height
        /// in StyleVipSubscriptionContent.
        /// </summary>
        static readonly string[] VipBenefitLines =
        {
            "20% Off Game Creation Costs",
            "Higher-quality AI-generated games",
            "Early access to new features",
            "Multiple Generations",
            "Priority support",
        };
    }
}
