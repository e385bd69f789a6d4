using System;
using System.Collections.Generic;
using AILib;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using LanriNia;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using InspirationBar;
using TMPro;
using UI.NewUI.GenerationQueue;
using UI.NewUI.GenerationQueue.Bubble;
using UnityEngine;
using UnityEngine.UI;

namespace DraveVex.Internal
{
	[Serializable]
	public class CompanionUI : Singleton<CompanionUI>, ISubscriber
	{
		[SerializeField] private Transform speechBubbleTarget;

		// ── Progress (holographic heads-up display) ──────────────────
		[SerializeField] private GameObject progressBarContainer;
		private HolographicProgressBar progressBar;

		[Header("Optional UI Elements")]
		[SerializeField] private Button resetInspirationButton;
		[SerializeField] private Button startAnotherGenButton; // Shown during conjuring to leave the current generation and start another
		private InspirationBarUI inspirationBar;

		[Header("Image Submit Hint")]
		[SerializeField] private AudioClip imageHighlightSound;
		private FloatingText activeImageHint;

		// Synchronization flags for intro and generation completion
		private bool generationComplete;
		private bool introComplete = false;
		private bool introVideoFinished = false;

		// Progress tracking - ensure forward progress only
		private float lastAssetProgress;

		// Remote conjuring state (generation running while another companion is active)
		private bool isRemoteConjuring;
		// True while a title preview is active
		public bool IsTitlePreviewActive;

		private TrackedGeneration conjuringGen;
		

		public static event Action OnConjuringCleanup;
		public static event Action OnConjuringResumed;

		// Instance-specific handlers to avoid static event subscription leaks
		private Action<string, float, float> generationProgressedHandler;
		private Action<string, float> assetGenerationProgressHandler;

		List<Action> ISubscriber.UnsubscribeActions { get; set; } // Distinct list of unsubscribe actions.

		protected override void Awake()
		{
			base.Awake();
			progressBar = progressBarContainer.GetComponentInChildren<HolographicProgressBar>(true);
			inspirationBar = FindObjectOfType<InspirationBarUI>();
			startAnotherGenButton.onClick.AddListener(ExitConjuringState);
			startAnotherGenButton.interactable = false;
			startAnotherGenButton.gameObject.SetActive(false);
		}

		public async void Start()
		{
			// One-time wiring — no Bootstrap→CompanionUI circular dependency
			TitleUI.BeforeTitleShownEvent = OnGenerationComplete;

			// Handlers using SubscribeTo — tracked by SubscriptionTracker for deterministic cleanup
			Singleton<CompanionManager>.Obj.CompanionInit.RunIfOrWhenInitialized(this, OnCompanionStarted);
			SubscriptionTracker.Subscribe<GamePrompt>(this, Singleton<CompanionManager>.Obj.GenerationStartedEvent, _ => OnGenerationStarted());
			await AIManager.Init.WaitIfNotReady();
			await CompanionData.Initializer.WaitIfNotReady();

			// Close any open speech input and hide the proposal dialog
			CloseSpeech();
			Singleton<GameProposalUI>.Obj.gameObject.SetActive(false);

			// Store as instance fields so CleanupSubscriptions can unsubscribe without static tracking
			generationProgressedHandler = (description, startProgress, endProgress) =>
			{
				// Once completion (or OnDisable) sets generationComplete, late progress events
				// must not overwrite the "Complete!" status.
				if (generationComplete) return;
				// Code-phase progress uses its own thresholds, 0.1 and 0.3, separate from the
				// asset thresholds below. The bar snaps to the start value, then eases toward the
				// end value over 30 seconds.
				progressBar.SetStatusText((startProgress < 0.1f ? GenerationPhase.Start :
				                           startProgress < 0.3f ? GenerationPhase.GenerateCode :
				                                                  GenerationPhase.GenerateMetadata).Label());
				progressBar.SetProgressImmediate(startProgress);
				progressBar.AnimateProgressTo(endProgress, 30f);
			};
			GameGenerator.OnGenerationProgressed += generationProgressedHandler;

			assetGenerationProgressHandler = (description, assetProgress) =>
			{
				if (generationComplete) return;
				// Asset progress only ever moves forward; a late or out-of-order report with a
				// lower value is dropped so the bar never jumps backwards. lastAssetProgress is
				// reset to 0 in OnCompanionStarted and OnGenerationStarted.
				if (assetProgress < lastAssetProgress) return;
				lastAssetProgress = assetProgress;
				// Maps asset progress 0..1 onto the bar range 0.45..0.9. For example, 0.5 gives
				// 0.45 + 0.225 = 0.675, and 1.0 gives exactly 0.9.
				float mapped = 0.45f + assetProgress * 0.45f;
				progressBar.SetStatusText((assetProgress < 0.5f ? GenerationPhase.GenerateImage :
				                           assetProgress < 0.85f ? GenerationPhase.ProcessMesh :
				                                                   GenerationPhase.GenerateScene).Label());
				// The bar stays at 0.9 or below until OnGenerationComplete animates it to 1.
				progressBar.AnimateProgressTo(mapped > 0.9f ? 0.9f : mapped, 0.5f);
			};
			VisualJobProcessor.OnAssetGenerationProgress += assetGenerationProgressHandler;
			
			// Subscribe to character and object generation pipelines
			Initializer.WhenAll(this, new Initializer[]{GenerationSequenceController.SingletonInit, CharacterGenerator.SingletonInit}, 
				() =>
				{
					Singleton<GenerationSequenceController>.Obj.SubscribeToGenerationPipeline(Singleton<CharacterGenerator>.Obj.Pipeline);
					// ObjectGenerator is optional, so only character generation is always wired.
					if (ObjectGenerator.Obj != null)
					{
						Singleton<GenerationSequenceController>.Obj.SubscribeToGenerationPipeline(ObjectGenerator.Obj.Pipeline);
					}
				});
			
			
			// Wire the optional reset inspiration button
			if (resetInspirationButton != null)
			{
				resetInspirationButton.onClick.AddListener(ResetInspirationAndComment);
			}
		}

		private void OpenPlayerSpeechUI()
		{
			Singleton<PlayerSpeechUI>.Obj.Open(OnPlayerSpoke, null,
			                                   PlayerSpeechFeatures.ImageUpload | PlayerSpeechFeatures.GameGeneration,
			                                   "Chat with Forge to create a game.");
			return;

			void OnPlayerSpoke(string speech, bool fromMicrophone)
			{
				DismissImageHint();
				// Keeps the bubble currently shown but drops queued ones, so stale lines do not
				// play after the player replies.
				SpeechBubbleManagerUI.Obj.DropPendingKeepCurrent();
				if (Singleton<PlayerSpeechUI>.Obj.SelectedImage != null)
				{
					Singleton<CompanionManager>.Obj.AI.SubmitImage(Singleton<PlayerSpeechUI>.Obj.SelectedImage, speech);
				}
				else
				{
					Singleton<CompanionManager>.Obj.AI.SubmitSpeech(speech);
				}
				// The selection is cleared after submitting, so one image is sent with only one
				// message.
				Singleton<PlayerSpeechUI>.Obj.CancelImageSelection();
			}
		}

		private void DismissImageHint()
		{
			if (activeImageHint != null)
			{
				activeImageHint.Dismiss();
				activeImageHint = null;
			}
		}

		private async UniTaskVoid OpenPlayerSpeechAfterIntro()
		{
			// Waits for the intro cover, or the skip path sets this flag. On a first-ever session
			// it also waits for the greeting to finish (introComplete set by the speech callback).
			// Returning players are marked complete at once.
			await UniTask.WaitUntil(() => introVideoFinished);

			if (IsFirstEverSession)
			{
				await UniTask.WaitUntil(() => introComplete);
			}
			else
			{
				// Setting this here keeps the later speech callback from treating the next bubble
				// as the first greeting.
				introComplete = true;
			}

			OpenPlayerSpeechUI();
		}

		/// <summary>True when this is the player's genuinely first session (not returning, no game created, no prior name).</summary>
		private bool IsFirstEverSession =>
			PlayerInformation.Name == null &&
			!Singleton<CompanionManager>.Obj.IsReturningFromGame &&
			!Singleton<CompanionManager>.Obj.HasCompletedFirstSession;

		private async UniTask SetupIntroAndSignal()
		{
			await Singleton<IntroCoverController>.Obj.SetupIntroCover();
			introVideoFinished = true;
		}

		/// <summary>
		/// Called when the generation pipeline is complete and we want to show a
		/// preview of the results of the generation.
		///
		/// This is one-time wired in Start() — no Bootstrap→CompanionUI circular dependency:
		/// TitleUI.BeforeTitleShownEvent = OnGenerationComplete;
		/// </summary>
		private async UniTask OnGenerationComplete()
		{
			// Set first so that progress handlers still in flight stop updating the bar.
			generationComplete = true;

			// Clear generation visuals before the title flow.
			Singleton<GenerationSequenceController>.Obj.Cleanup(false);

			progressBar.SetStatusText("Complete!");
			progressBar.AnimateProgressTo(1f, 0.5f);
			// Holds "Complete!" on screen for one scaled second before the bar is hidden.
			await UniTask.Delay(TimeSpan.FromSeconds(1), ignoreTimeScale: false);
			progressBarContainer.SetActive(false);
		}

		private void OnDisable()
		{
			CloseSpeech();
			if (isRemoteConjuring)
				PauseConjuring();
			// Blocks progress handlers from reopening or updating the bar while disabled.
			generationComplete = true;
			progressBar.Reset();
			progressBarContainer.SetActive(false);
			
			startAnotherGenButton.gameObject.SetActive(false);
		}

		private async void ShowGameProposal(GamePrompt prompt)
		{
			CloseSpeech();

			// Wait a frame to let speech queueing process
			await UniTask.Yield();

			// Wait for all speech to stop
			await UniTask.WaitUntil(() => !Singleton<CompanionManager>.Obj.Avatar.IsSpeaking &&
			                              !Singleton<AIManager>.Obj.GameplayLLM.IsDoingStuff);

			void OnAccept()
			{
				Singleton<GameProposalUI_Legacy>.Obj.gameObject.SetActive(false);
				SpeechBubbleManagerUI.ResetSpeechSuppression();
				Singleton<CompanionManager>.Obj.GameIdeaConfirmed().Forget();
			}

			void OnReject()
			{
				Singleton<GameProposalUI>.Obj.gameObject.SetActive(false);
				Singleton<GameProposalUI_Legacy>.Obj.gameObject.SetActive(false);
				OpenPlayerSpeechUI();
			}


			// Batch mode: auto-accept the proposal to let the rest of the session run hands-free
			if (BatchModeFlags.IsActive && BatchModeFlags.AutoAcceptGames)
			{
				// Auto-accept returns before OnAttentionNeeded, so the watcher is not signalled.
				OnAccept();
				return;
			}

			// Batch mode: signal the watcher before the modal opens so it can dismiss
			// the dialog externally.
			if (BatchModeFlags.IsActive)
				BatchModeFlags.OnAttentionNeeded?.Invoke();

			if (GameConfig.Obj.UseOldProposalUI)
			{
				Singleton<GameProposalUI_Legacy>.Obj.Open(prompt, OnAccept, OnReject);
			}
			else
			{
				Singleton<GameProposalUI>.Obj.Open(prompt, OnAccept, OnReject);
			}
		}

		private void CloseSpeech()
		{
			if (Singleton<PlayerSpeechUI>.Obj != null)
			{
				Singleton<PlayerSpeechUI>.Obj.Hide();
			}
			MouseBlockerUI.Hide();
		}

		private void OnImageSubmitHinted(string pictureRequest)
		{
			Singleton<PlayerSpeechUI>.Obj.HighlightImagesButton();

			// Play a sound effect
			if (imageHighlightSound != null)
			{
				Singleton<AudioManager>.Obj?.Sources.PlayOneShot(AudioSourceType.UI, imageHighlightSound);
			}

			// Show a hint bubble near the image button
			DismissImageHint();

			Vector3 buttonScreenPos = Singleton<PlayerSpeechUI>.Obj.GetImageButtonScreenPosition();

			// Offset floating text slightly above the button
			buttonScreenPos.y += 30;

			// Throws if pictureRequest is null. A blank request falls back to the default hint
			// text.
			string trimmed = pictureRequest.Trim();
			if (trimmed.Length == 0)
			{
				trimmed = "Tap the photo button to share with Forge!";
			}
			activeImageHint = FloatingText.CreatePersistentFloatingTextAtScreenPosition(
				trimmed, buttonScreenPos, 23f, TextAlignmentOptions.Left, Vector2.zero);
		}

		private void OnShowImagePreview(Texture2D image)
		{
			if (image != null) ImagePreviewUI.Open(image);
			else Singleton<ImagePreviewUI>.Obj?.Close();
		}

		private Inspiration Inspiration => Singleton<CompanionManager>.Obj.CompanionData.Inspiration;
		private PlayerInformation PlayerInformation => Singleton<CompanionManager>.Obj.CompanionData.PlayerInformation;


		private SpeechBubbleStyle companionStyle;

		/// <summary>
		/// Display a speech bubble with text and optional title
		///
		/// This is the primary entry point to trigger the character to speak.
		/// </summary>
		public void DisplaySpeechBubbleWithEmotion(string message, string summary, DraveVexAnimation emotion, Action onStart, Action onComplete)
		{
			// Empty messages and messages during the title flow still invoke onComplete, so
			// callers that wait on the queue never hang.
			if (!TextUtils.IsSet(message))
			{
				onComplete?.Invoke();
				return;
			}

			// Forge is the title speaker while the title menu is open
			if (TitleUI.Obj != null && TitleUI.Obj.IsTitleFlowActive)
			{
				onComplete?.Invoke();
				return;
			}

			// Resolve the voice ID at speech time (not at init)
			string forgeVoiceID = Singleton<CompanionManager>.Obj?.Avatar?.ForgeVoiceID;

			// Narrower bubbles on landscape screens, wider on portrait screens
			companionStyle.WidthPercent = Screen.width > Screen.height ? 0.3f : 0.60f;
			SpeechBubbleManagerUI.Obj.Enqueue(
				message,
				GetCompanionScreenPosition,
				style: companionStyle,
				voiceID: forgeVoiceID,
				onStart: () =>
				{
					onStart?.Invoke();
					Singleton<CompanionManager>.Obj?.Avatar?.TriggerDelayedEmotion(message, emotion);
				},
				onComplete: (interrupted) =>
				{
					// While conjuring, the chat input must stay closed after speech.
					if (CompanionManager.Obj?.IsConjuring == true)
					{
						return;
					}

					// Title menu showing — speech is hidden, don't auto-open PlayerSpeechUI
					if (TitleUI.Obj != null && TitleUI.Obj.IsTitleFlowActive)
					{
						return;
					}

					// Open chat input after the first greeting or any subsequent speech.
					if (!introComplete)
					{
						introComplete = true;
						CompanionManager.Obj.HasCompletedFirstSession = true;
						OpenPlayerSpeechUI();
					}
					else if (!Singleton<PlayerSpeechUI>.Obj.IsOpen())
					{
						OpenPlayerSpeechUI();
					}
					Singleton<PlayerSpeechUI>.Obj.ShowHeader(summary);
				},
				speakerName: "Forge",
				onAudioComplete: onComplete);
		}

		private Vector2 GetCompanionScreenPosition()
		{
			// ?? on a Unity object skips Unity's destroyed-object check, so a destroyed but
			// non-null target is still used here.
			Transform target = speechBubbleTarget ?? 
			                   Singleton<CompanionManager>.Obj?.Avatar?.transform;
			if (target == null || Camera.main == null)
			{
				// With no target or camera, the bubble falls back to the screen centre.
				return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
			}

			return Camera.main.WorldToScreenPoint(target.position);
		}

		public void CleanupSubscriptions()
		{
			// Only the speech queue and progress handlers are torn down here; the generation
			// pipeline is left running.
			SpeechBubbleManagerUI.Obj?.Clear();
			// Generation itself stays alive — progress updates, card-to-orb transitions,
			// and mesh swaps must keep running while the player is on the title screen.

			// Unsubscribe from static action handlers
			if (generationProgressedHandler != null)
			{
				GameGenerator.OnGenerationProgressed -= generationProgressedHandler;
			}
			if (assetGenerationProgressHandler != null)
			{
				VisualJobProcessor.OnAssetGenerationProgress -= assetGenerationProgressHandler;
			}

			generationProgressedHandler = null;
			assetGenerationProgressHandler = null;

			// The next companion has to show its first greeting again.
			introComplete = false;
		}

		/// <summary>
		/// Called when a NEW CompanionManager.CompanionInit event is triggered.
		/// Resets per-session state, clears UI that may have "leaked" from the prior companion,
		/// and wires the new companion's events.
		/// </summary>
		private void OnCompanionStarted()
		{
			// --- Reset per-session state ---
			introVideoFinished = false;
			introComplete = false;
			generationComplete = false;
			lastAssetProgress = 0f;
			IsTitlePreviewActive = false;

			// --- Clear stale generation UI ---
			// Clean up the progress bar and card/orb visuals so the new companion starts clean.
			progressBar.Reset();
			progressBarContainer.SetActive(false);
			Singleton<GenerationSequenceController>.Obj?.Cleanup();

			// --- Wire new events ---
			Singleton<InspirationPanelController>.Obj.SubscribeToInspirationEvents();
			Singleton<InspirationPanelController>.Obj.RestorePanelState();

			// Skipping the intro must still give IntroTask a completed task and set the flag, or
			// OpenPlayerSpeechAfterIntro waits forever.
			if (GameConfig.Obj.SkipIntro || Singleton<CompanionManager>.Obj.IsReturningFromGame)
			{
				Singleton<CompanionManager>.Obj.IntroTask = UniTask.CompletedTask;
				Singleton<IntroCoverController>.Obj?.Hide();
				Singleton<FullscreenFader>.Obj?.SetTransparent();
				introVideoFinished = true;
			}
			else
			{
				// --- First session only: run intro cover ---
				Singleton<CompanionManager>.Obj.IntroTask = SetupIntroAndSignal();
			}
			OpenPlayerSpeechAfterIntro().Forget();

			// Wire avatar to CompanionUI speech display
			CompanionAvatar avatar = Singleton<CompanionManager>.Obj.Avatar;
			avatar.DisplaySpeechEvent = DisplaySpeechBubbleWithEmotion;
			avatar.IsSpeakingFunc = () => Singleton<SpeechBubbleManagerUI>.Obj.AnyActiveOrPendingBubbles();
			CompanionTools tools = Singleton<CompanionManager>.Obj.Tools;
			tools.GameSuggestedEvent += ShowGameProposal;

			tools.OnImageSubmitHintedEvent = OnImageSubmitHinted;
			tools.ShowImagePreviewEvent += OnShowImagePreview;
			// Removing first keeps the handler registered only once when OnCompanionStarted runs
			// again for a new companion.
			Singleton<PlayerSpeechUI>.Obj.ImageUploadButtonPressedEvent -= DismissImageHint;
			Singleton<PlayerSpeechUI>.Obj.ImageUploadButtonPressedEvent += DismissImageHint;

			// Pause remote conjuring when a scene overlay opens, resume when it closes.
			SubscriptionTracker.Subscribe(this, UIManager.Obj.UIClaims.ClaimsChanged, OnOverlayClaimed);
		}

		private void OnOverlayClaimed()
		{
			// Claim changes that arrive while this object is disabled are ignored. OnDisable has
			// already paused conjuring.
			if (!isActiveAndEnabled) return;

			if (UIManager.Obj.UIClaims.HasExclusiveClaim)
			{
				// Overlay opened — hide bubbles and interrupt TTS, then pause remote conjuring
				SpeechBubbleManagerUI.Obj?.Clear();
				CompanionManager.Obj.Avatar?.InterruptSpeech();
				if (isRemoteConjuring)
					PauseConjuring();
			}
			else
			{
				// Overlay closed — re-enable bubbles, then resume remote conjuring if needed
				SpeechBubbleManagerUI.ResetSpeechSuppression();
				// An avatar that is still conjuring while this UI is paused means the pause came
				// from an overlay. Re-entering restores the conjuring view, but not during a title
				// preview, which owns the screen.
				if (CompanionManager.Obj.Avatar?.IsConjuring == true
				    && !isRemoteConjuring
				    && !IsTitlePreviewActive)
				{
					// Avatar still thinks it's conjuring but CompanionUI was paused — recover
					EnterRemoteConjuringState();
				}
			}
		}

		// ── Generation Started ────────────────────────

		/// <summary>
		/// Called at generation start. Resets speech queue, shows progress bar,
		/// clears inspiration panels, and dismisses the image hint.
		/// </summary>
		private void OnGenerationStarted()
		{
			SpeechBubbleManagerUI.Obj?.Clear();
			generationComplete = false;
			lastAssetProgress = 0f;
			progressBar.Reset();
			progressBarContainer.SetActive(true);
			Singleton<InspirationPanelController>.Obj.ClearAllPanels(false);
			DismissImageHint();
			if (Singleton<PlayerSpeechUI>.Obj != null)
			{
				Singleton<PlayerSpeechUI>.Obj.UnhighlightImagesButton();
			}
		}

		/// <summary>
		/// Enter conjuring state from the remote GenerationTracker.
		/// CompanionUI subscribes to GenerationTracker events directly.
		/// </summary>
		public void EnterRemoteConjuringState()
		{
			// This guard keeps the tracker handlers below from being subscribed twice.
			// PauseConjuring and CleanupConjuringState clear the flag before unsubscribing.
			if (isRemoteConjuring) return;
			isRemoteConjuring = true;
			OnConjuringResumed?.Invoke();

			// If the avatar isn't already conjuring (e.g. re-entering from a pause/swap),
			// sync it now so avatar state matches this enter call.
			CompanionAvatar avatar = CompanionManager.Obj.Avatar;
			if (!avatar.IsConjuring)
			{
				avatar.IsConjuring = true;
				avatar.BeginGeneration();
			}

			progressBar.Reset();
			progressBarContainer.SetActive(true);
			startAnotherGenButton.gameObject.SetActive(true);
			Singleton<InspirationPanelController>.Obj.ClearAllPanels(false);
			inspirationBar?.gameObject.SetActive(false);
			DismissImageHint();

			// Set up orb/slot state without wiring C# events
			Singleton<GenerationSequenceController>.Obj?.OnGenerationBegin(isRemote: true);

			// Suppress non-conjuring companion bubbles and interrupt current speech
			GenerationBubbleWidgetUI.SetSuppressed(true);
			SpeechBubbleManagerUI.Obj?.Clear();
			CompanionManager.Obj.Avatar?.InterruptSpeech();

			// Zoom out camera to show the card spawn area
			CompanionManager.Obj.Camera?.AdjustCameraForGeneration(1.5f);

			// Subscribe to tracker events for progress/asset/fail
			GenerationTracker.OnTrackingUpdated += OnRemoteProgress;
			GenerationTracker.OnGenerationFailed += OnRemoteGenFailed;
			GenerationTracker.OnAssetReady += OnRemoteAssetReady;
			GenerationTracker.OnGenerationAdded += OnNewGenerationAdded;
			GenerationTracker.OnGameReady += OnRemoteGameReady;
			SubscriptionTracker.Subscribe<AIGameDefinition>(this, SaveGameManager.OnPlayGame, OnPlayGameDuringConjuring);

			// Pick the most recent incomplete generation
			List<TrackedGeneration> all = GenerationTracker.ActiveGenerations;
			conjuringGen = null;
			// Scans from the end so the most recently added incomplete generation is chosen. This
			// assumes ActiveGenerations is in insertion order.
			for (int i = all.Count - 1; i >= 0; i--)
			{
				if (!all[i].IsComplete)
				{
					conjuringGen = all[i];
					break;
				}
			}
			if (conjuringGen != null)
				OnRemoteProgress(conjuringGen);
		}

		/// <summary>
		/// Exit conjuring state. Restores UI and avatar to idle and reopens the chat input.
		/// </summary>
		public void ExitConjuringState()
		{
			CompanionAvatar avatar = Singleton<CompanionManager>.Obj.Avatar;
			// IsConjuring must be false before the cleanup raises ConjuringExitedEvent.
			avatar.IsConjuring = false;

			CleanupConjuringState();
			avatar.ReturnToIdle();
			Singleton<CompanionManager>.Obj.Camera?.ExitGenerationMode();
			Singleton<InspirationPanelController>.Obj?.RestorePanelState();
			inspirationBar?.gameObject.SetActive(true);

			// Restore companion context before opening speech, matching RestoreFromPausedConjuring's pattern
			RestoreContextThenOpenSpeech().Forget();
		}

		private async UniTaskVoid RestoreContextThenOpenSpeech()
		{
			await Singleton<CompanionManager>.Obj.AI.RestoreNormalContext();
			OpenPlayerSpeechUI();
		}

		/// <summary>
		/// Pauses remote conjuring. Unsubscribes from tracker events so the game keeps
		/// generating in the background, and hides the conjuring UI.
		/// 
		/// OnDisable calls this when CompanionUI is disabled.
		/// </summary>
		public void PauseConjuring()
		{
			if (!isRemoteConjuring) return;
			isRemoteConjuring = false;

			conjuringGen = null;
			startAnotherGenButton.gameObject.SetActive(false);
			progressBarContainer.SetActive(false);

			// Clear stale card visuals.
			Singleton<GenerationSequenceController>.Obj?.Cleanup(false);

			// Unsubscribe only — avatar.IsConjuring belongs to the incoming companion.
			GenerationTracker.OnTrackingUpdated -= OnRemoteProgress;
			GenerationTracker.OnGenerationFailed -= OnRemoteGenFailed;
			GenerationTracker.OnAssetReady -= OnRemoteAssetReady;
			GenerationTracker.OnGenerationAdded -= OnNewGenerationAdded;
			GenerationTracker.OnGameReady -= OnRemoteGameReady;
			GenerationBubbleWidgetUI.SetSuppressed(false);
			OnConjuringCleanup?.Invoke();
		}

		/// <summary>
		/// Hide companion-specific visuals before a swap.
		/// </summary>
		public void HideCompanionVisuals()
		{
			startAnotherGenButton.gameObject.SetActive(false);
			progressBarContainer.SetActive(false);
			inspirationBar?.gameObject.SetActive(false);
			Singleton<InspirationPanelController>.Obj?.ClearAllPanels(false);
			DismissImageHint();
			SpeechBubbleManagerUI.Obj?.Clear();
			CompanionManager.Obj?.Avatar?.InterruptSpeech();
			PlayerSpeechUI.Obj?.Hide();
		}

		/// <summary>
		/// Restore avatar state and UI after swapping back from a conjuring companion.
		/// </summary>
		public void RestoreFromPausedConjuring()
		{
			// The state is reset directly rather than through PauseConjuring, since the tracker
			// handlers were already removed when pausing.
			isRemoteConjuring = false;
			IsTitlePreviewActive = false;
			conjuringGen = null;

			CompanionAvatar avatar = Singleton<CompanionManager>.Obj.Avatar;
			avatar.IsConjuring = false;
			avatar.ReturnToIdle();
			CompanionManager.Obj.Camera?.ExitGenerationMode();

			Singleton<InspirationPanelController>.Obj?.RestorePanelState();
			inspirationBar?.gameObject.SetActive(true);
			GenerationBubbleWidgetUI.SetSuppressed(false);
			CompanionManager.Obj.ConjuringExitedEvent.Invoke();
			RestoreContextThenShowSpeech().Forget();
		}

		private async UniTaskVoid RestoreContextThenShowSpeech()
		{
			await Singleton<CompanionManager>.Obj.AI.RestoreNormalContext();
			Singleton<PlayerSpeechUI>.Obj?.Show("");
		}

		private void CleanupConjuringState()
		{
			isRemoteConjuring = false;
			IsTitlePreviewActive = false;
			conjuringGen = null;

			startAnotherGenButton.gameObject.SetActive(false);
			progressBarContainer.SetActive(false);
			Singleton<GenerationSequenceController>.Obj?.Cleanup(false);
			GenerationTracker.OnTrackingUpdated -= OnRemoteProgress;
			GenerationTracker.OnGenerationFailed -= OnRemoteGenFailed;
			GenerationTracker.OnAssetReady -= OnRemoteAssetReady;
			GenerationTracker.OnGenerationAdded -= OnNewGenerationAdded;
			GenerationTracker.OnGameReady -= OnRemoteGameReady;
			// Restore non-conjuring companion bubbles
			GenerationBubbleWidgetUI.SetSuppressed(false);
			
			OnConjuringCleanup?.Invoke();
			// Also clean up the avatar conjuring state if it hasn't already
			Singleton<CompanionManager>.Obj.ConjuringExitedEvent.Invoke();
		}

		// ── Remote tracker callbacks ─────────────────────────────────────────────

		private void OnRemoteProgress(TrackedGeneration gen)
		{
			if (!isRemoteConjuring) return;

			// If a specific generation is targeted, ignore updates for others
			if (conjuringGen != null && gen != conjuringGen) return;

			// Remote progress covers the whole run in one 0..1 value, so all seven phases are
			// banded here. For example, 0.6 falls in the 0.55 to 0.75 band and shows ProcessMesh.
			GenerationPhase hPhase = gen.Progress < 0.12f ? GenerationPhase.Start :
			                        gen.Progress < 0.25f ? GenerationPhase.GenerateCode :
			                        gen.Progress < 0.38f ? GenerationPhase.GenerateMetadata :
			                        gen.Progress < 0.55f ? GenerationPhase.GenerateImage :
			                        gen.Progress < 0.75f ? GenerationPhase.ProcessMesh :
			                        gen.Progress < 0.90f ? GenerationPhase.GenerateScene :
			                                               GenerationPhase.Finalize;
			progressBar.SetStatusText(hPhase.Label());
			progressBar.AnimateProgressTo(gen.Progress, 0.5f);
		}

		/// <summary>
		/// When a second (or Nth) generation fires while already in remote conjuring,
		/// switch the progress bar over to the new job.
		/// </summary>
		private void OnNewGenerationAdded(TrackedGeneration gen)
		{
			if (!isRemoteConjuring) return;
			conjuringGen = gen;
			progressBar.Reset();
			OnRemoteProgress(gen);
		}

		private void OnRemoteGenFailed(TrackedGeneration gen)
		{
			// If a specific generation is targeted, ignore failures of others
			if (conjuringGen != null && gen != conjuringGen) return;

			ExitConjuringState();
			CompanionManager.Obj.Avatar.ForgeSpeaks(
				"Sorry, something went wrong creating your game. Want to try again?",
				"Generation failed", DraveVexAnimation.Sad, DraveVexExpression.Sad).Forget();
		}

		private void OnRemoteAssetReady(TrackedGeneration gen, string stepName, string message)
		{
			if (!isRemoteConjuring) return;

			// Only handle assets for the targeted generation
			if (conjuringGen != null && gen != conjuringGen) return;

			if (stepName == "CharacterImageReady" || stepName == "ObjectImageReady")
			{
				// Texture and path keys are "step" or "step:message". For example,
				// "CharacterImageReady:Knight" holds the texture for the asset named Knight.
				string imgKey = string.IsNullOrEmpty(message) ? stepName : $"{stepName}:{message}";
				if (gen.Textures.TryGetValue(imgKey, out Texture2D tex))
					Singleton<GenerationSequenceController>.Obj?.SpawnRemoteCard(message ?? stepName, tex, stepName == "CharacterImageReady");
			}
			else if (stepName == "CharacterMeshReady" || stepName == "ObjectMeshReady")
			{
				string meshKey = string.IsNullOrEmpty(message) ? stepName : $"{stepName}:{message}";
				if (gen.Paths.TryGetValue(meshKey, out string path))
				{
					bool isChar = stepName == "CharacterMeshReady";
					LoadAndSpawnRemoteMesh(message ?? stepName, path, isChar).Forget();
				}
			}

			// This is checked after every asset, so the first one that makes the preview ready
			// triggers it. TriggerTitlePreview then pauses conjuring, which stops further calls.
			if (gen.IsTitlePreviewReady)
			{
				TriggerTitlePreview(gen);
			}
		}

		private void OnRemoteGameReady(TrackedGeneration gen)
		{
			if (!isRemoteConjuring) return;

			// Only handle the targeted generation
			if (conjuringGen != null && gen != conjuringGen) return;

			// When a title preview has already taken over, the game is started from that flow
			// rather than here.
			if (gen.TitlePreviewTriggered) return;
			PlayCompletedGame(gen).Forget();
		}

		private async UniTaskVoid PlayCompletedGame(TrackedGeneration gen)
		{
			// The job is removed from the tracker and its bubble before the async load, so the
			// same job cannot be played twice by repeated events.
			GenerationTracker.Remove(gen.JobId);
			GenerationBubbleWidgetUI.RemoveBubble(gen.JobId);
			// A cached definition avoids a backend round trip. If the load returns null, nothing
			// is played.
			AIGameDefinition def = gen.CachedGameDef ?? await Backend.GamePersistenceClient.LoadGameDefinition(gen.GameId);
			if (def != null) SaveGameManager.PlayGame(def);
		}

		/// <summary>
		/// Triggers the title preview for a remote conjuring generation.
		/// </summary>
		public void TriggerTitlePreview(TrackedGeneration gen)
		{
			// The flag is set before pausing so that OnRemoteGameReady and OnOverlayClaimed skip
			// this generation.
			gen.TitlePreviewTriggered = true;
			IsTitlePreviewActive = true;
			PauseConjuring();
			HideCompanionVisuals();
			TitleUI.Obj.ShowTitlePreview(gen.BuildPreviewDef(), gen).Forget();
		}

		/// <summary>Loads a mesh from a file path (fire-and-forget).</summary>
		private async UniTaskVoid LoadAndSpawnRemoteMesh(string assetName, string meshPath, bool isCharacter)
		{
			string category = isCharacter ? "Character" : "Object";
			await UniTask.Yield();

			GameObject model = await MeshLoader.Do(category, assetName, "", meshPath, isCharacter);
			if (model == null)
			{
				Debug.LogWarning($"[CompanionUI] Failed to load remote mesh from: {meshPath}");
				return;
			}
			Singleton<GenerationSequenceController>.Obj?.TransitionRemoteCardToOrb(assetName, model, isCharacter);
		}

		/// <summary>
		/// Play a game that was requested or created while conjuring
		/// (avatar.IsConjuring is true).
		/// Exits conjuring state without touching the speech bubble queue.
		/// </summary>
		private void OnPlayGameDuringConjuring(AIGameDefinition definition)
		{
			// Exit conjuring state without clearing bubbles.
			Singleton<CompanionManager>.Obj.Avatar.IsConjuring = false;
			// conjuringGen must be read before CleanupConjuringState sets it to null.
			if (conjuringGen != null)
				TaskExtensions.Forget(Backend.GamePersistenceClient.AcknowledgeGame(conjuringGen.GameId));
			CleanupConjuringState();
		}

		/// <summary>
		/// Resets the inspiration panels and have the companion comment.
		/// </summary>
		public static void ResetInspirationAndComment()
		{
			CompanionManager.Obj?.CompanionData?.ClearPrompt();
			HaveForgeCommentOnStartOver().Forget();
		}

		/// <summary>
		/// Have the companion comment on clearing the inspiration panels
		/// </summary>
		private static async UniTaskVoid HaveForgeCommentOnStartOver()
		{
			ILLM client = AIManager.Obj?.GetCompanionClient();
			// With no companion client, nothing is said.
			if (client == null) return;

			string commentPrompt = "The player just clicked 'Start Over' to clear all their inspiration and begin fresh. " +
			                       "Say something encouraging and excited about starting with a blank slate. " +
			                       "Be witty and enthusiastic about the new creative possibilities. Keep it brief (1-2 sentences).";

			await client.GetToolCallsOnly(ContextMode.Standard, commentPrompt, "Start Over Comment", AILogType.Event);
		}
		
		void OnDestroy()
		{
			CleanupSubscriptions();
			SubscriptionTracker.UnsubscribeAll(this);
		}
	}
}
