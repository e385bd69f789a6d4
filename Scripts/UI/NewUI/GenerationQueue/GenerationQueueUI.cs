/*
 * A single hidden MonoBehaviour, created at startup, shows the generation queue panel. On the
 * first Open it builds a UI Toolkit panel by borrowing PanelSettings from some other UIDocument,
 * retrying for a while if none exists yet. While the panel is open it subscribes to
 * GenerationTracker events, and it unsubscribes on close. A tab bar selects a generation, and the
 * detail area is filled from that TrackedGeneration. The cover shows the arrived image, or a
 * looping placeholder clip rendered into a RenderTexture. Play closes the panel, removes the
 * generation from the tracker and the bubble widget, and loads the game from the cloud.
 */
using Cysharp.Threading.Tasks;
using UI.NewUI.GenerationQueue.Bubble;
using System;
using System.Collections.Generic;
using UI.Dialogs.Internal;
using UI.NewUI.GenerationQueue.Internal;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace UI.NewUI.GenerationQueue
{
    public class GenerationQueueUI : MonoBehaviour
    {
        /// <summary>
        /// Set only by Bootstrap. Every static entry point returns early while it is null.
        /// </summary>
        static GenerationQueueUI _instance;

        VisualElement _root;
        VisualElement _backdrop;
        VisualElement _coverImage;
        VisualElement _progressBarFill;
        VisualElement _progressRow;
        Label _gameTitle;
        Label _gameDescription;
        Label _charactersText;
        Label _settingText;
        Label _objectiveText;
        Label _progressPercent;
        Button _closeButton;
        Button _playButton;
        Button _playVideoButton;

        QueueTabBar _tabBar;

        /// <summary>
        /// Set by Open and cleared in OnPanelOpened, so it survives the delay when RetryOpen
        /// finishes the open later.
        /// </summary>
        string _pendingGameId;

        // Placeholder video fallback state. Only allocated when the placeholder
        // VideoClip is found in Resources, so a missing asset can never take
        // down this panel — the cover is cleared instead.
        UnityEngine.Video.VideoPlayer _videoPlayer;
        /// <summary>
        /// Created together with the video player and released in OnDestroy.
        /// </summary>
        RenderTexture _videoRT;

        /// <summary>
        /// DontDestroyOnLoad keeps the panel's host alive across scene loads. The hide flag keeps
        /// it out of the hierarchy view.
        /// </summary>
        [RuntimeInitializeOnLoadMethod]
        static void Bootstrap()
        {
            var go = new GameObject("GenerationQueueUI");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _instance = go.AddComponent<GenerationQueueUI>();
        }

        /// <summary>
        /// Reads false until the UI has been built, because _root is still null.
        /// </summary>
        public static bool IsOpen =>
            _instance != null && _instance._root != null &&
            _instance._root.style.display != DisplayStyle.None;

        public static void Open(string gameId = null)
        {
            // An open panel is left as it is, so its events are not subscribed twice.
            if (_instance == null || IsOpen) return;
            // This is stored before EnsureUI so that an open finished by RetryOpen still selects
            // the requested tab.
            _instance._pendingGameId = gameId;
            // Hides the bubble widget while the panel is up; ClosePanel releases it.
            GenerationBubbleWidgetUI.SetSuppressed(true);
            // Without a UIDocument to borrow PanelSettings from yet, the open is retried.
            if (!_instance.EnsureUI()) { _instance.RetryOpen().Forget(); return; }
            // The root is made visible first, then OnPanelOpened subscribes and fills the tabs.
            SetVis(_instance._root, true);
            _instance.OnPanelOpened();
        }

        /// <summary>
        /// The hidden-root guard makes a second close a no-op. Without it, a repeated close would
        /// release the blur, the UI claim and the bubble suppression again.
        /// </summary>
        public static void ClosePanel()
        {
            if (_instance == null || _instance._root == null || _instance._root.style.display == DisplayStyle.None)
                return;
            SetVis(_instance._root, false);
            _instance.OnPanelClosed();
            GenerationBubbleWidgetUI.SetSuppressed(false);
        }

        /// <summary>
        /// Each acquire and claim made here is released in OnPanelClosed. Navigation is refreshed
        /// last so it sees the new exclusive claim. The pending id is cleared after use so a later
        /// open without an id does not reuse it.
        /// </summary>
        void OnPanelOpened()
        {
            Singleton<UIManager>.Obj?.UIClaims?.LayClaim(UIClaims.ClaimPriority.Exclusive, UIClaims.ClaimRegion.MainScreen, gameObject);
            SubscribeEvents();
            Singleton<BlurBackdropController>.Obj?.Acquire(this);
            _tabBar.Populate(GenerationTracker.ActiveGenerations);
            _tabBar.Select(_pendingGameId);
            _pendingGameId = null;
            Singleton<NavigationUI>.Obj?.RefreshNavVisibility();
        }

        /// <summary>
        /// Undoes OnPanelOpened. It also stops the placeholder clip and any full-screen cover video
        /// the panel started.
        /// </summary>
        void OnPanelClosed()
        {
            Singleton<UIManager>.Obj?.UIClaims?.RemoveClaim(gameObject);
            UnsubscribeEvents();
            Singleton<BlurBackdropController>.Obj?.Release(this);
            StopPlaceholderVideo();
            QueueVideoPlayerUI.StopVideo();
            Singleton<NavigationUI>.Obj?.RefreshNavVisibility();
        }

        /// <summary>
        /// Runs only from OnPanelOpened, and Open refuses a panel that is already open, so each
        /// handler is added once per open.
        /// </summary>
        void SubscribeEvents()
        {
            GenerationTracker.OnTrackingUpdated += HandleTrackingUpdated;
            GenerationTracker.OnAssetReady += HandleAssetReady;
            GenerationTracker.OnGameReady += HandleGameReady;
            GenerationTracker.OnGenerationAdded += HandleGenerationAdded;
            GenerationTracker.OnGenerationFailed += HandleGenerationFailed;
            GenerationTracker.OnGenerationsCleared += HandleGenerationsCleared;
        }

        void UnsubscribeEvents()
        {
            GenerationTracker.OnTrackingUpdated -= HandleTrackingUpdated;
            GenerationTracker.OnAssetReady -= HandleAssetReady;
            GenerationTracker.OnGameReady -= HandleGameReady;
            GenerationTracker.OnGenerationAdded -= HandleGenerationAdded;
            GenerationTracker.OnGenerationFailed -= HandleGenerationFailed;
            GenerationTracker.OnGenerationsCleared -= HandleGenerationsCleared;
        }

        /// <summary>
        /// Does nothing once _root exists. It returns false when the UXML is missing or when no
        /// other UIDocument has PanelSettings yet; the second case is what makes Open fall back to
        /// RetryOpen.
        /// </summary>
        bool EnsureUI()
        {
            if (_root != null) return true;

            var uxml = Resources.Load<VisualTreeAsset>("UI/GenerationQueue");
            if (uxml == null)
            {
                Debug.LogError("[GenerationQueueUI] Missing UI/GenerationQueue UXML");
                return false;
            }

            PanelSettings panelSettings = null;
            // This GameObject's own UIDocument is skipped because it is the one being configured.
            // The search order is unsorted, so when several documents qualify, which one supplies
            // the settings is not fixed.
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (doc.panelSettings != null && doc.gameObject != gameObject)
                {
                    panelSettings = doc.panelSettings;
                    break;
                }
            }
            if (panelSettings == null) return false;

            var uiDoc = GetComponent<UIDocument>();
            if (uiDoc == null) uiDoc = gameObject.AddComponent<UIDocument>();
            uiDoc.panelSettings = panelSettings;
            uiDoc.visualTreeAsset = uxml;
            // Sorting order 900 puts this panel above documents with a lower order on the shared
            // settings.
            uiDoc.sortingOrder = 900f;
            _root = uiDoc.rootVisualElement;
            SetVis(_root, false);

            // A platform class is added to the root so the stylesheet can lay out mobile and
            // desktop differently.
            if (InputUtils.IsMobileOrSimulator)
                _root.AddToClassList("is-mobile");
            else
                _root.AddToClassList("is-desktop");

            CacheElements();
            return true;
        }

        /// <summary>
        /// Runs only once, from the first successful EnsureUI, so the click and tab handlers added
        /// here are never doubled.
        /// </summary>
        void CacheElements()
        {
            var scroll = _root.Q<ScrollView>("content-scroll");
            if (scroll != null)
            {
                scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            }
            _backdrop = _root.Q("queue-backdrop");
            _coverImage = _root.Q("cover-image");
            _gameTitle = _root.Q<Label>("game-title");
            _gameDescription = _root.Q<Label>("game-description");
            _charactersText = _root.Q<Label>("characters-text");
            _settingText = _root.Q<Label>("setting-text");
            _objectiveText = _root.Q<Label>("objective-text");
            _progressRow = _root.Q("progress-row");
            _progressBarFill = _root.Q("progress-bar-fill");
            _progressPercent = _root.Q<Label>("progress-percent");
            _playButton = _root.Q<Button>("play-button");
            _playVideoButton = _root.Q<Button>("play-video-button");
            _closeButton = _root.Q<Button>("close-button");

            _tabBar = new QueueTabBar(_root.Q("tab-bar"));
            // Selecting a tab refills the detail area from the tracker's current state for that
            // job id.
            _tabBar.OnTabSelected += id => PopulateContent(GenerationTracker.Get(id));

            _closeButton.clicked += () => ClosePanel();
            // A click on the backdrop closes the panel, just like the close button.
            _backdrop.RegisterCallback<ClickEvent>(_ => ClosePanel());
            _playButton.clicked += OnPlayClicked;

            _playVideoButton.clicked += OnPlayVideoClicked;

        }

        /// <summary>
        /// Polls every 50 ms up to 100 times, which is the roughly 5 s named in the error.
        /// </summary>
        async UniTaskVoid RetryOpen()
        {
            for (int i = 0; i < 100; i++)
            {
                await UniTask.Delay(50);
                if (EnsureUI()) { SetVis(_root, true); OnPanelOpened(); return; }
            }
            Debug.LogError("[GenerationQueueUI] Failed to init — no PanelSettings found after 5s");
            SetVis(_root, false);
        }


        /// <summary>
        /// A null generation leaves the previous content on screen. The title falls back from Title
        /// to GameId to a placeholder. Characters given as "A, B, C" are shown as three lines.
        /// </summary>
        void PopulateContent(TrackedGeneration gen)
        {
            if (gen == null) return;

            _gameTitle.text = gen.Title ?? gen.GameId ?? "Generating…";
            _gameDescription.text = gen.Description ?? "";
            _charactersText.text = gen.Characters?.Replace(", ", "\n") ?? "";
            _settingText.text = gen.Setting ?? "";
            _objectiveText.text = gen.Objective ?? "";

            // Cover image once it has arrived, otherwise the looping placeholder video.
            if (gen.Textures.TryGetValue("CoverImageReady", out var coverTex))
            {
                // The clip is stopped before the background is switched to the cover texture.
                StopPlaceholderVideo();
                _coverImage.style.backgroundImage = new StyleBackground(coverTex);
            }
            else
            {
                StartPlaceholderVideo();
            }

            // The play-video button is shown only once a cover video path has been stored for this
            // generation.
            var showVideoButton = gen.Paths.TryGetValue("CoverVideoReady", out var videoPath);
            if (showVideoButton)
                _playVideoButton.RemoveFromClassList("df-hidden");
            else
                _playVideoButton.AddToClassList("df-hidden");

            UpdateProgressArea(gen);
        }

        /// <summary>
        /// A complete generation hides the progress row, shows the play button and returns without
        /// touching the bar. For example, Progress 0.75 becomes 75, so the bar fill is 75% wide and
        /// the label reads "75%".
        /// </summary>
        void UpdateProgressArea(TrackedGeneration gen)
        {
            var done = gen.IsComplete;

            SetVis(_progressRow, !done);
            SetVis(_playButton, done);

            if (done) return;

            var pct = Mathf.RoundToInt(gen.Progress * 100);
            _progressBarFill.style.width = Length.Percent(pct);
            _progressPercent.text = $"{pct}%";
        }

        /// <summary>
        /// Every update reaches the tab bar, but the detail area changes only for the selected job.
        /// </summary>
        void HandleTrackingUpdated(TrackedGeneration gen)
        {
            _tabBar.UpdateProgress(gen);
            if (gen.JobId == _tabBar.SelectedJobId)
                UpdateProgressArea(gen);
        }

        /// <summary>
        /// A goal icon only changes the tab's icon. For the selected job, the whole content is
        /// rebuilt so the cover and the video button reflect the new asset.
        /// </summary>
        void HandleAssetReady(TrackedGeneration gen, string step, string message)
        {
            if (step == "GoalIconComplete" && gen.Textures.TryGetValue("GoalIconComplete", out var tex))
                _tabBar.UpdateIcon(gen.JobId, tex);
            if (gen.JobId == _tabBar.SelectedJobId)
                PopulateContent(gen);
        }

        /// <summary>
        /// Only the progress area is refreshed here, which shows the play button when IsComplete is
        /// set.
        /// </summary>
        void HandleGameReady(TrackedGeneration gen)
        {
            _tabBar.MarkReady(gen);
            if (gen.JobId == _tabBar.SelectedJobId)
                UpdateProgressArea(gen);
        }

        void HandleGenerationAdded(TrackedGeneration gen)
        {
            _tabBar.Add(gen);
        }

        /// <summary>
        /// A failure reuses the ready path, so the tab and progress area show whatever the
        /// generation's flags say.
        /// </summary>
        void HandleGenerationFailed(TrackedGeneration gen)
        {
            HandleGameReady(gen);
        }

        void HandleGenerationsCleared()
        {
            ClosePanel();
        }

        void OnPlayClicked()
        {
            PlayAsync().Forget();
        }

        /// <summary>
        /// Reads the selected generation from the tracker at click time. Music is optional, and
        /// musicPath stays null when no music has arrived.
        /// </summary>
        void OnPlayVideoClicked()
        {
            var gen = GenerationTracker.Get(_tabBar.SelectedJobId);
            if (gen == null || !gen.Paths.TryGetValue("CoverVideoReady", out var videoPath)) return;
            gen.Paths.TryGetValue("ThemeMusicReady", out var musicPath);
            QueueVideoPlayerUI.PlayVideo(videoPath, musicPath);
        }

        /// <summary>
        /// The ids are copied first, and the panel is closed so its handlers are detached before
        /// the tracker entry is removed. If the cloud load returns null, nothing is played.
        /// </summary>
        async UniTaskVoid PlayAsync()
        {
            var gen = GenerationTracker.Get(_tabBar.SelectedJobId);
            if (gen == null) return;
            var gameId = gen.GameId;
            var jobId = gen.JobId;
            ClosePanel();
            GenerationTracker.Remove(jobId);
            GenerationBubbleWidgetUI.RemoveBubble(jobId);
            var def = await SaveGameManager.LoadGameByIdFromCloud(gameId);
            if (def != null) SaveGameManager.PlayGame(def);
        }

        /// <summary>
        /// Uses display rather than visibility, so hidden elements take no layout space.
        /// </summary>
        static void SetVis(VisualElement el, bool v) => el.style.display = v ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>
        /// The player and its 640x360 target are built on first use and reused afterwards. If the
        /// clip is missing, the cover is cleared and the player stays null, so the load is tried
        /// again on the next call. Play is called only when the clip is stopped, so a running loop
        /// is not restarted.
        /// </summary>
        void StartPlaceholderVideo()
        {
            if (_videoPlayer == null)
            {
                var clip = Resources.Load<UnityEngine.Video.VideoClip>("UI/Cover video placeholder");
                if (clip == null)
                {
                    _coverImage.style.backgroundImage = StyleKeyword.None;
                    return;
                }
                _videoRT = new RenderTexture(640, 360, 0);
                _videoPlayer = gameObject.AddComponent<UnityEngine.Video.VideoPlayer>();
                _videoPlayer.playOnAwake = false;
                _videoPlayer.isLooping = true;
                _videoPlayer.renderMode = UnityEngine.Video.VideoRenderMode.RenderTexture;
                _videoPlayer.targetTexture = _videoRT;
                _videoPlayer.audioOutputMode = UnityEngine.Video.VideoAudioOutputMode.None;
                _videoPlayer.clip = clip;
            }

            _coverImage.style.backgroundImage = new StyleBackground(
                UnityEngine.UIElements.Background.FromRenderTexture(_videoRT));

            if (!_videoPlayer.isPlaying)
                _videoPlayer.Play();
        }

        /// <summary>
        /// Stopping leaves the player and its render texture in place for the next
        /// StartPlaceholderVideo.
        /// </summary>
        void StopPlaceholderVideo()
        {
            if (_videoPlayer != null && _videoPlayer.isPlaying)
                _videoPlayer.Stop();
        }

        /// <summary>
        /// The render texture is released and destroyed here. The VideoPlayer component goes away
        /// with the GameObject.
        /// </summary>
        void OnDestroy()
        {
            if (_videoRT != null)
            {
                _videoRT.Release();
                Destroy(_videoRT);
            }
        }
    }
}
