using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.Internal.RecentGames;
using UI.NewUI.Blur;
using UI.NewUI.Profile.Internal;
using UI.NewUI.Progression;
using UnityEngine;
using UnityEngine.UIElements;
using UIElementsButton = UnityEngine.UIElements.Button;

namespace UI.NewUI.LevelUp
{
    /// <summary>
    /// Full-screen celebration that plays when a playtest session pushes the player
    /// across one or more Dream-level thresholds. Spawns its own UIDocument so it
    /// can render above whatever UI is currently on screen, and destroys itself
    /// when dismissed.
    ///
    /// Usage:
    /// <code>
    /// LevelUpCelebrationUI.Show(fromLevel: 4, toLevel: 5);
    /// </code>
    ///
    /// Animation is driven by USS transitions with staggered
    /// transition-delay. See Resources/UI/LevelUpCelebration.uss and the
    /// .lvlup-state-* classes.
    /// </summary>
    public class LevelUpCelebrationUI : MonoBehaviour
    {
        // Resource paths (relative to Resources/)
        private const string UxmlResource        = "UI/LevelUpCelebration";
        private const string UssResource         = "UI/LevelUpCelebration";
        private const string BadgeSheetResource  = "UI/Profile/DreamLevelBadges";
        private const string LevelUpAudioPathFmt = "Audio/UI/LevelUp{0}";
        private const string SparkleResource     = "Effects/LevelUpSparkParticles";
        private const string SparkleDotResource  = "Effects/LevelUpSparkleDot";
        private const string SparkleShaderName   = "Universal Render Pipeline/Particles/Unlit";

        // Timing (ms).
        private const int CounterTickMs          = 40;
        private const int RevealDelayMs          = 120;
        private const int NewBadgeOvershootMs    = 600;
        private const int MinDismissDelayMs      = 900;
        private const int SortingOrderOnTop      = 1000;
        private const int SparkleLifetimeMs      = 4200;
        private const int ProgressTickMs         = 16;
        private const int TitleGradientWidth     = 256;
        // World-Y of each particle rig. The rigs sit far away from the scene so
        // the main camera never sees their particles; each rig's own ortho
        // camera renders them into a RenderTexture that the UI composites.
        //
        // Two rigs, two layers:
        //   burst    – one-shot sparkle pop on reveal tick (foreground, above badge)
        //   glow     – ambient looping glow for the whole celebration (behind UI)
        private const float SparkleBurstRigY     = -10000f;
        private const float GlowRigY             = -12000f;

        // Shared material for the celebration's particle systems, created once
        // at runtime and assigned to both rigs.
        private static Material sparkleMaterial;

        // Shared title gradient — blue wash fading to transparent, applied to
        // the award titles as a background image.
        private static Texture2D titleGradient;

        // State
        private int fromLevel;
        private int toLevel;
        private IEnumerable<DreamScoreEntry> scoreEntries;
        private VisualElement root;
        private VisualElement backdrop;
        private VisualElement badgeNew;
        private Label headerLabel;
        private Label levelNumberLabel;
        private Label levelTitleLabel;
        private VisualElement totalScoreRow;
        private Label totalScoreLabel;
        private Button closeButton;
        private VisualElement creditsPanel;
        private VisualElement progressPanel;
        private VisualElement progressFill;
        private VisualElement pointsPanel;
        private Label pointsTitleLabel;
        private VisualElement pointsList;
        private Texture2D categorySheet;
        private bool dismissed;
        private ParticleRig burstRig;
        private ParticleRig glowRig;
        private IVisualElementScheduledItem counterTicker;
        private IVisualElementScheduledItem progressTicker;
        private readonly GameArtIconLoader pointsArtLoader = new GameArtIconLoader();

        /// <summary>Surfaced so callers can defer other UI (e.g. event flyout) until the celebration ends.</summary>
        public static bool IsShowing { get; private set; }

        /// <summary>Fired when the celebration is dismissed.</summary>
        public static event Action OnDismissed;

        public static void Show(int fromLevel, int toLevel,
            IEnumerable<DreamScoreEntry> entries = null,
            int? earnedCreditsOverride = null)
        {
            Debug.Log($"[LevelUp] Show({fromLevel} -> {toLevel}) requested");
            // Both an equal level and a lower level are rejected, so the counter ticker below
            // always has at least one step to climb.
            if (toLevel <= fromLevel)
            {
                Debug.LogWarning($"[LevelUp] Skipped — toLevel {toLevel} <= fromLevel {fromLevel}");
                return;
            }

            var uxml = Resources.Load<VisualTreeAsset>(UxmlResource);
            if (uxml == null)
            {
                Debug.LogError($"[LevelUp] VisualTreeAsset not found at Resources/{UxmlResource}.uxml — did Unity import it? (Reimport Resources/UI)");
                return;
            }

            // Borrow PanelSettings from any existing UIDocument so this celebration
            // inherits scaleMode, targetDisplay, settings — important for resolution
            // consistency. Without this, the new UIDocument's panelSettings stays
            // null and the celebration may render at the wrong size or not at all.
            var sharedSettings = FindExistingPanelSettings();
            if (sharedSettings == null)
            {
                Debug.LogWarning("[LevelUp] No existing UIDocument found to borrow PanelSettings from — celebration may not render. Is any UI on screen?");
            }

            var go = new GameObject("LevelUpCelebrationUI");
            // Components added to an inactive GameObject do not get OnEnable yet. OnEnable on
            // LevelUpCelebrationUI then runs only at SetActive(true) below, after the fields have
            // been set. Without this, OnEnable would fire during AddComponent, while fromLevel,
            // toLevel and scoreEntries were still default.
            go.SetActive(false); // keep disabled until UXML/USS are assigned so OnEnable runs once with the full state, then Active again

            var doc = go.AddComponent<UIDocument>();
            // sharedSettings may be null here. The document is still created and shown, but it may
            // not render.
            doc.panelSettings = sharedSettings;
            doc.visualTreeAsset = uxml;
            doc.sortingOrder = SortingOrderOnTop;

            var ui = go.AddComponent<LevelUpCelebrationUI>();
            ui.fromLevel = fromLevel;
            ui.toLevel = toLevel;
            ui.scoreEntries = entries;

            // IsShowing is raised before activation and stays true even if OnEnable bails out
            // early. In that case only ClearAndCloseAsync, which runs only after a dismiss, or
            // the object's destruction lowers it.
            IsShowing = true;
            go.SetActive(true); // OnEnable runs here, in the correct order: panelSettings set → UXML there → Resources loadable
        }

        /// <summary>
        /// Finds a valid PanelSettings by scanning active UIDocuments in the scene.
        /// Returns the first non-null panelSettings found, or null if there is none.
        /// </summary>
        private static PanelSettings FindExistingPanelSettings()
        {
            return UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Select(d => d.panelSettings)
                .FirstOrDefault(ps => ps != null);
        }

        private void OnEnable()
        {
            var doc = GetComponent<UIDocument>();
            // rootVisualElement can be null if the document didn't build its
            // tree; the celebration bails out in that case.
            root = doc.rootVisualElement;
            if (root == null)
            {
                Debug.LogError("[LevelUp] rootVisualElement is null in OnEnable — UIDocument didn't build its tree");
                return;
            }
            // Sanity log so we can confirm the panelSettings flow through to
            // this document in the Console when debugging.
            Debug.Log($"[LevelUp] OnEnable — root has {root.childCount} child(ren), panelSettings={(doc.panelSettings != null ? "set" : "NULL")}");

            // Wire up the stylesheet — UIDocument auto-loads the UXML asset but
            // the StyleSheet is a separate asset that must be attached manually.
            var ss = Resources.Load<StyleSheet>(UssResource);
            if (ss != null && !root.styleSheets.Contains(ss))
                root.styleSheets.Add(ss);
            else if (ss == null)
                Debug.LogWarning($"[LevelUp] StyleSheet not found at Resources/{UssResource}.uss — animations won't render");

            QueryElements();

            // These three elements are dereferenced without null checks throughout the sequence.
            // Other elements are used with ?. or are assumed to be present, such as headerLabel,
            // totalScoreRow, creditsPanel, pointsPanel and pointsTitleLabel.
            if (backdrop == null || badgeNew == null || levelNumberLabel == null)
            {
                Debug.LogError($"[LevelUp] Required elements missing (backdrop={backdrop != null}, badgeNew={badgeNew != null}, levelNumber={levelNumberLabel != null}) — UXML structure mismatch or USS not loaded");
                return;
            }

            UIToolkitBlurPlate.Attach(backdrop, -100, 0f);

            BindBadge();
            BindStaticText();

            // This is the only path to Dismiss. Without a close-button element, the celebration
            // can never be dismissed, and IsShowing stays true.
            closeButton?.RegisterCallback<ClickEvent>(_ => Dismiss());

            PlayAnimationSequence();
        }

        private void OnDestroy()
        {
            counterTicker?.Pause();
            progressTicker?.Pause();
            pointsArtLoader.Dispose();
            burstRig?.Dispose();
            burstRig = null;
            glowRig?.Dispose();
            glowRig = null;

            if (!dismissed)
            {
                dismissed = true;
                IsShowing = false;
                OnDismissed?.Invoke();
            }
        }

        // ---------- bind + animation ----------

        private void QueryElements()
        {
            backdrop          = root.Q<VisualElement>("backdrop");
            badgeNew          = root.Q<VisualElement>("badge-new");
            headerLabel       = root.Q<Label>("header-label");
            levelNumberLabel  = root.Q<Label>("level-number");
            levelTitleLabel   = root.Q<Label>("level-title");
            totalScoreRow     = root.Q<VisualElement>("total-score-row");
            totalScoreLabel   = root.Q<Label>("total-score");
            closeButton       = root.Q<UIElementsButton>("close-button");
            creditsPanel        = root.Q<VisualElement>("credits-panel");
            progressPanel       = root.Q<VisualElement>("level-progress-panel");
            progressFill        = root.Q<VisualElement>("level-progress-fill");
            pointsPanel         = root.Q<VisualElement>("points-panel");
            pointsTitleLabel    = root.Q<Label>("points-title");
            pointsList          = root.Q<VisualElement>("points-rows");
        }

        private void BindBadge()
        {
            var sheet = Resources.Load<Texture2D>(BadgeSheetResource);
            if (sheet == null)
                Debug.LogWarning($"[LevelUp] Badge sheet not found at Resources/{BadgeSheetResource}.png — badge will be blank");

            var sprite = DreamLevelBadgeSlicer.GetBadge(sheet, toLevel);
            if (sprite != null)
                badgeNew.style.backgroundImage = new StyleBackground(sprite);
        }

        private void BindStaticText()
        {
            // The total shown is the player's current dreamScore, which the
            // awarding code already updated before Show() was called.
            var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
            var toScore = player?.dreamScore ?? 0L;

            // The label starts at fromLevel. StartCounterTicker then steps it up to toLevel one
            // value every 40 ms, so going from 4 to 6 reaches "Level 6" after about 80 ms.
            levelNumberLabel.text = $"Level {fromLevel.ToString(CultureInfo.InvariantCulture)}";
            levelTitleLabel.text  = $"- {DreamLevelConfig.TitleForLevel(toLevel)}";
            totalScoreLabel.text  = toScore.ToString("N0", CultureInfo.InvariantCulture);

            // Reset the level-progress fill before the reveal plays — AnimateProgressBar
            // winds it up to the new value after the title appears.
            if (progressFill != null)
                progressFill.style.width = Length.Percent(0f);

            // Credits panel stays hidden; the points panel shows the total of
            // the entries and is only displayed when there are entries.
            creditsPanel.style.display = DisplayStyle.None;
            // Sum runs over an int, so a very large total can overflow. When entries is null, the
            // total is 0 and the panel is hidden.
            var totalPoints = scoreEntries?.Sum(e => e.points) ?? 0;
            pointsTitleLabel.text = totalPoints.ToString("N0", CultureInfo.InvariantCulture);
            pointsPanel.style.display = (scoreEntries != null && scoreEntries.Any())
                ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void PlayAnimationSequence()
        {
            // Fade in the dim backdrop + the "Level UP!" header
            backdrop.AddToClassList("lvlup-state-visible");
            headerLabel.AddToClassList("lvlup-state-visible");

            // Persistent ambient glow — starts now, runs for whole celebration.
            StartPersistentGlow();

            // After RevealDelayMs, start the punchy badge bounce + particle burst
            root.schedule.Execute(StartReveal).ExecuteLater(RevealDelayMs);
        }

        private void StartReveal()
        {
            // Badge: skip the slow reveal phase — straight into overshoot + settle
            badgeNew.AddToClassList("lvlup-state-revealing");

            // Play "Level Up" jingle on the reveal tick
            PlayLevelUpSound();

            // Fire the burst of sparkles exactly when the badge starts emerging
            SpawnSparkleBurst();

            // Swap to settled state after the overshoot window.
            root.schedule.Execute(() =>
            {
                badgeNew.RemoveFromClassList("lvlup-state-revealing");
                badgeNew.AddToClassList("lvlup-state-settled");

                // Level number appears + counter ticker starts once badge settles
                levelNumberLabel.AddToClassList("lvlup-state-visible");
                StartCounterTicker();
            }).ExecuteLater(NewBadgeOvershootMs);

            // Level title + total score + progress + points section fade in later.
            root.schedule.Execute(() =>
            {
                levelTitleLabel.AddToClassList("lvlup-state-visible");
                totalScoreRow.AddToClassList("lvlup-state-visible");
                progressPanel?.AddToClassList("lvlup-state-visible");
                AnimateProgressBar();
                RevealPointsBreakdown();
            }).ExecuteLater(MinDismissDelayMs);
        }

        /// <summary>
        /// Renders one block per game: the game's title over its category rows
        /// (Played / Liked / Finished - whatever it earned at). Blocks are
        /// ordered newest first.
        /// </summary>
        private void RevealPointsBreakdown()
        {
            // scoreEntries is enumerated once here through ToList. It was already enumerated in
            // BindStaticText, so a lazy sequence is evaluated several times in total.
            if (pointsList == null || scoreEntries == null) return;
            var entries = scoreEntries.ToList();
            if (entries.Count == 0) return;

            pointsList.Clear();

            if (categorySheet == null)
                categorySheet = Resources.Load<Texture2D>("UI/Profile/PointCategoryIcons");

            // Entries are grouped by game (or by group key when there is no
            // game) and ordered by the most recent UpdatedUtc in each group.
            foreach (var group in entries
                         .GroupBy(e => string.IsNullOrEmpty(e.gameId) ? e.groupKey : e.gameId)
                         .Select(g => new
                         {
                             Title = g.Select(e => e.gameName).FirstOrDefault(n => !string.IsNullOrEmpty(n))
                                     ?? g.First().description,
                             Points = g.Sum(e => e.points),
                             Newest = g.Max(e => e.updatedUtc),
                             Entries = g.ToList()
                         })
                         .OrderByDescending(g => g.Newest))
            {
                var award = BuildAwardBlock(group.Title, group.Entries);
                pointsList.Add(award);
            }

            pointsPanel.AddToClassList("lvlup-state-visible");
        }

        /// <summary>
        /// One award block: a game title over its category rows, one row per
        /// category with the summed points and counts.
        /// </summary>
        private VisualElement BuildAwardBlock(
            string title,
            List<DreamScoreEntry> entries)
        {
            var block = new VisualElement();
            block.AddToClassList("lvlup-award-block");
            block.Add(BuildAwardHeader(title, entries));

            // Sums by category, in the fixed slice order.
            var rows = entries
                .GroupBy(e => (PointCategory)e.category)
                .Select(g => new
                {
                    Category = g.Key,
                    Points = g.Sum(e => e.points),
                    Count = g.Sum(e => e.count)
                })
                .OrderBy(g => CategoryOrder(g.Category));

            foreach (var row in rows)
                block.Add(BuildAwardCategoryRow(row.Category, row.Points, row.Count));

            return block;
        }

        /// <summary>
        /// Game header: the best icon the entries carry (a real level
        /// thumbnail when one exists, else the game cover, else the leading
        /// category's icon), then the game's title in the shared gradient.
        /// </summary>
        private VisualElement BuildAwardHeader(string title, List<DreamScoreEntry> entries)
        {
            var header = new VisualElement();
            header.AddToClassList("lvlup-award-header");

            var art = new VisualElement();
            art.AddToClassList("lvlup-award-game-art");
            var artInner = new VisualElement();
            artInner.AddToClassList("lvlup-award-game-art-inner");
            art.Add(artInner);

            // A real thumbnail beats the game cover - prefer level art.
            var iconEntry = entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.iconPath) && e.iconCount == 0)
                            ?? entries.FirstOrDefault(e => !string.IsNullOrEmpty(e.iconPath));
            if (iconEntry != null)
            {
                pointsArtLoader.Load(artInner, iconEntry.iconPath, iconEntry.iconCount, iconEntry.iconIndex);
            }
            else
            {
                var gameId = entries.Select(e => e.gameId).FirstOrDefault(id => !string.IsNullOrEmpty(id));
                if (!string.IsNullOrEmpty(gameId))
                    GameCoverLoader.LoadCoverAsBackgroundAsync(artInner, gameId).Forget();
                else
                    ApplyCategoryIcon(artInner, (PointCategory)entries.OrderByDescending(e => e.points).First().category);
            }

            header.Add(art);

            var titleLabel = new Label(string.IsNullOrEmpty(title) ? "Dream Score earned" : title);
            titleLabel.AddToClassList("lvlup-award-game-title");
            ApplyTitleGradient(titleLabel);
            header.Add(titleLabel);

            return header;
        }

        private VisualElement BuildAwardCategoryRow(PointCategory category, int points, int count)
        {
            var row = new VisualElement();
            row.AddToClassList("lvlup-award-category-row");

            var icon = new VisualElement();
            icon.AddToClassList("lvlup-award-category-icon");
            ApplyCategoryIcon(icon, category);
            row.Add(icon);

            var label = new Label(CategoryLabel(category, count));
            label.AddToClassList("lvlup-award-category-label");
            row.Add(label);

            var pointsRow = new VisualElement();
            pointsRow.AddToClassList("lvlup-award-points-row");
            var pointsIcon = new VisualElement();
            pointsIcon.AddToClassList("lvlup-award-points-icon");
            pointsRow.Add(pointsIcon);

            // This line uses the current culture, unlike the invariant culture used for the
            // totals, so the digit grouping can differ between locales.
            var pointsLabel = new Label($"+ {points:N0}");
            pointsLabel.AddToClassList("lvlup-award-category-points");
            pointsRow.Add(pointsLabel);

            row.Add(pointsRow);
            return row;
        }

        private void ApplyCategoryIcon(VisualElement icon, PointCategory category)
        {
            var sprite = PointCategoryIconSlicer.GetIcon(categorySheet, category);
            if (sprite != null)
                icon.style.backgroundImage = new StyleBackground(sprite);
        }

        /// <summary>
        /// Applies the shared gradient as a background image on the title
        /// element itself.
        /// </summary>
        private static void ApplyTitleGradient(VisualElement title)
        {
            title.style.backgroundImage = new StyleBackground(GetTitleGradient());
        }

        /// <summary>
        /// 256×1 gradient: blue at alpha 0.48 on the left → alpha 0 on the right.
        /// Memoized because every award title reuses the same look.
        /// </summary>
        private static Texture2D GetTitleGradient()
        {
            if (titleGradient != null) return titleGradient;

            titleGradient = new Texture2D(TitleGradientWidth, 1, TextureFormat.RGBA32, false);
            titleGradient.filterMode = FilterMode.Bilinear;
            titleGradient.wrapMode = TextureWrapMode.Clamp;
            titleGradient.hideFlags = HideFlags.HideAndDontSave;

            var topColor = new Color(0.18f, 0.48f, 1f, 0.48f);
            var bottomColor = new Color(0.18f, 0.48f, 1f, 0f);
            for (var x = 0; x < TitleGradientWidth; x++)
            {
                // Dividing by width minus 1 makes t run from 0 to 1 inclusive. At pixel 0 t is 0,
                // giving alpha 0.48; at pixel 255 t is 1, giving alpha 0. SmoothStep flattens both
                // ends.
                var t = x / (float)(TitleGradientWidth - 1);
                titleGradient.SetPixel(x, 0, Color.Lerp(topColor, bottomColor, Mathf.SmoothStep(0f, 1f, t)));
            }
            // makeNoLongerReadable is true, so the pixels are freed on the CPU side and the
            // texture cannot be edited afterwards. HideAndDontSave keeps this static texture alive
            // across scene loads.
            titleGradient.Apply(false, true);

            return titleGradient;
        }

        /// <summary>
        /// Fills the level-progress bar from 0% to the player's current fill
        /// at their new (post-level) level. Runs on its own ticker so it doesn't
        /// conflict with the level-number counter.
        /// </summary>
        private void AnimateProgressBar()
        {
            if (progressFill == null) return;
            progressTicker?.Pause();

            var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
            // The target uses the player's live level when known, clamped to 1–100, and falls back
            // to toLevel when it is not.
            var level = Mathf.Clamp(player?.dreamLevel ?? toLevel, 1, 100);
            var score = player?.dreamScore ?? 0L;
            var targetPct = DreamLevelConfig.LevelFillPct(score, level);

            int animElapsed = 0;
            const int animDurationMs = 900;
            const int animTickMs = ProgressTickMs;
            progressFill.style.width = Length.Percent(0f);

            progressTicker = root.schedule.Execute(() =>
            {
                animElapsed += animTickMs;
                // The animation takes 900 ms at 16 ms per tick, which is about 57 ticks. At t =
                // 0.5 the fill is 0.75 of the target. This assumes targetPct is a fraction from 0
                // to 1, since it is multiplied by 100.
                var t = Mathf.Clamp01((float)animElapsed / animDurationMs);
                progressFill.style.width = Length.Percent(targetPct * EaseOutQuad(t) * 100f);
                if (t >= 1f)
                    progressTicker?.Pause();
            }).Every(animTickMs);
        }

        private static string CategoryLabel(PointCategory category, int count)
        {
            switch (category)
            {
                case PointCategory.Completed: return "Finished";
                case PointCategory.Created: return "Created";
                case PointCategory.Liked: return "Liked";
                case PointCategory.Commented: return "Commented";
                case PointCategory.Played: return "Played";
                default: return "Other";
            }
        }

        private static int CategoryOrder(PointCategory category)
        {
            switch (category)
            {
                case PointCategory.Completed: return 0;
                case PointCategory.Created: return 1;
                case PointCategory.Liked: return 2;
                case PointCategory.Commented: return 3;
                case PointCategory.Played: return 4;
                default: return 5;
            }
        }

        /// <summary>
        /// Ease-out quadratic: fast start, gentle finish. Makes the fill feel
        /// like it's landing rather than snapping — avoids the robotic
        /// constant-velocity look of a linear bar animation.
        /// </summary>
        private static float EaseOutQuad(float t) => 1f - (1f - t) * (1f - t);

        /// <summary>Ticks the level-number label from <see cref="fromLevel"/> to <see cref="toLevel"/>.</summary>
        private void StartCounterTicker()
        {
            var current = fromLevel;
            counterTicker = root.schedule.Execute(() =>
            {
                if (current >= toLevel)
                {
                    counterTicker?.Pause();
                    return;
                }

                current++;
                levelNumberLabel.text = $"Level {current.ToString(CultureInfo.InvariantCulture)}";
            }).Every(CounterTickMs);
        }


        // ---------- juice: sound, particles ----------

        /// <summary>
        /// Picks one of the three "Level Up N" jingles at random and plays it
        /// through the shared <see cref="AudioManager.Sources"/> at full volume.
        /// No-op if the clip is missing or the audio manager isn't online.
        /// </summary>
        private void PlayLevelUpSound()
        {
            // The upper bound of Random.Range is exclusive for ints, so the variant is 1, 2 or 3.
            int variant = UnityEngine.Random.Range(1, 4);
            var clip = Resources.Load<AudioClip>(string.Format(LevelUpAudioPathFmt, variant));
            if (clip != null && Singleton<AudioManager>.Obj?.Sources != null)
                Singleton<AudioManager>.Obj.Sources.PlayOneShotFaded(clip, 1.0f, 0f);
        }

        /// <summary>
        /// Burst of sparkles fired exactly when the badge reveal kicks off.
        /// Layers on top of the persistent ambient glow for a clear punctuation.
        /// </summary>
        private void SpawnSparkleBurst()
        {
            var prefab = Resources.Load<GameObject>(SparkleResource);
            if (prefab == null)
            {
                Debug.LogError($"[LevelUp] Sparkle prefab NOT FOUND at Resources/{SparkleResource} — run PelnoRo/Setup/Install LevelUp Sparkle Prefab");
                return;
            }

            var go = Instantiate(prefab);
            // The prefab may carry its own Canvas child; it would render on top
            // of the celebration, so disable it — particles don't need a Canvas.
            var innerCanvas = go.GetComponentInChildren<Canvas>(true);
            if (innerCanvas != null) innerCanvas.enabled = false;

            // This searches active children only. If the prefab's ParticleSystem is inactive, it
            // is reported as missing.
            var ps = go.GetComponentInChildren<ParticleSystem>();
            if (ps == null)
            {
                Debug.LogError("[LevelUp] Sparkle prefab has NO ParticleSystem component!");
                Destroy(go);
                return;
            }

            // Override the prefab's material with the runtime URP particle
            // material + our spark texture.
            var particleMat = GetSparkleMaterial();
            if (particleMat != null)
            {
                var psRenderer = ps.GetComponent<ParticleSystemRenderer>();
                psRenderer.sharedMaterial = particleMat;
            }

            // Override a few main-module settings for this use case:
            //   - Local-space simulation.
            //   - Shorter lifetime: lets the badge pop be the focus.
            //   - Larger sprite size, slower speed and light gravity.
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime   = 3f;
            main.startSizeMultiplier = 2.5f;
            main.startSpeedMultiplier = 0.5f;
            main.gravityModifierMultiplier = 0.1f;

            // A second reveal would overwrite burstRig without disposing the previous one. The
            // reveal runs once per instance.
            burstRig = MountParticleRig(go, SparkleBurstRigY, behindStack: false, name: "LevelUpSparkleBurst");
            ps.Play();

            // 4200 ms leaves margin beyond the 3 s particle lifetime, so the rig is torn down only
            // after the last spark has faded.
            root.schedule.Execute(() =>
            {
                burstRig?.Dispose();
                burstRig = null;
            }).ExecuteLater(SparkleLifetimeMs);
        }

        /// <summary>
        /// Soft warm glow that runs behind the badge for the whole celebration.
        /// The particle system is mounted on its own rig, inserted behind the
        /// rest of the UI stack.
        /// </summary>
        private void StartPersistentGlow()
        {
            var go = BuildGlowParticle();
            glowRig = MountParticleRig(go, GlowRigY, behindStack: true, name: "LevelUpGlow");
            // The glow rig is never disposed before OnDestroy, so it loops for the whole
            // celebration.
            go.GetComponent<ParticleSystem>().Play();
        }

        /// <summary>
        /// Builds a ready-to-play glow ParticleSystem. Caller mounts it on a rig
        /// (camera + layer) maintained by <see cref="MountParticleRig"/>.
        /// </summary>
        private GameObject BuildGlowParticle()
        {
            var go = new GameObject("LevelUpGlowPS");
            var ps = go.AddComponent<ParticleSystem>();
            // Stopping right after AddComponent keeps the system from emitting before its modules
            // are configured. Play is called once it is mounted.
            ps.Stop();

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = 3.5f;
            main.startSpeed = 16f;
            main.startSize = 150f;
            main.startColor = new Color(1f, 0.82f, 0.45f, 0.16f); // faint warm tint
            // Gravity 0 keeps motion purely from the emitter's initial velocity
            // — no "fall" drift.
            main.gravityModifier = 0f;
            // The cap of 60 is well above the steady state of 7 per second times 3.5 s, which is
            // about 25 alive at once.
            main.maxParticles = 60;

            var emission = ps.emission;
            emission.rateOverTime = 7f;

            // Circle emitter around the badge.
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 110f;

            // Alpha over lifetime: rise from 0 to full at 45% of the lifetime,
            // then fade back to 0. Colour stays white.
            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.45f),
                    new GradientAlphaKey(0f, 1f),
                });
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(fade);

            var psRenderer = go.GetComponent<ParticleSystemRenderer>();
            psRenderer.sharedMaterial = GetSparkleMaterial();
            psRenderer.renderMode = ParticleSystemRenderMode.Billboard;

            return go;
        }

        /// <summary>
        /// One renderable rig: own root, own camera, own layer. The rig's camera
        /// renders its off-screen particles into an RT; the layer composites
        /// that RT into this UIDocument.
        /// </summary>
        private ParticleRig MountParticleRig(GameObject psGo, float rigY, bool behindStack, string name)
        {
            // Each rig sits at its own far-off Y, so the two cameras never capture each other's
            // particles and the main camera sees neither.
            var rig = new GameObject(name + "Rig");
            rig.transform.position = new Vector3(0f, rigY, 0f);

            psGo.transform.SetParent(rig.transform, false);
            psGo.transform.localPosition = Vector3.zero;

            // The RT matches the current screen size in pixels, and the ortho size below is half
            // the screen height, so one world unit maps to one pixel. A glow startSize of 150
            // therefore draws about 150 px wide, and the shape radius of 110 puts the emitter
            // circle about 110 px from the centre.
            var rt = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.ARGB32)
                { name = name + "RT" };

            var cam = new GameObject(name + "Cam");
            cam.transform.SetParent(rig.transform, false);
            // The camera sits 10 units behind the rig root. The near and far planes of 0.1 and 50
            // enclose the particles at local z 0.
            cam.transform.localPosition = new Vector3(0f, 0f, -10f);
            var ortho = cam.AddComponent<Camera>();
            ortho.orthographic = true;
            ortho.orthographicSize = Screen.height * 0.5f;
            ortho.clearFlags = CameraClearFlags.SolidColor;
            ortho.backgroundColor = new Color(0f, 0f, 0f, 0f);
            ortho.nearClipPlane = 0.1f;
            ortho.farClipPlane = 50f;
            ortho.targetTexture = rt;

            // PickingMode.Ignore lets clicks pass through the full-screen layer, so the close
            // button stays clickable under the particles.
            var layer = new VisualElement { name = name + "Layer", pickingMode = PickingMode.Ignore };
            layer.style.position = Position.Absolute;
            layer.style.left = layer.style.right = layer.style.top = layer.style.bottom = 0;
            layer.style.backgroundImage = Background.FromRenderTexture(rt);

            // Index 1 places the glow layer directly after the root's first child, which keeps it
            // behind everything that follows. If the UXML has no children, Insert(1) throws. The
            // burst layer is appended last, so it draws above the badge.
            if (behindStack)
                root.Insert(1, layer);
            else
                root.Add(layer);

            return new ParticleRig { Rig = rig, Rt = rt, Layer = layer };
        }

        /// <summary>
        /// Creates and caches the shared sparkle Material used by both rigs.
        /// Returns null if the particle shader can't be found.
        /// </summary>
        private static Material GetSparkleMaterial()
        {
            if (sparkleMaterial != null) return sparkleMaterial;

            var shader = Shader.Find(SparkleShaderName);
            // Shader.Find returns null when the shader is stripped from the build or absent; the
            // null is not cached, so every later call searches again.
            if (shader == null)
            {
                Debug.LogError($"[LevelUp] Shader '{SparkleShaderName}' not found — sparkles can't render");
                return null;
            }
            // The material is static and shared by both rigs and by every celebration. It is never
            // destroyed here, so disposing a rig leaves it in place.
            sparkleMaterial = new Material(shader) { name = "LevelUpSparkle (runtime)" };
            sparkleMaterial.SetTexture("_BaseMap", Resources.Load<Texture2D>(SparkleDotResource));
            sparkleMaterial.SetColor("_BaseColor", Color.white);
            // URP transparent-blended property contract: _Surface=1.0 +
            // SrcAlpha/OneMinusSrcAlpha + _ZWrite=0 + the explicit
            // _SURFACE_TYPE_TRANSPARENT keyword.
            sparkleMaterial.SetFloat("_Surface", 1f);
            sparkleMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            sparkleMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            sparkleMaterial.SetFloat("_ZWrite", 0f);
            sparkleMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            sparkleMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            return sparkleMaterial;
        }

        /// <summary>
        /// One UI-layer particle pipeline: off-screen root + ortho Camera 10u
        /// behind it + RT + UI layer.
        /// </summary>
        private class ParticleRig
        {
            public GameObject Rig;
            public RenderTexture Rt;
            public VisualElement Layer;
            /// <summary>
            /// Tear down all components in the rig, release the RT, and detach
            /// + remove the UI layer. Safe to call multiple times.
            /// </summary>
            public void Dispose()
            {
                // Each field is nulled after it is released, which makes a repeat call a no-op.
                // Destroy is deferred until the end of the frame.
                if (Layer != null) { Layer.RemoveFromHierarchy(); Layer = null; }
                if (Rig != null) { Destroy(Rig); Rig = null; }
                // Release frees the GPU memory. Destroy then removes the RenderTexture object
                // itself.
                if (Rt != null) { Rt.Release(); Destroy(Rt); Rt = null; }
            }
        }


        // ---------- dismissal ----------

        private void Dismiss()
        {
            // The flag guards against repeated clicks during the awaited frame, so teardown and
            // OnDismissed run only once.
            if (dismissed) return;
            dismissed = true;
            ClearAndCloseAsync().Forget();
        }

        /// <summary>
        /// Clears the server-side pending level-up flag (fire-and-forget, errors
        /// ignored), yields a frame, then destroys the celebration and notifies
        /// <see cref="OnDismissed"/> listeners.
        /// </summary>
        private async UniTaskVoid ClearAndCloseAsync()
        {
            // Only synchronous throws are caught here. Errors from the returned task itself are
            // dropped by Forget.
            try { Singleton<PlayerManager>.Obj?.ClearPendingLevelUp().Forget(); } catch { /* teardown should not fail */ }

            // Resume on a main-thread Update frame before tearing down.
            await UniTask.Yield(PlayerLoopTiming.Update);

            // The Unity null check covers the case where the object was already destroyed during
            // the yield. OnDestroy then pauses the tickers and releases the rigs.
            if (this != null && gameObject != null)
                Destroy(gameObject);
            // IsShowing is reset and listeners are notified even when the object was already gone,
            // so callers waiting on the celebration are released.
            IsShowing = false;
            OnDismissed?.Invoke();
        }
    }
}
