/*
 * Shows a modal confirmation popup cloned from a template and fills its title, text and confirm
 * label from whether the game is currently public. Only one popup is held at a time. Show first
 * closes any previous one. Close cancels the entrance animation, releases the blur backdrop,
 * removes the element and clears the reference. Confirming calls onConfirm with the game and the
 * inverted public flag. The backdrop, cancel and close buttons dismiss it without calling
 * onConfirm.
 */
using System;
using PelnoRo.Models;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Confirmation popup for publishing or unpublishing a shared game.
    /// </summary>
    public class PublishPopupController
    {
        private readonly VisualElement root;
        private readonly VisualTreeAsset template;
        private readonly ButtonFXConfig fxConfig;
        /// <summary>
        /// This is null while no popup is shown, which makes Close a no-op.
        /// </summary>
        private VisualElement currentPopup;

        public PublishPopupController(VisualElement root, VisualTreeAsset template, ButtonFXConfig fxConfig = null)
        {
            this.root = root;
            this.template = template;
            this.fxConfig = fxConfig;
        }

        public void Show(SharedGameDto game, bool isCurrentlyPublic, Action<SharedGameDto, bool> onConfirm)
        {
            // Closing first keeps repeated Show calls from stacking popups or leaving an extra
            // blur backdrop acquired.
            Close();
            currentPopup = template.CloneTree();
            Singleton<BlurBackdropController>.Obj?.Acquire(currentPopup);
            ButtonFXUtil.RegisterAll(currentPopup, fxConfig);

            currentPopup.style.position = Position.Absolute;
            // Zero insets on all four sides stretch the popup over the whole root, so its backdrop
            // catches clicks anywhere.
            currentPopup.style.top = currentPopup.style.bottom = currentPopup.style.left = currentPopup.style.right = 0;

            root.Add(currentPopup);

            // The entrance animation is deferred to a scheduled callback, so it starts after the
            // popup is in the hierarchy and fully set up.
            currentPopup.schedule.Execute(() => UIToolkitModalEntrance.Play(currentPopup));

            var title = currentPopup.Q<Label>("popup-title");
            var desc = currentPopup.Q<Label>("popup-description");
            var confirmBtn = currentPopup.Q<VisualElement>("confirm-btn");
            var confirmBtnLabel = confirmBtn.Q<Label>();

            title.text = isCurrentlyPublic ? "Unpublish Game?" : "Publish Game?";
            desc.text = isCurrentlyPublic
                ? $"Are you sure you want to unpublish \"{game.title}\"? Other players will no longer be able to see it."
                : $"Are you sure you want to publish \"{game.title}\"? Other players will be able to see and play it.";
            
            confirmBtnLabel.text = isCurrentlyPublic ? "Unpublish" : "Publish";

            confirmBtn.RegisterCallback<ClickEvent>(_ =>
            {
                ButtonFXCore.PlayClickSound(ButtonFXConfig.Default);
                // onConfirm receives the requested new state, so a public game yields false. The
                // popup closes only after the callback returns.
                onConfirm(game, !isCurrentlyPublic);
                Close();
            });

            var backdrop = currentPopup.Q<VisualElement>("backdrop");
            backdrop.RegisterCallback<ClickEvent>(_ =>
            {
                PlayCloseSound();
                Close();
            });

            var cancelBtn = currentPopup.Q<VisualElement>("cancel-btn");
            cancelBtn.RegisterCallback<ClickEvent>(_ =>
            {
                PlayCloseSound();
                Close();
            });

            var closeBtn = currentPopup.Q<VisualElement>("popup-close");
            // Only the close button is optional. The labels, confirm, cancel and backdrop elements
            // must exist in the template.
            closeBtn?.RegisterCallback<ClickEvent>(_ =>
            {
                PlayCloseSound();
                Close();
            });
        }

        public void Close()
        {
            if (currentPopup == null) return;
            UIToolkitModalEntrance.Cancel(currentPopup);
            Singleton<BlurBackdropController>.Obj?.Release(currentPopup);
            currentPopup.RemoveFromHierarchy();
            currentPopup = null;
        }

        private static void PlayCloseSound()
        {
            // The sound plays only when a close clip is configured, and is skipped if there is no
            // audio manager or sources.
            var cfg = CloseButtonFXConfig.Default;
            if (cfg.CloseSound != null)
            {
                Singleton<AudioManager>.Obj?.Sources?.PlayOneShotFaded(cfg.CloseSound, cfg.CloseVolume, 0f);
            }
        }
    }
}
