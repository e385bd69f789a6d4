/*
 * Shows a floating widget for the generation jobs in GenerationTracker, built lazily with UI
 * Toolkit over a uGUI blur panel. Bootstrap creates one hidden, persistent instance after the
 * first scene load, and OnEnable hooks tracker and mode events. Every handler funnels into
 * Refresh, which does nothing until EnsureUI has built the UI; only OnAdded builds it, retrying if
 * the scene has no UIDocument yet. Refresh picks the primary job, sets visibility, badge and
 * expanded list, and sizes the blur. ToggleExpand animates both heights and holds _animCts, which
 * tells Refresh to leave arrow, badge and list visibility alone. Static methods let other code
 * drive the single instance.
 */
using System.Collections.Generic;
using System.Linq;
using DraveVex.Internal;
using Cysharp.Threading.Tasks;
using UI.NewUI.DreamScoreToast;
using UI.NewUI.DreamScoreToast.Internal;
using LeTai.Asset.TranslucentImage;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Button = UnityEngine.UIElements.Button;

namespace UI.NewUI.GenerationQueue.Bubble
{
    /// <summary>
    /// Floating bubble widget for active generations. Spawns when at least one
    /// game is generating. Multiple in-flight jobs collapse into:
    ///   - one primary bubble (latest completed, else latest, full-size)
    ///   - a count badge ("N") + tap-to-expand arrow when 2+ jobs
    ///   - the rest listed beside the primary when expanded
    /// </summary>
    public class GenerationBubbleWidgetUI : MonoBehaviour
    {
        /// <summary>
        /// Set once by Bootstrap; every static entry point returns early while it is null.
        /// </summary>
        private static GenerationBubbleWidgetUI _instance;
        /// <summary>
        /// Secondary bubbles keyed by JobId, each paired with its ring so updates need no re-query;
        /// after RefreshExpanded it never holds the primary job or jobs no longer tracked.
        /// </summary>
        private readonly Dictionary<string, (VisualElement entry, ProgressRingElement ring)> _expandedEntries = new();

        private VisualElement _root;
        private VisualElement _widgetRoot;
        private VisualElement _primaryIcon;
        private VisualElement _primaryCancelBtn;
        private VisualElement _countBadge;
        private VisualElement _expandedList;
        private VisualElement _arrowUp;
        private VisualElement _arrowDown;
        private ProgressRingElement _primaryRing;
        private Label _primaryStatus;
        private Label _countLabel;
        private Button _viewAllBtn;
        private Texture2D _tempIcon;
        /// <summary>
        /// Flipped at the start of ToggleExpand, before its animation finishes, so a Refresh
        /// mid-animation already sees the new state.
        /// </summary>
        private bool _expanded;
        private bool _isSuppressed;

        private VisualElement _bubbleContainer;
        /// <summary>
        /// Non-null only while a ToggleExpand animation runs; Refresh checks it so it does not
        /// override the animation's visibility changes, and the animation sets it back to null when
        /// done.
        /// </summary>
        private CancellationTokenSource _animCts;
        
        private GameObject _blurCanvasGo;
        private GameObject _blurPanelGo;
        private RectTransform _blurRect;

        /// <summary>
        /// Runs after the first scene load; the hidden GameObject survives scene changes, and
        /// AddComponent fires OnEnable, which subscribes to the tracker.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            var go = new GameObject("GenerationBubbleWidget") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<GenerationBubbleWidgetUI>();
        }

        private void OnEnable()
        {
            GenerationTracker.OnGenerationAdded += OnAdded;
            GenerationTracker.OnTrackingUpdated += OnUpdated;
            GenerationTracker.OnAssetReady += OnAsset;
            GenerationTracker.OnGameReady += OnReady;
            GenerationTracker.OnGenerationFailed += OnFailed;
            GenerationTracker.OnGenerationCancelled += OnCancelled;
            GenerationTracker.OnGenerationsCleared += OnCleared;
            // Mode changes matter because Refresh hides the widget while the mode is Remote.
            GameFlow.ModeChangedEvent.SubscribePermanent(OnModeChanged);
        }

        private void OnDisable()
        {
            GenerationTracker.OnGenerationAdded -= OnAdded;
            GenerationTracker.OnTrackingUpdated -= OnUpdated;
            GenerationTracker.OnAssetReady -= OnAsset;
            GenerationTracker.OnGameReady -= OnReady;
            GenerationTracker.OnGenerationFailed -= OnFailed;
            GenerationTracker.OnGenerationCancelled -= OnCancelled;
            GenerationTracker.OnGenerationsCleared -= OnCleared;
            GameFlow.ModeChangedEvent.Handlers -= OnModeChanged;
        }

        /// <summary>
        /// The blur canvas is parented under this object but is destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (_blurCanvasGo != null) Destroy(_blurCanvasGo);
        }
        
        void OnUpdated(TrackedGeneration _) => Refresh();
        /// <summary>
        /// Only GoalIconComplete steps trigger a refresh, because ApplyBubble shows no other asset
        /// texture.
        /// </summary>
        void OnAsset(TrackedGeneration _, string step, string message) { if (step == "GoalIconComplete") Refresh(); }
        void OnReady(TrackedGeneration _) => Refresh();
        void OnFailed(TrackedGeneration _) => Refresh();
        /// <summary>
        /// A cancelled job's expanded entry is removed directly; RemoveBubble then refreshes.
        /// </summary>
        void OnCancelled(string jobId)     => RemoveBubble(jobId);
        void OnModeChanged(GameModeType _) => Refresh();

        /// <summary>
        /// Drops every secondary entry and collapses the widget at once, without running the
        /// ToggleExpand animation.
        /// </summary>
        void OnCleared()
        {
            foreach (var (entry, _) in _expandedEntries.Values)
                _expandedList?.Remove(entry);
            _expandedEntries.Clear();
            _expanded = false;
            Refresh();
        }

        // ── Lazy UI creation ──────────────────────────────────────────────────

        bool EnsureUI()
        {
            // Idempotent: once _root exists it returns true. It returns false, leaving nothing
            // built, if the UXML or any active UIDocument with panel settings is missing.
            if (_root != null) return true;

            var uxml = Resources.Load<VisualTreeAsset>("UI/GenerationBubbleWidget");
            // Borrows panel settings from whichever active UIDocument is found first with non-null
            // settings, so the widget renders on that panel's configuration.
            var panelSettings = FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Select(d => d.panelSettings).FirstOrDefault(p => p != null);

            if (uxml == null || panelSettings == null) return false;

            var doc = gameObject.AddComponent<UIDocument>();
            doc.panelSettings   = panelSettings;
            doc.visualTreeAsset = uxml;
            // Sorting order 10050 sits one above the blur canvas (10049), so the blur draws
            // directly beneath the bubble.
            doc.sortingOrder = 10050;

            _root             = doc.rootVisualElement;
            _root.pickingMode = PickingMode.Ignore;

            // The stylesheet selects a mobile or desktop layout from this root class.
            if (InputUtils.IsMobileOrSimulator)
                _root.AddToClassList("is-mobile");
            else
                _root.AddToClassList("is-desktop");

            // The blur panel must exist before CacheAndWire, whose closing Refresh toggles
            // _blurPanelGo and resizes _blurRect.
            SetupBlurPanel();
            CacheAndWire();
            return true;
        }

        private void SetupBlurPanel()
        {
            _blurCanvasGo = new GameObject("BubbleBlurCanvas");
            _blurCanvasGo.transform.SetParent(transform);
            
            var canvas = _blurCanvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 10049; // under uitoolkit bubble (10050)
            
            var scaler = _blurCanvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scale-with-screen-size with match 1 scales by height alone: on a 2160-pixel-high
            // screen the factor is 2, so the 90×100 panel covers 180×200 pixels.
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;

            _blurPanelGo = new GameObject("BlurPanel");
            _blurPanelGo.transform.SetParent(_blurCanvasGo.transform);
            
            _blurRect = _blurPanelGo.AddComponent<RectTransform>();
            // Bottom-right anchor
            _blurRect.anchorMin = new Vector2(1f, 0f);
            _blurRect.anchorMax = new Vector2(1f, 0f);
            _blurRect.pivot = new Vector2(1f, 0f);
            // Pivot and anchor at the bottom-right corner, so this offsets the panel 12 units left
            // of the right edge and 80 up from the bottom.
            _blurRect.anchoredPosition = new Vector2(-12, 80);
            _blurRect.sizeDelta = new Vector2(90, 100);
            
            var image = _blurPanelGo.AddComponent<TranslucentImage>();
            image.color = new Color(0.06f, 0.06f, 0.12f, 0.7f); // Tint over blur

            var autoSource = _blurPanelGo.AddComponent<TranslucentImageAutoSource>();

            // Scale up blur by 1.5x on non-mobile platforms
            if (!Application.isMobilePlatform)
            {
                _blurPanelGo.transform.localScale = new Vector3(1.5f, 1.5f, 1f);
            }
            
            // Kept hidden until Refresh decides the widget is visible.
            _blurPanelGo.SetActive(false);
        }

        void CacheAndWire()
        {
            // Every named element must exist in the UXML; a missing name leaves a null field that
            // later calls dereference.
            _widgetRoot   = _root.Q("bubble-widget-root");
            _bubbleContainer = _root.Q("bubble-container");
            _primaryIcon      = _root.Q("primary-bubble-icon");
            _primaryCancelBtn = _root.Q("primary-cancel-btn");
            _primaryStatus    = _root.Q<Label>("primary-status-text");
            _countBadge       = _root.Q("count-badge");
            _countLabel       = _root.Q<Label>("count-badge-text");
            _expandedList     = _root.Q("expanded-bubbles-list");
            _arrowUp          = _root.Q("collapse-arrow-up");
            _arrowDown        = _root.Q("collapse-arrow-down");
            _viewAllBtn       = _root.Q<Button>("view-all-button");

            // Swap the inline ring placeholder for a real ProgressRingElement.
            var ringPlaceholder = _root.Q("primary-progress-ring");
            _primaryRing = new ProgressRingElement();
            _primaryRing.AddToClassList("progress-ring");
            ringPlaceholder.parent.Insert(
                ringPlaceholder.parent.IndexOf(ringPlaceholder), _primaryRing);
            ringPlaceholder.RemoveFromHierarchy();

            // Load arrow texture and apply to both arrow icons
            var arrowTex = Resources.Load<Texture2D>("UI/ICO_single_arrow");
            if (arrowTex != null)
            {
                _root.Q("arrow-up-icon").style.backgroundImage   = new StyleBackground(arrowTex);
                _root.Q("arrow-down-icon").style.backgroundImage = new StyleBackground(arrowTex);
            }

            // The primary job is resolved at click time, so the handler follows whichever job is
            // primary then.
            _root.Q("primary-bubble")
                 .RegisterCallback<ClickEvent>(_ => OnBubbleClicked(GetPrimary()));

            _primaryCancelBtn.RegisterCallback<ClickEvent>(e =>
            {
                // Stopping propagation keeps the cancel click from reaching ancestor click
                // handlers, such as the bubble's activate callback.
                e.StopPropagation();
                RequestCancel(GetPrimary()).Forget();
            });

            _arrowUp.RegisterCallback<ClickEvent>(_ => ToggleExpand(true).Forget());

            _arrowDown.RegisterCallback<ClickEvent>(_ => ToggleExpand(false).Forget());

            // "View all" opens the full queue panel on the primary generation.
            _viewAllBtn.clicked += () => GenerationQueueUI.Open(GetPrimary()?.JobId);

            Refresh();
        }

        // ── Events → UI updates ───────────────────────────────────────────────

        void OnAdded(TrackedGeneration gen)
        {
            // Without a panel to attach to, this retries via RetryWhenReady, which calls OnAdded
            // again on success; so the toasts appear only once the UI exists.
            if (!EnsureUI()) { RetryWhenReady(() => OnAdded(gen)).Forget(); return; }
            ShowForgingToast();
            ShowPlayOtherGamesToast();
            Refresh();
        }

        /// <summary>Diff-based refresh: touch only what changed.</summary>
        void Refresh()
        {
            // Visible only with at least one job, no suppression, a mode other than Remote, and no
            // active title flow. The badge shows the total count, not the extra: 3 jobs give extra
            // 2 and the label "3".
            if (_root == null) return;

            var gens    = GenerationTracker.ActiveGenerations;
            bool overlay = GameFlow.CurrentMode == GameModeType.Remote; bool titleFlowActive = Singleton<TitleUI>.Obj?.IsTitleFlowActive ?? false; bool vis = gens.Count > 0 && !_isSuppressed && !overlay && !titleFlowActive;

            SetVis(_widgetRoot, vis);
            if (_blurPanelGo != null) _blurPanelGo.SetActive(vis);

            var primary = GetPrimary();
            if (primary != null)
                ApplyBubble(_primaryIcon, _primaryRing, _primaryStatus, primary, false);

            int extra = gens.Count - 1;

            if (_expanded)
                RefreshExpanded(gens, primary);

            // While an expand animation runs, only the count text is updated; ToggleExpand sets
            // the visibility itself at its start and end.
            if (_animCts == null || _animCts.IsCancellationRequested)
            {
                SetVis(_countBadge,  extra > 0 && !_expanded);
                if (extra > 0) _countLabel.text = gens.Count.ToString();

                SetVis(_arrowUp,     extra > 0 && !_expanded);
                SetVis(_arrowDown,    extra > 0 &&  _expanded);
                SetVis(_expandedList, _expanded);
                SetVis(_viewAllBtn,    _expanded);
                
                // The blur is resized only while visible; a hidden panel keeps its last size until
                // the next visible refresh.
                if (_blurRect != null && vis) UpdateBlurSize(gens.Count, _expanded);
            }
            else
            {
                if (extra > 0) _countLabel.text = gens.Count.ToString();
            }
        }

        /// <summary>
        /// Width stays 90. Height is 100, plus 80 per extra job and 24 when expanded: 3 jobs
        /// expanded give 100 + 160 + 24 = 284, and any collapsed or single-job state gives 100.
        /// ToggleExpand computes its target the same way.
        /// </summary>
        void UpdateBlurSize(int count, bool expanded)
        {
            float w = 90f;
            float h = 100f;
            if (expanded && count > 1)
            {
                h += (count - 1) * 80f;
                h += 24f;
            }
            _blurRect.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// Shared by the primary and the secondary bubbles. With pct true a job still at zero
        /// progress shows "0%" rather than BUILDING; the secondaries pass true.
        /// </summary>
        void ApplyBubble(VisualElement icon, ProgressRingElement ring, Label label,
                         TrackedGeneration gen, bool pct)
        {
            // Takes the first texture whose key starts with GoalIconComplete, so if several match,
            // the dictionary's enumeration order decides.
            var fullIcon = gen.Textures
                .FirstOrDefault(kv => kv.Key.StartsWith("GoalIconComplete")).Value;

            // Without the icon the background is reset to the stylesheet's value and full-fill is
            // dropped, so a bubble reused for a new state shows no stale image.
            if (fullIcon != null) { icon.style.backgroundImage = new StyleBackground(fullIcon); icon.AddToClassList("full-fill"); }
            else                  { icon.style.backgroundImage = new StyleBackground(StyleKeyword.Null); icon.RemoveFromClassList("full-fill"); }

            ring.Progress   = gen.Progress;
            ring.IsComplete = gen.IsComplete;

            // Cancel button lives as a sibling to the ring (inside .ring-wrapper),
            // so resolve the wrapper first and then query the cancel btn within it.
            // Hide once ready — no need to cancel an already-delivered game.
            var cancelBtn = ring.parent?.Q(className: "bubble-cancel-btn");
            if (cancelBtn != null) SetVis(cancelBtn, !gen.IsComplete);

            // Both state classes are cleared first so a label moving between states never keeps
            // the old styling.
            label.RemoveFromClassList("ready");
            label.RemoveFromClassList("building-state");

            if (gen.IsComplete)
            {
                label.text = "READY!";
                label.AddToClassList("ready");
            }
            else if (gen.Progress > 0f || pct)
            {
                // Progress reads as a 0–1 fraction: 0.437 shows "44%". Mathf.RoundToInt rounds
                // halves to even, so 0.125 gives "12%".
                label.text = $"{Mathf.RoundToInt(gen.Progress * 100f)}%";
            }
            else
            {
                label.text = "BUILDING";
                label.AddToClassList("building-state");
            }
        }

        // ── Expand / collapse ─────────────────────────────────────────────────

        async UniTaskVoid ToggleExpand(bool expand)
        {
            // A repeat request for the current state does nothing; otherwise any running animation
            // is cancelled and this one takes over.
            if (_expanded == expand) return;
            _expanded = expand;

            _animCts?.Cancel();
            _animCts = new CancellationTokenSource();
            var token = _animCts.Token;

            var gens = GenerationTracker.ActiveGenerations;
            var primary = GetPrimary();

            // On expand the list is shown before the height grows, so it slides into view; on
            // collapse the controls are hidden only after the shrink.
            if (expand)
            {
                RefreshExpanded(gens, primary);
                SetVis(_expandedList, true);
                SetVis(_viewAllBtn, true);
                SetVis(_arrowUp, false);
                SetVis(_arrowDown, true);
                SetVis(_countBadge, false);
            }

            float targetBlur = 100f;
            if (expand && gens.Count > 1)
            {
                targetBlur = 100f + (gens.Count - 1) * 80f + 24f;
            }

            float startBlur = _blurRect != null ? _blurRect.sizeDelta.y : 100f;
            // Starts from the container's laid-out height, or 92 when layout has not yet produced
            // one.
            float startUI = _bubbleContainer.resolvedStyle.height > 0 ? _bubbleContainer.resolvedStyle.height : 92f;
            // Expanded target is 120 plus 70 per job: 3 jobs give 330. Collapsing targets 92.
            float targetUI = expand ? 120f + gens.Count * 70f : 92f;

            if (!expand)
            {
                _bubbleContainer.style.maxHeight = startUI;
            }

            // Hidden overflow clips the content to the animated maxHeight during the transition.
            _bubbleContainer.style.overflow = Overflow.Hidden;

            float duration = 0.2f;
            float elapsed = 0f;

            // Runs about 0.2 seconds with smoothstep easing; it adds up scaled Time.deltaTime, so
            // the duration follows Time.timeScale.
            while (elapsed < duration)
            {
                // A newer toggle has cancelled this one; the newer run handles the final state.
                if (token.IsCancellationRequested) return;
                elapsed += Time.deltaTime;
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);

                if (_blurRect != null)
                    _blurRect.sizeDelta = new Vector2(_blurRect.sizeDelta.x, Mathf.Lerp(startBlur, targetBlur, t));

                _bubbleContainer.style.maxHeight = Mathf.Lerp(startUI, targetUI, t);
                await UniTask.Yield();
            }

            if (!expand)
            {
                SetVis(_expandedList, false);
                SetVis(_viewAllBtn, false);
                SetVis(_arrowUp, true);
                SetVis(_arrowDown, false);
                SetVis(_countBadge, gens.Count > 1);
            }

            // Removing the height cap and restoring overflow lets the content take its natural
            // size again.
            _bubbleContainer.style.maxHeight = StyleKeyword.None;
            _bubbleContainer.style.overflow = Overflow.Visible;

            if (_blurRect != null)
                _blurRect.sizeDelta = new Vector2(_blurRect.sizeDelta.x, targetBlur);

            // Clearing the source hands visibility control back to Refresh.
            _animCts = null;
        }

        void RefreshExpanded(List<TrackedGeneration> gens, TrackedGeneration primary)
        {
            // Removes entries for the primary job or for jobs no longer in the list; ToList copies
            // the keys because the dictionary is changed inside the loop.
            foreach (var jobId in _expandedEntries.Keys
                .Where(k => k == primary?.JobId || gens.All(g => g.JobId != k))
                .ToList())
            {
                _expandedList.Remove(_expandedEntries[jobId].entry);
                _expandedEntries.Remove(jobId);
            }

            foreach (var gen in gens)
            {
                // Compared by reference; GetPrimary returns an object from this same list.
                if (gen == primary) continue; // full-sized primary handles this one

                if (!_expandedEntries.TryGetValue(gen.JobId, out var entry))
                {
                    entry = MakeEntry(gen);
                    _expandedEntries[gen.JobId] = entry;
                    _expandedList.Add(entry.entry);
                }

                // Existing entries are reused and only updated, so a refresh keeps their elements
                // and callbacks.
                ApplyBubble(
                    entry.entry.Q(className: "bubble-icon"),
                    entry.ring,
                    entry.entry.Q<Label>(className: "bubble-progress-text"),
                    gen, pct: true);
            }
        }

        (VisualElement entry, ProgressRingElement ring) MakeEntry(TrackedGeneration gen)
        {
            // Builds entry > ring-wrapper (ring, circle > icon, cancel button) plus a progress
            // label. The wrapper is the ring's parent, which ApplyBubble searches for the cancel
            // button.
            var entry = new VisualElement(); entry.AddToClassList("bubble-entry");

            // Wrapper holding the ring — the ring's parent, used for the
            // cancel-btn lookup in ApplyBubble.
            var ringWrapper = new VisualElement(); ringWrapper.AddToClassList("ring-wrapper");

            var ring = new ProgressRingElement();  ring.AddToClassList("progress-ring");
            ringWrapper.Add(ring);

            var circle = new VisualElement();         circle.AddToClassList("bubble-circle");
            var icon   = new VisualElement();         icon.AddToClassList("bubble-icon");
            circle.Add(icon);
            ringWrapper.Add(circle);

            var cancelBtn = new VisualElement { pickingMode = PickingMode.Position };
            cancelBtn.AddToClassList("bubble-cancel-btn");
            cancelBtn.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                // The handler captures this job object, so cancelling always targets the job the
                // entry was built for.
                RequestCancel(gen).Forget();
            });
            ringWrapper.Add(cancelBtn);

            entry.Add(ringWrapper);

            var progressText = new Label(); progressText.AddToClassList("bubble-progress-text");
            entry.Add(progressText);

            // Clicking anywhere on the entry activates its own job; the cancel button stops
            // propagation so a cancel click does not also activate.
            entry.RegisterCallback<ClickEvent>(_ => OnBubbleClicked(gen));
            return (entry, ring);
        }

        // ── Toasts ────────────────────────────────────────────────────────────

        static void ShowForgingToast()
        {
            // Compact card shown through ShowExternalCard for 4 seconds; its close button removes
            // the card at once.
            var card = new VisualElement();
            DreamScoreToast.Internal.ToastCardChrome.ApplyBackground(
                card, DreamScoreToast.Internal.ToastCardChrome.Width.Compact);
            card.AddToClassList("toast-forge-card");

            var close = new VisualElement();
            close.AddToClassList("toast-ext-close");
            close.pickingMode = PickingMode.Position;
            DreamScoreToast.Internal.ToastCardChrome.ApplyCloseIcon(close);
            close.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                card.RemoveFromHierarchy();
            });
            card.Add(close);

            var label = new Label("✨ Forging your game...");
            label.AddToClassList("toast-forge-label");
            card.Add(label);

            DreamScoreToastService.ShowExternalCard(card, 4f);
        }

        static void ShowPlayOtherGamesToast()
        {
            // Standard-width card shown at the top left for 6 seconds; like the forging toast it
            // appears on every added job.
            var card = new VisualElement();
            DreamScoreToast.Internal.ToastCardChrome.ApplyBackground(
                card, DreamScoreToast.Internal.ToastCardChrome.Width.Standard);
            card.AddToClassList("toast-forge-card");

            var close = new VisualElement();
            close.AddToClassList("toast-ext-close");
            close.pickingMode = PickingMode.Position;
            DreamScoreToast.Internal.ToastCardChrome.ApplyCloseIcon(close);
            close.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                card.RemoveFromHierarchy();
            });
            card.Add(close);

            var label = new Label("🎮 While generating, you can play other games!");
            label.AddToClassList("toast-forge-label");
            card.Add(label);

            DreamScoreToastService.ShowTopLeftCard(card, 6f);
        }

        // ── Interactions ──────────────────────────────────────────────────────

        void OnBubbleClicked(TrackedGeneration gen) => ActivateGeneration(gen);

        async UniTaskVoid RequestCancel(TrackedGeneration gen)
        {
            // Does nothing for a null or finished job, and cancels only if the user confirms the
            // yes/no popup.
            if (gen == null || gen.IsComplete) return;

            // An empty or null title falls back to "this game"; otherwise the title is quoted.
            var name = string.IsNullOrEmpty(gen.Title) ? "this game" : $"\"{gen.Title}\"";
            var confirmed = await PopupUI.YesNo(
                $"Stop creating {name}? This can't be undone, and the credits you spent won't be refunded.",
                "Stop Generating?",
                yesStr: "Stop",
                noStr:  "Keep Going");
            if (!confirmed) return;

            // A false result from the tracker is only logged; the bubble is left for the tracker's
            // events to update.
            if (!await GenerationTracker.CancelGeneration(gen.JobId))
                Debug.LogError($"[GenerationBubble] Cancel failed for job {gen.JobId} — it may have already finished");
        }

        public static void ActivateGeneration(TrackedGeneration gen)
        {
            // Exclusive overlays are dismissed first, even when the job is already being previewed
            // and the method returns early.
            if (gen == null) return;
            Singleton<UIManager>.Obj?.UIClaims?.DismissExclusiveOverlays();

            if (Singleton<TitleUI>.Obj != null && Singleton<TitleUI>.Obj.IsPreviewingGen(gen)) return;

            // A finished job, or one with its title media ready, opens the title preview; any
            // other job enters the remote conjuring state.
            if (gen.IsComplete || gen.IsTitleMediaReady)
            {
                Singleton<CompanionUI>.Obj?.TriggerTitlePreview(gen);
            }
            else
            {
                Singleton<CompanionUI>.Obj?.EnterRemoteConjuringState();
            }
        }

        /// <summary>Primary bubble = latest completed, else latest queued.</summary>
        TrackedGeneration GetPrimary()
        {
            var gens = GenerationTracker.ActiveGenerations;
            if (gens.Count == 0) return null;
            return gens.LastOrDefault(g => g.IsComplete) ?? gens[gens.Count - 1];
        }

        /// <summary>
        /// Uses display rather than visibility, so hidden elements take no layout space.
        /// </summary>
        static void SetVis(VisualElement el, bool v) =>
            el.style.display = v ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>
        /// Tries EnsureUI every 50 ms, up to 600 times (about 30 seconds), runs the action once on
        /// success and gives up silently otherwise. Each failed OnAdded starts its own loop.
        /// </summary>
        async UniTaskVoid RetryWhenReady(System.Action action)
        {
            for (int i = 0; i < 600; i++)   // up to 30s
            {
                await UniTask.Delay(50);
                if (EnsureUI()) { action(); return; }
            }
        }

        /// <summary>
        /// Does nothing before Bootstrap has created the instance; otherwise it stores the flag and
        /// refreshes at once.
        /// </summary>
        public static void SetSuppressed(bool suppressed)
        {
            if (_instance == null) return;
            _instance._isSuppressed = suppressed;
            _instance.Refresh();
        }

        public static void RefreshVisibility() => _instance?.Refresh();

        /// <summary>
        /// Does nothing until the UI is built. It removes only a secondary entry; the primary
        /// bubble is left to Refresh, which picks a new primary from the tracker.
        /// </summary>
        public static void RemoveBubble(string jobId)
        {
            if (_instance?._root == null) return;
            if (_instance._expandedEntries.TryGetValue(jobId, out var entry))
            {
                _instance._expandedList?.Remove(entry.entry);
                _instance._expandedEntries.Remove(jobId);
            }
            _instance.Refresh();
        }
    }
}
