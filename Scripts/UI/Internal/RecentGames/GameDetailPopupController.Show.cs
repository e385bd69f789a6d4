/*
 * Builds one game's detail popup from a UXML template and wires it by element name. Show removes
 * any earlier popup, fills the labels, hooks each button and adds the popup, plus a hidden
 * comments panel, under root. SetText and Wire both search currentPopup, so they only work once it
 * has been instantiated. Likes and comments run as fire-and-forget UniTasks that change the shared
 * SharedGameDto in place, redraw it through UpdateStats and pass the same object to
 * onStatsChanged. A scheduled check every 500 ms keeps the landscape class in step with the
 * screen.
 */
using System;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.ButtonFX;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    public partial class GameDetailPopupController
    {
        /// <summary>
        /// Opens the details popup for <paramref name="game"/>: cover, title, creator, date,
        /// description, stats with the like toggle, the comment preview and input, and the actions
        /// (Play; for the player's own games Publish/Unpublish and Delete). Each action hands the
        /// game to its callback; <paramref name="onStatsChanged"/> gets it after a like or comment.
        /// <paramref name="onClosed"/>, when given, runs after the popup is closed by the player.
        /// </summary>
        public void Show(
            SharedGameDto game,
            bool isPublic,
            Action<SharedGameDto> onStatsChanged,
            Action<SharedGameDto> onPlay,
            Action<SharedGameDto> onEdit,
            Action<SharedGameDto, bool> onPublishToggle,
            Action<SharedGameDto> onArchive,
            Action onClosed)
        {
            // Close runs before the null checks, so it happens even when no new popup is shown.
            Close();
            if (game == null || popupTemplate == null)
                return;

            currentPopup = popupTemplate.Instantiate();
            currentPopup.name = "game-detail-popup";
            currentPopup.style.position = Position.Absolute;
            // An absolute position with all four edges at 0 stretches the popup over the whole of
            // root.
            currentPopup.style.left = currentPopup.style.top = currentPopup.style.right = currentPopup.style.bottom = 0;
            ButtonFXUtil.RegisterAll(currentPopup, fxConfig);

            string myId = Singleton<PlayerManager>.Obj?.CurrentPlayer?.playerId;
            // With no current player or an empty id this stays false, so an empty creatorId never
            // counts as the player's own game.
            bool isMine = !string.IsNullOrEmpty(myId) && game.creatorId == myId;

            SetText("title-text", game.title);
            // A default DateTime is treated as a missing date and passed on as null.
            SetText("subtitle-text", FormatCreatedDate(game.createdAt == default ? (DateTime?)null : game.createdAt));
            SetText("creator-name", game.createdBy ?? string.Empty);
            SetText("creator-byline", string.IsNullOrEmpty(game.createdBy) ? string.Empty : "by " + game.createdBy);
            SetText("description-text", game.description ?? string.Empty);
            SetText("visibility-text", game.isPublic ? "Public" : "Private");
            UpdateStats(game);

            Wire("play-btn", () => onPlay?.Invoke(game));
            // When shown is false, Wire hides the element instead of leaving a button that does
            // nothing.
            Wire("edit-btn", () => onEdit?.Invoke(game), EditButtonEnabled && isMine);
            // The lambda reads game.isPublic at click time, so the callback gets the visibility
            // before the toggle, while the label below is set only once, here.
            Wire("publish-btn", () => onPublishToggle?.Invoke(game, game.isPublic), isMine);
            SetText("publish-label", game.isPublic ? "Unpublish" : "Publish");
            // Delete first opens deleteGamePopup, and onArchive runs only from the callback it is
            // given; without onArchive the button and the danger zone are both hidden.
            Wire("delete-btn", () => deleteGamePopup.Show(game, () => onArchive?.Invoke(game)), isMine && onArchive != null);
            var dangerZone = currentPopup.Q<VisualElement>("library-danger-zone");
            if (dangerZone != null) dangerZone.style.display = isMine && onArchive != null ? DisplayStyle.Flex : DisplayStyle.None;
            // Sharing is offered for any public game and for the player's own private ones.
            Wire("share-btn", () => Singleton<ShareGameIdPopupUI>.Obj?.Open(game.gameId, game.title), game.isPublic || isMine);

            // All four like elements run the same toggle.
            foreach (var likeName in new[] { "liked", "unliked", "liked-ls", "unliked-ls" })
                Wire(likeName, () => ToggleLikeAsync(game, onStatsChanged).Forget());

            // Both the close button and the backdrop use this, and onClosed fires only on this
            // path, not when Show itself calls Close.
            void CloseByPlayer()
            {
                PlayCloseSound();
                CloseAnimated();
                onClosed?.Invoke();
            }
            Wire("popup-close", CloseByPlayer);
            Wire("backdrop", CloseByPlayer);

            WireCommentInput(game, onStatsChanged);

            // The comments panel is added after this, so it is drawn above the popup card.
            root.Add(currentPopup);

            if (commentsTabTemplate != null)
            {
                commentsPopup = commentsTabTemplate.Instantiate();
                commentsPopup.style.position = Position.Absolute;
                commentsPopup.style.left = commentsPopup.style.top = commentsPopup.style.right = commentsPopup.style.bottom = 0;
                commentsPopup.style.display = DisplayStyle.None;
                root.Add(commentsPopup);
                // RefreshCommentsAsync returns at once unless currentPopup and commentsPopup are
                // both set, which is why it is called only after both exist.
                RefreshCommentsAsync(game, onStatsChanged).Forget();
            }

            GameCoverLoader.LoadPopupCover(currentPopup, game).Forget();
            WireCreatorProfileLink(game);

            var container = currentPopup.Q<VisualElement>("popup-container") ?? currentPopup;
            // Clearing lastLandscape makes the first check treat this popup's orientation as
            // unknown.
            lastLandscape = null;
            RefreshLandscapeClass(container);
            orientationPoller = currentPopup.schedule.Execute(() => RefreshLandscapeClass(container)).Every(500);

            // The starting state is set before the entrance animation is scheduled to play from
            // it.
            GameDetailEntranceAnimator.ApplyInitialState(currentPopup);
            GameDetailEntranceAnimator.SchedulePlay(currentPopup);
            ScheduleMobileDetailTypography(currentPopup);
        }

        private void SetText(string name, string text)
        {
            var label = currentPopup?.Q<Label>(name);
            // A missing label is skipped and null text shows as empty.
            if (label != null) label.text = text ?? string.Empty;
        }

        /// <summary>Clicks on the named element run <paramref name="action"/>; hidden when not <paramref name="shown"/>.</summary>
        private void Wire(string name, Action action, bool shown = true)
        {
            var element = currentPopup?.Q<VisualElement>(name);
            if (element == null) return;
            if (!shown)
            {
                element.style.display = DisplayStyle.None;
                return;
            }
            // The popup is a fresh instance on every Show, so each element gets exactly one click
            // handler.
            element.RegisterCallback<ClickEvent>(e =>
            {
                // The click stops here so it does not also reach the backdrop behind the card.
                e.StopPropagation();
                action();
            });
        }

        private async UniTaskVoid ToggleLikeAsync(SharedGameDto game, Action<SharedGameDto> onStatsChanged)
        {
            var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
            // The count is adjusted by comparing the player's liked ids before and after the call;
            // if likeCount is 5, the game was not liked and now is, it becomes 6, and if the state
            // did not change the count is left alone.
            bool wasLiked = player?.likedGameIds?.Contains(game.gameId) == true;
            // On a failed request nothing changes and no callback runs.
            if (!await SocialClient.ToggleLike(game.gameId))
                return;
            bool nowLiked = Singleton<PlayerManager>.Obj?.CurrentPlayer?.likedGameIds?.Contains(game.gameId) == true;
            if (nowLiked != wasLiked)
                game.likeCount = Math.Max(0, game.likeCount + (nowLiked ? 1 : -1));
            UpdateStats(game);
            onStatsChanged?.Invoke(game);
        }

        private void WireCommentInput(SharedGameDto game, Action<SharedGameDto> onStatsChanged)
        {
            var input = currentPopup.Q<TextField>("comment-input");
            if (input == null) return;
            input.RegisterCallback<FocusInEvent>(_ => input.AddToClassList(CommentInputFocusedClass));
            input.RegisterCallback<FocusOutEvent>(_ => input.RemoveFromClassList(CommentInputFocusedClass));
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                // Both the main and the keypad Enter key send the comment.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                    SendCommentAsync(input, game, onStatsChanged).Forget();
            });
            Wire("comment-send-btn", () => SendCommentAsync(input, game, onStatsChanged).Forget());
        }

        private async UniTaskVoid SendCommentAsync(TextField input, SharedGameDto game, Action<SharedGameDto> onStatsChanged)
        {
            string text = input.value?.Trim();
            // Text that is empty or only whitespace after trimming is never sent.
            if (string.IsNullOrEmpty(text)) return;
            // The field stays disabled while the request is open, so it can't be sent twice.
            input.SetEnabled(false);
            var created = await SocialClient.AddComment(game.gameId, text);
            input.SetEnabled(true);
            // On failure the text is kept in the field and commentCount is not raised.
            if (created == null) return;
            input.value = string.Empty;
            // The count is raised locally, then the refresh shows it and reports it through
            // onStatsChanged.
            game.commentCount++;
            await RefreshCommentsAsync(game, onStatsChanged);
        }

        private async UniTask RefreshCommentsAsync(SharedGameDto game, Action<SharedGameDto> onStatsChanged)
        {
            // Both are copied before the await, so Populate works on the popup and panel that were
            // open when the refresh began.
            var popup = currentPopup;
            var comments = commentsPopup;
            if (popup == null || comments == null) return;
            // The callback handed to Populate redraws the stats, reports them and runs this
            // refresh again; MaxPreviewComments limits how many comments are previewed.
            await commentsSection.Populate(popup, comments, game, async () =>
            {
                UpdateStats(game);
                onStatsChanged?.Invoke(game);
                await RefreshCommentsAsync(game, onStatsChanged);
            }, MaxPreviewComments);
            UpdateStats(game);
            onStatsChanged?.Invoke(game);
        }
    }
}
