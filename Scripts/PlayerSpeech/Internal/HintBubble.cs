/*
 * Shows a bobbing exclamation icon while there are hint strings, and a fading panel that shows one
 * hint at a time. UpdateHints replaces the list and shows or hides the icon. Tapping the icon
 * opens the panel, moves to the next hint when there are several, or closes the panel when there
 * is one. The isShowing flag ties these together: ShowHintPanel sets it, HideHintPanel clears it,
 * and while it is set Update counts hideTimer down to close the panel after autoHideDuration
 * seconds. bobTween holds the looping icon tween so it can be killed before another one starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DG.Tweening;
using Cysharp.Threading.Tasks;

namespace PlayerSpeech.Internal
{
	/// <summary>
	/// Displays a hint bubble with an exclamation mark.
	/// Tapping the marker toggles showing hints. Hints rotate if there are multiple.
	/// </summary>
	public class HintBubble : MonoBehaviour
	{
		#region Serialized Fields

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

		#endregion

		#region Private Fields

		private List<string> currentHints = new List<string>();
		private int currentHintIndex;
		private bool isShowing;
		private float hideTimer;
		private Vector3 originalPosition;
		private Tween bobTween;

		#endregion

		#region Initialization

		private void Awake()
		{
			if (exclamationButton != null)
			{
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

			// Captured before any tween moves the icon, so every restart of the bob aims at the
			// same rest height plus bobAmount.
			originalPosition = exclamationIcon != null 
				? exclamationIcon.transform.localPosition 
				: Vector3.zero;

			StartBobAnimation();
		}

		private void StartBobAnimation()
		{
			if (exclamationIcon == null) return;
			
			bobTween?.Kill();
			bobTween = exclamationIcon.transform
				.DOLocalMoveY(originalPosition.y + bobAmount, bobSpeed / 2f)
				.SetEase(Ease.InOutSine)
				.SetLoops(-1, LoopType.Yoyo);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Set the current hints to display. Shows exclamation icon if hints exist.
		/// </summary>
		public void UpdateHints(List<string> hints)
		{
			currentHints = hints ?? new List<string>();
			currentHintIndex = 0;

			bool hasHints = currentHints.Count > 0;

			// Show/hide the exclamation based on whether there are hints
			if (exclamationIcon != null)
			{
				// Re-shows the icon when it is inactive or its bob tween has stopped, for example
				// after HideExclamation. An icon that is already visible and bobbing is left
				// alone, so the pop-in scale does not replay on every update.
				if (hasHints && (!exclamationIcon.activeSelf || bobTween == null || !bobTween.IsActive()))
				{
					ShowExclamation();
				}
				else if (!hasHints && exclamationIcon.activeSelf)
				{
					HideExclamation();
				}
			}

			// If currently showing a hint panel, update the text
			if (isShowing && currentHints.Count > 0)
			{
				// The index was just reset to 0, so the open panel shows the first hint and its
				// auto-hide timer keeps running.
				SetHintText(currentHints[0]);
			}
		}

		private void ShowExclamation()
		{
			// Kills a pending scale-out from HideExclamation so its OnComplete cannot deactivate
			// the icon after it is shown again.
			exclamationIcon.transform.DOKill();
			exclamationIcon.SetActive(true);
			exclamationIcon.transform.localScale = Vector3.zero;
			exclamationIcon.transform.DOScale(1f, 0.3f).SetEase(Ease.OutBack);
			StartBobAnimation();
		}

		private void HideExclamation()
		{
			bobTween?.Kill();
			exclamationIcon.transform.DOScale(0f, 0.2f).SetEase(Ease.InBack)
				.OnComplete(() => exclamationIcon.SetActive(false));
		}

		#endregion

		#region Hint Display

		private void ToggleHints()
		{
			// With zero or one hint, a tap on an open panel closes it. With several hints, taps
			// only cycle, and the timer closes the panel.
			if (isShowing && currentHints.Count <= 1)
			{
				HideHintPanel();
			}
			else
			{
				ShowNextHint();
			}
		}

		private void ShowNextHint()
		{
			if (currentHints.Count == 0) return;

			if (isShowing)
			{
				// Cycle to next hint
				currentHintIndex = (currentHintIndex + 1) % currentHints.Count;
				SetHintText(currentHints[currentHintIndex]);
				hideTimer = autoHideDuration; // Reset timer
			}
			else
			{
				// Start showing hints
				ShowHintPanel().Forget();
			}
		}

		private async UniTask ShowHintPanel()
		{
			if (currentHints.Count == 0) return;

			// The flag is set before any await so a second tap in the fade acts on the open panel
			// instead of opening it again.
			isShowing = true;
			hideTimer = autoHideDuration;

			// Starts from currentHintIndex, which stays where the last cycling left it unless
			// UpdateHints reset it to 0.
			SetHintText(currentHints[currentHintIndex]);
			hintPanel.SetActive(true);

			// Animate in
			if (hintPanelCanvasGroup != null)
			{
				hintPanelCanvasGroup.DOKill();
				hintPanelCanvasGroup.alpha = 0f;
				DOTween.To(() => hintPanelCanvasGroup.alpha, 
					x => hintPanelCanvasGroup.alpha = x, 
					1f, fadeInDuration).SetTarget(hintPanelCanvasGroup);
				
				await UniTask.Delay(TimeSpan.FromSeconds(fadeInDuration));
			}
		}

		private void HideHintPanel()
		{
			if (!isShowing) return;
			isShowing = false;

			// Animate out then hide
			DoHide().Forget();
		}
		
		private async UniTask DoHide()
		{
			if (hintPanelCanvasGroup != null)
			{
				hintPanelCanvasGroup.DOKill();
				DOTween.To(() => hintPanelCanvasGroup.alpha, 
					x => hintPanelCanvasGroup.alpha = x, 
					0f, fadeOutDuration).SetTarget(hintPanelCanvasGroup);
				
				await UniTask.Delay(TimeSpan.FromSeconds(fadeOutDuration));
			}

			// If a tap reopened the panel during the fade-out, isShowing is true again and the
			// panel stays active.
			if (!isShowing) hintPanel.SetActive(false);
		}

		private void SetHintText(string hint)
		{
			if (hintText != null)
			{
				hintText.text = hint;
				
				// Show hint indicator if multiple hints
				if (currentHints.Count > 1)
				{
					// Adds a small grey counter below the hint, e.g. index 1 of 3 shows "2/3".
					hintText.text += $"\n<size=70%><color=#888>(tap for more • {currentHintIndex + 1}/{currentHints.Count})</color></size>";
				}
			}
		}

		#endregion

		#region Auto-Hide

		private void Update()
		{
			if (isShowing)
			{
				hideTimer -= Time.deltaTime;
				if (hideTimer <= 0)
				{
					HideHintPanel();
				}
			}
		}

		#endregion

		#region Cleanup

		private void OnDestroy()
		{
			bobTween?.Kill();
			transform.DOKill();
		}

		#endregion
	}
}
