/*
 * Shows a confirmation modal for deleting a shared game on top of a given root element, with at
 * most one open at a time. Show clones the template over the whole root, titles it with the game's
 * name, and wires the confirm, backdrop, cancel and optional close buttons. Only confirm runs the
 * caller's action. Every path ends in Close, which removes the modal and clears the reference so
 * the next Show starts fresh.
 */
using System;
using Backend;
using PelnoRo.Models;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    public class DeleteGamePopupController
    {
        private readonly VisualElement  root;
        private readonly VisualTreeAsset template;
        private readonly ButtonFXConfig     fxConfig;

        /// <summary>
        /// The modal now on screen, or null; Show and Close use it to keep at most one open.
        /// </summary>
        private VisualElement currentPopup;

        public DeleteGamePopupController(VisualElement root, VisualTreeAsset template, ButtonFXConfig fxConfig = null)
        {
            this.root     = root;
            this.template = template;
            this.fxConfig = fxConfig;
        }

        public void Show(SharedGameDto game, Action onDeleteConfirmed)
        {
            // Closing first means a second Show replaces the earlier modal rather than layering a
            // new one over it.
            Close();
            currentPopup = template.CloneTree();
            ButtonFXUtil.RegisterAll(currentPopup, fxConfig);

            currentPopup.style.position = Position.Absolute;
            // Absolute position with zero insets on all four sides makes the modal cover the whole
            // root, backdrop included.
            currentPopup.style.top      = currentPopup.style.bottom =
                currentPopup.style.left = currentPopup.style.right  = 0;

            root.Add(currentPopup);

            // Defer the entrance animation to the next scheduler tick.
            currentPopup.schedule.Execute(() =>
                UIToolkitModalEntrance.Play(currentPopup));

            string title = game.title;
            // A null or empty title falls back to a generic question.
            currentPopup.Q<Label>("popup-title").text = string.IsNullOrEmpty(title)
                ? "Delete this game?"
                : $"Delete \"{title}\"?";

            currentPopup.Q<VisualElement>("confirm-btn").RegisterCallback<ClickEvent>(_ =>
            {
                ButtonFXCore.PlayClickSound(ButtonFXConfig.Default);
                // The caller's action runs before Close, while the modal is still attached.
                onDeleteConfirmed?.Invoke();
                Close();
            });

            currentPopup.Q<VisualElement>("backdrop").RegisterCallback<ClickEvent>(_ =>
            {
                PlayCloseSound();
                Close();
            });

            currentPopup.Q<VisualElement>("cancel-btn").RegisterCallback<ClickEvent>(_ =>
            {
                PlayCloseSound();
                Close();
            });

            // The close button is optional in the template, so it is wired only when found.
            currentPopup.Q<VisualElement>("popup-close")?.RegisterCallback<ClickEvent>(_ =>
            {
                PlayCloseSound();
                Close();
            });
        }

        public void Close()
        {
            // Once the modal is gone, further Close calls return at once.
            if (currentPopup == null) return;
            // Cancel any in-flight modal motion in case Close is called mid-entrance.
            UIToolkitModalEntrance.Cancel(currentPopup);
            currentPopup.RemoveFromHierarchy();
            currentPopup = null;
        }

        private static void PlayCloseSound()
        {
            var cfg   = CloseButtonFXConfig.Default;
            var clip  = cfg.CloseSound;
            // Nothing plays without a configured close clip, and a missing AudioManager or a
            // missing Sources on it is skipped too.
            if (clip == null) return;
            AudioManager.Obj?.Sources?.PlayOneShotFaded(clip, cfg.CloseVolume, 0f);
        }
    }
}
