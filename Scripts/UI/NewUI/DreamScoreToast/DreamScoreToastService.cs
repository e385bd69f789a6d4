using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.NewUI.DreamScoreToast.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.DreamScoreToast
{
    /// <summary>
    /// Singleton MonoBehaviour that owns the toast UIDocument root, subscribes to
    /// PlayerManager.OnPlayerUpdated, computes per-entry deltas vs a stored snapshot,
    /// and plays the arrival sound + card animation.
    /// </summary>
    public sealed class DreamScoreToastService : MonoBehaviour
    {
        private const string UxmlResource = "UI/DreamScoreToast";
        private const string UssResource = "UI/DreamScoreToast";
        private const int SortingOrderOnTop = 900;

        /// <summary>
        /// Minimum gaps between toasts. The first toast of a session is shown at once
        /// (lastToastTime starts at -infinity); after that EscalatedCooldownSec applies.
        /// Deltas arriving inside the gap wait in `pending` and flush when it elapses.
        /// </summary>
        private const float FirstCooldownSec = 60f;
        private const float EscalatedCooldownSec = 120f;

        // ----------------------------------------------------------------
        // Persistence keys
        // ----------------------------------------------------------------

        /// <summary>
        /// Prefix for the per-player PlayerPrefs snapshot blob. Suffix is the
        /// player ID, so each player gets its own snapshot and entries that
        /// were already toasted are not toasted again after a restart.
        /// </summary>
        private const string SnapshotPrefKey = "DreamScoreToast.Snapshot.";

        /// <summary>
        /// Player ID associated with the entry snapshot currently in memory.
        /// When a different player's data arrives, the snapshot is reloaded
        /// from PlayerPrefs (or starts empty for a first-time player).
        /// </summary>
        private string snapshotLoadedForPlayerId;

        /// <summary>
        /// JSON shape for the persisted snapshot. Only entries with
        /// non-empty GroupKey are persisted.
        /// </summary>
        [Serializable]
        private class PersistedSnapshot
        {
            public List<Row> rows = new List<Row>();

            [Serializable]
            public class Row
            {
                public string groupKey;
                public int points;
                public int count;
            }
        }

        /// <summary>
        /// Snapshot of last-seen (points, count) per groupKey. JsonUtility
        /// can't serialise dictionaries so it's held as a Dictionary in
        /// memory and translated to/from PersistedSnapshot on save/load.
        /// </summary>
        private readonly Dictionary<string, (int points, int count)> entrySnapshot
            = new Dictionary<string, (int, int)>();

        private readonly List<DreamScoreEntryDelta> pending = new List<DreamScoreEntryDelta>();

        /// <summary>
        /// Unscaled timestamp of the last toast shown. Initial value is
        /// -infinity so the first toast of a session is unconditionally
        /// allowed; cooldown only kicks in once we've shown at least one.
        /// </summary>
        private float lastToastTime = float.NegativeInfinity;

        private bool hasShownAToast;

        private IVisualElementScheduledItem pendingFlushTimer;

        /// <summary>
        /// Whether the Forge intro has finished. While closed, deltas arriving in
        /// Forge mode are held in `pending` together with the player they came with.
        /// </summary>
        private bool introGateOpen;
        private Player lastQueuedPlayer;

        /// <summary>
        /// Single-flight guard — only one RetryShowWhenContainerReadyAsync loop
        /// may be running at a time, otherwise repeat callbacks pile up.
        /// </summary>
        private bool containerWaitInFlight;

        /// <summary>
        /// Post-state of the LAST shown toast, so sequential toasts pick up
        /// exactly where the previous one left off.
        /// </summary>
        private int lastShownLevel;
        private long lastShownInto;
        private int lastShownBand;
        private bool hasLastShown;

        private UIDocument uiDoc;
        private VisualElement toastRoot;
        private VisualElement toastRootTopLeft;
        private static DreamScoreToastService instance;

        /// <summary>
        /// When true, the cooldown is skipped and every toast shows immediately.
        /// </summary>
        public static bool DevBypassCooldown;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            GameObject go = new GameObject("DreamScoreToastService");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            go.AddComponent<DreamScoreToastService>();
        }

        private void OnEnable()
        {
            // The static instance lets the static Show*Card entry points reach this component; it
            // is cleared on disable only if still owned.
            instance = this;

            // PlayerManager may not exist yet; subscribe only if it does.
            if (Singleton<PlayerManager>.Obj != null)
            {
                Singleton<PlayerManager>.Obj.OnPlayerUpdated += OnPlayerUpdated;
            }

            // When the game mode changes, flush any cooldown-deferred deltas immediately.
            GameFlow.ModeChangedEvent.SubscribePermanent(OnGameModeChanged);

            // Hold toasts until the companion's init and Forge intro gates have fired.
            SubscribeToForgeGatesAsync().Forget();
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;

            if (Singleton<PlayerManager>.Obj != null)
            {
                Singleton<PlayerManager>.Obj.OnPlayerUpdated -= OnPlayerUpdated;
            }
        }

        // ----------------------------------------------------------------
        // External card hosting
        // ----------------------------------------------------------------
        //
        // Cards built elsewhere are reparented into this document and given the
        // same arrival sound and fade/slide lifecycle: slide-in + fade, hold for
        // `holdSeconds`, slide-out, then detach.
        //
        // This path does not touch the snapshot, the cooldown or `pending`.

        private const float ExternalCardFadeSec = 0.25f;

        /// <summary>
        /// Adopt an already-built badge card and play the toast lifecycle on it.
        /// Safe to call before the toast container has finished initialising — falls
        /// back to a no-op (the card is dropped) if the container can't be inflated.
        /// </summary>
        public static void ShowExternalCard(VisualElement card, float holdSeconds = 6f)
        {
            if (instance == null) return;
            instance.HostExternalCard(card, holdSeconds);
        }

        /// <summary>
        /// Adopt an already-built card into the top-LEFT toast column and play its
        /// lifecycle.
        /// </summary>
        public static void ShowTopLeftCard(VisualElement card, float holdSeconds = 6f)
        {
            if (instance == null) return;
            instance.HostTopLeftCard(card, holdSeconds);
        }

        private void HostExternalCard(VisualElement card, float holdSeconds)
        {
            if (!EnsureContainer() || toastRoot == null) return;

            toastRoot.Add(card);
            PlayArrivalSound();

            // Opacity + translate transitions for the fade and slide.
            card.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("opacity"),
                new StylePropertyName("translate"),
            });
            card.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(ExternalCardFadeSec),
                new TimeValue(ExternalCardFadeSec),
            });

            // Initial state: transparent and offset 16px down, then frame-deferred to final.
            card.style.opacity = 0f;
            // Starts 16px below and transparent, so the deferred change gives the upward slide and
            // fade-in.
            card.style.translate = new Translate(new Length(0f), new Length(16f));

            // Frame-defer the slide-in so layout has measured before transition kicks in.
            card.schedule.Execute(() =>
            {
                card.style.opacity = 1f;
                card.style.translate = new Translate(new Length(0f), new Length(0f));
            }).ExecuteLater(16);

            // Schedule slide-out after hold; paused while hovered, restarted on leave.
            IVisualElementScheduledItem exit = null;
            // Each call replaces `exit` with a new item, so pointer leave restarts the full hold
            // instead of resuming it.
            void StartExit()
            {
                exit = card.schedule.Execute(() =>
                {
                    StartExternalExit(card);
                });
                exit.ExecuteLater((long)(holdSeconds * 1000));
            }

            StartExit();

            card.RegisterCallback<PointerEnterEvent>(_ => exit?.Pause());
            // A leave arriving while an exit item is still scheduled leaves that one running, so
            // the card can exit early.
            card.RegisterCallback<PointerLeaveEvent>(_ => StartExit());
        }

        private static void StartExternalExit(VisualElement card)
        {
            card.style.opacity = 0f;
            // Slide back toward the right edge as they fade.
            card.style.translate = new Translate(new Length(24f), new Length(0f));

            // 250ms matches ExternalCardFadeSec so the card detaches once the fade ends.
            card.schedule.Execute(card.RemoveFromHierarchy).ExecuteLater(250);
        }

        // ----------------------------------------------------------------
        // Top-LEFT external card hosting
        // ----------------------------------------------------------------
        // Mirrors HostExternalCard above but parents into toast-root-topleft
        // and slides in from the LEFT instead.

        private void HostTopLeftCard(VisualElement card, float holdSeconds)
        {
            if (!EnsureContainer() || toastRootTopLeft == null) return;

            toastRootTopLeft.Add(card);
            PlayArrivalSound();

            card.style.transitionProperty = new StyleList<StylePropertyName>(new List<StylePropertyName>
            {
                new StylePropertyName("opacity"),
                new StylePropertyName("translate"),
            });
            card.style.transitionDuration = new StyleList<TimeValue>(new List<TimeValue>
            {
                new TimeValue(ExternalCardFadeSec),
                new TimeValue(ExternalCardFadeSec),
            });

            card.style.opacity = 0f;
            // Starts 16px to the left, so this column slides in from the left edge.
            card.style.translate = new Translate(new Length(-16f), new Length(0f));

            card.schedule.Execute(() =>
            {
                card.style.opacity = 1f;
                card.style.translate = new Translate(new Length(0f), new Length(0f));
            }).ExecuteLater(16);

            IVisualElementScheduledItem exit = null;
            void StartExit()
            {
                exit = card.schedule.Execute(() =>
                {
                    StartTopLeftExit(card);
                });
                exit.ExecuteLater((long)(holdSeconds * 1000));
            }

            StartExit();

            card.RegisterCallback<PointerEnterEvent>(_ => exit?.Pause());
            card.RegisterCallback<PointerLeaveEvent>(_ => StartExit());
        }

        private static void StartTopLeftExit(VisualElement card)
        {
            card.style.opacity = 0f;
            // Slide back toward the left edge as they fade.
            card.style.translate = new Translate(new Length(-24f), new Length(0f));

            card.schedule.Execute(card.RemoveFromHierarchy).ExecuteLater(250);
        }

        private static void PlayArrivalSound()
        {
            AudioClip clip = Resources.Load<AudioClip>("Audio/UI/ToastNotification");
            AudioManager audio = Singleton<AudioManager>.Obj;
            if (clip != null && audio != null && audio.Sources != null)
            {
                // Missing clip or audio manager skips the sound silently; the card still shows.
                audio.Sources.PlayOneShotFaded(clip, 0.7f, 0f);
            }
        }

        private async UniTaskVoid SubscribeToForgeGatesAsync()
        {
            // Wait until the companion manager and both of its gates exist.
            await UniTask.WaitUntil(() =>
                Singleton<CompanionManager>.Obj != null &&
                Singleton<CompanionManager>.Obj.CompanionInit != null &&
                Singleton<CompanionManager>.Obj.ForgeIntroDone != null);

            // RunIfOrWhenInitialized fires immediately if already complete, else defers.
            Singleton<CompanionManager>.Obj.CompanionInit.RunIfOrWhenInitialized(null, OnCompanionStarted);
            Singleton<CompanionManager>.Obj.ForgeIntroDone.RunIfOrWhenInitialized(null, OnForgeIntroDone);
        }

        private void OnCompanionStarted()
        {
            // Companion is up, but the Forge intro still owns the foreground.
            // Hold off until ForgeIntroDone too.
            introGateOpen = false;
        }

        private void OnGameModeChanged(GameModeType mode)
        {
            // Outside Forge mode, cooldown-deferred pending deltas surface NOW rather
            // than waiting for the cooldown timer to expire.
            if (mode == GameModeType.Forge) return;
            if (pending.Count == 0) return;

            List<DreamScoreEntryDelta> merged = MergeByGroup(pending);
            pending.Clear();
            // Prefers the live player for up-to-date level values; the held one is used only when
            // no PlayerManager exists.
            Player player = Singleton<PlayerManager>.Obj?.CurrentPlayer ?? lastQueuedPlayer;
            lastQueuedPlayer = null;
            Show(merged, player);
        }

        private void OnForgeIntroDone()
        {
            // Intro finished: open the gate and drain whatever was held meanwhile.
            introGateOpen = true;
            if (pending.Count == 0) return;

            List<DreamScoreEntryDelta> merged = MergeByGroup(pending);
            pending.Clear();
            Player player = Singleton<PlayerManager>.Obj?.CurrentPlayer ?? lastQueuedPlayer;
            lastQueuedPlayer = null;
            Show(merged, player);
        }

        private void OnPlayerUpdated(Player player)
        {
            if (player == null)
            {
                return;
            }

            // Rehydrate only when the player actually changes.
            EnsureSnapshotLoadedFor(player.playerId);

            // Detect a reset: any entry whose points went BACKWARDS, or snapshot
            // keys missing from the new state. On a reset we clear pending —
            // those entries aren't real for the current state and shouldn't toast.
            bool wasReset = DetectShrinkage(player.recentScoreEntries);
            if (wasReset)
            {
                // The held deltas were measured against the old snapshot, so they are dropped
                // together with the timer and the held player.
                pending.Clear();
                pendingFlushTimer?.Pause();
                pendingFlushTimer = null;
                lastQueuedPlayer = null;
            }

            List<DreamScoreEntryDelta> deltas = ComputeDeltas(player.recentScoreEntries);

            if (deltas.Count == 0)
            {
                // The snapshot is replaced even when nothing toasts, so the next update is
                // measured against this state rather than an older one.
                ReplaceSnapshot(player.recentScoreEntries);
                // Persisting only on reset keeps the saved snapshot in step with a shrink;
                // otherwise it is saved only when a toast is shown.
                if (wasReset) PersistSnapshot();
                return;
            }

            Enqueue(deltas, player);

            // Always replace the snapshot from the latest player state.
            ReplaceSnapshot(player.recentScoreEntries);
            if (wasReset) PersistSnapshot();
        }

        /// <summary>
        /// True if any of the new player's entries indicates a reset relative to our
        /// stored snapshot — points went down on a group key, or the snapshot had
        /// entries that the new player no longer carries at all.
        /// </summary>
        private bool DetectShrinkage(List<DreamScoreEntry> entries)
        {
            // A null or empty list counts as a reset only if something was stored before; an empty
            // snapshot against an empty list is no reset.
            if (entries == null || entries.Count == 0)
            {
                // Empty list: if our snapshot was non-empty, that's a reset.
                return entrySnapshot.Count > 0;
            }

            // Build the set of group keys present in the new state.
            HashSet<string> currentKeys = new HashSet<string>();
            foreach (DreamScoreEntry e in entries)
            {
                if (string.IsNullOrEmpty(e.groupKey)) continue;
                currentKeys.Add(e.groupKey);

                // Only points are compared; a lower count with equal or higher points is not a
                // reset.
                if (entrySnapshot.TryGetValue(e.groupKey, out (int points, int count) prev)
                    && e.points < prev.points)
                {
                    return true;
                }
            }

            // Snapshot had keys the new state doesn't — also a reset signal.
            foreach (string key in entrySnapshot.Keys)
            {
                if (!currentKeys.Contains(key)) return true;
            }

            return false;
        }

        /// <summary>
        /// Load the persisted snapshot for the given player id from PlayerPrefs,
        /// replacing whatever's in memory. No-op if the id matches what's already
        /// loaded.
        /// </summary>
        private void EnsureSnapshotLoadedFor(string playerId)
        {
            if (string.IsNullOrEmpty(playerId)) return;
            if (snapshotLoadedForPlayerId == playerId) return;

            entrySnapshot.Clear();

            string key = SnapshotPrefKey + playerId;
            if (PlayerPrefs.HasKey(key))
            {
                string json = PlayerPrefs.GetString(key);
                if (!string.IsNullOrEmpty(json))
                {
                    try
                    {
                        PersistedSnapshot blob = JsonUtility.FromJson<PersistedSnapshot>(json);
                        if (blob?.rows != null)
                        {
                            foreach (PersistedSnapshot.Row r in blob.rows)
                            {
                                if (string.IsNullOrEmpty(r.groupKey)) continue;
                                entrySnapshot[r.groupKey] = (r.points, r.count);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning(
                            $"[DreamScoreToast] Failed to deserialize persisted snapshot for {playerId}: {ex.Message}");
                    }
                }
            }

            snapshotLoadedForPlayerId = playerId;
        }

        /// <summary>
        /// Save the in-memory snapshot to PlayerPrefs under the currently-loaded
        /// player id. No-op when no player is loaded.
        /// </summary>
        private void PersistSnapshot()
        {
            if (string.IsNullOrEmpty(snapshotLoadedForPlayerId)) return;

            PersistedSnapshot blob = new PersistedSnapshot();
            foreach (KeyValuePair<string, (int points, int count)> kvp in entrySnapshot)
            {
                blob.rows.Add(new PersistedSnapshot.Row
                {
                    groupKey = kvp.Key,
                    points = kvp.Value.points,
                    count = kvp.Value.count,
                });
            }

            string json = JsonUtility.ToJson(blob);
            PlayerPrefs.SetString(
                SnapshotPrefKey + snapshotLoadedForPlayerId,
                json);
        }

        private List<DreamScoreEntryDelta> ComputeDeltas(List<DreamScoreEntry> entries)
        {
            List<DreamScoreEntryDelta> deltas = new List<DreamScoreEntryDelta>();
            if (entries == null)
            {
                return deltas;
            }

            foreach (DreamScoreEntry entry in entries)
            {
                if (string.IsNullOrEmpty(entry.groupKey))
                {
                    continue;
                }

                // Surface entries never produce a toast.
                if (entry.category == (int)PointCategory.Surface)
                {
                    continue;
                }

                if (!entrySnapshot.TryGetValue(entry.groupKey, out (int points, int count) prev))
                {
                    // New group key — treat the entire entry as the delta. Skip zero-point
                    // entries entirely (a "+0" toast would just be noise).
                    int initPoints = entry.points;
                    int initCount = entry.count;
                    // A new key with zero or negative points is skipped, but ReplaceSnapshot still
                    // records it, so only later gains on it will toast.
                    if (initPoints <= 0) continue;

                    deltas.Add(new DreamScoreEntryDelta
                    {
                        Category = (PointCategory)entry.category,
                        GameId = entry.gameId,
                        GameName = entry.gameName,
                        PointsDelta = initPoints,
                        CountDelta = initCount > 0 ? initCount : 1,
                        Description = entry.description,
                        GroupKey = entry.groupKey,
                        IconPath = entry.iconPath,
                        IconCount = entry.iconCount,
                        IconIndex = entry.iconIndex,
                    });
                    continue;
                }

                // Compared against the last snapshot, not the last toast: the snapshot is replaced
                // on every update, so points are never counted twice across calls. Example:
                // snapshot 40 points, entry now 55, so the delta is 15.
                int pointsDelta = entry.points - prev.points;
                int countDelta = entry.count - prev.count;
                // A drop or no change in points never toasts; a drop was already handled as a
                // reset before this runs.
                if (pointsDelta <= 0)
                {
                    continue;
                }

                deltas.Add(new DreamScoreEntryDelta
                {
                    Category = (PointCategory)entry.category,
                    GameId = entry.gameId,
                    GameName = entry.gameName,
                    PointsDelta = pointsDelta,
                    CountDelta = countDelta > 0 ? countDelta : 1,
                    Description = entry.description,
                    GroupKey = entry.groupKey,
                    IconPath = entry.iconPath,
                    IconCount = entry.iconCount,
                    IconIndex = entry.iconIndex,
                });
            }

            return deltas;
        }

        /// <summary>
        /// Replace the in-memory snapshot with the latest player state. Only
        /// entries with a non-empty groupKey are stored.
        /// </summary>
        private void ReplaceSnapshot(List<DreamScoreEntry> entries)
        {
            entrySnapshot.Clear();
            if (entries == null)
            {
                return;
            }

            foreach (DreamScoreEntry entry in entries)
            {
                if (string.IsNullOrEmpty(entry.groupKey))
                {
                    continue;
                }
                entrySnapshot[entry.groupKey] = (entry.points, entry.count);
            }
        }

        private void Enqueue(List<DreamScoreEntryDelta> deltas, Player player)
        {
            // Intro gate: in Forge mode, before the intro is done, hold this delta in
            // the queue. OnForgeIntroDone drains it.
            if (!introGateOpen && GameFlow.CurrentMode == GameModeType.Forge)
            {
                pending.AddRange(deltas);
                lastQueuedPlayer = player;
                return;
            }

            // Cooldown check. The first toast of a session bypasses the cooldown
            // (lastToastTime defaults to -infinity). After that:
            //
            //   - cooldown elapsed  → merge by group and display immediately.
            //   - inside cooldown   → queue and flush at the end of the window.
            float now = Time.unscaledTime;
            // First gap after the first toast is FirstCooldownSec; every gap after later toasts is
            // EscalatedCooldownSec. Example: toast at 10s, the next can show at 70s; once
            // hasShownAToast is set, the gap is 120s.
            float effectiveCooldown = DevBypassCooldown
                ? 0f
                : (hasShownAToast ? EscalatedCooldownSec : FirstCooldownSec);
            float nextAllowed = lastToastTime + effectiveCooldown;

            // With lastToastTime at negative infinity, nextAllowed is negative infinity, so the
            // first toast always passes.
            if (now >= nextAllowed)
            {
                List<DreamScoreEntryDelta> merged = MergeByGroup(deltas);
                Show(merged, player);
                return;
            }

            // Within the window: queue and schedule an end-of-cooldown flush.
            pending.AddRange(deltas);
            // Each call reschedules from the same nextAllowed, so a burst of deltas still flushes
            // together when the window ends.
            ScheduleFlushAt(nextAllowed - now, player);
        }

        private void ScheduleFlushAt(float secondsFromNow, Player playerAtSchedule)
        {
            // Replace any previously scheduled flush; the new one reads `pending`
            // at fire time, so earlier entries ride along.
            pendingFlushTimer?.Pause();
            EnsureContainer();
            // Without a container no flush is scheduled; the deltas stay in `pending` until a
            // later Show, mode change or intro drain.
            if (toastRoot == null)
            {
                return;
            }

            pendingFlushTimer = toastRoot.schedule.Execute(() =>
            {
                if (pending.Count == 0)
                {
                    return;
                }

                List<DreamScoreEntryDelta> merged = MergeByGroup(pending);
                pending.Clear();

                // Use the latest player snapshot if available — pending may have accumulated
                // entries from a player update that arrived during the window.
                Player player = Singleton<PlayerManager>.Obj?.CurrentPlayer ?? playerAtSchedule;
                Show(merged, player);
            });
            // At least 1ms, so a window that has just ended still fires on a later scheduler tick.
            // Example: 0.0004s left rounds to 0, raised to 1.
            pendingFlushTimer.ExecuteLater((long)Mathf.Max(1, Mathf.RoundToInt(secondsFromNow * 1000f)));
        }

        /// <summary>
        /// Combine multiple deltas sharing the same groupKey into one toast,
        /// ordered by points, highest first.
        /// </summary>
        private static List<DreamScoreEntryDelta> MergeByGroup(IEnumerable<DreamScoreEntryDelta> deltas)
        {
            // Group keys are never empty here, because deltas are built only from entries that
            // have one.
            return deltas
                .GroupBy(d => d.GroupKey)
                .Select(g => new DreamScoreEntryDelta
                {
                    Category = g.First().Category,
                    GameId = g.Select(x => x.GameId).FirstOrDefault(id => !string.IsNullOrEmpty(id)),
                    GameName = g.Select(x => x.GameName).FirstOrDefault(n => !string.IsNullOrEmpty(n)),
                    PointsDelta = g.Sum(x => x.PointsDelta),
                    CountDelta = g.Sum(x => x.CountDelta),
                    Description = g.First().Description,
                    GroupKey = g.Key,
                    IconPath = g.Select(x => x.IconPath).FirstOrDefault(p => !string.IsNullOrEmpty(p)),
                    IconCount = g.Select(x => x.IconCount).FirstOrDefault(c => c > 0),
                    IconIndex = g.Select(x => x.IconIndex).FirstOrDefault(),
                })
                .OrderByDescending(d => d.PointsDelta)
                .ToList();
        }

        private void Show(List<DreamScoreEntryDelta> deltas, Player player)
        {
            if (deltas == null || deltas.Count == 0)
            {
                return;
            }

            if (!EnsureContainer())
            {
                // Container not available yet. Put the deltas back at the front of
                // `pending` and wait for the container to come to life.
                pending.InsertRange(0, deltas);
                lastQueuedPlayer = player;
                if (!containerWaitInFlight)
                {
                    RetryShowWhenContainerReadyAsync().Forget();
                }
                return;
            }

            // Level is clamped to 1..100; a missing player counts as level 1 with score 0.
            int toLevel = Mathf.Clamp(player?.dreamLevel ?? 1, 1, 100);
            long toScore = player?.dreamScore ?? 0;
            int sessionDelta = deltas.Sum(d => d.PointsDelta);
            (long toInto, int toBand) = DreamLevelConfig.LevelBand(toScore, toLevel);

            // Start state: where the previous toast ended, or, for the first toast,
            // the level reached before this toast's points were earned.
            int fromLevel;
            long fromInto;
            int fromBand;
            if (hasLastShown)
            {
                fromLevel = lastShownLevel;
                fromInto = lastShownInto;
                fromBand = lastShownBand;
            }
            else
            {
                // No prior toast — roll the playhead back to the pre-earned absolute score.
                long priorScore = Math.Max(0L, toScore - sessionDelta);
                fromLevel = DreamLevelConfig.LevelFromScore(priorScore);
                (long fromIntoCalc, int fromBandCalc) = DreamLevelConfig.LevelBand(priorScore, fromLevel);
                fromInto = fromIntoCalc;
                fromBand = fromBandCalc;
            }

            DreamScoreToastDisplayData data = new DreamScoreToastDisplayData
            {
                Deltas = deltas,
                FromLevel = fromLevel,
                FromInto = fromInto,
                FromBand = fromBand,
                ToLevel = toLevel,
                ToInto = toInto,
                ToBand = toBand,
                // Only pass the player on when a level-up is still pending.
                PendingPlayer = player != null && player.pendingLevelUpFrom > 0 ? player : null,
            };

            new DreamScoreToastCard(toastRoot, data).Play();

            // Record this toast's post-state so the next one starts here.
            lastShownLevel = toLevel;
            lastShownInto = toInto;
            lastShownBand = toBand;
            hasLastShown = true;

            // Stamp the display time for the cooldown check.
            // Unscaled, so the cooldown is independent of Time.timeScale.
            lastToastTime = Time.unscaledTime;
            // Set only on a toast that actually shows, so queued or dropped deltas do not move the
            // cooldown onto the longer gap.
            if (!hasShownAToast) hasShownAToast = true;

            // Persist the post-toast snapshot so the same deltas don't re-fire later.
            PersistSnapshot();
        }

        /// <summary>
        /// Single-flight retry loop. Polls EnsureContainer at 50ms intervals up to
        /// 30s (600 attempts) waiting for the toast root to come online.
        /// Once available, flushes whatever's sitting in `pending` through the
        /// regular merge + Show path.
        ///
        /// `containerWaitInFlight` keeps a single outstanding loop at a time
        /// regardless of how many gated calls land.
        /// </summary>
        private async UniTaskVoid RetryShowWhenContainerReadyAsync()
        {
            containerWaitInFlight = true;
            try
            {
                int attempts = 0;
                // toastRoot is checked first so the loop skips EnsureContainer once another path
                // has built the container. It gives up after 600 × 50ms; held deltas then wait for
                // the next Show call.
                while (toastRoot == null && !EnsureContainer() && attempts < 600)
                {
                    await UniTask.Delay(50);
                    attempts++;
                }

                // Only flushes when the container exists; after a timeout `pending` is left as it
                // is.
                if (toastRoot != null && pending.Count > 0)
                {
                    List<DreamScoreEntryDelta> merged = MergeByGroup(pending);
                    pending.Clear();
                    Player player = Singleton<PlayerManager>.Obj?.CurrentPlayer ?? lastQueuedPlayer;
                    lastQueuedPlayer = null;
                    Show(merged, player);
                }
            }
            finally
            {
                // Cleared in finally so an exception in Show does not block every later retry
                // loop.
                containerWaitInFlight = false;
            }
        }

        private bool EnsureContainer()
        {
            // The container is built once; after that, this is only a null check.
            if (toastRoot != null)
            {
                return true;
            }

            VisualTreeAsset visualTree = Resources.Load<VisualTreeAsset>(UxmlResource);
            if (visualTree == null)
            {
                Debug.LogError($"[DreamScoreToast] VisualTreeAsset not found at Resources/{UxmlResource}.uxml");
                return false;
            }

            // No UIDocument in the scene means no panel to borrow, so the toast document cannot be
            // created yet and callers must retry.
            PanelSettings panelSettings = FindExistingPanelSettings();
            if (panelSettings == null)
            {
                return false;
            }

            // A UIDocument is added only on success paths past the panel check, and toastRoot is
            // set last, so later calls return early.
            uiDoc = gameObject.AddComponent<UIDocument>();
            uiDoc.panelSettings = panelSettings;
            uiDoc.visualTreeAsset = visualTree;
            uiDoc.sortingOrder = SortingOrderOnTop;

            VisualElement root = uiDoc.rootVisualElement;
            if (root == null)
            {
                Debug.LogError("[DreamScoreToast] rootVisualElement is null after UIDocument creation");
                return false;
            }

            StyleSheet sheet = Resources.Load<StyleSheet>(UssResource);
            if (sheet != null && !root.styleSheets.Contains(sheet))
            {
                root.styleSheets.Add(sheet);
            }

            // Shared card chrome stylesheet.
            ToastCardChrome.AttachStylesheet(root);

            // Falls back to the document root when the named element is absent; the top-left
            // column has no fallback and can stay null.
            toastRoot = root.Q<VisualElement>("toast-root") ?? root;
            toastRootTopLeft = root.Q<VisualElement>("toast-root-topleft");
            return true;
        }

        /// <summary>
        /// Borrow the PanelSettings of whatever UIDocument is already running in the
        /// scene. Returns null without an existing UIDocument.
        /// </summary>
        private static PanelSettings FindExistingPanelSettings()
        {
            foreach (UIDocument doc in FindObjectsByType<UIDocument>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                PanelSettings ps = doc.panelSettings;
                if (ps != null)
                {
                    return ps;
                }
            }
            return null;
        }
    }
}
