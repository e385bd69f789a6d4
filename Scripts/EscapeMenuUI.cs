/*
 * Runs an in-game escape menu that opens from a button or the Escape key and turns panel events
 * into actions. Start hooks up the panel events and registers two escape handlers. The one keyed
 * by this closes any open layer. The one keyed by menuOpenKey opens the menu. OnDestroy
 * unregisters both handlers by those same keys. Toggle is the one place that sets isOpen, button
 * visibility, the exclusive UI claim and the panel's mode-dependent contents.
 */
using DraveVex.Internal;
using Cysharp.Threading.Tasks;
using PelnoRo.Core.AILib;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class EscapeMenuUI : Singleton<EscapeMenuUI>
{
	/// <summary>
	/// This is a separate key so the menu-open handler can be unregistered apart from the one keyed
	/// by this.
	/// </summary>
	readonly object menuOpenKey = new object();
	[SerializeField] Button menuButton;
	[SerializeField] EscapeMenuPanelUI panel;
	IProfilePopup profileUI;

	/// <summary>
	/// It is set through SetOverlayMode, and while it is true the menu button stays hidden.
	/// </summary>
	bool overlayMode;

	public bool isOpen { get; private set; }

	void Start()
	{
		menuButton.onClick.AddListener(() => Toggle(!isOpen));
		panel.CloseRequested += () => Toggle(false);
		panel.ProfileRequested += ShowProfile;
		panel.ReturnToForgeRequested += ConfirmReturnToForge;
		panel.ResetInspirationRequested += OnResetInspirationClicked;
		panel.GiveFeedbackRequested += OnGiveFeedbackClicked;
		panel.UploadLogRequested += OnUploadLogClicked;
		panel.MovieModeRequested += OnMovieModeClicked;
		panel.EditGameRequested += OnEditGameClicked;
		panel.ExitRequested += UnityEngine.Application.Quit;
		MovieMode.EnabledChangedEvent += OnMovieModeEnabledChanged;
		// This condition holds while the menu, settings or profile popup is open, while the next
		// registration's condition is always true.
		EscapeHandler.Register(EscapeHandler.Priority.Settings,
			() => isOpen || panel.IsSettingsOpen || IsProfileAlive(), HandleCloseEscape, this, true);
		EscapeHandler.Register(EscapeHandler.Priority.MenuOpen,
			() => true, () => Toggle(true), menuOpenKey, false);
		// Starting closed hides the panel and releases any UI claim.
		Toggle(false);
		RefreshMenuButtonVisibility();
	}

	void OnDestroy()
	{
		EscapeHandler.Unregister(this);
		EscapeHandler.Unregister(menuOpenKey);
		MovieMode.EnabledChangedEvent -= OnMovieModeEnabledChanged;
	}

	void ShowProfile()
	{
		// The returned popup is kept so a later Escape press can close it.
		profileUI = ProfileUI.ShowPopup();
		Toggle(false);
	}

	/// <summary>
	/// The pattern match skips Unity's overloaded null check, and the following != uses it, so a
	/// destroyed popup counts as not alive.
	/// </summary>
	bool IsProfileAlive() => profileUI is UnityEngine.Object obj && obj != null;

	/// <summary>
	/// One press closes every open layer: the profile popup first, then settings, then the menu.
	/// </summary>
	void HandleCloseEscape()
	{
		if (IsProfileAlive())
		{
			profileUI.ClosePopup();
			profileUI = null;
		}
		if (panel.IsSettingsOpen)
			panel.CloseSettings();
		if (isOpen)
			Toggle(false);
	}

	public void Toggle(bool enable)
	{
		isOpen = enable;
		RefreshMenuButtonVisibility();
		// The exclusive claim is keyed by this gameObject, so closing removes exactly that claim.
		if (enable)
			UIManager.Obj?.UIClaims?.LayClaim(UIClaims.ClaimPriority.Exclusive, UIClaims.ClaimRegion.MainScreen, gameObject);
		else
			UIManager.Obj?.UIClaims?.RemoveClaim(gameObject);
		if (enable)
		{
			var isConjuring = GameFlow.CurrentMode == GameModeType.Conjuring;
			var isPlaying = GameFlow.CurrentMode == GameModeType.Gameplay;
			var avatarConjuring = CompanionManager.Obj?.Avatar?.IsConjuring ?? false;
			var titleFlowActive = TitleUI.Obj != null && TitleUI.Obj.IsTitleFlowActive;
			var showPauseToggle = isPlaying && !avatarConjuring && !titleFlowActive;
			// For example, in Gameplay with no preview, the avatar conjuring, no title flow and
			// backend generation on, canPublish is true, and outside Gameplay it is always false.
			var canPublish = isPlaying && ((TitleUI.Obj != null && TitleUI.Obj.IsPreviewActive)
				|| (avatarConjuring && !titleFlowActive && Backend.BackendGenerationClient.UseBackendGeneration));
			// Conjuring mode feeds both isInCompanion and isPrompting.
			panel.Show(isPlaying: isPlaying, isInCompanion: isConjuring, isPrompting: isConjuring, canReturnToForge: canPublish);
		}
		else
			panel.Hide();
	}

	public void SetOverlayMode(bool hidden)
	{
		overlayMode = hidden;
		RefreshMenuButtonVisibility();
	}

	void RefreshMenuButtonVisibility()
	{
		// The button shows only while the menu is closed and overlay mode is off.
		if (menuButton != null)
			menuButton.gameObject.SetActive(!overlayMode && !isOpen);
	}

	async void ConfirmReturnToForge()
	{
		// In the companion, returning skips the confirmation popup and only leaves preview or
		// conjuring.
		if (GameFlow.CurrentMode == GameModeType.Conjuring)
		{
			ReturnToForgeFromConjuring();
			return;
		}
		// Outside Conjuring the menu closes before the confirmation, and a yes starts the publish
		// offer without awaiting it.
		Toggle(false);
		if (await PopupUI.YesNo("Are you sure you want to return to Forge?", "Return to Forge"))
		{
			CommunityPublishPrompt.OfferPublishThenExit().Forget();
		}
	}

	void ReturnToForgeFromConjuring()
	{
		var titleUI = TitleUI.Obj;
		// An active preview takes precedence, and in that case only the preview is exited.
		if (titleUI != null && titleUI.IsPreviewActive)
		{
			Toggle(false);
			titleUI.ExitPreview();
			return;
		}

		if (CompanionManager.Obj is { Avatar.IsConjuring: true })
		{
			CompanionUI.Obj?.ExitConjuringState();
		}
		Toggle(false);
	}

	async void OnResetInspirationClicked()
	{
		Toggle(false);
		if (await PopupUI.YesNo("Are you sure you want to clear all inspiration? This cannot be undone.", "Clear Inspiration"))
		{
			CompanionUI.ResetInspirationAndComment();
		}
	}

	void OnGiveFeedbackClicked()
	{
		Toggle(false);
		Feedback.FeedbackUI.Obj.Open(null, null);
	}

	async void OnMovieModeClicked()
	{
		// If movie mode is already on, it is turned off at once without a popup, and the menu
		// stays open.
		if (MovieMode.IsEnabled)
		{
			MovieMode.SetEnabled(false);
			return;
		}
		Toggle(false);
		if (await PopupUI.YesNo(
			"Movie Mode will make your character automatically navigate the room, while you engage only in conversations and story-branch choices.\n\n",
			"Start Movie Mode?",
			yesStr: "Start Movie Mode",
			noStr: "Cancel"))
		{
			MovieMode.SetEnabled(true);
		}
	}

	void OnMovieModeEnabledChanged(bool _)
	{
		// This runs on every movie mode change, whether or not it came from this menu.
		panel.RefreshMovieModeLabel();
	}

	void OnEditGameClicked()
	{
		Toggle(false);
		GameEditor.GameEditorUI.Obj.OpenForCurrentGame().Forget();
	}

	async void OnUploadLogClicked()
	{
		Toggle(false);
		try
		{
			var description = await PopupUI.GetInputText("Describe the problem you experienced:", "Submit Log");
			// A null description means the input popup was cancelled, so nothing is uploaded.
			if (description == null)
				return;

			var uploaded = await GameTraceLog.UploadAsync("manual", description);
			// A false result means no log existed, which is reported apart from failures.
			if (!uploaded)
			{
				await PopupUI.PopupOk("No trace log found.", "Upload Log");
				return;
			}
			await PopupUI.PopupOk("Trace log uploaded successfully.", "Upload Log");
		}
		catch (Exception ex)
		{
			// Any exception from the input, the upload or the popups is logged and shown with its
			// type and message.
			Debug.LogException(ex);
			await PopupUI.PopupOk($"Upload failed:\n{ex.GetType().Name}: {ex.Message}", "Upload Log Error");
		}
	}
}
