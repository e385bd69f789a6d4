/*
 * Opens a modal popup that lists Dream Score entries, optionally headed by a Dream Level badge, XP
 * progress and the total score. A static Show overload builds an inactive host GameObject and adds
 * a UIDocument carrying the popup layout. It then copies the arguments into a new component and
 * activates the host, so OnEnable finds its fields already set and does all the binding. The popup
 * holds the shared blur backdrop from enable until destroy, and every dismissal path destroys the
 * whole host.
 */
using PelnoRo.Models;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UI.NewUI.Blur;
using UI.NewUI.Profile.Internal;
using UI.NewUI.Progression;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.DreamScoreToast
{
    /// <summary>
    /// Detailed view of every Dream Score point-source entry, optionally headed
    /// by a Dream Level badge + current XP.
    ///
    /// Spawns its own host GameObject with its own UIDocument, layered on top
    /// with a blur plate behind the card.
    /// </summary>
    public class DreamScoreBreakdownPopupUI : MonoBehaviour
    {
        const string UxmlResource = "UI/DreamScoreBreakdownPopup";
        const string UssResource = "UI/DreamScoreBreakdownPopup";
        const string BadgeSheetResource = "UI/Profile/DreamLevelBadges";
        const int SortingOrderOnTop = 950;

        /// <summary>
        /// Set by ShowInternal before activation and read by OnEnable.
        /// </summary>
        IEnumerable<DreamScoreEntry> entries;
        string title;
        bool showLevelHeader;
        int dreamLevel;
        long dreamScore;
        bool verbose;
        /// <summary>
        /// Optional; when it is set, a game click first dismisses the popup and then passes on the
        /// game ID.
        /// </summary>
        System.Action<string> onGameClicked;

        VisualElement root;
        VisualElement card;
        VisualElement header;
        VisualElement badge;
        Label titleLabel;
        Label xpLabel;
        Label totalLabel;
        VisualElement scrollContent;
        VisualElement closeButton;
        VisualElement backdrop;
        /// <summary>
        /// Renders the entries into the scroll content; cleared in OnDestroy.
        /// </summary>
        PointSourceListView pointsView;

        // ─── Public spawners ────────────────────────────────────────────────

        /// <summary>
        /// Plain variant — no Dream Level badge header, just the title as the
        /// section label and the per-game list.
        /// </summary>
        public static void Show(IEnumerable<DreamScoreEntry> entries, string title, bool verbose = false, System.Action<string> onGameClicked = null)
        {
            // dreamLevel and dreamScore are passed, but BindLevelHeader returns before reading
            // them when showLevelHeader is false.
            ShowInternal(entries, title, showLevelHeader: false, dreamLevel: 1, dreamScore: 0, verbose, onGameClicked);
        }

        /// <summary>Header-aware variant — renders the Dream Level badge image and "X / Y XP" copy above the list.</summary>
        public static void Show(IEnumerable<DreamScoreEntry> entries, string title, int dreamLevel, long dreamScore, bool verbose = false, System.Action<string> onGameClicked = null)
        {
            ShowInternal(entries, title, showLevelHeader: true, dreamLevel, dreamScore, verbose, onGameClicked);
        }

        static void ShowInternal(
            IEnumerable<DreamScoreEntry> entries,
            string title,
            bool showLevelHeader,
            int dreamLevel,
            long dreamScore,
            bool verbose,
            System.Action<string> onGameClicked)
        {
            var uxml = Resources.Load<VisualTreeAsset>(UxmlResource);
            if (uxml == null)
            {
                Debug.LogError($"[DreamScoreBreakdown] VisualTreeAsset not found at Resources/{UxmlResource}.uxml");
                return;
            }

            // Without panel settings the popup is still created, though it may not appear.
            var panelSettings = FindExistingPanelSettings();
            if (panelSettings == null)
                Debug.LogWarning("[DreamScoreBreakdown] No existing UIDocument found to borrow PanelSettings from — popup may not render");

            var hostGO = new GameObject(nameof(DreamScoreBreakdownPopupUI));
            // The object stays inactive while components are added, so OnEnable is deferred until
            // the fields below are set.
            hostGO.SetActive(false);

            var doc = hostGO.AddComponent<UIDocument>();
            doc.panelSettings = panelSettings;
            doc.visualTreeAsset = uxml;
            doc.sortingOrder = SortingOrderOnTop;

            var behaviour = hostGO.AddComponent<DreamScoreBreakdownPopupUI>();
            // A null entries list or title becomes empty, so the list and labels get usable
            // values.
            behaviour.entries = entries ?? Enumerable.Empty<DreamScoreEntry>();
            behaviour.title = title ?? string.Empty;
            behaviour.showLevelHeader = showLevelHeader;
            behaviour.dreamLevel = dreamLevel;
            behaviour.dreamScore = dreamScore;
            behaviour.verbose = verbose;
            behaviour.onGameClicked = onGameClicked;

            // Activation runs OnEnable, which builds the whole popup.
            hostGO.SetActive(true);
        }

        static PanelSettings FindExistingPanelSettings()
        {
            return Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Select(d => d.panelSettings)
                .FirstOrDefault(ps => ps != null);
        }

        // ─── Lifecycle ──────────────────────────────────────────────────────

        void OnEnable()
        {
            root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null)
            {
                Debug.LogError("[DreamScoreBreakdown] rootVisualElement is null in OnEnable");
                return;
            }

            var uss = Resources.Load<StyleSheet>(UssResource);
            if (uss != null)
            {
                // The Contains check keeps the sheet from being added twice if OnEnable runs
                // again.
                if (!root.styleSheets.Contains(uss))
                    root.styleSheets.Add(uss);
            }

            // Elements must be queried first, because the blur plate, header, list and handlers
            // all use them.
            QueryElements();
            UIToolkitBlurPlate.Attach(card, -100, 0f);
            BindLevelHeader();
            BindList();
            BindDismissHandlers();

            // Keyed by this component and balanced by Release in OnDestroy.
            Singleton<BlurBackdropController>.Obj?.Acquire(this);
        }

        void OnDestroy()
        {
            pointsView?.Clear();

            Singleton<BlurBackdropController>.Obj?.Release(this);
        }

        void QueryElements()
        {
            header = root.Q<VisualElement>("dsb-header");
            card = root.Q<VisualElement>("dsb-card");
            badge = root.Q<VisualElement>("dsb-badge");
            titleLabel = root.Q<Label>("dsb-title");
            xpLabel = root.Q<Label>("dsb-xp");
            totalLabel = root.Q<Label>("dsb-total");
            // Entries go into the ScrollView's content container; it is null if the scroll view is
            // missing, which BindList reports.
            scrollContent = root.Q<ScrollView>("dsb-scroll")?.contentContainer;
            closeButton = root.Q<VisualElement>("dsb-close");
            backdrop = root.Q<VisualElement>("dsb-backdrop");
        }

        void BindLevelHeader()
        {
            if (!showLevelHeader)
            {
                header.AddToClassList("dsb-hidden");
                // Section-label fallback so the plain Show() variant still has chrome above the list.
                var sectionLabel = root.Q<Label>("dsb-section-label");
                if (sectionLabel != null && !string.IsNullOrEmpty(title))
                    sectionLabel.text = title;
                return;
            }

            // Clamped to 1..100, so 0 shows the level 1 badge and 150 shows level 100 with "Max
            // Level".
            int lvl = Mathf.Clamp(dreamLevel, 1, 100);
            var sheet = Resources.Load<Texture2D>(BadgeSheetResource);
            var sprite = DreamLevelBadgeSlicer.GetBadge(sheet, lvl);
            if (sprite != null)
            {
                badge.style.backgroundImage = new StyleBackground(sprite);
            }

            titleLabel.text = title;

            if (lvl >= 100)
            {
                xpLabel.text = "Max Level";
            }
            else
            {
                // LevelBand returns progress within the current level and that level's size; the
                // invariant N0 format renders 12345 as "12,345" in every locale.
                var (currentInBand, bandSize) = DreamLevelConfig.LevelBand(dreamScore, lvl);
                xpLabel.text = "XP: " + currentInBand.ToString("N0", CultureInfo.InvariantCulture) + " / " + bandSize.ToString("N0", CultureInfo.InvariantCulture);
            }

            totalLabel.text = "Total Dream Score: " + dreamScore.ToString("N0", CultureInfo.InvariantCulture);
        }

        void BindList()
        {
            if (scrollContent == null)
            {
                Debug.LogError("[DreamScoreBreakdown] Scroll container missing");
                return;
            }

            pointsView = new PointSourceListView(scrollContent)
            {
                Verbose = verbose
            };

            // The popup is dismissed before the caller's handler runs, so destruction is already
            // requested when the caller reacts.
            if (onGameClicked != null)
            {
                pointsView.OnGameClicked = (gameId) =>
                {
                    Dismiss();
                    onGameClicked(gameId);
                };
            }

            pointsView.Show(entries);
        }

        void BindDismissHandlers()
        {
            // A backdrop click dismisses; the close button stops propagation so its click does not
            // also bubble up.
            backdrop?.RegisterCallback<ClickEvent>(_ => Dismiss());
            closeButton?.RegisterCallback<ClickEvent>(e =>
            {
                e.StopPropagation();
                Dismiss();
            });
        }

        void Dismiss()
        {
            // Unity's overloaded null check is true once the component is destroyed, so a call
            // after destruction returns early.
            if (this == null || gameObject == null) return;
            Destroy(gameObject);
        }
    }
}
