/*
 * Spawns floating text popups for inspiration entries and bonuses at random points in a spawn
 * area, and reports when each one reaches the bar. A single nextPopupTime schedule, shared by
 * entries and bonuses, spaces each queued popup 2.5 seconds after the previous one. Each popup
 * waits its delay asynchronously before showing. While the companion is generating (flagged by the
 * events subscribed in Start), popups that come due are dropped rather than deferred.
 */
using System;
using System.Collections.Generic;
using AILib;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

namespace InspirationBar.Internal
{
    public class InspirationTextPopupsUI : MonoBehaviour, ISubscriber
    {
        [Header("Spawn Settings")]
        [SerializeField] private RectTransform spawnArea;
        [SerializeField] private RectTransform barTarget;
        [SerializeField] private float spawnPadding;

        [Header("Bonus Popup Settings")]
        [SerializeField] private Sprite bonusIcon;
        [SerializeField] private Color bonusIconColor;

        [Header("Audio")]
        [SerializeField] private List<AudioClip> inspirationPopupSounds;

        /// <summary>
        /// Game time at which the next queued popup may appear. It is pulled forward to the current
        /// time whenever it has fallen behind.
        /// </summary>
        private float nextPopupTime;
        private const float EntryTextFontSize = 24f;
        private const float BonusTextFontSize = 20f;
        private const float PopupStaggerDelay = 2.5f;
        /// <summary>
        /// Set when CompanionManager starts a generation and cleared when conjuring exits. It is
        /// checked when a popup is about to show, not when it is queued.
        /// </summary>
        private bool _suppressed;

        List<Action> ISubscriber.UnsubscribeActions { get; set; }
        public event Action OnPopupReachedBar;

        private void Start()
        {
            // The prompt argument is ignored; only the fact that generation began matters.
            SubscriptionTracker.Subscribe<GamePrompt>(this, Singleton<CompanionManager>.Obj.GenerationStartedEvent, _ =>
            {
                _suppressed = true;
            });

            SubscriptionTracker.Subscribe(this, Singleton<CompanionManager>.Obj.ConjuringExitedEvent, () =>
            {
                _suppressed = false;
            }, null);
        }

        private void OnDestroy()
        {
            // Removes every handler Start registered through the tracker for this subscriber.
            SubscriptionTracker.UnsubscribeAll(this);
        }

        public void ShowEntryPopup(InspirationEntry entry)
        {
            string emoji = TextUtils.ResolveEmojis(entry.Emojis);
            // Emojis are resolved to display text first, then followed by a space and the summary.
            string popupText = $"{emoji} {entry.InspirationSummary}";

            QueueEntryPopup(popupText);
        }

        public void ShowBonusPopups(List<string> bonuses)
        {
            // Each bonus is queued separately, so n bonuses take n consecutive stagger slots.
            foreach (string bonusText in bonuses)
            {
                QueueBonusPopup(bonusText);
            }
        }

        private void QueueEntryPopup(string text)
        {
            float currentTime = Time.time;

            // Clamping to now means an idle queue shows its next popup at once instead of carrying
            // a delay from the past. Example: three calls at time 11 with nextPopupTime 10 get
            // delays 0, 2.5 and 5, leaving nextPopupTime at 18.5.
            if (nextPopupTime < currentTime) nextPopupTime = currentTime;

            float delay = nextPopupTime - currentTime;

            // Not awaited; the slot is reserved right away, so the next call is staggered even
            // before this popup appears.
            ShowEntryPopupDelayed(text, delay).Forget();

            nextPopupTime += PopupStaggerDelay;
        }

        private void QueueBonusPopup(string text)
        {
            float currentTime = Time.time;

            // Shares nextPopupTime with entry popups, so bonuses queue behind entries and entries
            // behind bonuses.
            if (nextPopupTime < currentTime) nextPopupTime = currentTime;

            float delay = nextPopupTime - currentTime;

            ShowBonusPopupDelayed(text, delay).Forget();

            nextPopupTime += PopupStaggerDelay;
        }

        private async UniTask ShowEntryPopupDelayed(string text, float delay)
        {
            // A zero delay skips the await, so the popup shows within this call.
            if (delay > 0) await UniTask.Delay(TimeSpan.FromSeconds(delay));

            ShowEntryFloatingText(text);
        }

        private async UniTask ShowBonusPopupDelayed(string text, float delay)
        {
            if (delay > 0) await UniTask.Delay(TimeSpan.FromSeconds(delay));

            ShowBonusFloatingText(text);
        }

        private void ShowEntryFloatingText(string text)
        {
            // A popup suppressed here is discarded, not rescheduled, and OnPopupReachedBar is not
            // raised for it.
            if (_suppressed) return;

            Vector3 spawnPosition = GetRandomSpawnPosition();

            AudioUtils.PlayRandomOneShot(inspirationPopupSounds, AudioSourceType.UI);

            // With a bar target, the text flies to it and the event fires on arrival. Without one,
            // the text floats at the spawn point and the event fires immediately.
            if (barTarget != null)
            {
                FloatingText.CreateFloatingTextToTarget(text, spawnPosition, barTarget, () => OnPopupReachedBar?.Invoke(), EntryTextFontSize);
            }
            else
            {
                UIInterface.CreateFloatingTextAtScreenPosition?.Invoke(text, spawnPosition, true, 5f, FloatCorner.LowerLeft, EntryTextFontSize);
                OnPopupReachedBar?.Invoke();
            }
        }

        private void ShowBonusFloatingText(string bonusText)
        {
            if (_suppressed) return;

            Vector3 spawnPosition = GetRandomSpawnPosition();

            AudioUtils.PlayRandomOneShot(inspirationPopupSounds, AudioSourceType.UI);

            // There are three cases. With both a bar and an icon, an icon popup flies to the bar.
            // With only a bar, plain text flies to it. Otherwise the text stays put and the event
            // is raised at once.
            if (barTarget != null && bonusIcon != null)
            {
                FloatingText.CreateBonusPopupToTarget(bonusText, bonusIcon, bonusIconColor, spawnPosition, barTarget, () => OnPopupReachedBar?.Invoke(), BonusTextFontSize);
            }
            else if (barTarget != null)
            {
                FloatingText.CreateFloatingTextToTarget(bonusText, spawnPosition, barTarget, () => OnPopupReachedBar?.Invoke(), BonusTextFontSize);
            }
            else
            {
                UIInterface.CreateFloatingTextAtScreenPosition?.Invoke(bonusText, spawnPosition, true, 5f, FloatCorner.LowerLeft, BonusTextFontSize);
                OnPopupReachedBar?.Invoke();
            }
        }

        private Vector3 GetRandomSpawnPosition()
        {
            // The fallback casts this object's transform, so without a spawn area this component
            // must sit on a RectTransform.
            RectTransform rect = spawnArea != null ? spawnArea : (RectTransform)transform;
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);

            // Corners 0 and 2 are bottom-left and top-right. A null camera maps them straight to
            // screen coordinates, as for an overlay canvas.
            Vector2 min = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            Vector2 max = RectTransformUtility.WorldToScreenPoint(null, corners[2]);

            // Padding insets every side. For example, an area spanning x 100..500 with padding 20
            // yields x in 120..480.
            float x = UnityEngine.Random.Range(min.x + spawnPadding, max.x - spawnPadding);
            float y = UnityEngine.Random.Range(min.y + spawnPadding, max.y - spawnPadding);

            return new Vector3(x, y, 0f);
        }
    }
}
