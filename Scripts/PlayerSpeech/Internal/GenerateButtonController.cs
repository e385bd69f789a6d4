using AILib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PlayerSpeech.Internal
{
	/// <summary>
	/// Manages the final generate button, listening to inspiration progress updates
	/// and enabling/disabling based on whether there's enough data to generate.
	/// </summary>
	public class GenerateButtonController : MonoBehaviour, ISubscriber
	{
		List<Action> ISubscriber.UnsubscribeActions { get; set; }
		/// <summary>
		/// The button component.
		/// </summary>
		[SerializeField] private Button generateGameButton;

		/// <summary>
		/// Container that shows/hides the button.
		/// </summary>
		[SerializeField] private GameObject generateButtonContainer;

		/// <summary>
		/// Animated button controller for visual feedback.
		/// </summary>
		[SerializeField] private AnimatedButtonController animatedButtonController;


		public Action OnGenerateRequested;

		#region Initialization

		public void Initialize()
		{
			// Initialize must run before progress events are expected; the subscription is
			// released in OnDestroy.
			SubscriptionTracker.Subscribe<InspirationEntry>(
				this, Inspiration.InspirationUpdatedEvent, OnProgressUpdated);

			// Wire up button click
			generateGameButton.onClick.RemoveAllListeners();
			generateGameButton.onClick.AddListener(RequestGeneration);
		}

		#endregion

		#region Display Methods

		public void SetActive(bool active)
		{
			generateButtonContainer.SetActive(active);
		}

		public void SetInteractable(bool interactable)
		{
			generateGameButton.interactable = interactable;
		}

		#endregion

		#region Player Speech Subscription

		private void OnProgressUpdated(InspirationEntry _)
		{
			// Update button state based on inspiration progress
			// - Off: No inspiration (0)
			// - First: Level 1 (up to 25%)
			// - Second: Level 2 (26-50%)
			// - Third: Level 3 (51-75%)
			// - Fourth: Level 4 (76-100%)
			float progress = Singleton<CompanionManager>.Obj.CompanionData.Inspiration.TotalProgress;
			AnimatedButtonController.ButtonState state;
			
			// Only an exact zero gives Off; any tiny positive progress already lights the first
			// level.
			if (progress == 0f)
			{
				state = AnimatedButtonController.ButtonState.Off;
			}
			else if (progress <= 25f)
			{
				state = AnimatedButtonController.ButtonState.First;
			}
			else if (progress <= 50f)
			{
				state = AnimatedButtonController.ButtonState.Second;
			}
			else if (progress <= 75f)
			{
				state = AnimatedButtonController.ButtonState.Third;
			}
			else
			{
				state = AnimatedButtonController.ButtonState.Fourth;
			}
			
			animatedButtonController.SetState(state, animate: true, updateIdleState: true);
		}

		#endregion

		#region Generation

		private void RequestGeneration()
		{
			// Disable button while generating
			generateGameButton.interactable = false;

			OnGenerateRequested?.Invoke();
		}

		#endregion

		#region Cleanup

		private void OnDestroy()
		{
			SubscriptionTracker.UnsubscribeAll(this);
		}

		#endregion
	}
}
