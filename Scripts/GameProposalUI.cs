/*
 * Shows a generated game proposal as a modal, lets the player pick one generation quality tier for
 * every category, prices that choice against the player's credit balance, and reports the outcome
 * through the accept or reject callbacks given to Open. OnEnable caches named UXML elements, binds
 * the tier cards, and registers click and geometry callbacks. Open then fills the text, resets the
 * selection to Medium, refreshes prices and balance, and schedules the entrance animation and tier
 * centering. The per-category map tierSelections is the state shared by card refresh, pricing,
 * warnings and DoAccept, and this class only ever assigns it from CreateUniform. On desktop,
 * geometry changes re-fit the panel with an inline scale and a compensating height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UI.NewUI.Blur;
using UnityEngine;
using UnityEngine.UIElements;

public class GameProposalUI : BaseUI<GameProposalUI>
{
    // Largest scale applied to the desktop panel.
    const float DesktopPanelBaseScale = .6f;
    /// <summary>
    /// Extra pixels added to the measured natural height before dividing, so the scaled panel ends
    /// just under the viewport; e.g. 1080 / (1798 + 2) = 0.6.
    /// </summary>
    const float FitSlackPx = 2f;

    /// <summary>
    /// Set by Open; DoAccept invokes it after Close has run.
    /// </summary>
    Action onAccept;
    /// <summary>
    /// Set by Open; OnRejectClickedEvent invokes it before Close, the reverse of the accept order.
    /// </summary>
    Action onReject;
    /// <summary>
    /// DoAccept writes QualityTier and CategoryOverrides onto this prompt before invoking onAccept.
    /// </summary>
    GamePrompt currentPrompt;
    /// <summary>
    /// Holds only visible tiers whose card element was found; BindTierCards clears and refills it
    /// on each OnEnable.
    /// </summary>
    Dictionary<GenerationQuality, VisualElement> tierCards = new();
    /// <summary>
    /// Null until the first Open, and RefreshTierCardStates returns early while it is null;
    /// GetReferenceWarnings reads its Voice entry directly.
    /// </summary>
    Dictionary<DisplayCategory, GenerationQuality> tierSelections;

    VisualElement root;
    Label gameTitleLabel;
    Label gameSummaryLabel;
    Label gameGenreLabel;
    Label balanceLabel;
    Label acceptCostLabel;
    VisualElement entriesContainer;
    VisualElement balanceRow;
    VisualElement acceptBtn;
    VisualElement rejectBtn;
    VisualElement buyCreditsBtn;
    VisualElement qualityInfoBtn;
    VisualElement panelEl;
    VisualElement scrollContentEl;
    VisualElement footerBlockEl;
    ScrollView tiersScroll;
    ScrollView mainScroll;

    protected override bool IsExclusive => true;

    /// <summary>
    /// Keys must match the label strings passed to AddEntry exactly; a label with no key gets no
    /// icon element.
    /// </summary>
    static readonly Dictionary<string, string> EntryIconClasses = new()
    {
        ["CHARACTERS"] = "gp-icon-character",
        ["SETTING"]    = "gp-icon-planet",
        ["OBJECTIVE"]  = "gp-icon-scroll"
    };

    /// <summary>
    /// Built once at type initialisation in AllTiers order; hidden tiers are left out here and have
    /// their elements hidden in BindTierCards.
    /// </summary>
    static readonly (string label, GenerationQuality quality, string elementName)[] VisibleTiers =
        GenerationTierConfig.AllTiers
            .Where(q => !GenerationTierConfig.IsTierHidden(q))
            .Select(q => (GenerationTierConfig.GetTierLabel(q), q, GenerationTierConfig.GetTierElementName(q)))
            .ToArray();

    /// <summary>Cards click-to-select only for unlocked tiers; locked tiers stay visible but inert.</summary>
    static bool IsSelectableProposalTier(GenerationQuality q) => !GenerationTierConfig.IsTierLocked(q);

    /// <summary>
    /// Invariant "N0" gives group separators and no decimals whatever the device locale, e.g. 12500
    /// becomes "12,500".
    /// </summary>
    static string FormatCredits(int value) => value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing player counts as non-VIP; it is read fresh on each call, so it follows the latest
    /// PlayerManager state.
    /// </summary>
    bool IsVipMember => Singleton<PlayerManager>.Obj.CurrentPlayer?.isVip ?? false;

    /// <summary>
    /// Ultra is the only VIP-only tier; its card shows the undiscounted base price.
    /// </summary>
    static bool IsVipOnlyTier(GenerationQuality q) => q == GenerationQuality.Ultra;

    /// <summary>
    /// True only for Ultra when the player is not VIP; such cards open the quality info instead of
    /// being selected.
    /// </summary>
    bool RequiresVipUpgrade(GenerationQuality q) => IsVipOnlyTier(q) && !IsVipMember;

    // ══════════════════════════════════════════════════════════════════════════
    // UI Toolkit lifecycle
    // ══════════════════════════════════════════════════════════════════════════

    protected override void OnEnable()
    {
        base.OnEnable();

        // All queries below search this root, taken from the UIDocument on the same GameObject.
        root = GetComponent<UIDocument>().rootVisualElement;

        ButtonFXUtil.RegisterAll(root, null);
        // FitDesktopPanelToHeight branches on the device-desktop class of the root, so
        // OnRootGeometryChanged re-applies these classes before every fit.
        ResponsiveUIClasses.Apply(root, 1920, 7f);

        // Re-fit the panel whenever the root geometry changes.
        root.UnregisterCallback<GeometryChangedEvent>(OnRootGeometryChanged);
        // Removing the handler first keeps OnEnable from adding a second copy.
        root.RegisterCallback<GeometryChangedEvent>(OnRootGeometryChanged);

        VisualElement ideaCard = root.Q<VisualElement>("gp-idea-card");
        ideaCard?.AddManipulator(new UIHoverScaleManipulator(1.04f, 0.97f, 120));
        foreach (var card in root.Query<VisualElement>(className: "gp-tier-card").Build())
            card.AddManipulator(new UIHoverScaleManipulator(1.04f, 0.97f, 120));

        // Must run before BindTierCards and before the button registrations below, which read
        // these fields; the accept, reject and buy-credits elements are used without null checks,
        // so the document must contain them.
        CacheElements();
        BindTierCards();

        // Re-fit the desktop panel whenever its content grows or shrinks (VIP banner,
        // tier copy, warnings), not only on viewport resize.
        appliedDesktopScale = -1f;
        scrollContentEl?.UnregisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
        scrollContentEl?.RegisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
        footerBlockEl?.UnregisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
        footerBlockEl?.RegisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
        // Each direct child is also watched, so a size change in one section triggers a re-fit;
        // children added after this loop are not covered.
        if (scrollContentEl != null)
            foreach (var child in scrollContentEl.Children())
            {
                child.UnregisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
                child.RegisterCallback<GeometryChangedEvent>(OnContentGeometryChanged);
            }

        /* Unregistering first makes repeated OnEnable registration idempotent. */
        acceptBtn.UnregisterCallback<ClickEvent>(OnAcceptClickedEvent);
        rejectBtn.UnregisterCallback<ClickEvent>(OnRejectClickedEvent);
        buyCreditsBtn.UnregisterCallback<ClickEvent>(OnBuyCreditsClickedEvent);
        acceptBtn.RegisterCallback<ClickEvent>(OnAcceptClickedEvent);
        rejectBtn.RegisterCallback<ClickEvent>(OnRejectClickedEvent);
        buyCreditsBtn.RegisterCallback<ClickEvent>(OnBuyCreditsClickedEvent);
        // The quality info button is optional, unlike the three buttons above.
        if (qualityInfoBtn != null)
        {
            qualityInfoBtn.UnregisterCallback<ClickEvent>(OnQualityInfoClickedEvent);
            qualityInfoBtn.RegisterCallback<ClickEvent>(OnQualityInfoClickedEvent);
        }

        // Balance labels refresh on every player update, and OnDisable removes this handler; the
        // fetch below is not awaited, since Forget discards its task.
        Singleton<PlayerManager>.Obj.OnPlayerUpdated += OnPlayerUpdated;
        Singleton<PlayerManager>.Obj.FetchPlayerFromBackend(null).Forget();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        Singleton<PlayerManager>.Obj.OnPlayerUpdated -= OnPlayerUpdated;
        // Overlay mode is also cleared here, so hiding the GameObject by any route resets
        // NavigationUI.
        Singleton<NavigationUI>.Obj?.SetOverlayMode(false);
    }

    void OnPlayerUpdated(Player _)
    {
        // Only the balance and cost labels refresh here; VIP card states are refreshed by
        // OnVipSubscribed or the next SelectTier.
        UpdateCreditsDisplay();
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Public API
    // ══════════════════════════════════════════════════════════════════════════

    public void Open(GamePrompt prompt, Action onAccept, Action onReject)
    {
        // In Unity, activating an inactive object runs OnEnable synchronously, so the elements are
        // cached before PopulateProposal uses them.
        gameObject.SetActive(true);
        Singleton<NavigationUI>.Obj?.SetOverlayMode(true);

        currentPrompt = prompt;
        this.onAccept = onAccept;
        this.onReject = onReject;

        // The selection is reset to Medium on every open, so a tier chosen in an earlier session
        // does not carry over.
        tierSelections = GenerationTierConfig.CreateUniform(GenerationQuality.Medium);

        PopulateProposal(prompt);
        GameIdeaThemer.Apply(root, GameIdeaThemeResolver.Resolve(prompt));
        SelectTier(GenerationQuality.Medium);
        UpdateCreditsDisplay();

        GameProposalModalEntrance.ApplyInitialState(root);
        GameProposalModalEntrance.SchedulePlay(root);

        // Centering needs a laid-out card, hence the scheduled retries inside this call.
        ScheduleCenterQualityTierScroll();
    }

    void ScheduleCenterQualityTierScroll()
    {
        if (tiersScroll == null || root == null)
            return;

        // Re-center immediately and again once the layout has settled.
        void recenter() => CenterQualityTierInScroll(
            tierSelections != null && GenerationTierConfig.IsUniform(tierSelections, out var u) ? u : GenerationQuality.Medium);

        // Runs at the next scheduler tick, then at 100 ms, then at rbStaggerMs + 5, which is 505
        // ms.
        root.schedule.Execute(recenter);
        root.schedule.Execute(recenter).ExecuteLater(100);
        const long rbStaggerMs = 100 + 20 * 20;
        root.schedule.Execute(recenter).ExecuteLater(rbStaggerMs + 5);
    }

    void CenterQualityTierInScroll(GenerationQuality tier)
    {
        if (tiersScroll == null || !tierCards.TryGetValue(tier, out var card))
            return;

        var viewport = tiersScroll.contentViewport;
        // Before layout is computed the layout width can be 0, so the resolved style width is used
        // instead; below 1 px nothing is done.
        float viewportWidth = viewport.layout.width > 1f ? viewport.layout.width : viewport.resolvedStyle.width;
        if (viewportWidth < 1f)
            return;

        var cardBounds = card.worldBound;
        var viewportBounds = viewport.worldBound;
        // Ratio of world-space width to local width, which turns a world offset into scroll units;
        // e.g. 400 world over 800 local gives 0.5, so a card centre 60 world px right of the
        // viewport centre gives scrollDelta 120.
        float screenToScrollScale = viewportWidth > 0f ? viewportBounds.width / viewportWidth : 0f;
        if (screenToScrollScale < .001f)
            return;

        float scrollDelta = (cardBounds.center.x - viewportBounds.center.x) / screenToScrollScale;
        float scrollHigh = tiersScroll.horizontalScroller.highValue;
        // If the scroller range has not been updated yet, the maximum offset is estimated from the
        // first content child, e.g. 1400 - 800 = 600.
        if (scrollHigh < 1f && tiersScroll.contentContainer.childCount > 0)
        {
            var content = tiersScroll.contentContainer[0];
            float contentWidth = content.layout.width > 1f ? content.layout.width : content.resolvedStyle.width;
            if (contentWidth > viewportWidth)
                scrollHigh = contentWidth - viewportWidth;
        }

        // The new offset is clamped to the range from 0 to the maximum offset, so the first and
        // last cards cannot be scrolled past the edges.
        float target = Mathf.Clamp(
            tiersScroll.scrollOffset.x + scrollDelta,
            0f,
            Mathf.Max(0f, scrollHigh));
        // Only the horizontal offset changes; the vertical offset is kept.
        tiersScroll.scrollOffset = new Vector2(target, tiersScroll.scrollOffset.y);
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Build proposal display
    // ══════════════════════════════════════════════════════════════════════════

    void PopulateProposal(GamePrompt prompt)
    {
        gameTitleLabel.text = prompt.GameTitle;
        gameSummaryLabel.text = prompt.GameSummary;
        // The genre line joins the genre's display name and the visual style with an en dash.
        gameGenreLabel.text = $"{prompt.GameFictionGenre.DisplayName()} – {prompt.GameVisualStyle}";

        // Clearing first keeps reopened proposals from stacking entries from earlier prompts.
        entriesContainer.Clear();

        // The player character is tagged "(You)"; every other character appears as "Name:
        // description".
        var charNames = prompt.Characters.Select(c =>
            c.IsPlayer ? $"{c.Name} (You): {c.ShortDescription}" : $"{c.Name}: {c.ShortDescription}");
        AddEntry("CHARACTERS", TextUtils.NewlineList(charNames, 1, ""));
        AddEntry("SETTING", prompt.Room);
        AddEntry("OBJECTIVE", prompt.Objective);
    }

    void AddEntry(string label, string value)
    {
        // Builds a row holding an optional icon and a text column with the label stacked over the
        // value.
        var entry = new VisualElement();
        entry.AddToClassList("gp-entry");

        if (EntryIconClasses.TryGetValue(label, out var iconClass))
        {
            var icon = new VisualElement();
            icon.AddToClassList("gp-entry-icon");
            icon.AddToClassList(iconClass);
            entry.Add(icon);
        }

        // The label sits above its value, both stacked in the entry's text column.
        var texts = new VisualElement();
        texts.AddToClassList("gp-entry-text-col");

        var labelEl = new Label(label);
        labelEl.AddToClassList("gp-entry-label");

        var valueEl = new Label(value);
        valueEl.AddToClassList("gp-entry-value");

        texts.Add(labelEl);
        texts.Add(valueEl);
        entry.Add(texts);
        entriesContainer.Add(entry);
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Tier cards
    // ══════════════════════════════════════════════════════════════════════════

    void BindTierCards()
    {
        // Cleared so a repeated OnEnable rebuilds the map from the current document.
        tierCards.Clear();

        // Hidden tiers get display None and never enter tierCards, so RefreshTierCardStates never
        // touches them.
        foreach (var tier in GenerationTierConfig.AllTiers.Where(GenerationTierConfig.IsTierHidden))
        {
            var hiddenEl = root.Q<VisualElement>(GenerationTierConfig.GetTierElementName(tier));
            if (hiddenEl != null)
                hiddenEl.style.display = DisplayStyle.None;
        }

        foreach (var (label, quality, elementName) in VisibleTiers)
        {
            var el = root.Q<VisualElement>(elementName);
            // A visible tier with no matching element is skipped and gets no card.
            if (el == null) continue;
            tierCards[quality] = el;
            GenerationQuality capturedQuality = quality;
            // Click order: locked tiers are ignored, a VIP-only tier for a non-member opens the
            // info screen, and any other tier is selected.
            el.RegisterCallback<ClickEvent>(_ =>
            {
                if (!IsSelectableProposalTier(capturedQuality))
                    return;
                if (RequiresVipUpgrade(capturedQuality))
                {
                    OpenQualityInfo(capturedQuality);
                    return;
                }
                SelectTier(capturedQuality);
            });
            el.Q<VisualElement>(className: "gp-tier-viewbtn")?.RegisterCallback<ClickEvent>(
                evt =>
                {
                    // Stopping propagation keeps the parent card's click handler from also
                    // selecting the tier.
                    evt.StopPropagation();
                    OpenQualityInfo(capturedQuality);
                });
        }

        // On the first enable, before Open, tierSelections is null and this returns at once.
        RefreshTierCardStates();
    }

    void SelectTier(GenerationQuality tier)
    {
        // The whole map is replaced instead of edited, so every category ends up on the same tier.
        tierSelections = GenerationTierConfig.CreateUniform(tier);
        RefreshTierCardStates();
        UpdateCreditsDisplay();
    }

    void RefreshTierCardStates()
    {
        if (tierSelections == null)
            return;

        // When the map is not uniform, no card gets the selected class.
        bool uniform = GenerationTierConfig.IsUniform(tierSelections, out var activeQuality);
        root?.EnableInClassList("gp-vip-member", IsVipMember);

        foreach (var (quality, card) in tierCards)
        {
            bool selectable = IsSelectableProposalTier(quality);
            bool vipLocked = RequiresVipUpgrade(quality);
            // A card is highlighted only if it is selectable, not VIP-locked, and the uniform tier
            // equals its own.
            bool isActive = selectable && !vipLocked && uniform && quality == activeQuality;
            card.EnableInClassList("gp-tier-coming-soon", !selectable);
            card.EnableInClassList("gp-tier-selected", isActive);
            card.EnableInClassList("gp-tier-vip-locked", vipLocked);
            card.EnableInClassList("gp-tier-locked", false);

            // Locked cards and all their descendants ignore the pointer, so neither the card nor
            // its view button responds.
            var tierPicking = selectable ? PickingMode.Position : PickingMode.Ignore;
            card.pickingMode = tierPicking;
            foreach (var childEl in card.Query<VisualElement>(null, null).Build())
                childEl.pickingMode = tierPicking;

            var priceEl = card.Q<Label>(null, "gp-tier-cost-value");
            var iconEl = card.Q<VisualElement>(null, "gp-tier-cost-icon");
            var origEl = card.Q<Label>(null, "gp-tier-cost-orig-label");

            bool isMember = IsVipMember;
            if (priceEl != null)
            {
                // Locked tiers show "Coming Soon" with the cost icon hidden and no VIP price
                // styling.
                if (!selectable)
                {
                    priceEl.text = "Coming Soon";
                    if (iconEl != null) iconEl.style.display = DisplayStyle.None;
                    card.EnableInClassList("gp-tier-vip-price", false);
                }
                else
                {
                    int baseTotal = GenerationTierConfig.ComputeTotalCredits(quality);
                    // VIP-only tiers keep the base total; other tiers go through ApplyVipDiscount
                    // with the membership flag.
                    int displayTotal = IsVipOnlyTier(quality)
                        ? baseTotal
                        : GenerationTierConfig.ApplyVipDiscount(baseTotal, isMember);
                    priceEl.text = $"{FormatCredits(displayTotal)} Credits";
                    if (iconEl != null) iconEl.style.display = DisplayStyle.Flex;

                    // VIP price styling is shown only when the player is a member and the
                    // displayed total is below the base; the original-price label always gets the
                    // base total.
                    bool presentVipRate = isMember && displayTotal < baseTotal;
                    card.EnableInClassList("gp-tier-vip-price", presentVipRate);
                    if (origEl != null)
                        origEl.text = $"{FormatCredits(baseTotal)} Credits";
                }
            }
        }
    }

    int GetTotalRequired()
    {
        bool isMember = IsVipMember;
        // The discount is applied to the summed price of the whole selection; this total drives
        // both the accept label and the credit check in OnAcceptClicked.
        return GenerationTierConfig.ApplyVipDiscount(
            GenerationTierConfig.GetTotalPrice(tierSelections),
            isMember);
    }

    void UpdateCreditsDisplay()
    {
        // A missing player counts as 0 credits, so any positive price is flagged as insufficient.
        int available = Singleton<PlayerManager>.Obj.CurrentPlayer?.availableCredits ?? 0;
        int totalRequired = GetTotalRequired();

        balanceLabel.text = FormatCredits(available);
        acceptCostLabel.text = FormatCredits(totalRequired);

        // Equal balance and price count as enough; only a strictly smaller balance adds the class.
        balanceRow.EnableInClassList("gp-balance-insufficient", available < totalRequired);
    }

    // ══════════════════════════════════════════════════════════════════════════
    // Accept / closers
    // ══════════════════════════════════════════════════════════════════════════

    void OnAcceptClicked()
    {
        // Balance and price are read again at click time rather than taken from the labels.
        int available = Singleton<PlayerManager>.Obj.CurrentPlayer?.availableCredits ?? 0;

        int totalRequired = GetTotalRequired();

        // When credits fall short, the required amount is passed to the insufficient-credits
        // screen and the modal stays open.
        if (available < totalRequired)
        {
            Singleton<InsufficientCreditsUI>.Obj?.Show(totalRequired);
            return;
        }

        var warnings = GetReferenceWarnings();
        if (warnings.Count > 0)
        {
            // DoAccept then runs only if the player confirms in the popup.
            ConfirmWithReferenceWarnings(warnings).Forget();
            return;
        }

        DoAccept();
    }

    List<string> GetReferenceWarnings()
    {
        var warnings = new List<string>();
        // A null prompt or Inspiration makes the lifted comparison false, so no warning is added.
        bool hasVoice = currentPrompt?.Inspiration?.InspirationVoices.Count > 0;
        // Relies on GenerationQuality ordering: any voice tier below Medium triggers the warning.
        if (hasVoice && tierSelections[DisplayCategory.Voice] < GenerationQuality.Medium)
            warnings.Add("Your voice reference will not be used unless Voice Acting quality is Medium or above.");

        return warnings;
    }

    async UniTaskVoid ConfirmWithReferenceWarnings(List<string> warnings)
    {
        // Puts each warning on its own line, followed by the question.
        var message = new StringBuilder();
        foreach (var warning in warnings)
            message.AppendLine(warning);

        message.Append("\nProceed anyway?");
        var proceed = await PopupUI.YesNo(message.ToString(), "Quality Warning", null, null, "Proceed", "Go Back");
        // "Go Back" leaves the modal open with the selection unchanged.
        if (proceed)
            DoAccept();
    }

    void DoAccept()
    {
        // A uniform selection becomes the prompt tier; otherwise the lowest selected tier is the
        // base, and the overrides below are computed against it.
        if (GenerationTierConfig.IsUniform(tierSelections, out var uniform))
        {
            currentPrompt.QualityTier = uniform;
        }
        else
        {
            currentPrompt.QualityTier = tierSelections.Values.Min();
        }

        currentPrompt.CategoryOverrides = GenerationTierConfig.GetCategoryOverrides(tierSelections, currentPrompt.QualityTier);

        // The modal is hidden before the accept callback runs.
        Close();
        onAccept?.Invoke();
    }

    void CacheElements()
    {
        // Element names and classes here must match the UXML; a query that finds nothing leaves
        // its field null.
        gameTitleLabel = root.Q<Label>("game-title");
        gameSummaryLabel = root.Q<Label>("game-summary");
        gameGenreLabel = root.Q<Label>("game-genre");
        entriesContainer = root.Q<VisualElement>("entries-container");
        balanceLabel = root.Q<Label>("credits-available");
        balanceRow = root.Q<VisualElement>("balance-row");
        acceptBtn = root.Q<VisualElement>("accept-btn");
        rejectBtn = root.Q<VisualElement>("reject-btn");
        buyCreditsBtn = root.Q<VisualElement>("buy-credits-btn");
        qualityInfoBtn = root.Q<VisualElement>("quality-info-btn");
        acceptCostLabel = root.Q<Label>("accept-cost");
        panelEl = root.Q<VisualElement>("panel");
        // The scroll content is found by class rather than by name.
        scrollContentEl = root.Q<VisualElement>(null, "gp-scroll-content");
        footerBlockEl = root.Q<VisualElement>("gp-entrance-footer-block");
        mainScroll = root.Q<ScrollView>("main-scroll");
        tiersScroll = root.Q<ScrollView>("tiers-scroll");
        UIToolkitBlurPlate.Attach(root.Q<VisualElement>("preview-panel"), -100, 0f);
        if (tiersScroll != null)
        {
            // Scrollbars are hidden, but CenterQualityTierInScroll still scrolls the view through
            // scrollOffset.
            tiersScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
            tiersScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        }
    }

    void OnAcceptClickedEvent(ClickEvent _) => OnAcceptClicked();

    void OnRejectClickedEvent(ClickEvent _)
    {
        onReject?.Invoke();
        Close();
    }

    void OnBuyCreditsClickedEvent(ClickEvent _)
    {
        // The proposal stays open; a later player update refreshes the balance through
        // OnPlayerUpdated.
        PurchaseSubscriptionHandler.Show();
    }

    void OnQualityInfoClickedEvent(ClickEvent _)
    {
        // The info screen gets the current uniform tier, or null when the selection is not
        // uniform.
        GenerationQuality? preselected = null;
        if (tierSelections != null && GenerationTierConfig.IsUniform(tierSelections, out var selectedTier))
            preselected = selectedTier;
        Singleton<GenerationQualityInfoUI>.Obj?.Open(preselected);
    }

    void OpenQualityInfo(GenerationQuality tier)
    {
        Singleton<GenerationQualityInfoUI>.Obj?.Open(tier);
    }

    public void SelectTierFromInfo(GenerationQuality tier)
    {
        // Applies the same guards as a card click, so the info screen cannot select a locked tier
        // or a VIP-only tier for a non-member.
        if (!IsSelectableProposalTier(tier) || RequiresVipUpgrade(tier))
            return;
        SelectTier(tier);
    }

    /// <summary>Notified after a successful VIP purchase so an open proposal unlocks without needing a fresh player update.</summary>
    public void OnVipSubscribed()
    {
        // Cards and credits refresh first; for a member, selecting Ultra then refreshes both again
        // with the new tier.
        RefreshTierCardStates();
        UpdateCreditsDisplay();
        if (IsVipMember)
            SelectTier(GenerationQuality.Ultra);
    }

    void Close()
    {
        // Deactivation triggers OnDisable, which also clears overlay mode.
        gameObject.SetActive(false);
        Singleton<NavigationUI>.Obj?.SetOverlayMode(false);
    }

    protected override void OnTesting()
    {
        // Sample prompt for manual testing; both callbacks only write to the console.
        var prompt = new GamePrompt
        {
            GameTitle = "The Peacock Throne",
            GameSummary = "Recover the Empress's stolen feather in a magical, peacock-filled forest. 🦚✨",
            GameFictionGenre = FictionGenre.FairyTale,
            GameVisualStyle = "Whimsical & Enchanted",
            Objective = "Retrieve the stolen iridescent feather. ✏️",
            Room = "An enchanted, peacock-filled grove. 🌲🦚",
            Characters = new List<AILib.GameCharacter>
            {
                new AILib.GameCharacter { Name = "Amar", ShortDescription = "Adventurous forest explorer", IsPlayer = true },
                new AILib.GameCharacter { Name = "Nisa", ShortDescription = "Regal Empress of Peacocks", IsPlayer = false },
                new AILib.GameCharacter { Name = "Alex", ShortDescription = "Loyal, observant friend", IsPlayer = false }
            },
            Length = GameLength.Short
        };

        Open(prompt,
            onAccept: () => Debug.Log("[GameProposalUI] Accept"),
            onReject: () => Debug.Log("[GameProposalUI] Reject"));
    }

    // ── Desktop panel fit -------------------------------------------------------

    void OnRootGeometryChanged(GeometryChangedEvent _)
    {
        // Responsive classes are re-applied before fitting, because the fit branches on the device
        // class of the root.
        ResponsiveUIClasses.Apply(GetComponent<UIDocument>()?.rootVisualElement, 1920, 7f);
        FitDesktopPanelToHeight();
    }

    void OnContentGeometryChanged(GeometryChangedEvent _) => FitDesktopPanelToHeight();

    /// <summary>
    /// On desktop, scales the proposal panel down so that its natural content height
    /// fits the viewport height, capped at <see cref="DesktopPanelBaseScale"/>, and sets
    /// a compensating percentage height. On other devices any applied scale and height
    /// are cleared.
    /// </summary>
    void FitDesktopPanelToHeight()
    {
        // All four elements are needed to measure and scale the panel.
        if (root == null || panelEl == null || scrollContentEl == null || footerBlockEl == null)
            return;

        // Outside desktop the main scroll view shows its scrollbar as needed, and any inline scale
        // and height left from desktop are cleared once.
        if (!root.ClassListContains("device-desktop"))
        {
            if (mainScroll != null && mainScroll.verticalScrollerVisibility != ScrollerVisibility.Auto)
                mainScroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            // Make sure no leftover desktop scale/height inline styles keep the
            // mobile bottom-sheet from filling its container after a desktop session.
            if (appliedDesktopScale > 0f)
            {
                appliedDesktopScale = -1f;
                panelEl.style.scale = StyleKeyword.Null;
                panelEl.style.height = StyleKeyword.Null;
            }
            return;
        }

        // On desktop the panel is scaled to fit the viewport, so the vertical scrollbar is hidden.
        if (mainScroll != null && mainScroll.verticalScrollerVisibility != ScrollerVisibility.Hidden)
            mainScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;

        // The root's resolved height is the viewport height; it can be NaN before the first layout
        // pass.
        float viewportHeight = root.resolvedStyle.height;
        if (float.IsNaN(viewportHeight) || viewportHeight < 1f)
            return;

        // Natural height = scroll content padding + every visible child of the scroll
        // content + the footer block, including their vertical margins.
        float naturalHeight = Mathf.Max(0f, scrollContentEl.resolvedStyle.paddingTop)
                              + Mathf.Max(0f, scrollContentEl.resolvedStyle.paddingBottom);
        foreach (var child in scrollContentEl.Children())
        {
            // Sections with display None take no space, so they are left out of the sum.
            if (child.resolvedStyle.display == DisplayStyle.None)
                continue;
            naturalHeight += child.layout.height
                             + child.resolvedStyle.marginTop
                             + child.resolvedStyle.marginBottom;
        }

        naturalHeight += footerBlockEl.layout.height
                         + footerBlockEl.resolvedStyle.marginTop
                         + footerBlockEl.resolvedStyle.marginBottom;

        // An empty or unmeasured layout gives no usable height, so the panel is left as it is.
        if (float.IsNaN(naturalHeight) || naturalHeight < 1f)
            return;

        // Shrink just enough that the natural height fits the viewport, capped at the base scale.
        float desiredScale = Mathf.Min(DesktopPanelBaseScale,
            viewportHeight / (naturalHeight + FitSlackPx));

        // Applying the style raises further geometry events; comparing compensated heights with a
        // 0.5 px tolerance stops an unchanged result from being applied again, e.g. 1800 against
        // 1800.3.
        float compensatedHeight = viewportHeight / desiredScale;
        float previousCompensatedHeight = appliedDesktopScale > 0f
            ? viewportHeight / appliedDesktopScale
            : float.NegativeInfinity;

        if (Mathf.Abs(compensatedHeight - previousCompensatedHeight) < .5f)
            return;

        appliedDesktopScale = desiredScale;

        // Apply the scale inline, with a height that compensates for it.
        panelEl.style.scale = new Scale(new Vector2(desiredScale, desiredScale));
        // A percentage height of 100 / scale makes the scaled panel fill its container, e.g. a
        // scale of 0.6 gives about 166.7%.
        panelEl.style.height = Length.Percent(100f / desiredScale);
    }
    /// <summary>
    /// -1 means no desktop scale is applied; a positive value is the last scale applied, used by
    /// the change check above.
    /// </summary>
    private float appliedDesktopScale = -1f;
}
