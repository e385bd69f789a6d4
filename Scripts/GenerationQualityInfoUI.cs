using System.Collections.Generic;
using System.Linq;
using PelnoRo.Models;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Video;

/// <summary>
/// Full-screen comparison popup showing all three generation quality tiers,
/// built as a UI Toolkit popup (<see cref="UIToolkitPopupBase{T}"/>).
///
/// Desktop: three side-by-side tier cards.
/// Mobile: a tier tab bar at the top switches a single card below it, with a
/// pager-dot indicator synced to the selected tab. Every card has an artwork
/// preview that cycles through the tier's GenQualityImages/ carousel with 15s
/// auto-advance, arrows and swipe.
/// </summary>
public class GenerationQualityInfoUI : UIToolkitPopupBase<GenerationQualityInfoUI> {
    // ---- identity -----------------------------------------------------
    protected override string UxmlResourcePath => "UI/GenerationQualityInfoPopup";
    protected override string UssResourcePath => "UI/GenerationQualityInfoPopup";
    protected override bool UseLocalBlurPlate => false;

    // ---- content data -------------------------------------------------
    private static readonly TierInfo[] Tiers = {
        new TierInfo {
            Quality = GenerationQuality.Lite,
            Name = "Lite",
            Accent = "lite",
            Description = "Uses existing assets from other games. Fastest way to generate.",
            AssetSource = "Existing Assets",
            TickRows = new (string, string)[] {
                ("Cutscenes", "Included"),
            },
            GenTimeFraction = 0.28f,
            VipRequired = false
        },
        new TierInfo {
            Quality = GenerationQuality.Standard,
            Name = "Standard",
            Accent = "standard",
            Description = "Fully custom game with good quality. Unique assets generated for you.",
            AssetSource = "Custom Generated",
            TickRows = new (string, string)[] {
                ("Characters", "Custom characters, from your images"),
                ("Game Cover", "Animated title + theme song"),
                ("Cutscenes", "Included")
            },
            GenTimeFraction = 0.60f,
            VipRequired = false
        },
        new TierInfo {
            Quality = GenerationQuality.Ultra,
            Name = "Ultra",
            Accent = "ultra",
            Description = "Everything in Standard plus full cinematic video cutscenes.",
            AssetSource = "Custom Generated",
            TickRows = new (string, string)[] {
                ("Characters", "Custom characters, from your images"),
                ("Game Cover", "Animated title + theme song"),
                ("Cutscenes", "Full Motion Cinematics")
            },
            GenTimeFraction = 0.92f,
            VipRequired = true
        }
    };

    // ---- cached UXML refs ---------------------------------------------
    private VisualElement mobileLayout, desktopLayout;
    private VisualElement desktopCards;     // desktop card row
    private VisualElement mobileCardHost; // single card host for the mobile tab view
    private VisualElement tabBar;         // mobile-only tier tab bar (logo + name buttons)
    private VisualElement pagerDots;      // carousel pager dots (one per tier)

    // ---- runtime state -------------------------------------------------
    private int selectedIndex = 1;

    // Per-card preview carousel state — the previous cards' carousels are torn
    // down before any new card is built (see DisposeCarousels), so rebuilding
    // never leaks a VideoPlayer or a scheduled 1-second tick.
    private const int AutoAdvanceSeconds = 15;
    private readonly List<PreviewCarousel> carousels = new List<PreviewCarousel>();
    private const float SwipeThresholdPx = 40f; // finger travel treated as a horizontal swipe
    private class PreviewCarousel {
        public VisualElement MediaEl;          // holds the current slide's background image
        public Object[] Items;                 // Texture2D and/or VideoClip, fixed order for the session
        public int Index;
        public int SecondsSinceSwitch;
        public VideoPlayer Player;             // single long-lived player, created on first video
        public RenderTexture Rt;               // video render target (one slot only)
        public IVisualElementScheduledItem Ticker;
    }

    // Preview media loaded once per tier and kept for the app's lifetime.
    private static readonly Dictionary<string, Object[]> previewItemsCache = new Dictionary<string, Object[]>();
    /// <summary>
    /// The cache also keeps an empty result, so a tier whose folder is empty keeps the placeholder
    /// until the app restarts, even if media is added later.
    /// </summary>
    private static Object[] LoadPreviewItems(string tierName) {
        if (previewItemsCache.TryGetValue(tierName, out var cached)) return cached;
        var textures = Resources.LoadAll<Texture2D>("GenQualityImages/" + tierName);
        var clips = Resources.LoadAll<VideoClip>("GenQualityImages/" + tierName);
        // Textures and clips are merged and sorted case-insensitively by name, so the asset name
        // alone decides slide order whatever the type. "b.mp4" sits between "A.png" and "C.png".
        var items = textures.Cast<Object>().Concat(clips)
            .OrderBy(o => o.name, System.StringComparer.OrdinalIgnoreCase).ToArray();
        previewItemsCache[tierName] = items;
        return items;
    }

    // ---- lifecycle -----------------------------------------------------
    protected override void OnBindElements(VisualElement root) {
        mobileLayout  = root.Q<VisualElement>("mobile-layout");
        desktopLayout = root.Q<VisualElement>("desktop-layout");
        desktopCards  = root.Q<VisualElement>("desktop-cards");
        mobileCardHost= root.Q<VisualElement>("mobile-card-host");
        tabBar        = root.Q<VisualElement>("tab-bar");
        pagerDots     = root.Q<VisualElement>("pager-dots");
        SetTitle("Generation Quality Explained");
        // The dialog container itself ignores pointer input; only its
        // children react to clicks.
        var dialog = root.Q<VisualElement>("popup-dialog");
        // Without this the dialog's full-size box would take clicks that should reach elements
        // behind or beside it.
        if (dialog != null) dialog.pickingMode = PickingMode.Ignore;
    }

    /// <param name="highlight">Optional quality to land on; defaults to Standard.</param>
    public void Open(GenerationQuality? highlight = null) {
        gameObject.SetActive(true);
        EnsureUI();
        // Reset on every open so an earlier session's tab never carries over. A highlight not in
        // Tiers leaves Standard selected.
        selectedIndex = 1; // Standard
        if (highlight.HasValue) {
            for (int i = 0; i < Tiers.Length; i++)
                if (Tiers[i].Quality == highlight.Value) { selectedIndex = i; break; }
        }
        var root = GetComponent<UIDocument>().rootVisualElement;
        // Must run before RebuildCards, which picks the layout from the device-desktop class this
        // applies.
        ResponsiveUIClasses.Apply(root, 1920, 7f);
        // Unregistering first means repeated Open calls keep one resize callback instead of
        // stacking duplicates.
        root.UnregisterCallback<GeometryChangedEvent>(this.OnRootGeometryChanged);
        root.RegisterCallback<GeometryChangedEvent>(this.OnRootGeometryChanged);
        BuildTabs();
        RebuildCards();
    }

    private void RebuildCards() {
        // Desktop shows all three cards; any other device class gets the tab view with one card.
        if (GetComponent<UIDocument>().rootVisualElement.ClassListContains("device-desktop")) BuildDesktopCards();
        else SelectTab(selectedIndex); // rebuilds the single mobile card + preview/arrows
    }

    /// <summary>
    /// Only re-applies the responsive classes. The cards built for the earlier layout stay as they
    /// are.
    /// </summary>
    private void OnRootGeometryChanged(GeometryChangedEvent _evt) {
        var root = GetComponent<UIDocument>()?.rootVisualElement;
        if (root != null) ResponsiveUIClasses.Apply(root, 1920, 7f);
    }

    // ---- desktop: three always-visible cards ---------------------------
    private void BuildDesktopCards() {
        if (desktopCards == null) return;
        // Disposal must come before Clear, while the carousels list still points at the old cards'
        // players and render textures.
        DisposeCarousels();
        desktopCards.Clear();
        foreach (var t in Tiers) desktopCards.Add(BuildCard(t));
        RegisterButtonFX();
    }

    private void RegisterButtonFX() {
        var root = GetComponent<UIDocument>()?.rootVisualElement;
        if (root != null) ButtonFXUtil.RegisterAll(root);
    }

    // ---- mobile: tier tab bar (logo + name per tier) + pager dots ------
    private void BuildTabs() {
        if (tabBar == null) return;
        tabBar.Clear();
        pagerDots?.Clear();
        for (int i = 0; i < Tiers.Length; i++) {
            var t = Tiers[i];
            var tab = new VisualElement();
            tab.AddToClassList("gqi-tab");
            tab.AddToClassList("gqi-tab--" + t.Accent);
            var logo = new VisualElement();
            logo.AddToClassList("gqi-tab-logo");
            logo.AddToClassList("gqi-logo-" + t.Accent);
            var lbl = new Label(t.Name);
            lbl.AddToClassList("gqi-tab-label");
            tab.Add(logo);
            tab.Add(lbl);
            // Copy of the loop variable, so each tab's closure keeps its own index instead of the
            // value i has when the loop ends.
            int idx = i;
            // Tabs deliberately carry no .df-fx class, so no ButtonFX
            // feedback pulse interferes with their own styling.
            tab.RegisterCallback<ClickEvent>(_ => SelectTab(idx));
            tabBar.Add(tab);

            var dot = new VisualElement();
            dot.AddToClassList("gqi-dot");
            pagerDots?.Add(dot);
        }
    }

    private void SelectTab(int index) {
        if (tabBar == null) return;
        selectedIndex = Mathf.Clamp(index, 0, Tiers.Length - 1);
        // Assumes tab and dot children are in Tiers order, as BuildTabs adds them.
        for (int i = 0; i < tabBar.childCount; i++)
            tabBar[i].EnableInClassList("gqi-tab--selected", i == selectedIndex);
        if (pagerDots != null) {
            for (int i = 0; i < pagerDots.childCount; i++)
                pagerDots[i].EnableInClassList("gqi-dot--active", i == selectedIndex);
        }
        DisposeCarousels(); // tear down the previous card's preview before replacing the host
        mobileCardHost?.Clear();
        // Safe to index because selectedIndex was clamped above.
        mobileCardHost?.Add(BuildCard(Tiers[selectedIndex]));
        // Re-registers on the whole root because the new card's Select button carries .df-fx.
        RegisterButtonFX();
    }

    // ---- shared card builder (identical for both layouts) --------------
    private VisualElement BuildCard(TierInfo t) {
        var card = new VisualElement();
        card.AddToClassList("gqi-card");
        card.AddToClassList("gqi-card--" + t.Accent);

        // Header: logo + name/description
        var header = new VisualElement();
        header.AddToClassList("gqi-card-header");
        var logo = new VisualElement();
        logo.AddToClassList("gqi-card-logo");
        logo.AddToClassList("gqi-logo-" + t.Accent);
        var titleCol = new VisualElement();
        titleCol.AddToClassList("gqi-card-title-col");
        var nameLabel = new Label(t.Name);
        nameLabel.AddToClassList("gqi-card-name");
        var descLabel = new Label(t.Description);
        descLabel.AddToClassList("gqi-card-desc");
        titleCol.Add(nameLabel);
        titleCol.Add(descLabel);
        header.Add(logo);
        header.Add(titleCol);
        card.Add(header);

        card.Add(BuildPreview(t));

        // Detail rows
        var rows = new VisualElement();
        rows.AddToClassList("gqi-rows");
        rows.Add(BuildTextRow("Asset Source", t.AssetSource));
        foreach (var tick in t.TickRows) rows.Add(BuildTickRow(tick.Item1, tick.Item2));
        rows.Add(BuildBarRow("Generation Time", t.GenTimeFraction));
        rows.Add(BuildCostRow(t));
        card.Add(rows);

        card.Add(BuildSelectButton(t));
        return card;
    }

    // Media preview: shows the tier's GenQualityImages/<TierName>/ items one at
    // a time. With more than one item, side arrows, swipe and a 15s
    // auto-advance cycle through them. An empty folder falls back to a
    // placeholder with just the caption.
    private VisualElement BuildPreview(TierInfo t) {
        var preview = new VisualElement();
        preview.AddToClassList("gqi-preview");

        var items = LoadPreviewItems(t.Name);
        // No preview media: no carousel is made, so nothing needs disposing for this card.
        if (items.Length == 0) {
            var caption = new Label("The Genesis Protocol");
            caption.AddToClassList("gqi-preview-caption");
            preview.Add(caption);
            return preview;
        }

        var mediaEl = new VisualElement();
        mediaEl.AddToClassList("gqi-preview-media");
        preview.Add(mediaEl);

        var carousel = new PreviewCarousel { MediaEl = mediaEl, Items = items };
        // Registered before any slide is shown, so DisposeCarousels can release the player and
        // render texture even if setup stops early.
        carousels.Add(carousel);

        // With one item there are no arrows, swipe or ticker; the single slide stays put.
        if (items.Length > 1) {
            // Arrows sit over the preview itself so they never steal layout
            // space from the media.
            preview.Add(BuildArrow("gqi-preview-arrow--left", "‹", () => Navigate(carousel, -1)));
            preview.Add(BuildArrow("gqi-preview-arrow--right", "›", () => Navigate(carousel, +1)));

            // Touch swipe: only horizontal travel past the threshold navigates.
            float downX = 0f;
            // downX is per preview, so swipes on different desktop cards do not mix.
            preview.RegisterCallback<PointerDownEvent>(e => downX = e.position.x);
            preview.RegisterCallback<PointerUpEvent>(e => {
                float dx = e.position.x - downX;
                // Finger moving left (negative dx) goes to the next slide, moving right to the
                // previous; 40px or less counts as a tap.
                if (Mathf.Abs(dx) > SwipeThresholdPx) Navigate(carousel, dx < 0f ? 1 : -1);
            });

            carousel.Ticker = mediaEl.schedule.Execute(() => {
                // Ticks every second and advances on the 15th tick. ShowSlide resets the count, so
                // a manual arrow or swipe restarts the full 15s wait.
                if (++carousel.SecondsSinceSwitch >= AutoAdvanceSeconds) ShowSlide(carousel, carousel.Index + 1);
            }).Every(1000);
        }

        // Slide 0 is the first item in name order.
        ShowSlide(carousel, 0);
        return preview;
    }

    // One preview arrow. Its click is stopped here so it doesn't reach the
    // enclosing preview.
    private static VisualElement BuildArrow(string sideClass, string glyphText, System.Action onClick) {
        var arrow = new VisualElement();
        arrow.AddToClassList("gqi-preview-arrow");
        arrow.AddToClassList(sideClass);
        var glyph = new Label(glyphText);
        glyph.AddToClassList("gqi-preview-arrow-glyph");
        arrow.Add(glyph);
        arrow.RegisterCallback<ClickEvent>(e => { e.StopPropagation(); onClick(); });
        return arrow;
    }

    private void Navigate(PreviewCarousel c, int dir) => ShowSlide(c, c.Index + dir);

    private void ShowSlide(PreviewCarousel c, int index) {
        if (c.Items.Length == 0) return;
        // Wraps both ways, since C# % keeps the sign of the dividend. With 3 items, -1 gives ((-1
        // % 3) + 3) % 3 = 2, and 3 gives 0.
        c.Index = ((index % c.Items.Length) + c.Items.Length) % c.Items.Length;
        c.SecondsSinceSwitch = 0;
        var item = c.Items[c.Index];
        if (item is Texture2D tex) {
            // Stops a playing video so it does not keep decoding behind a still image.
            if (c.Player != null && c.Player.isPlaying) c.Player.Stop();
            c.MediaEl.style.backgroundImage = new StyleBackground(Background.FromTexture2D(tex));
        } else if (item is VideoClip clip) {
            // Single VideoPlayer per carousel, reused across every slide swap.
            if (c.Player == null) {
                // Added to the popup's own GameObject, so on desktop up to three VideoPlayers sit
                // side by side, one per carousel.
                c.Player = gameObject.AddComponent<VideoPlayer>();
                c.Player.playOnAwake = false;
                c.Player.renderMode = VideoRenderMode.RenderTexture;
                c.Player.isLooping = true;
                c.Player.audioOutputMode = VideoAudioOutputMode.None;
            }
            // Floors each side at 2 so a clip that reports 0 width or height still gets a valid
            // render texture.
            int width = Mathf.Max(2, (int)clip.width);
            int height = Mathf.Max(2, (int)clip.height);
            // The render texture is rebuilt only when the clip size changes. The old one is
            // released and destroyed first, and the player is pointed at the new one.
            if (c.Rt == null || c.Rt.width != width || c.Rt.height != height) {
                if (c.Rt != null) { c.Rt.Release(); Destroy(c.Rt); }
                c.Rt = new RenderTexture(width, height, 0);
                c.Player.targetTexture = c.Rt;
            }
            // Stop before swapping clips so the new clip plays from its start.
            c.Player.Stop();
            c.Player.clip = clip;
            c.Player.Play();
            c.MediaEl.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(c.Rt));
        }
    }

    private void DisposeCarousels() {
        foreach (var c in carousels) {
            // Pausing the ticker stops further auto-advance calls into a carousel whose player and
            // texture are destroyed below.
            c.Ticker?.Pause();
            if (c.Player != null) { c.Player.Stop(); Destroy(c.Player); }
            if (c.Rt != null) { c.Rt.Release(); Destroy(c.Rt); }
        }
        carousels.Clear();
    }

    // Closing the popup deactivates it without rebuilding the cards, so the
    // carousel cleanup lives here.
    protected override void OnDisable() {
        DisposeCarousels();
        base.OnDisable();
    }

    private VisualElement BuildSelectButton(TierInfo t) {
        // Computed once per build. JoinVip's callback rebuilds the cards so the button shows the
        // new membership.
        var gated = t.VipRequired && !IsVipMember;

        var host = new VisualElement();
        host.AddToClassList("gqi-select-host");
        var btn = new VisualElement();
        btn.AddToClassList("gqi-select-btn");
        btn.AddToClassList("df-fx");
        if (gated) btn.AddToClassList("gqi-select-btn--vip");
        var lbl = new Label(gated ? "Join VIP" : "Select");
        lbl.AddToClassList("gqi-select-btn-label");
        btn.Add(lbl);
        btn.RegisterCallback<ClickEvent>(evt => {
            // Keeps the click from reaching the card and preview behind the button.
            evt.StopPropagation();
            if (gated) JoinVip();
            else SelectQuality(t.Quality);
        });
        host.Add(btn);
        return host;
    }

    /// <summary>
    /// Counts as non-member when there is no PlayerManager or no current player.
    /// </summary>
    private static bool IsVipMember =>
        Singleton<PlayerManager>.Obj != null && (Singleton<PlayerManager>.Obj.CurrentPlayer?.isVip ?? false);

    private void SelectQuality(GenerationQuality quality) {
        Singleton<GameProposalUI>.Obj?.SelectTierFromInfo(quality);
        Close();
    }

    private void JoinVip() {
        PurchaseSubscriptionHandler.ShowVip(() => {
            Singleton<GameProposalUI>.Obj?.OnVipSubscribed();
            // If the popup closed before the subscription finished, nothing is rebuilt; the next
            // Open builds fresh cards.
            if (gameObject.activeInHierarchy) RebuildCards();
        });
    }

    // ---- row primitives (shared by tick/text/bar/cost rows) ------------
    private static VisualElement RowBase(string label, out VisualElement valueHost) {
        var row = new VisualElement();
        row.AddToClassList("gqi-row");
        var ll = new Label(label);
        ll.AddToClassList("gqi-row-label");
        valueHost = new VisualElement();
        valueHost.AddToClassList("gqi-row-value");
        row.Add(ll);
        row.Add(valueHost);
        return row;
    }

    private static VisualElement BuildTextRow(string label, string value) {
        var row = RowBase(label, out var valueHost);
        var v = new Label(value);
        v.AddToClassList("gqi-value-text");
        valueHost.Add(v);
        return row;
    }

    private static VisualElement BuildTickRow(string label, string value) {
        var row = RowBase(label, out var valueHost);
        var mark = new VisualElement();
        mark.AddToClassList("gqi-mark");
        mark.AddToClassList("gqi-mark--yes");
        valueHost.Add(mark);
        var v = new Label(value);
        v.AddToClassList("gqi-tick-label");
        valueHost.Add(v);
        return row;
    }

    private static VisualElement BuildBarRow(string label, float fraction) {
        var row = RowBase(label, out var valueHost);
        var track = new VisualElement();
        track.AddToClassList("gqi-bar-track");
        var fill = new VisualElement();
        fill.AddToClassList("gqi-bar-fill");
        fill.style.width = new StyleLength(Length.Percent(Mathf.Clamp01(fraction) * 100f));
        track.Add(fill);
        valueHost.Add(track);
        return row;
    }

    // Cost row: the left column (.gqi-cost-left) holds the "Cost" label and,
    // for VIP-only tiers, the .gqi-vip-badge below it; the value column shows
    // a coin icon and the credit price.
    private VisualElement BuildCostRow(TierInfo t) {
        var row = new VisualElement();
        row.AddToClassList("gqi-row");
        row.AddToClassList("gqi-cost-row");
        var ll = new Label("Cost");
        ll.AddToClassList("gqi-row-label");
        var content = new VisualElement();
        content.AddToClassList("gqi-cost-left");
        content.Add(ll);
        if (t.VipRequired) {
            var badge = new VisualElement();
            badge.AddToClassList("gqi-vip-badge");
            content.Add(badge);
        }
        var valueHost = new VisualElement();
        valueHost.AddToClassList("gqi-row-value");
        var coin = new VisualElement();
        coin.AddToClassList("gqi-coin");
        // VIP-only tiers show the full credit total. Other tiers show the VIP-discounted price
        // only to members.
        int displayCredits = t.VipRequired
            ? GenerationTierConfig.ComputeTotalCredits(t.Quality)
            : GenerationTierConfig.ApplyVipDiscount(GenerationTierConfig.ComputeTotalCredits(t.Quality), IsVipMember);
        // Invariant "N0" gives the same grouping on every locale, e.g. 1234 becomes "1,234
        // Credits".
        var v = new Label(displayCredits.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " Credits");
        v.AddToClassList("gqi-cost-value");
        valueHost.Add(coin);
        valueHost.Add(v);
        row.Add(content);
        row.Add(valueHost);
        return row;
    }

    // ---- standalone testing --------------------------------------------
    protected override void OnTesting() {
        Open(GenerationQuality.Standard);
    }

    // ---- tier data ------------------------------------------------------
    private class TierInfo {
        public GenerationQuality Quality;
        public string Name, Accent, Description, AssetSource;
        public (string, string)[] TickRows;
        public float GenTimeFraction;
        public bool VipRequired;
    }
}
