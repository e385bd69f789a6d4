/*
 * Shows the companion's latest script text in two optional TextMeshPro views: a dev display with a
 * copy-to-clipboard button, and a review panel that a button toggles. Start waits for AI
 * initialization, wires the buttons, hides the panel, then subscribes to the companion data's
 * script-updated event. Each update writes both texts and scrolls them to the bottom. Handlers are
 * dropped when generation starts or the object is destroyed.
 */
using AILib;
using UI;
using UnityEngine;
using TMPro;
using UnityEngine.SceneManagement;
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Networking;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;
using DG.Tweening;
using Backend;
using Managers.Internal;
using Object = UnityEngine.Object;

namespace DraveVex.Internal {
	public class CompanionScriptUI : MonoBehaviour, ISubscriber {
		[Header("Dev Mode Script Display")]
		[SerializeField] TextMeshProUGUI ScriptText;
		[SerializeField] Button CopyScriptButton;
		[Header("Review Script Panel")]
		[SerializeField] Button ReviewScriptButton;
		[SerializeField] GameObject ScriptReviewPanel;
		[SerializeField] TextMeshProUGUI ScriptReviewText;

		List<Action> ISubscriber.UnsubscribeActions { get; set; }

		public async void Start() {
			// Button listeners are added only after this await, so clicks before AI initialization
			// do nothing.
			await AIManager.Init.WaitIfNotReady();

			if (CopyScriptButton != null) {
				CopyScriptButton.onClick.AddListener(() => CopyScriptToClipboard());
			}

			if (ReviewScriptButton != null) {
				ReviewScriptButton.onClick.AddListener(() => ToggleScriptReviewPanel());
			}

			if (ScriptReviewPanel != null) {
				// Start hidden
				ScriptReviewPanel.SetActive(false);
			}

			UpdateButtonVisual();

			// Without a CompanionManager the buttons still work, but the texts are never updated.
			if (Singleton<CompanionManager>.Obj == null) return;

			Singleton<CompanionManager>.Obj.CompanionData.ScriptUpdatedEvent += ScriptUpdated;
			// Once a generation starts, this component stops receiving script updates.
			SubscriptionTracker.Subscribe(this, Singleton<CompanionManager>.Obj.GenerationStartedEvent, (GamePrompt _) => {
				CleanupSubscriptions();
			});
		}

		void CopyScriptToClipboard() {
			if (ScriptText == null) return;

			GUIUtility.systemCopyBuffer = ScriptText.text;

			UIInterface.CreateFloatingText.Invoke("Script Text Copied to Clipboard", new Vector2(Screen.width * 0.5f, Screen.height * 0.2f), 0f, true, 5f);
		}

		void ToggleScriptReviewPanel() {
			if (ScriptReviewPanel == null) return;

			ScriptReviewPanel.SetActive(!ScriptReviewPanel.activeSelf);
			UpdateButtonVisual();
		}

		void UpdateButtonVisual() {
			// The colour follows the panel's activeSelf, so this must run after every toggle; in
			// Start it runs after hiding, giving white.
			if (ReviewScriptButton == null || ScriptReviewPanel == null) return;

			// Change button color to indicate open/closed state
			var colors = ReviewScriptButton.colors;
			if (ScriptReviewPanel.activeSelf) {
				colors.normalColor = new Color(0.5f, 1f, 0.5f); // Green when open
			} else {
				colors.normalColor = Color.white;
			}
			ReviewScriptButton.colors = colors;
		}

		void ScriptUpdated(string s) {
			// Update the dev mode script display
			if (ScriptText != null) {
				ScriptText.text = s;
				ScrollToBottom(ScriptText);
			}

			// Update the review panel script text
			if (ScriptReviewText != null) {
				ScriptReviewText.text = s;
				ScrollToBottom(ScriptReviewText);
			}
		}

		/// <summary>
		/// Scroll to the bottom of the script text with forced layout update
		/// </summary>
		static void ScrollToBottom(Component textComponent) {
			// Uses the nearest ScrollRect above the text; canvases are forced first so the new
			// text height counts before position 0, the bottom, is set.
			var scrollRect = textComponent.GetComponentInParent<ScrollRect>();
			if (scrollRect == null || scrollRect.content == null)
				return;

			// Force layout update immediately so scroll position calculates correctly
			Canvas.ForceUpdateCanvases();

			// Set scroll to bottom
			scrollRect.verticalNormalizedPosition = 0f;
		}

		public void CleanupSubscriptions() {
			if (Singleton<CompanionManager>.Obj?.CompanionData != null) {
				// Removing a handler that is not attached is a no-op, so running this again from
				// OnDestroy after generation start is harmless.
				Singleton<CompanionManager>.Obj.CompanionData.ScriptUpdatedEvent -= ScriptUpdated;
			}

			SubscriptionTracker.UnsubscribeAll(this);
		}

		void OnDestroy() {
			CleanupSubscriptions();
		}
	}
}
