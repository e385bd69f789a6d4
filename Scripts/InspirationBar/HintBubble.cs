/*
 * Shows a bobbing exclamation icon while hints exist, and opens a fading panel that shows them
 * when the icon is tapped. UpdateHints sets the shared hint list and index, and pops the icon in
 * or out as the list fills or empties. Each tap goes through ToggleHints: it opens the panel,
 * steps to the next hint, or closes the panel when only one hint remains. FixedUpdate counts down
 * hideTimer while isShowing and closes the panel when it runs out. Each open or step resets that
 * timer.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;

namespace InspirationBar
{
    /// <summary>
    /// Hint bubble with a bobbing exclamation icon that reveals a panel
    /// cycling through the current hint messages.
    /// </summary>
    public class HintBubble : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Button exclamationButton;
        [SerializeField] private GameObject exclamationIcon;
        [SerializeField] private GameObject hintPanel;
        [SerializeField] private TextMeshProUGUI hintText;
        [SerializeField] private CanvasGroup hintPanelCanvasGroup;

        [Header("Animation Settings")]
        [SerializeField] private float bobAmount = 5f;
        [SerializeField] private float bobSpeed = 2f;
        [SerializeField] private float fadeInDuration = 0.2f;
        [SerializeField] private float fadeOutDuration = 0.15f;
        [SerializeField] private float autoHideDuration = 4f;

        private List<string> currentHints = new List<string>();
        private int currentHintIndex = 0;
        private bool isShowing = false;
        private float hideTimer = 0f;

        private Vector3 originalPosition;
        private Tween bobTween;

        void Awake()
        {
            if (exclamationButton != null)
            {
                // The tap listener is registered here, so every click goes through ToggleHints.
                exclamationButton.onClick.AddListener(ToggleHints);
            }

            if (hintPanel != null)
            {
                hintPanel.SetActive(false);

                if (hintPanelCanvasGroup != null)
                {
                    hintPanelCanvasGroup.alpha = 0f;
                }
            }

            // The icon's starting local position is captured once and used as the bob's base
            // height.
            originalPosition = exclamationIcon != null ? exclamationIcon.transform.localPosition : Vector3.zero;
            StartBobAnimation();
        }

        void StartBobAnimation()
        {
            if (exclamationIcon == null) return;

            // Kills the previous bob tween so that repeated calls never stack two looping tweens
            // on the icon.
            bobTween?.Kill();
            // Moving up takes bobSpeed / 2 seconds and yoyo loops forever, so one full cycle takes
            // bobSpeed seconds; the default of 2 gives one second up and one second down.
            bobTween = exclamationIcon.transform
                .DOLocalMoveY(originalPosition.y + bobAmount, bobSpeed / 2f)
                .SetEase(Ease.InOutSine)
                .SetLoops(-1, LoopType.Yoyo);
        }

        /// <summary>
        /// Update the bubble with new hint messages
        /// </summary>
        public void UpdateHints(List<string> hints)
        {
            // A null list becomes empty, so Count checks elsewhere need no null guard.
            currentHints = hints ?? new List<string>();
            currentHintIndex = 0;

            bool hasHints = currentHints.Count > 0;

            if (exclamationIcon != null)
            {
                // The icon is re-shown if it is hidden or its bob tween has been killed, not only
                // when hints first appear.
                if (hasHints && (!exclamationIcon.activeSelf || bobTween == null || !bobTween.IsActive()))
                {
                    ShowExclamation();
                }
                else if (!hasHints && exclamationIcon.activeSelf)
                {
                    HideExclamation();
                }
            }

            if (isShowing && currentHints.Count > 0)
            {
                // An open panel refreshes at once to the first hint of the new list.
                SetHintText(currentHints[0]);
            }
        }

        void ShowExclamation()
        {
            // Kills every tween on the icon's transform, including the bob and any running hide,
            // before the scale pop starts from zero.
            exclamationIcon.transform.DOKill();
            exclamationIcon.SetActive(true);
            exclamationIcon.transform.localScale = Vector3.zero;
            exclamationIcon.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
            StartBobAnimation();
        }

        void HideExclamation()
        {
            bobTween?.Kill();
            exclamationIcon.transform
                .DOScale(0f, 0.2f)
                .SetEase(Ease.InBack)
                .OnComplete(() => exclamationIcon.SetActive(false));
        }

        void ToggleHints()
        {
            // With two or more hints, taps keep cycling and never close the panel; it then closes
            // only through the timer.
            if (isShowing && currentHints.Count <= 1)
            {
                HideHintPanel();
            }
            else
            {
                ShowNextHint();
            }
        }

        void ShowNextHint()
        {
            if (currentHints.Count == 0) return;

            if (isShowing)
            {
                // The index wraps around, so with 3 hints, index 2 steps back to 0.
                currentHintIndex = (currentHintIndex + 1) % currentHints.Count;
                SetHintText(currentHints[currentHintIndex]);
                hideTimer = autoHideDuration;
            }
            else
            {
                ShowHintPanelAsync().Forget();
            }
        }

        async UniTask ShowHintPanelAsync()
        {
            if (currentHints.Count == 0) return;

            // isShowing is set before the fade, so taps during the fade step through hints instead
            // of opening the panel again.
            isShowing = true;
            hideTimer = autoHideDuration;

            SetHintText(currentHints[currentHintIndex]);
            hintPanel.SetActive(true);

            if (hintPanelCanvasGroup != null)
            {
                hintPanelCanvasGroup.DOKill();
                hintPanelCanvasGroup.alpha = 0f;
                // SetTarget lets the DOKill calls on the canvas group stop this fade if a hide
                // begins.
                DOTween.To(() => hintPanelCanvasGroup.alpha, x => hintPanelCanvasGroup.alpha = x, 1f, fadeInDuration).SetTarget(hintPanelCanvasGroup);
                await UniTask.Delay(System.TimeSpan.FromSeconds(fadeInDuration));
            }
        }

        void HideHintPanel()
        {
            if (!isShowing) return;
            isShowing = false;

            DoHideAsync().Forget();
        }

        async UniTask DoHideAsync()
        {
            if (hintPanelCanvasGroup != null)
            {
                hintPanelCanvasGroup.DOKill();
                DOTween.To(() => hintPanelCanvasGroup.alpha, x => hintPanelCanvasGroup.alpha = x, 0f, fadeOutDuration).SetTarget(hintPanelCanvasGroup);
                await UniTask.Delay(System.TimeSpan.FromSeconds(fadeOutDuration));
            }

            // If the panel was reopened during the fade-out, isShowing is true again and the panel
            // stays active.
            if (!isShowing) hintPanel.SetActive(false);
        }

        void SetHintText(string hint)
        {
            if (hintText != null)
            {
                hintText.text = hint;

                if (currentHints.Count > 1)
                {
                    // The counter shows position and total, so index 0 of 3 hints reads 1/3. It
                    // appears only when there is more than one hint.
                    hintText.text += $"\n<size=70%><color=#888>(tap for more • {currentHintIndex + 1}/{currentHints.Count})</color></size>";
                }
            }
        }

        void FixedUpdate()
        {
            if (isShowing)
            {
                // With the default autoHideDuration of 4, the panel closes 4 seconds after the
                // last open or step.
                hideTimer -= Time.fixedDeltaTime;
                if (hideTimer <= 0f)
                {
                    HideHintPanel();
                }
            }
        }

        void OnDestroy()
        {
            bobTween?.Kill();
            transform.DOKill();
        }
    }
}
