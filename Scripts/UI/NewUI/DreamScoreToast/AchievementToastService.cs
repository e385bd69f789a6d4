/*
 * Listens for player updates and compares each unlocked achievement ID against a per-player set of
 * IDs already shown, then queues toast cards for the new ones. The seen set is loaded from
 * PlayerPrefs as JSON the first time a given player ID arrives, and it is written back whenever it
 * grows. The seen set and the pending queue are the state shared by the event handler, the
 * persistence helpers and the pump. Cards appear one at a time: PumpQueue dequeues only when no
 * card is showing, and each card's close path clears that flag and pumps again. The overlay
 * document is created on demand by borrowing the panel settings of an active UIDocument in the
 * scene.
 */
using System.Collections.Generic;
using System.Linq;
using PelnoRo.Models;
using UI.NewUI.Profile.Internal;
using UI.NewUI.DreamScoreToast.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.DreamScoreToast
{
    /// <summary>
    /// Top-center toast that fires for every achievement on a player's profile
    /// that they haven't "seen" before. The Seen set is persisted per-player in
    /// PlayerPrefs (key: AchievementToast.Seen.{playerId}) so each unlock fires
    /// at most once.
    ///
    /// Lives as its own UIDocument, borrowing the PanelSettings of an existing
    /// document, and animates each card with a slide+fade.
    /// </summary>
    public sealed class AchievementToastService : MonoBehaviour
    {
        /// <summary>
        /// Prefix joined with the player ID to form the PlayerPrefs key; changing it leaves every
        /// previously stored seen set unread.
        /// </summary>
        const string SeenPrefKey = "AchievementToast.Seen.";
        const int SortingOrder = 901;
        /// <summary>
        /// A card stays fully visible for CardHoldSec and then fades over CardFadeSec.
        /// SetTransition also uses CardFadeSec as the transition length, so the removal at hold
        /// plus fade happens as the fade ends.
        /// </summary>
        const float CardHoldSec = 8f;
        const float CardFadeSec = 0.25f;
        /// <summary>
        /// IDs already toasted or deliberately suppressed for the player in seenLoadedForPlayerId;
        /// HashSet.Add returning false is how repeats are skipped.
        /// </summary>
        private readonly HashSet<string> seen = new();
        /// <summary>
        /// Definitions waiting to be shown, in the order they were found; PumpQueue takes one per
        /// card.
        /// </summary>
        private readonly Queue<AchievementDefinition> pending = new();

        /// <summary>
        /// Player whose set is currently held in seen; it is null until the first load, and while
        /// it is null PersistSeen writes nothing.
        /// </summary>
        private string seenLoadedForPlayerId;
        /// <summary>
        /// True when the stored string for that player was non-empty; false marks a first sighting
        /// on this device, which OnPlayerUpdated handles as a silent baseline.
        /// </summary>
        private bool seenHadPersistedData;
        /// <summary>
        /// Prevents two cards at once; PumpQueue sets it and only the card's close handler clears
        /// it.
        /// </summary>
        private bool showingCard;
        private UIDocument uiDoc;
        private VisualElement column;
        /// <summary>
        /// Lets the static debug entry points reach the live component.
        /// </summary>
        static AchievementToastService instance;

        // ─── Bootstrap ──────────────────────────────────────────────────────

        // No host scene owns this service — spawn it once and keep it alive for
        // the whole session so newly-unlocked achievements always fire a toast.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (!Application.isPlaying)
                return;
            var go = new GameObject(nameof(AchievementToastService));
            DontDestroyOnLoad(go);
            // Hidden from the Hierarchy window only; the object still exists and runs.
            go.hideFlags = HideFlags.HideInHierarchy;
            go.AddComponent<AchievementToastService>();
        }

        void OnEnable()
        {
            instance = this;
            // The subscription is made at enable time and removed in OnDisable, so a disabled
            // service receives no updates.
            if (PlayerManager.Obj != null)
                PlayerManager.Obj.OnPlayerUpdated += OnPlayerUpdated;
        }

        void OnDisable()
        {
            // Clears the static only if it still refers to this component, so a different instance
            // that is enabled is not wiped.
            if (instance == this)
                instance = null;
            if (PlayerManager.Obj != null)
                PlayerManager.Obj.OnPlayerUpdated -= OnPlayerUpdated;
        }

        /// <summary>Debug entry point: marks every already-unlocked achievement as seen.</summary>
        public static void PrepareSeenForDevGrant(Player player)
        {
            if (instance == null || player == null)
                return;

            // Replaces the set rather than merging with it, so any stored ID that is not currently
            // unlocked is dropped.
            instance.seen.Clear();
            if (player.unlockedAchievements != null)
            {
                foreach (var unlock in player.unlockedAchievements)
                    instance.seen.Add(unlock.id);
            }

            // Binding the set to this player means EnsureSeenLoaded will not reload it on the next
            // update for the same ID, so the set built here is used as is.
            instance.seenLoadedForPlayerId = player.playerId;
            instance.seenHadPersistedData = true;
            instance.PersistSeen();
        }

        /// <summary>Debug entry point: clears the persisted seen-set for the current player.</summary>
        public static void ResetSeenForDev()
        {
            if (instance == null)
                return;

            instance.seen.Clear();
            // Falls back to the current PlayerManager player when no set has been loaded yet; with
            // no ID at all, the set is cleared in memory only.
            string playerId = instance.seenLoadedForPlayerId;
            if (string.IsNullOrEmpty(playerId))
                playerId = PlayerManager.Obj?.CurrentPlayer?.playerId;
            if (string.IsNullOrEmpty(playerId))
                return;

            instance.seenLoadedForPlayerId = playerId;
            // PersistSeen then writes a JSON object with an empty list, which is a non-empty
            // string, so after a restart the player is not treated as a first sighting and every
            // owned achievement toasts again.
            instance.seenHadPersistedData = true;
            instance.PersistSeen();
        }

        // ─── Event handler ──────────────────────────────────────────────────

        void OnPlayerUpdated(Player player)
        {
            // Updates without an achievement list are ignored entirely, including the load of the
            // seen set.
            if (player?.unlockedAchievements == null) return;

            // True only when a non-empty player ID differs from the one already loaded; an empty
            // ID returns false and leaves seen as it was.
            bool firstLoadOfThisPlayer = EnsureSeenLoaded(player.playerId);
            if (firstLoadOfThisPlayer && !seenHadPersistedData)
            {
                // First time we've seen this player with no persisted Seen set
                // (e.g. a brand-new account on this device). Treat every
                // achievement they already own as already-seen — the toast is
                // for new unlocks, not a backfill of pre-existing progress.
                foreach (var unlock in player.unlockedAchievements)
                    seen.Add(unlock.id);
                PersistSeen();
                return;
            }

            var newUnlocks = new List<AchievementDefinition>();
            foreach (var unlock in player.unlockedAchievements)
            {
                // Add both tests and records the ID, so an ID listed twice in one update produces
                // one card.
                if (!seen.Add(unlock.id)) continue;

                // IDs without a catalog definition are still marked seen but produce no card.
                var def = AchievementCatalog.Get(unlock.id);
                if (def != null) newUnlocks.Add(def);
            }
            // With nothing new, nothing is written to PlayerPrefs.
            if (newUnlocks.Count == 0) return;

            // The set is saved before the cards are queued, so cards still queued at shutdown are
            // not shown again later.
            PersistSeen();
            foreach (var def in newUnlocks)
                pending.Enqueue(def);
            PumpQueue();
        }

        // ─── Persistence ────────────────────────────────────────────────────

        [System.Serializable]
        class SeenSet
        {
            /// <summary>
            /// JsonUtility serializes objects with fields, not a bare list, hence the wrapper.
            /// </summary>
            public List<string> ids = new();
        }

        bool EnsureSeenLoaded(string playerId)
        {
            // Returns false for a repeat of the loaded player or an empty ID, which callers read
            // as not a first load.
            if (string.IsNullOrEmpty(playerId) || seenLoadedForPlayerId == playerId)
                return false;

            seen.Clear();
            // A missing or empty value counts as no persisted data through the IsNullOrEmpty check
            // below.
            string json = PlayerPrefs.GetString(SeenPrefKey + playerId, null);
            seenHadPersistedData = !string.IsNullOrEmpty(json);
            if (seenHadPersistedData)
            {
                // A corrupt value is logged and leaves an empty set while seenHadPersistedData
                // stays true, so on that update every current achievement toasts instead of being
                // baselined.
                try
                {
                    var data = JsonUtility.FromJson<SeenSet>(json);
                    if (data?.ids != null)
                    {
                        foreach (var id in data.ids)
                            seen.Add(id);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"[AchievementToast] Failed to parse seen-set for {playerId}: {e.Message}");
                }
            }

            // Recorded even when parsing failed, so the load is not retried for this player.
            seenLoadedForPlayerId = playerId;
            return true;
        }

        void PersistSeen()
        {
            if (string.IsNullOrEmpty(seenLoadedForPlayerId))
                return;

            // Rewrites the whole set on each call, for example {"ids":["a","b"]}.
            var data = new SeenSet { ids = new List<string>(seen) };
            PlayerPrefs.SetString(SeenPrefKey + seenLoadedForPlayerId, JsonUtility.ToJson(data));
        }

        // ─── Queue pump ─────────────────────────────────────────────────────

        void PumpQueue()
        {
            // Returns early while a card is up; the card's close handler calls back here, which
            // drains the queue one card at a time.
            if (showingCard || pending.Count == 0) return;
            // With no container yet, items stay queued until a later player update calls PumpQueue
            // again.
            if (!EnsureContainer()) return;

            showingCard = true;
            ShowCard(pending.Dequeue());
        }

        void ShowCard(AchievementDefinition def)
        {
            // The close button and the scheduled timer can both call OnClosed, and done ensures
            // only the first call removes the card and pumps the queue.
            bool done = false;
            // Declared before OnClosed so the local function can capture it; it is assigned just
            // after.
            VisualElement card = null;
            void OnClosed()
            {
                if (done) return;
                done = true;
                card?.RemoveFromHierarchy();
                showingCard = false;
                PumpQueue();
            }

            card = BuildCard(def, OnClosed);
            column.Add(card);

            PlayUnlockSound();

            // Starts transparent and 16px above its slot. The change 16ms later gives the panel a
            // frame with these start values, so the transition from SetTransition animates to the
            // end values.
            card.style.opacity = 0f;
            card.style.translate = new Translate(0, new Length(-16, LengthUnit.Pixel));
            card.schedule.Execute(() =>
            {
                card.style.opacity = 1f;
                card.style.translate = new Translate(0, new Length(0, LengthUnit.Pixel));
            }).ExecuteLater(16);
            // At 8000ms the fade-out starts unless the card is already closed; at 8250ms OnClosed
            // removes the card after the 0.25s transition.
            card.schedule.Execute(() =>
            {
                if (!done) card.style.opacity = 0f;
            }).ExecuteLater((long)(CardHoldSec * 1000));
            card.schedule.Execute(OnClosed).ExecuteLater((long)((CardHoldSec + CardFadeSec) * 1000));
        }

        static void PlayUnlockSound()
        {
            // Loaded for every card; if the clip or AudioManager is missing, the card shows
            // without sound.
            var clip = Resources.Load<AudioClip>("Audio/UI/Achievement");
            AudioManager am = Singleton<AudioManager>.Obj;
            if (clip != null && am != null && am.Sources != null)
                am.Sources.PlayOneShotFaded(clip, 0.8f, 0f);
        }

        // ─── Card construction ──────────────────────────────────────────────

        VisualElement BuildCard(AchievementDefinition def, System.Action onClose)
        {
            // Layout is an icon slot, a text column (header, title, optional description, optional
            // reward row) and a close button; onClose is the same OnClosed the timers use.
            var card = new VisualElement();
            ToastCardChrome.ApplyBackground(card, ToastCardChrome.Width.Wide);
            card.AddToClassList("toast-ach-card");

            SetTransition(card);

            var iconHost = new VisualElement();
            iconHost.AddToClassList("toast-ach-icon");

            var sheet = Resources.Load<Texture2D>("UI/Profile/AchievementBadges");
            // If no badge sprite comes back, the icon host is still added, leaving an empty slot.
            var sprite = AchievementBadgeSlicer.GetBadge(sheet, def.iconIndex);
            if (sprite != null)
            {
                var icon = new Image { sprite = sprite, scaleMode = ScaleMode.ScaleToFit };
                icon.AddToClassList("toast-ach-icon-image");
                ApplyContainedSpriteSize(icon, sprite, 112f);
                iconHost.Add(icon);
            }
            card.Add(iconHost);

            var textCol = new VisualElement();
            textCol.AddToClassList("toast-ach-text");

            var header = new Label("ACHIEVEMENT UNLOCKED");
            header.AddToClassList("toast-ach-header");
            textCol.Add(header);

            var title = new Label(def.title);
            title.AddToClassList("toast-ach-title");
            textCol.Add(title);

            if (!string.IsNullOrEmpty(def.description))
            {
                var desc = new Label(def.description);
                desc.AddToClassList("toast-ach-desc");
                textCol.Add(desc);
            }

            // Shown only for positive rewards; N0 uses the current culture's group separator, for
            // example +1,500.
            if (def.dreamScoreReward > 0)
            {
                var rewardRow = new VisualElement();
                rewardRow.AddToClassList("toast-ach-reward-row");
                var star = new VisualElement();
                star.AddToClassList("toast-ach-reward-star");
                rewardRow.Add(star);
                var reward = new Label($"+{def.dreamScoreReward:N0} Dream Score");
                reward.AddToClassList("toast-ach-reward");
                rewardRow.Add(reward);
                textCol.Add(rewardRow);
            }

            card.Add(textCol);

            var closeBtn = new VisualElement();
            closeBtn.AddToClassList("toast-ach-close");
            ToastCardChrome.ApplyCloseIcon(closeBtn);
            closeBtn.RegisterCallback<ClickEvent>(e =>
            {
                // Keeps the click from bubbling to the card's ancestors.
                e.StopPropagation();
                onClose();
            });
            card.Add(closeBtn);

            return card;
        }

        static void ApplyContainedSpriteSize(VisualElement element, Sprite sprite, float maxSize)
        {
            // Fits the sprite in a maxSize square while keeping its aspect. A 200x100 rect gives
            // ratio 2, so it is 112 wide and 56 high; a 50x100 rect gives 0.5, so it is 56 wide
            // and 112 high. A zero-height rect is sized as a square.
            float aspectRatio = sprite.rect.height > 0 ? sprite.rect.width / sprite.rect.height : 1f;
            element.style.width = aspectRatio >= 1f ? maxSize : maxSize * aspectRatio;
            element.style.height = aspectRatio >= 1f ? maxSize / aspectRatio : maxSize;
        }

        // ─── Container / scene host ─────────────────────────────────────────

        bool EnsureContainer()
        {
            // Built once; later cards reuse the same column.
            if (column != null) return true;

            // Takes the panel settings of the first active UIDocument found that has them; with
            // FindObjectsSortMode.None, which one is found first is not defined.
            var referenceDoc = FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Select(d => d.panelSettings).FirstOrDefault(ps => ps != null);
            if (referenceDoc == null) return false;

            // Added to the service's own object, which is kept across scene loads.
            uiDoc = gameObject.AddComponent<UIDocument>();
            uiDoc.panelSettings = referenceDoc;
            uiDoc.sortingOrder = SortingOrder;

            var root = uiDoc.rootVisualElement;
            if (root == null) return false;
            // Root and column ignore picking so clicks pass through the full-width overlay, and
            // only the cards take input.
            root.pickingMode = PickingMode.Ignore;

            column = new VisualElement();
            column.style.position = Position.Absolute;
            column.style.top = 24;
            column.style.left = 0;
            column.style.right = 0;
            column.style.alignItems = Align.Center;
            column.pickingMode = PickingMode.Ignore;

            ToastCardChrome.AttachStylesheet(root);
            root.Add(column);
            return true;
        }

        // ─── Animation helpers ──────────────────────────────────────────────

        static void SetTransition(VisualElement e)
        {
            // Both properties get the same duration; the two lists pair up by index.
            e.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("opacity"),
                new StylePropertyName("translate"),
            });
            e.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(CardFadeSec, TimeUnit.Second),
                new TimeValue(CardFadeSec, TimeUnit.Second),
            });
        }
    }
}
