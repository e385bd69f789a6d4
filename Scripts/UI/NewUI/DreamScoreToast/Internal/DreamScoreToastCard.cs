/*
 * Builds a single Dream Score toast in UI Toolkit and drives its lifetime. The constructor totals
 * the awarded points, sizes the fill animation from that total, and builds the visual tree: close
 * button, score title, up to two per-game award blocks, the XP bar, and an optional Level Up
 * button. Play must run after construction. It attaches the card, plays a sound, fades the card
 * in, starts the bar glow, launches a simple or level-crossing fill animation, and arms the exit
 * timer. The exit timer, the dismissed flag and the removal timer are shared by the hover
 * handlers, the close and art clicks, and the Level Up button, so any of them can end the card
 * exactly once.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.Internal.RecentGames;
using UI.NewUI.LevelUp;
using UI.NewUI.Profile.Internal;
using UI.NewUI.Progression;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.DreamScoreToast.Internal;

/// <summary>
/// One toast card. Contains one or two grouped reward blocks, a total
/// progress-bar fill animation, and an optional Level Up button. 16s timer,
/// hover pause, exit transition.
/// </summary>
public class DreamScoreToastCard {
    /// <summary>
    /// The hold timer starts in Play at the same moment as the fill. The longest fill (300ms delay
    /// plus a 5000ms cap) finishes well inside it. Hovering cancels the timer, and leaving restarts
    /// the full 16s.
    /// </summary>
    private const int HoldMs = 16000;
    private const int FillStartDelayMs = 300;
    /// <summary>
    /// Used as the fill ticker interval, as the amount added to elapsed on each tick, and as the
    /// delay before the visible class is added.
    /// </summary>
    private const int FillTickMs = 16;
    private const int GlowFadeOutDelayMs = 350;

    // Fill animation duration scales with the points awarded so high-score
    // sessions still fit inside the 16s hold window. 800ms floor, 5000ms cap.
    private const int FillMinMs = 800;
    private const int FillMaxMs = 5_000;
    /// <summary>
    /// Example: 100 points give 800 + 100 × 8 = 1600ms; 1000 points give 8800ms, which is clamped
    /// to 5000ms.
    /// </summary>
    private const float FillMsPerPoint = 8f;

    // Crossing animation: fill 100%, flash, drop to 0%, continue.
    // Phase split: half of the non-flash duration goes to reaching 100%.
    private const int CrossFlashMs = 160;

    /// <summary>
    /// Gap between adding the exit class and detaching Root, which leaves time for the exit styling
    /// to play.
    /// </summary>
    private const int ExitTransitionMs = 400;
    /// <summary>
    /// Award groups beyond this count are summarised by the overflow link rather than drawn.
    /// </summary>
    private const int MaxGameBlocks = 2;

    // Category icon sheet loaded via Resources.Load.
    private const string CategoryIconSheet = "UI/Profile/PointCategoryIcons";

    private const string AudioResource = "Audio/UI/ToastNotification";
    private const float AudioVolume = 0.7f;

    // Game titles get a horizontal gradient background, generated once at
    // runtime as a 256×1 texture and cached across toast instances.
    private const int TitleGradientWidth = 256;
    /// <summary>
    /// Shared by every card. It is rebuilt only when it is null, which for a Unity object also
    /// covers a destroyed texture.
    /// </summary>
    private static Texture2D? titleGradient;

    private readonly VisualElement parent;
    private readonly DreamScoreToastDisplayData data;

    /// <summary>
    /// Assigned by BuildBarRow during construction. Play and the fill animations dereference them
    /// with the null-forgiving operator, relying on that.
    /// </summary>
    private VisualElement? barTrack;
    private VisualElement? barFillBase;
    private VisualElement? barFillDelta;
    private Label? levelText;
    private Label? xpText;
    private VisualElement? buttonRow;

    /// <summary>
    /// exitTimer fires StartExitTransition after the hold. removeTimer detaches Root after the exit
    /// transition and exists only once the card is dismissed.
    /// </summary>
    private IVisualElementScheduledItem? exitTimer;
    private IVisualElementScheduledItem? removeTimer;
    /// <summary>
    /// Set once by StartExitTransition. It blocks a second exit, stops pointer-leave from re-arming
    /// the hold, and stops CancelExit from dropping the pending removal.
    /// </summary>
    private bool dismissed;
    /// <summary>
    /// Fill timings are fixed in the constructor, so later changes to data do not affect the
    /// animation length.
    /// </summary>
    private int fillDurationMs;
    private int crossPhase1Ms;
    private int crossPhase3Ms;

    public VisualElement Root { get; }

    private readonly GameArtIconLoader iconLoader = new GameArtIconLoader();

    public DreamScoreToastCard(VisualElement parent, DreamScoreToastDisplayData data) {
        this.parent = parent;
        this.data = data;

        Root = new VisualElement();
        Root.AddToClassList("ds-toast-card");
        ToastCardChrome.ApplyBackground(Root, ToastCardChrome.Width.Standard);
        Root.pickingMode = PickingMode.Position;

        // One total drives both the "+N Dream Score" title and the fill duration.
        int totalPoints = data.Deltas.Sum(d => d.PointsDelta);
        // Scale the fill animation to the points awarded so high-score
        // sessions never outrun the 16s hold window.
        fillDurationMs = Mathf.Clamp(
            FillMinMs + Mathf.RoundToInt(totalPoints * FillMsPerPoint),
            FillMinMs,
            FillMaxMs);
        // Time left for the two crossing fill phases once the flash is taken out, floored at
        // 800ms. Example: 1600ms gives 1440ms, split 720/720. A 0-point award gives max(800, 640)
        // = 800, split 400/400, so the crossing then runs 960ms rather than 800ms.
        int computedPhasesMs = Mathf.Max(FillMinMs, fillDurationMs - CrossFlashMs);
        crossPhase1Ms = computedPhasesMs / 2;
        // Phase 3 takes the remainder, so an odd total such as 1441 splits 720/721 and no
        // millisecond is lost.
        crossPhase3Ms = computedPhasesMs - crossPhase1Ms;

        BuildCloseButton();
        BuildScoreRow(totalPoints);
        BuildAwardSummary();
        BuildBarRow();

        // The button exists only when a level-up is pending. buttonRow stays null otherwise.
        if (data.HasPendingLevelUp) {
            BuildLevelUpButton();
        }

        // Hover suspends the auto-dismiss so the card stays readable while the pointer is over it.
        Root.RegisterCallback<PointerEnterEvent>(OnPointerEnter);
        Root.RegisterCallback<PointerLeaveEvent>(OnPointerLeave);
        // Dispose card-owned icon resources when the toast leaves the panel.
        Root.RegisterCallback<DetachFromPanelEvent>(_ => iconLoader.Dispose());
    }

    // ------------------------------------------------------------------
    // Sections
    // ------------------------------------------------------------------

    private void BuildCloseButton() {
        var close = new VisualElement();
        close.AddToClassList("ds-toast-close-x");
        close.pickingMode = PickingMode.Position;
        ToastCardChrome.ApplyCloseIcon(close);
        // StopPropagation keeps the click from bubbling to ancestors. CancelExit clears the hold
        // timer before the exit starts.
        close.RegisterCallback<ClickEvent>(evt => {
            evt.StopPropagation();
            CancelExit();
            StartExitTransition();
        });
        Root.Add(close);
    }

    private void BuildScoreRow(int totalPoints) {
        var row = new VisualElement();
        row.AddToClassList("ds-toast-score-row");

        var star = new VisualElement();
        star.AddToClassList("ds-toast-score-star");
        row.Add(star);

        // The invariant culture keeps the separator fixed, e.g. 1234 renders as "+1,234 Dream
        // Score".
        var title = new Label($"+{totalPoints.ToString("N0", CultureInfo.InvariantCulture)} Dream Score");
        title.AddToClassList("ds-toast-title");
        row.Add(title);

        Root.Add(row);
    }

    private void BuildAwardSummary() {
        // Up to two game blocks are rendered; remaining games collapse into
        // a single "...and N more" link that opens the Dream Score Breakdown
        // popup.
        var list = new VisualElement();
        list.AddToClassList("ds-award-list");
        Root.Add(list);

        // Entries with a GameId group by it, and entries without one group by GroupKey. Groups are
        // ordered by point total, largest first, and tied groups keep their first-seen order
        // because OrderByDescending is stable.
        var grouped = data.Deltas
            .GroupBy(d => string.IsNullOrEmpty(d.GameId) ? d.GroupKey : d.GameId)
            .Select(g => new {
                Key = g.Key,
                Total = g.Sum(d => d.PointsDelta),
                Items = g.ToList(),
            })
            .OrderByDescending(g => g.Total)
            .ToList();

        int renderedCount = Mathf.Min(MaxGameBlocks, grouped.Count);
        foreach (var group in grouped.Take(renderedCount)) {
            list.Add(BuildAwardGameBlock(group.Items));
        }

        // Example: five groups draw two blocks plus "...and 3 more". The link is added to Root,
        // not to the list, so it sits below the award list.
        int overflow = grouped.Count - renderedCount;
        if (overflow > 0) {
            var overflowLink = new Label($"...and {overflow} more");
            overflowLink.AddToClassList("ds-toast-reason-row-overflow-link");
            overflowLink.pickingMode = PickingMode.Position;
            overflowLink.RegisterCallback<ClickEvent>(_ => OpenFullBreakdown());
            Root.Add(overflowLink);
        }
    }

    private VisualElement BuildAwardGameBlock(List<DreamScoreEntryDelta> entries) {
        var block = new VisualElement();
        block.AddToClassList("ds-award-block");

        block.Add(BuildAwardHeader(entries));

        // Category rows merge entries of the same category within one game, summing points and
        // counts. They are sorted by CategoryOrder rather than by points.
        var categories = entries
            .GroupBy(e => e.Category)
            .Select(g => new {
                Category = g.Key,
                Points = g.Sum(e => e.PointsDelta),
                Count = g.Sum(e => e.CountDelta),
            })
            .OrderBy(g => CategoryOrder(g.Category))
            .ToList();
        foreach (var cat in categories) {
            block.Add(BuildAwardCategoryRow(cat.Category, cat.Points, cat.Count));
        }

        return block;
    }

    private VisualElement BuildAwardHeader(List<DreamScoreEntryDelta> entries) {
        var header = new VisualElement();
        header.AddToClassList("ds-award-header");

        var art = new VisualElement();
        art.AddToClassList("ds-award-game-art");

        // Prefer an entry with a whole-image icon (IconCount == 0), then any
        // entry with an icon. Without one, fall back to the game's cover,
        // then to the icon of the highest-scoring category.
        var gameArtEntry = entries
            .FirstOrDefault(e => !string.IsNullOrEmpty(e.IconPath) && e.IconCount == 0)
            ?? entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.IconPath));
        if (gameArtEntry != null) {
            iconLoader.Load(art, gameArtEntry.IconPath, gameArtEntry.IconCount, gameArtEntry.IconIndex);
        } else {
            // Reached only when no entry carries an icon path. The cover loads asynchronously and
            // the result is not awaited.
            var gameId = entries.Select(e => e.GameId).FirstOrDefault(id => !string.IsNullOrEmpty(id));
            if (!string.IsNullOrEmpty(gameId)) {
                GameCoverLoader.LoadCoverAsBackgroundAsync(art, gameId!).Forget();
            } else {
                // First() cannot throw here, because every group holds at least one entry.
                ApplyCategoryIcon(art, entries.OrderByDescending(e => e.PointsDelta).First().Category);
            }
        }

        // Art is clickable only when some entry has a GameId. A click dismisses the card and opens
        // that game's view.
        var clickGameId = entries.Select(e => e.GameId).FirstOrDefault(id => !string.IsNullOrEmpty(id));
        if (!string.IsNullOrEmpty(clickGameId)) {
            art.pickingMode = PickingMode.Position;
            art.RegisterCallback<ClickEvent>(evt => {
                evt.StopPropagation();
                CancelExit();
                StartExitTransition();
                GameViewUI.OpenByIdAsync(clickGameId!).Forget();
            });
        }

        header.Add(art);

        // Title falls back from the game name to the entry description, then
        // to a generic string.
        var gameTitle = entries.Select(e => e.GameName).FirstOrDefault(n => !string.IsNullOrEmpty(n))
            ?? entries.Select(e => e.Description).FirstOrDefault(d => !string.IsNullOrEmpty(d))
            ?? "Dream Score earned";
        var title = new Label(gameTitle);
        title.AddToClassList("ds-award-game-title");
        ApplyTitleGradient(title);
        header.Add(title);

        return header;
    }

    private VisualElement BuildAwardCategoryRow(PointCategory category, int points, int count) {
        var row = new VisualElement();
        row.AddToClassList("ds-award-category-row");

        var icon = new VisualElement();
        icon.AddToClassList("ds-award-category-icon");
        ApplyCategoryIcon(icon, category);
        row.Add(icon);

        var label = new Label(CategoryLabel(category, count));
        label.AddToClassList("ds-award-category-label");
        row.Add(label);

        var points_label = new Label($"+ {points:N0} XP");
        points_label.AddToClassList("ds-award-category-points");
        row.Add(points_label);

        return row;
    }

    // Slices the shared category-icon sheet via PointCategoryIconSlicer.
    private void ApplyCategoryIcon(VisualElement icon, PointCategory category) {
        // The sheet is loaded on each call. A null sprite leaves the element's background
        // untouched.
        var sheet = Resources.Load<Texture2D>(CategoryIconSheet);
        var sprite = PointCategoryIconSlicer.GetIcon(sheet, category);
        if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
    }

    private static void ApplyTitleGradient(VisualElement title) {
        title.style.backgroundImage = new StyleBackground(GetTitleGradient());
    }

    // Procedurally generated 256×1 gradient cached as a static Texture2D:
    // same blue across the range, alpha fading 0.62 → 0 with SmoothStep
    // easing. Bilinear filtering, clamped wrap.
    private static Texture2D GetTitleGradient() {
        // Returns the cached texture, so the pixel loop runs at most once per texture lifetime.
        if (titleGradient != null) return titleGradient;
        titleGradient = new Texture2D(TitleGradientWidth, 1, TextureFormat.RGBA32, false) {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        var start = new Color(0.26f, 0.47f, 1f, 0.62f);
        var end = new Color(0.26f, 0.47f, 1f, 0f);
        for (int i = 0; i < TitleGradientWidth; i++) {
            // t runs from 0 to 1 inclusive: i = 0 gives 0 and i = 255 gives 1, so the last pixel
            // is fully transparent.
            var t = (float)i / (TitleGradientWidth - 1);
            titleGradient.SetPixel(i, 0, Color.Lerp(start, end, Mathf.SmoothStep(0f, 1f, t)));
        }
        // After Apply the pixels are no longer CPU-readable, so the texture cannot be edited
        // again. This is why only null triggers a rebuild.
        titleGradient.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return titleGradient;
    }

    /// <summary>
    /// Categories not listed fall back to "Other".
    /// </summary>
    private static string CategoryLabel(PointCategory category, int count) => category switch {
        PointCategory.Completed => count > 1 ? "Finished" : "Finished",
        PointCategory.Created => "Created",
        PointCategory.Played => "Played",
        PointCategory.Liked => "Liked",
        PointCategory.Commented => "Commented",
        _ => "Other",
    };

    /// <summary>
    /// Sort key for category rows: Completed first, Played last, unlisted categories after all of
    /// them.
    /// </summary>
    private static int CategoryOrder(PointCategory category) => category switch {
        PointCategory.Completed => 0,
        PointCategory.Created => 1,
        PointCategory.Liked => 2,
        PointCategory.Commented => 3,
        PointCategory.Played => 4,
        _ => 5,
    };

    private void OpenFullBreakdown() {
        // The popup receives every delta on the card, including the ones already shown in blocks,
        // not just the overflow.
        var entries = data.Deltas.Select(d => d.ToEntry()).ToList();
        DreamScoreBreakdownPopupUI.Show(entries, "Recent Points", onGameClicked: gameId => {
            GameViewUI.OpenByIdAsync(gameId).Forget();
        });
    }

    private void BuildBarRow() {
        var meta = new VisualElement();
        meta.AddToClassList("ds-toast-xp-meta-row");

        // The label and XP text start at the pre-award state. The fill animation later overwrites
        // them.
        levelText = new Label(FormatLevelText(data.FromLevel));
        levelText.AddToClassList("ds-toast-level-text");
        meta.Add(levelText);

        var xpRow = new VisualElement();
        xpRow.AddToClassList("ds-toast-xp-value-row");
        var xpIcon = new VisualElement();
        xpIcon.AddToClassList("ds-toast-xp-icon");
        xpRow.Add(xpIcon);
        xpText = new Label(FormatXpText(data.FromInto, data.FromBand));
        xpText.AddToClassList("ds-toast-xp-text");
        xpRow.Add(xpText);
        meta.Add(xpRow);
        Root.Add(meta);

        barTrack = new VisualElement();
        barTrack.AddToClassList("ds-toast-bar-track");

        barFillBase = new VisualElement();
        barFillBase.AddToClassList("ds-toast-bar-fill");
        barFillBase.AddToClassList("ds-toast-bar-fill-base");
        // The base bar shows pre-award progress, e.g. FromInto 250 of FromBand 1000 gives 25%
        // width.
        barFillBase.style.width = Length.Percent(FromFillPct() * 100f);
        barTrack.Add(barFillBase);

        barFillDelta = new VisualElement();
        barFillDelta.AddToClassList("ds-toast-bar-fill");
        barFillDelta.AddToClassList("ds-toast-bar-fill-delta");
        // The delta bar starts empty and is grown by the fill animations.
        barFillDelta.style.width = Length.Percent(0f);
        barTrack.Add(barFillDelta);

        Root.Add(barTrack);
    }

    private void BuildLevelUpButton() {
        buttonRow = new VisualElement();
        buttonRow.AddToClassList("ds-toast-levelup-row");

        var levelUp = new Button(OnLevelUpButtonClicked) { text = "Level Up!" };
        levelUp.AddToClassList("ds-toast-levelup-button");
        buttonRow.Add(levelUp);

        Root.Add(buttonRow);
    }

    // ------------------------------------------------------------------
    // Animation
    // ------------------------------------------------------------------

    public void Play() {
        // Root is attached before anything is scheduled on it, because its scheduler only runs
        // while it is in a panel.
        parent.Add(Root);
        PlayAudio();

        // ds-toast-state-visible transitions the card in.
        Root.schedule
            .Execute(() => Root.AddToClassList("ds-toast-state-visible"))
            .ExecuteLater(FillTickMs);

        // Bar track glow pulse plays alongside the fill. This is a persistent
        // class toggle; we remove it in ScheduleGlowFadeOut.
        barTrack!.AddToClassList("ds-toast-bar-glow");
        barFillBase!.AddToClassList("ds-toast-bar-glow");
        barFillDelta!.AddToClassList("ds-toast-bar-glow");
        xpText!.AddToClassList("ds-toast-xp-text-glow");

        // The fill waits FillStartDelayMs after Play. CrossedLevel picks between the three-phase
        // crossing fill and the single fill.
        Root.schedule.Execute(() => {
            if (data.CrossedLevel) {
                RunCrossingFillAnimation();
            } else {
                RunSimpleFillAnimation();
            }
        }).ExecuteLater(FillStartDelayMs);

        // Arming the exit here means the 16s hold counts from Play, not from the end of the fill.
        ScheduleExit();
    }

    // No crossing: single fill on the delta bar from the pre-award position
    // to the post-award position, with the number rolling up in lockstep.
    private void RunSimpleFillAnimation() {
        // elapsed adds FillTickMs per tick rather than measuring real time, so late ticks stretch
        // the animation. A 1600ms fill is 100 ticks.
        int elapsed = 0;
        IVisualElementScheduledItem? ticker = null;

        float fromFill = FromFillPct();
        float toFill = ToFillPct();
        // When the post-award fill is not above the pre-award fill, the delta bar stays at zero
        // width.
        float deltaSpan = Mathf.Max(0f, toFill - fromFill);

        long fromInto = data.FromInto;
        long toInto = data.ToInto;

        ticker = Root.schedule.Execute(() => {
            elapsed += FillTickMs;
            // Example: 800ms into a 1600ms fill, t = 0.5 and eased = 0.75.
            float t = Mathf.Clamp01((float)elapsed / fillDurationMs);
            float eased = EaseOutQuad(t);

            // With deltaSpan 0.35 and eased 0.75, the delta bar is 26.25% wide.
            barFillDelta!.style.width = Length.Percent(deltaSpan * eased * 100f);

            // The level text is already at ToLevel from the first tick, because no crossing
            // happens on this path.
            levelText!.text = FormatLevelText(data.ToLevel);
            xpText!.text = FormatXpText(LerpLong(fromInto, toInto, eased), data.ToBand);

            // Pausing the ticker stops further updates. The last tick has already drawn the final
            // width and value.
            if (t >= 1f) {
                ticker?.Pause();
                ScheduleGlowFadeOut();
            }
        }).Every(FillTickMs);
    }

    // Crossing: three phases — fill the old-level band to 100% (delta bar),
    // flash, then fill the new-level band on the delta bar. Number rolls along
    // with the visible bar in each phase.
    private void RunCrossingFillAnimation() {
        int phase = 1;
        int elapsed = 0;
        IVisualElementScheduledItem? ticker = null;

        float fromFill = FromFillPct();
        // Phase 1 grows the delta bar to cover the rest of the old band, e.g. 1 − 0.25 = 0.75.
        float phase1DeltaSpan = Mathf.Max(0f, 1f - fromFill);

        long fromInto = data.FromInto;
        int fromBand = data.FromBand;
        long toInto = data.ToInto;
        int toBand = data.ToBand;

        ticker = Root.schedule.Execute(() => {
            elapsed += FillTickMs;

            if (phase == 1) {
                float t = Mathf.Clamp01((float)elapsed / crossPhase1Ms);
                float eased = EaseOutQuad(t);
                barFillDelta!.style.width = Length.Percent(phase1DeltaSpan * eased * 100f);
                levelText!.text = FormatLevelText(data.FromLevel);
                // The number rolls from FromInto up to the full band value, e.g. 250 → 1,000 /
                // 1,000.
                xpText!.text = FormatXpText(LerpLong(fromInto, fromBand, eased), fromBand);

                if (t >= 1f) {
                    phase = 2;
                    elapsed = 0;
                    // Entering phase 2 resets elapsed, so the flash is timed from zero.
                    barTrack!.AddToClassList("ds-toast-bar-flash");
                    barFillBase!.AddToClassList("ds-toast-bar-flash");
                    barFillDelta!.AddToClassList("ds-toast-bar-flash");
                }
            } else if (phase == 2) {
                // The flash holds for 160ms of counted time, which is 10 ticks.
                if (elapsed >= CrossFlashMs) {
                    barTrack!.RemoveFromClassList("ds-toast-bar-flash");
                    barFillBase!.RemoveFromClassList("ds-toast-bar-flash");
                    barFillDelta!.RemoveFromClassList("ds-toast-bar-flash");
                    // Both bars are zeroed so phase 3 fills the new band from empty, with the
                    // number shown as 0.
                    barFillBase!.style.width = Length.Percent(0f);
                    barFillDelta!.style.width = Length.Percent(0f);
                    levelText!.text = FormatLevelText(data.ToLevel);
                    xpText!.text = FormatXpText(0L, toBand);
                    phase = 3;
                    elapsed = 0;
                }
            } else {
                float t = Mathf.Clamp01((float)elapsed / crossPhase3Ms);
                float eased = EaseOutQuad(t);
                // Phase 3 grows only the delta bar, from 0 to the post-award fraction of the new
                // band.
                barFillDelta!.style.width = Length.Percent(ToFillPct() * eased * 100f);
                levelText!.text = FormatLevelText(data.ToLevel);
                xpText!.text = FormatXpText(LerpLong(0L, toInto, eased), toBand);

                if (t >= 1f) {
                    ticker?.Pause();
                    ScheduleGlowFadeOut();
                }
            }
        }).Every(FillTickMs);
    }

    private void ScheduleGlowFadeOut() {
        // The glow classes are removed 350ms after the fill ends, once on either fill path.
        Root.schedule.Execute(() => {
            barTrack!.RemoveFromClassList("ds-toast-bar-glow");
            barFillBase!.RemoveFromClassList("ds-toast-bar-glow");
            barFillDelta!.RemoveFromClassList("ds-toast-bar-glow");
            xpText!.RemoveFromClassList("ds-toast-xp-text-glow");
        }).ExecuteLater(GlowFadeOutDelayMs);
    }

    private void ScheduleExit() {
        // Cancelling first keeps only one hold timer alive, even after repeated pointer enter and
        // leave.
        CancelExit();
        exitTimer = Root.schedule.Execute(() => StartExitTransition());
        exitTimer.ExecuteLater(HoldMs);
    }

    private void CancelExit() {
        exitTimer?.Pause();
        exitTimer = null;
        // Once dismissed, the pending removal is kept, because StartExitTransition will not rerun
        // to schedule it again.
        if (dismissed) return;
        removeTimer?.Pause();
        removeTimer = null;
    }

    private void StartExitTransition() {
        // Repeated clicks or timers after the first dismissal do nothing, so the removal is
        // scheduled once.
        if (dismissed) return;
        dismissed = true;
        Root.AddToClassList("ds-toast-state-exit");
        // The parent check skips removal if the card was already detached elsewhere.
        removeTimer = Root.schedule.Execute(() => {
            if (Root.parent != null) Root.RemoveFromHierarchy();
        });
        removeTimer.ExecuteLater(ExitTransitionMs);
    }

    private void OnPointerEnter(PointerEnterEvent _) => CancelExit();
    private void OnPointerLeave(PointerLeaveEvent _) {
        // Leaving the card restarts the full hold rather than resuming the remaining time.
        if (!dismissed) ScheduleExit();
    }

    private void OnLevelUpButtonClicked() {
        var player = data.PendingPlayer;
        // Without a pending player the click does nothing, and the card is not dismissed.
        if (player == null) return;

        int fromLevel = player.pendingLevelUpFrom;
        int toLevel = player.dreamLevel;
        // The celebration shows only for a real upward level change. Otherwise the click just
        // dismisses the card.
        if (fromLevel > 0 && toLevel > fromLevel) {
            // Forward the player's recent score entries so the celebration
            // rolls values from the awards that triggered this level-up.
            LevelUpCelebrationUI.Show(fromLevel, toLevel, player.recentScoreEntries);
        }

        CancelExit();
        StartExitTransition();
    }

    private void PlayAudio() {
        // A missing clip or audio manager leaves the toast silent without failing.
        var clip = Resources.Load<AudioClip>(AudioResource);
        if (clip == null) return;
        // The toast can spawn before the audio manager singleton is ready.
        var sources = Singleton<AudioManager>.Obj?.Sources;
        if (sources != null) sources.PlayOneShotFaded(clip, AudioVolume, 0f);
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    private float FromFillPct() => data.FromBand > 0
        ? Mathf.Clamp01((float)data.FromInto / data.FromBand)
        : 0f;

    /// <summary>
    /// A band of 0 counts as full here (1), while FromFillPct treats it as empty (0), so filling
    /// into a band-less level reaches the end of the bar.
    /// </summary>
    private float ToFillPct() => data.ToBand > 0
        ? Mathf.Clamp01((float)data.ToInto / data.ToBand)
        : 1f;

    /// <summary>
    /// Fast start, slow finish: t = 0.5 gives 0.75, and t = 1 gives 1.
    /// </summary>
    private static float EaseOutQuad(float t) => 1f - (1f - t) * (1f - t);

    /// <summary>
    /// Rounds to the nearest whole value, e.g. LerpLong(250, 600, 0.5) = 250 + 175 = 425.
    /// </summary>
    private static long LerpLong(long a, long b, float t) => a + (long)System.Math.Round((double)(b - a) * t);

    private static string FormatLevelText(int level) => $"Level {level}";

    /// <summary>
    /// A band of zero or less shows "Max" instead of a fraction.
    /// </summary>
    private static string FormatXpText(long into, int band) {
        if (band <= 0) return "Max";
        return $"{into.ToString("N0", CultureInfo.InvariantCulture)} / {band.ToString("N0", CultureInfo.InvariantCulture)}";
    }

}
