/*
 * Runs the game library screen. OnEnable wires the UI Toolkit tree, the popup, search, sort and
 * tab controllers, and the generation events, then starts LoadGamesAsync. LoadGamesAsync fetches
 * the active tab's games from GamePersistenceClient, shows them, then prefetches the other tab so
 * SwitchTab can usually display from cache. Each populate runs FilterGames (title checks, search,
 * sort) and DisplayFilteredGames. On My Games, that puts placeholder cards for running generations
 * first; the GenerationTracker handlers add, update and remove those placeholders. Card clicks
 * open the detail popup, whose play, edit, publish and archive callbacks route to the async flows
 * below, and most of those reload the list. OnDisable undoes the subscriptions and resets
 * per-session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UI.NewUI.GenerationQueue;
using UI.NewUI.GenerationQueue.Bubble;
using UnityEngine;
using UnityEngine.UIElements;
using PelnoRo.Models;
using Backend;
using Analytics;
using UI.Dialogs.Internal;
using UI.ButtonFX;
using UI.Internal.RecentGames;
using Utils;

namespace UI
{
    /// <summary>
    /// A singleton screen through BaseUI. OpenByIdAsync reaches the live instance through
    /// Singleton&lt;GameViewUI&gt;.Obj, so these helpers only work while the object exists in the
    /// scene.
    /// </summary>
    public class GameViewUI : BaseUI<GameViewUI>
    {
        /// <summary>
        /// Chooses which cached list ApplyFilters and SwitchTab read. It starts on My Games, and
        /// that initial value is handed to the tab strip in OnEnable.
        /// </summary>
        private bool isMyGamesTabActive = true;
        /// <summary>
        /// Both caches are replaced as whole lists by LoadGamesAsync. When the target list is
        /// non-empty, SwitchTab shows it without another backend call.
        /// </summary>
        private List<SharedGameDto> myGames = new List<SharedGameDto>();
        private List<SharedGameDto> publicGames = new List<SharedGameDto>();

        // Set by OnEnable, cleared after the first populate plays the initial slide-in.
        // Later LoadGamesAsync calls (tab switches, refreshes) don't re-trigger it.
        private bool libraryChromeEntrancePending = true;

        [SerializeField]
        private VisualTreeAsset cardTemplate;
        [SerializeField]
        private VisualTreeAsset genCardTemplate;
        [SerializeField]
        private VisualTreeAsset popupTemplate;
        [SerializeField]
        private VisualTreeAsset commentsTabTemplate;
        [SerializeField]
        private VisualTreeAsset publishPopupTemplate;
        [SerializeField]
        private VisualTreeAsset deleteGamePopupTemplate;
        [SerializeField]
        private VisualTreeAsset commentCardTemplate;

        /// <summary>
        /// Coalesces cover loads, so a burst of scroll events within the 50 ms delay queues only
        /// one LoadVisibleCovers call.
        /// </summary>
        private bool coverLoadScheduled;

        /// <summary>
        /// Delay handed to every card's entrance animation, which is staggered by the card's grid
        /// index.
        /// </summary>
        private const long LibraryCardEntranceAfterSearchMs = 75L;

        private const long SearchBarTabRefreshAfterSlideMs = 65L;

        private VisualElement root;
        // Layout root used for the grid width math (falls back to the full panel).
        private VisualElement libraryChromeRoot;
        private VisualElement gridContainer;
        private VisualElement loadingContainer;
        private VisualElement noResultsContainer;
        private VisualElement librarySearchBar;
        private ScrollView scrollView;
        /// <summary>
        /// The delegate is kept in a field so OnDisable can unregister the same instance that
        /// OnEnable registered.
        /// </summary>
        private EventCallback<GeometryChangedEvent> gameGridLayoutGeom;

        /// <summary>
        /// Handle to the repeating spinner rotation. StopSpinnerAnimation pauses it and drops it.
        /// </summary>
        private IVisualElementScheduledItem spinnerAnimation;

        // Popup owns its own state; GameViewUI just hands it data.
        private GameDetailPopupController detailPopup;
        private PublishPopupController publishPopup;
        private DeleteGamePopupController deleteGamePopup;

        // Search bar + sort dropdown own their DOM wiring; both call ApplyFilters on change.
        private SearchBarController searchBar;
        private SortDropdownController sortDropdown;
        private LibraryTabStripController libraryTabs;

        private ButtonFXConfig libraryFXConfig;
        /// <summary>
        /// The config is cloned lazily from the default, so the glow tweaks below apply only to
        /// this screen and don't change the shared default. OnDestroy destroys the clone.
        /// </summary>
        private ButtonFXConfig LibraryFXConfig
        {
            get
            {
                if (libraryFXConfig == null)
                {
                    libraryFXConfig = Instantiate(ButtonFXConfig.Default);
                    // Smaller halo so it reads as a subtle edge accent instead of a wide bloom.
                    libraryFXConfig.Toolkit.GlowRadius = 0.4f;
                    libraryFXConfig.Toolkit.GlowSizeMultiplier = 1f;
                }
                return libraryFXConfig;
            }
        }

        /// <summary>
        /// Open and Close toggle the GameObject, so every open runs OnEnable again and rebuilds the
        /// controllers, and every close runs OnDisable.
        /// </summary>
        public bool IsOpen => gameObject.activeSelf;
        public VisualTreeAsset SavedGameCardTemplate => cardTemplate;

        private void OnEnable()
        {
            // Takes the main screen exclusively while the library is active. The claim is removed
            // in OnDisable.
            Singleton<UIManager>.Obj?.UIClaims?.LayClaim(
                UIClaims.ClaimPriority.Exclusive, UIClaims.ClaimRegion.MainScreen, gameObject);

            root = GetComponent<UIDocument>().rootVisualElement;

            // Responsive tier + mobile/desktop root classes. Re-applied on every geometry
            // change so runtime window resizes keep the tier in sync.
            ResponsiveUIClasses.Apply(root, 1920, 7f);
            // The device class is added once per enable, while the responsive tier is re-applied
            // on every resize.
            root.AddToClassList(InputUtils.IsMobileOrSimulator ? "is-mobile" : "is-desktop");
            root.RegisterCallback<GeometryChangedEvent>(
                _ => ResponsiveUIClasses.Apply(root, 1920, 7f));

            // Explicit content root (fallback to full panel if the tree doesn't use #root).
            var chromeTrimmed = root.name == "root";
            // If the document's root element is itself named "root", it is used directly.
            // Otherwise a descendant named "root" is looked up, and the whole panel is the last
            // fallback.
            libraryChromeRoot = chromeTrimmed ? root : root.Q<VisualElement>("root") ?? root;

            // Get references
            gridContainer = root.Q<VisualElement>("games-grid");
            // This registers effects only on buttons that exist now. Cards cloned later are
            // registered one by one in DisplayFilteredGames.
            ButtonFXUtil.RegisterAll(root, LibraryFXConfig);

            loadingContainer = root.Q<VisualElement>("loading-container");
            noResultsContainer = root.Q<VisualElement>("no-results-container");
            scrollView = root.Q<ScrollView>("scroll-view");
            librarySearchBar = root.Q<VisualElement>("search-bar");

            // Built before the detail popup, which receives it as a constructor argument.
            deleteGamePopup = new DeleteGamePopupController(
                root, deleteGamePopupTemplate, LibraryFXConfig);

            detailPopup = new GameDetailPopupController(
                root, popupTemplate, commentsTabTemplate, commentCardTemplate, deleteGamePopup, LibraryFXConfig);

            publishPopup = new PublishPopupController(
                root, publishPopupTemplate, LibraryFXConfig);

            // FilterGames reads searchBar.Query and sortDropdown.ActiveMode, so both must exist
            // before the first LoadGamesAsync at the end of OnEnable.
            searchBar = new SearchBarController(root, ApplyFilters);
            sortDropdown = new SortDropdownController(root, ApplyFilters);

            // Pre-hide the library chrome so async populate callbacks can't reveal content
            // ahead of the entrance animation.
            libraryChromeEntrancePending = true;
            LibraryChromeEntranceAnimator.ApplyImmediateHiddenState(root);

            // Gets the current tab state so its highlighted tab matches isMyGamesTabActive. It
            // reports user picks through SwitchTab.
            libraryTabs = new LibraryTabStripController(root, SwitchTab, isMyGamesTabActive);

            // Close button
            root.Q<Button>("close-btn")?.RegisterCallback<ClickEvent>(_ => Close());

            // Play a shared game by its id.
            var playSharedBtn = root.Q<VisualElement>("play-shared-btn");
            if (playSharedBtn != null)
            {
                // The button is forced visible whatever its display style in the template.
                playSharedBtn.style.display = DisplayStyle.Flex;
                // The paste popup resolves an id to a game and opens it as public, with Play and
                // the other actions wired by ShowGamePopup.
                playSharedBtn.RegisterCallback<ClickEvent>(_ =>
                    Singleton<PasteGameIdPopupUI>.Obj?.Open(dto => ShowGamePopup(dto, true)));
            }

            // Orb click callback
            OrbButtonController.Register(root, OnOrbClicked);

            // Load covers as the list scrolls
            scrollView.verticalScroller.valueChanged += _ => ScheduleCoverLoad();

            // Relayout the grid on every root geometry change and once after the first layout pass.
            gameGridLayoutGeom = _ => RefreshGameGridLayout();
            root.RegisterCallback(gameGridLayoutGeom);
            // Deferred to the next scheduler tick, because the geometry callback might not fire if
            // the first layout doesn't change the root's size.
            root.schedule.Execute(RefreshGameGridLayout).ExecuteLater(0L);

            // The predicate makes this overlay handler active only while a detail popup is open.
            // Registering with this as the owner lets OnDisable remove it with Unregister(this).
            EscapeHandler.Register(
                EscapeHandler.Priority.Overlay,
                () => detailPopup?.CurrentPopup != null,
                () => detailPopup.CloseAnimated(),
                this,
                true);

            // Subscribing before the fetch starts means generations added while it is running
            // still reach OnGenAdded.
            SubscribeGenerationEvents();
            LoadGamesAsync().Forget();
        }

        private void OnDisable()
        {
            // Mirrors OnEnable step by step. Controllers are rebuilt on the next enable, so
            // disposed ones are not reused.
            UnsubscribeGenerationEvents();
            EscapeHandler.Unregister(this);
            Singleton<UIManager>.Obj?.UIClaims?.RemoveClaim(gameObject);
            StopSpinnerAnimation();
            if (root != null && gameGridLayoutGeom != null)
            {
                root.UnregisterCallback(gameGridLayoutGeom);
            }

            gameGridLayoutGeom = null;
            libraryTabs?.Dispose();
            libraryTabs = null;
            SearchBarEntranceAnimator.CancelAll(root?.Q<VisualElement>("search-bar"));
            searchBar?.Dispose();
            // The grid is rebuilt on the next enable, so placeholder references from this session
            // are dropped.
            _genCards.Clear();
        }

        private void OnDestroy()
        {
            if (libraryFXConfig != null)
                Destroy(libraryFXConfig);
        }

        private void Update()
        {
            if (detailPopup?.CurrentPopup == null) return;
            if (UnityEngine.Input.GetKeyDown(KeyCode.Escape))
                detailPopup.CloseAnimated();
        }

        #region Filtering

        /// <summary>
        /// Rebuilds the grid for the active tab from its cache. An empty or null cache clears the
        /// grid and hides the no-results panel instead of showing it. In that case no generation
        /// placeholders are inserted, because DisplayFilteredGames is not reached.
        /// </summary>
        private void ApplyFilters()
        {
            List<SharedGameDto> gamesToFilter = isMyGamesTabActive ? myGames : publicGames;
            if (gamesToFilter == null || !gamesToFilter.Any())
            {
                gridContainer.Clear();
                ShowNoResults(false);
                return;
            }

            var filtered = FilterGames(gamesToFilter);
            DisplayFilteredGames(filtered, !isMyGamesTabActive);
        }

        /// <summary>
        /// Drops rows with an unset title or a title containing "Generating". It then keeps rows
        /// whose title, description or creator contains the query, case-insensitively. For example,
        /// the query "Cat" becomes "cat" and matches a creator "Catherine". Finally it sorts in
        /// descending order, newest first by default. OrderByDescending is stable, so ties keep the
        /// backend's order.
        /// </summary>
        private List<SharedGameDto> FilterGames(List<SharedGameDto> games)
        {
            var query = games.Where(g =>
                TextUtils.IsSet(g.title) &&
                !g.title.Contains("Generating")); // skip rows whose generation hasn't finished

            // Search by title, description, or creator
            if (!string.IsNullOrEmpty(searchBar.Query))
            {
                string searchLower = searchBar.Query.ToLowerInvariant();
                query = query.Where(g =>
                    (g.title != null && g.title.ToLowerInvariant().Contains(searchLower)) ||
                    (g.description != null && g.description.ToLowerInvariant().Contains(searchLower)) ||
                    (g.createdBy != null && g.createdBy.ToLowerInvariant().Contains(searchLower)));
            }

            return sortDropdown.ActiveMode switch
            {
                SortMode.MostLiked  => query.OrderByDescending(g => g.likeCount).ToList(),
                SortMode.MostPlayed => query.OrderByDescending(g => g.playCount).ToList(),
                _                   => query.OrderByDescending(g => g.createdAt).ToList()
            };
        }

        #endregion

        #region Search & Sort (event handlers)

        // The My Games / Public tab is left as it is.
        private void ResetFilters()
        {
            searchBar.Reset();
            sortDropdown.Reset();
        }

        #endregion

        #region Library State

        private void ShowNoResults(bool show)
        {
            // Guarded because the template might not contain the container.
            if (noResultsContainer != null)
                noResultsContainer.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
        }

        #endregion

        #region Loader

        /// <summary>
        /// Shows the loader and starts a repeating rotation of 10 degrees every 16 ms. One full
        /// turn takes 36 ticks, about 576 ms. The rotation variable is captured by the closure, so
        /// each call starts again from 0.
        /// </summary>
        private void ShowLoader()
        {
            loadingContainer.style.display = DisplayStyle.Flex;
            var spinner = loadingContainer.Q<VisualElement>("loading-spinner");
            float rotation = 0f;
            spinnerAnimation = spinner.schedule.Execute(() =>
            {
                // The modulo keeps the angle in [0, 360). For example, 350 + 10 wraps to 0.
                rotation = (rotation + 10f) % 360f;
                spinner.style.rotate = new Rotate(new Angle(rotation, AngleUnit.Degree));
            }).Every(16);
        }

        private void HideLoader()
        {
            loadingContainer.style.display = DisplayStyle.None;
            StopSpinnerAnimation();
        }

        private void StopSpinnerAnimation()
        {
            // Pausing stops further ticks. Dropping the reference lets the next ShowLoader create
            // a new item.
            spinnerAnimation?.Pause();
            spinnerAnimation = null;
        }

        #endregion

        #region Orb Nav

        // Called by OrbButtonController.
        private void OnOrbClicked(string orbId)
        {
            if (orbId == "forge")
            {
                Close();
            }
            else if (orbId == "menu")
            {
                var menu = FindAnyObjectByType<EscapeMenuUI>();
                if (menu != null && !menu.isOpen)
                    menu.Toggle(true);
            }
        }

        #endregion

        #region Data Management

        private void SwitchTab(bool toMyGames)
        {
            // Clicks on the tab that is already active do nothing, so a reselect neither animates
            // nor clears the filters.
            if (isMyGamesTabActive == toMyGames)
                return;

            isMyGamesTabActive = toMyGames;
            libraryTabs?.SetActiveTab(isMyGamesTabActive, false);

            // Looked up again here rather than taken from the librarySearchBar field, and then
            // used only for the refresh animation.
            var searchBar = root.Q<VisualElement>("search-bar");
            const long searchBarRefreshDurationMs = 345;

            SearchBarEntranceAnimator.PlayTabContextRefresh(searchBar, searchBarRefreshDurationMs);
            // A fetch for the previous tab may still be running. When it completes, it stores its
            // result but skips display, because of the tab check in LoadGamesAsync.
            HideLoader();
            ResetFilters();

            List<SharedGameDto> gamesToShow = isMyGamesTabActive ? myGames : publicGames;

            // A tab whose cache is empty is fetched again on every switch, including one whose
            // backend result really was empty.
            if (gamesToShow.Any())
            {
                DisplayGames(gamesToShow, !isMyGamesTabActive);
            }
            else
            {
                LoadGamesAsync().Forget();
            }
        }
        
        /// <summary>
        /// Records the tab at the start, so results land in that tab's cache even if the user
        /// switches during the await. A null result becomes an empty list. If the tab changed in
        /// the meantime, the loader is hidden and nothing is drawn. Otherwise the games are shown,
        /// then the other tab is fetched into its cache without being displayed.
        /// </summary>
        private async UniTask LoadGamesAsync()
        {
            gridContainer.Clear();
            ShowNoResults(false);
            ShowLoader();

            bool forMyGames = isMyGamesTabActive;

            var gamesFromDB = await Backend.GamePersistenceClient.GetGames(null, forMyGames, null)
                ?? new List<SharedGameDto>();

            if (forMyGames)
                myGames = gamesFromDB;
            else
                publicGames = gamesFromDB;

            // This staleness check stops a slow response from drawing one tab's games under the
            // other tab.
            if (forMyGames != isMyGamesTabActive)
            {
                HideLoader(); return;
            }

            HideLoader();

            DisplayGames(gamesFromDB, !forMyGames);

            // Prefetches so a later SwitchTab finds a non-empty cache and displays at once. The
            // result overwrites whatever that cache held.
            var otherGames = await Backend.GamePersistenceClient.GetGames(null, !forMyGames, null)
                ?? new List<SharedGameDto>();

            if (forMyGames)
                publicGames = otherGames;
            else
                myGames = otherGames;
        }

        private void DisplayGames(List<SharedGameDto> games, bool isPublic)
        {
            var filtered = FilterGames(games);
            DisplayFilteredGames(filtered, isPublic);
        }

        /// <summary>
        /// Plays the library entrance once per enable, then rebuilds the grid. Generation
        /// placeholders go first, but only on My Games, and completed cards follow. The stagger
        /// index continues after the placeholders. For example, with 2 placeholders the first
        /// completed card animates as index 2.
        /// </summary>
        private void DisplayFilteredGames(List<SharedGameDto> completedGames, bool isPublic)
        {
            if (libraryChromeEntrancePending)
            {
                LibraryChromeEntranceAnimator.PlayInitial(root);
                libraryChromeEntrancePending = false;
            }

            gridContainer.Clear();
            _genCards.Clear();

            // On My Games, in-progress generations have no backend row yet, so their cards
            // are inserted here. OnGenReady re-fetches so the real card replaces the
            // placeholder; OnGenFailed removes it.
            if (isMyGamesTabActive)
                InsertGeneratingCards();

            // No-results appears only when there are no completed games and no placeholders, so
            // one running generation is enough to hide it.
            bool hasAny = completedGames.Any() || _genCards.Count > 0;
            ShowNoResults(!hasAny);

            if (!completedGames.Any() && _genCards.Count == 0)
                return;

            int gridCardIndex = _genCards.Count;

            foreach (var game in completedGames)
            {
                var card = cardTemplate.CloneTree();

                ButtonFXUtil.RegisterAll(card, LibraryFXConfig);
                LibraryGameCardBinding.Populate(card, game, isPublic);
                // The game and isPublic are captured per card, so a click opens the popup for the
                // game the card was built from.
                card.RegisterCallback<ClickEvent>(_ => ShowGamePopup(game, isPublic));

                // RefreshCardStats finds cards by matching this string. Placeholder cards never
                // get a string here.
                card.userData = game.gameId;
                gridContainer.Add(card);
                LibraryCardEntranceAnimator.Play(
                    card, gridCardIndex++, LibraryCardEntranceAfterSearchMs);
            }

            // Covers for cards already in view start loading without waiting for a scroll.
            ScheduleCoverLoad();
            RefreshGameGridLayout();

            // Runs a second layout pass 32 ms later, after the new cards have gone through layout
            // and have real sizes.
            root?.schedule.Execute(RefreshGameGridLayout).ExecuteLater(32L);
            ScheduleMobileTypography();
        }

        /// <summary>
        /// Applies the mobile library typography now and again after later layout passes.
        /// </summary>
        private void ScheduleMobileTypography()
        {
            // Runs at 0, 100 and 500 ms, so cards that are laid out or resized late still get the
            // mobile typography. On other platforms nothing is scheduled.
            if (!LibraryMobileTypography.ShouldApply) return;

            LibraryMobileTypography.ApplyLibrary(root, gridContainer);
            root.schedule.Execute(() => LibraryMobileTypography.ApplyLibrary(root, gridContainer)).ExecuteLater(100L);
            root.schedule.Execute(() => LibraryMobileTypography.ApplyLibrary(root, gridContainer)).ExecuteLater(500L);
        }

        /// <summary>
        /// Recomputes the grid columns through LibraryGameGridLayout. That call also reports
        /// whether the layout is landscape, which decides how the search bar is sized.
        /// </summary>
        private void RefreshGameGridLayout()
        {
            if (gridContainer == null || root == null)
                return;

            // The search-bar width is derived from the panel root, not the scroll viewport.
            Rect panelWorld = root.worldBound;
            // Before the first layout the panel bounds can be zero-sized. The -1 passed below
            // tells ApplyLandscapeSearchBarWidth to leave the current width alone.
            bool panelUsable = panelWorld.width > 2f && panelWorld.height > 2f;

            bool landscape = LibraryGameGridLayout.Refresh(
                root,
                libraryChromeRoot,
                gridContainer);

            ApplyLandscapeSearchBarWidth(landscape, panelUsable ? Mathf.Min(panelWorld.width, panelWorld.height) : -1f);
        }

        /// <summary>
        /// Landscape: the search bar gets a fixed width from the panel's smaller side minus the
        /// toggle box and gutter. Otherwise it fills the row.
        /// </summary>
        /// <param name="panelMinSpan">Smaller side of the root panel, or a negative value when not yet laid out.</param>
        private void ApplyLandscapeSearchBarWidth(bool landscape, float panelMinSpan)
        {
            if (librarySearchBar == null) return;

            if (landscape)
            {
                if (panelMinSpan <= 0f)
                    return;

                // The width is the panel's shorter side minus 44 and 15, with a floor of 240. For
                // example, a 1080×1920 panel gives 1080 - 44 - 15 = 1021. A 280-tall panel gives
                // 221, which the floor raises to 240.
                float available = Mathf.Max(240f, panelMinSpan - 44f - 15f);

                librarySearchBar.style.width = available;
                librarySearchBar.style.maxWidth = available;
                librarySearchBar.style.minWidth = 240f;
                librarySearchBar.style.flexGrow = 0f;
                librarySearchBar.style.flexShrink = 0f;
            }
            else
            {
                // Outside landscape, every fixed width from the landscape branch is undone, so the
                // bar stretches with its row again.
                librarySearchBar.style.width = new StyleLength(Length.Percent(100));
                librarySearchBar.style.maxWidth = new StyleLength(Length.Percent(100));
                librarySearchBar.style.minWidth = new StyleLength(StyleKeyword.Auto);
                librarySearchBar.style.flexGrow = 1f;
                librarySearchBar.style.flexShrink = 1f;
            }
        }

        private void ApplyCardStats(VisualElement card, SharedGameDto game)
        {
            LibraryGameCardBinding.ApplyStats(card, game);
        }

        /// <summary>
        /// Refreshes the stats of the matching card in place, without a full
        /// LoadGamesAsync round-trip. Called by GameDetailPopupController when a
        /// game's stats change.
        /// </summary>
        private void RefreshCardStats(SharedGameDto game)
        {
            // A linear scan that updates only the first match and then stops. If no card matches,
            // for example because the game is filtered out, nothing changes.
            foreach (var child in gridContainer.Children())
            {
                // userData holds gameId as a plain string — see DisplayFilteredGames.
                if (child?.userData is string cardId && cardId == game.gameId)
                {
                    ApplyCardStats(child, game);
                    return;
                }
            }
        }

        /// <summary>
        /// Setting the flag before scheduling lets later calls inside the 50 ms window return at
        /// once. The flag is cleared before the load starts, so scrolling during a load queues a
        /// new one.
        /// </summary>
        private void ScheduleCoverLoad()
        {
            if (coverLoadScheduled) return;
            coverLoadScheduled = true;
            scrollView.schedule.Execute(() =>
            {
                coverLoadScheduled = false;
                GameCoverLoader.LoadVisibleCovers(scrollView, gridContainer).Forget();
            }).ExecuteLater(50);
        }

        #endregion

        #region Popup Management

        /// <summary>
        /// Opens the shared details and actions popup for the given game.
        /// </summary>
        public void ShowGamePopup(SharedGameDto game, bool isPublic)
        {
            // Keep the navigation beneath the detail popup.
            Singleton<NavigationUI>.Obj?.MaxSortingOrderNavigation(false);
            detailPopup.Close();
            detailPopup.Show(
                game,
                isPublic,
                RefreshCardStats,
                g =>
                {
                    // The start type is set before PlayGameAsync runs, because that method reads
                    // it as its first step.
                    AnalyticsService.PendingStartType = isPublic
                        ? Analytics.SessionStartType.CommunityLibrary
                        : Analytics.SessionStartType.Generator;
                    PlayGameAsync(g).Forget();
                },
                g => OpenEditorAsync(g).Forget(),
                (g, isCurrentlyPublic) =>
                    publishPopup.Show(g, isCurrentlyPublic, (_, newPub) => ToggleVisibilityAsync(g, newPub).Forget()),
                g => ArchiveMyGameFromLibraryAsync(g).Forget(),
                null
            );
        }

        /// <summary>
        /// Fetches a shared game by id and opens the library on its detail popup.
        /// </summary>
        public static async Cysharp.Threading.Tasks.UniTaskVoid OpenByIdAsync(string gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return;
            var view = Singleton<GameViewUI>.Obj;
            if (view == null) return;
            try
            {
                const int timeoutSeconds = 60;
                string url = $"{Singleton<BackendAuthProvider>.Obj.ApiBaseUrl}/Public/shared-game/{gameId}";
                var result = await BackendNetworkUtils.HttpGetWithBearer(url, timeoutSeconds);
                if (!result.Success)
                {
                    return;
                }

                var game = JsonUtils.TryDeserializeObject<SharedGameDto>(result.Response);
                if (game == null)
                    return;

                view.OpenForSharedGame(game);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GameViewUI] OpenByIdAsync({gameId}) failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Opens the library (if not already) and shows the detail popup for a single
        /// shared game. 'isPublic' is forced to true; only Play is wired, and closing
        /// the popup closes the library.
        /// </summary>
        public void OpenForSharedGame(SharedGameDto game)
        {
            // Activating the object runs OnEnable, which creates detailPopup, so the SetActive
            // call must come before the popup is used below.
            if (!IsOpen)
                gameObject.SetActive(true);

            Singleton<NavigationUI>.Obj?.MaxSortingOrderNavigation(false);
            detailPopup.Close();
            detailPopup.Show(
                game,
                true,
                _ => { },
                g =>
                {
                    AnalyticsService.PendingStartType = Analytics.SessionStartType.CommunityLibrary;
                    PlayGameAsync(g).Forget();
                },
                _ => { },
                (_, __) => { },
                null,
                Close
            );
        }

        /// <summary>
        /// Awaits the backend change, logs it, closes both popups, then reloads the active tab so
        /// the card reflects the new visibility.
        /// </summary>
        private async UniTaskVoid ToggleVisibilityAsync(SharedGameDto game, bool makePublic)
        {
            var response = await GamePersistenceClient.SetGameVisibility(game.gameId, makePublic);
            LogToggleResponse(game.gameId, makePublic, response);
            detailPopup.Close();
            publishPopup.Close();
            await LoadGamesAsync();
        }

        /// <summary>
        /// Logs the Discord sharing outcome after making a game public. Failures are
        /// logged as warnings: the visibility toggle itself has already committed.
        /// </summary>
        private static void LogToggleResponse(string gameId, bool makePublic, SetGameVisibilityResponse response)
        {
            if (response == null)
            {
                return;
            }

            if (!makePublic)
            {
                return;
            }

            if (!response.discordPosted)
            {
                Debug.LogWarning(
                    $"[Toggle] Discord post failed for {gameId}: " +
                    (response.discordError ?? "(no error message)"));
                return;
            }

            if (response.discordAnimated)
            {
                Debug.Log(
                    $"[Toggle] Discord posted for {gameId}; animated=True; url={response.sharedUrl}");
                return;
            }

            Debug.LogWarning(
                $"[Toggle] Discord posted for {gameId} but used static image — " +
                $"{response.animationSkipReason ?? "no reason given"}; url={response.sharedUrl}");
        }

        /// <summary>
        /// On failure it shows an error dialog and leaves the detail popup open. On success it
        /// closes the popup and reloads the active tab so the archived game disappears.
        /// </summary>
        private async UniTaskVoid ArchiveMyGameFromLibraryAsync(SharedGameDto game)
        {
            var archived = await GamePersistenceClient.ArchiveGame(game.gameId);
            if (!archived)
            {
                await PopupUI.PopupOk("Could not remove the game. Please try again.", "Error");
                return;
            }

            detailPopup.Close();
            await LoadGamesAsync();
        }

        /// <summary>
        /// Loads the definition and fades to black without waiting for the fade, starts the game,
        /// and closes the library. If no definition comes back, the library closes without playing.
        /// </summary>
        private async UniTask PlayGameAsync(SharedGameDto game)
        {
            // The caller sets the start type before calling; it is kept across the await.
            var startType = AnalyticsService.PendingStartType;
            var gameDef = await GamePersistenceClient.LoadGameDefinition(game.gameId);
            if (gameDef == null) { Close(); return; }

            // Set before the fade kicks off.
            AnalyticsService.PendingStartType = startType;

            Singleton<FullscreenFader>.Obj.FadeToBlack().Forget();

            SaveGameManager.PlayGame(gameDef);
            Close();
        }

        private async UniTaskVoid OpenEditorAsync(SharedGameDto game)
        {
            // The popup and the library are both closed before the editor opens, so the library is
            // already inactive while the editor loads.
            detailPopup.Close();
            // Close the library screen before opening the editor.
            Close();
            await Singleton<global::GameEditor.GameEditorUI>.Obj.Open(game.gameId);
        }

        #endregion

        #region Public API

        public void Open()
        {
            // Activation runs OnEnable, which rebuilds the screen and fetches games again. The
            // navigation visibility is refreshed afterwards.
            gameObject.SetActive(true);
            Singleton<NavigationUI>.Obj?.RefreshNavVisibility();
        }

        public void Close()
        {
            gameObject.SetActive(false);
            Singleton<NavigationUI>.Obj?.RefreshNavVisibility();
        }

        public void Toggle()
        {
            if (IsOpen)
                Close();
            else
                Open();
        }

        #endregion

        #region Generation Bubble

        // Cards for in-progress generations, keyed by job id.
        private readonly Dictionary<string, VisualElement> _genCards = new();

        /// <summary>
        /// Every handler added here is removed in UnsubscribeGenerationEvents, which OnDisable
        /// calls.
        /// </summary>
        private void SubscribeGenerationEvents()
        {
            GenerationTracker.OnGenerationAdded        += OnGenAdded;
            GenerationTracker.OnTrackingUpdated        += OnGenUpdated;
            GenerationTracker.OnAssetReady             += OnGenAsset;
            GenerationTracker.OnGameReady              += OnGenReady;
            GenerationTracker.OnGenerationFailed       += OnGenFailed;
            GenerationTracker.OnGenerationsCleared     += OnGenCleared;
        }

        private void UnsubscribeGenerationEvents()
        {
            GenerationTracker.OnGenerationAdded        -= OnGenAdded;
            GenerationTracker.OnTrackingUpdated        -= OnGenUpdated;
            GenerationTracker.OnAssetReady             -= OnGenAsset;
            GenerationTracker.OnGameReady              -= OnGenReady;
            GenerationTracker.OnGenerationFailed       -= OnGenFailed;
            GenerationTracker.OnGenerationsCleared     -= OnGenCleared;
        }

        private void OnGenAdded(TrackedGeneration gen)
        {
            // Generations that start while Public is showing, or before the grid exists, get no
            // card here. InsertGeneratingCards picks them up on the next My Games populate if they
            // are still running.
            if (!isMyGamesTabActive || gridContainer == null) return;

            var card = BuildGenCard(gen);
            // Assigning by key, rather than with Add, means a repeated add for the same job
            // overwrites the entry instead of throwing.
            _genCards[gen.JobId] = card;
            // Insert at front so the in-flight card appears before persisted games.
            gridContainer.Insert(0, card);
            RefreshGameGridLayout();
        }

        private void OnGenUpdated(TrackedGeneration gen)
        {
            if (!_genCards.TryGetValue(gen.JobId, out var card)) return;
            UpdateGenCardProgress(card, gen);
        }

        private void OnGenAsset(TrackedGeneration gen, string step, string message)
        {
            // Only the goal-icon step is handled, and only when its texture has already been
            // stored on the generation.
            if (step != "GoalIconComplete") return;
            if (!_genCards.TryGetValue(gen.JobId, out var card)) return;
            if (!gen.Textures.TryGetValue("GoalIconComplete", out var tex)) return;
            var bubbleIcon = card.Q(null, "bubble-icon");
            bubbleIcon.style.backgroundImage = new StyleBackground(tex);
            bubbleIcon.AddToClassList("full-fill");
        }

        private void OnGenReady(TrackedGeneration gen)
        {
            // Re-fetching on My Games brings in the persisted card that replaces this placeholder.
            // On Public, the next My Games populate shows it.
            RemoveGenCard(gen.JobId);
            if (isMyGamesTabActive)
                LoadGamesAsync().Forget();
        }

        private void OnGenFailed(TrackedGeneration gen)
        {
            RemoveGenCard(gen.JobId);
        }

        private void OnGenCleared()
        {
            // Detaches every placeholder from the grid before the dictionary is emptied, so none
            // is left on screen.
            foreach (var card in _genCards.Values)
                card.RemoveFromHierarchy();
            _genCards.Clear();
        }

        private void RemoveGenCard(string jobId)
        {
            // Returns when the job has no card, for example when it started while Public was
            // showing.
            if (!_genCards.Remove(jobId, out var card)) return;
            card.RemoveFromHierarchy();
        }

        /// <summary>
        /// Adds cards for generations that are still running. Called at populate time
        /// while My Games is active.
        /// </summary>
        private void InsertGeneratingCards()
        {
            foreach (var gen in GenerationTracker.ActiveGenerations)
            {
                if (gen.IsComplete) continue;
                var card = BuildGenCard(gen);
                _genCards[gen.JobId] = card;
                gridContainer.Add(card);
            }
        }

        private VisualElement BuildGenCard(TrackedGeneration gen)
        {
            // Swaps the template's placeholder for a ProgressRingElement at the same child index,
            // so the ring keeps the placeholder's place in the layout.
            var card = genCardTemplate.CloneTree();

            var ringPlaceholder = card.Q("progress-ring-placeholder");
            var ring = new ProgressRingElement();
            ring.AddToClassList("progress-ring");
            ring.Progress   = gen.Progress;
            ring.IsComplete = gen.IsComplete;
            ringPlaceholder.parent.Insert(ringPlaceholder.parent.IndexOf(ringPlaceholder), ring);
            ringPlaceholder.RemoveFromHierarchy();
            if (gen.Textures.TryGetValue("GoalIconComplete", out var tex))
            {
                var bubbleIcon = card.Q("bubble-icon");
                bubbleIcon.style.backgroundImage = new StyleBackground(tex);
                bubbleIcon.AddToClassList("full-fill");
            }

            card.Q<Label>("gen-title").text       = gen.Title ?? "Generating…";
            card.Q<Label>("gen-desc").text        = gen.Description ?? "";
            // Progress is treated as a 0–1 fraction. For example, 0.374 becomes 37, giving a bar
            // width of 37% and the label "37%".
            card.Q("gen-bar-fill").style.width    = Length.Percent(Mathf.RoundToInt(gen.Progress * 100));
            card.Q<Label>("gen-pct-label").text   = $"{Mathf.RoundToInt(gen.Progress * 100)}%";

            // Click activates the generation in the bubble widget.
            card.RegisterCallback<ClickEvent>(_ => GenerationBubbleWidgetUI.ActivateGeneration(gen));

            return card;
        }

        private void UpdateGenCardProgress(VisualElement card, TrackedGeneration gen)
        {
            // Every query is null-checked, so a card missing any of these parts still updates the
            // rest.
            var ring = card.Q<ProgressRingElement>();
            if (ring != null) { ring.Progress = gen.Progress; ring.IsComplete = gen.IsComplete; }
            var barFill = card.Q("gen-bar-fill");
            if (barFill != null)
                barFill.style.width = Length.Percent(Mathf.RoundToInt(gen.Progress * 100));
            var pctLabel = card.Q<Label>("gen-pct-label");
            if (pctLabel != null)
                pctLabel.text = $"{Mathf.RoundToInt(gen.Progress * 100)}%";
        }

        #endregion
    }
}
