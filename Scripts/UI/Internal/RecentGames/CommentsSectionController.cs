/*
 * Fetches a game's comments from SocialClient, sorts them newest first and fills a compact preview
 * list inside the game popup, plus a paged list in a second popup. Populate builds the preview and
 * wires the "show all" button and the page buttons. The "show all" click runs ShowExpanded, which
 * stores a CommentsPageState in popup.userData; every page click reads that state back and calls
 * RenderExpandedPage. After a successful delete, each card's delete action hands control to the
 * caller's onCommentsChanged callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.ButtonFX;
using UnityEngine.UIElements;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Paging state for the expanded view, kept in the game popup's userData so that the
    /// page-button handlers set up in Populate can find the list they should page through.
    /// </summary>
    internal class CommentsPageState
    {
        /// <summary>
        /// The full comment list as sorted in Populate, newest first; paging slices it with Skip
        /// and Take and never re-sorts it.
        /// </summary>
        public List<GameCommentDto>    Comments;
        /// <summary>
        /// One-based page number, kept between 1 and PageCount by the page-button handlers.
        /// </summary>
        public int                     CurrentPage;
        public SharedGameDto           Game;
        public Func<UniTask>           OnCommentsChanged;
    }

    public class CommentsSectionController
    {
        private readonly VisualTreeAsset       commentCardTemplate;
        private readonly ButtonFXConfig          fxConfig;
        private readonly Dictionary<Button, EventCallback<ClickEvent>> pageHandlers = new();
        /// <summary>
        /// Page size for the expanded view; PageCount and the Skip/Take slicing in
        /// RenderExpandedPage both depend on it.
        /// </summary>
        private const int CommentsPerPage = 10;

        public CommentsSectionController(VisualTreeAsset commentCardTemplate, ButtonFXConfig fxConfig = null)
        {
            this.commentCardTemplate = commentCardTemplate;
            this.fxConfig            = fxConfig;
        }

        /// <summary>
        /// The preview shows at most commentsPreviewCount cards while the label counts every
        /// comment, so 25 comments with a preview of 3 gives three cards and "Show all 25".
        /// </summary>
        public async UniTask Populate(
            VisualElement popup,
            VisualElement commentsPopup,
            SharedGameDto game,
            Func<UniTask>  onCommentsChanged,
            int commentsPreviewCount)
        {
            var comments = await SocialClient.GetComments(game.gameId);

            // The fetch is awaited, so the popup may have been closed in the meantime; a popup
            // with no parent is left untouched.
            if (popup.parent == null)
                return;

            comments = comments.OrderByDescending(c => c.createdAt).ToList();

            var list        = popup.Q<VisualElement>("comments-list");
            var showAllBtn  = popup.Q<VisualElement>("comments-count-btn");
            var commentText = popup.Q<Label>("comments-count-text");
            var commentArrow= popup.Q<Label>("comments-count-arrow");
            var tab1          = popup.Q<VisualElement>("game-detail-tab");
            var tab2          = commentsPopup.Q<VisualElement>("comments-tab");
            var prevPageBtn   = commentsPopup.Q<Button>("comments-prev-page");
            var nextPageBtn   = commentsPopup.Q<Button>("comments-next-page");

            // Clearing first keeps a repeated Populate on the same popup from stacking the old
            // cards under the new ones.
            list.Clear();

            foreach (var item in comments.Take(commentsPreviewCount))
            {
                var card = BuildCommentCard(item, game, commentCardTemplate, onCommentsChanged);
                list.Add(card);
                // Profile pictures load without being awaited, so the cards appear at once and
                // their icons fill in later.
                ProfileImageLoader.Load(card.Q<VisualElement>("user-icon"), item.playerId).Forget();
            }
            // With no comments the label reads "0 Comments", the arrow is hidden and the button
            // ignores pointer input, so it no longer receives clicks.
            if (comments.Count == 0)
            {
                commentText.text = "0 Comments";
                commentArrow.style.display = DisplayStyle.None;
                showAllBtn.pickingMode = PickingMode.Ignore;
            }
            else
            {
                commentText.text = $"Show all {comments.Count}";
                commentArrow.style.display = DisplayStyle.Flex;
                showAllBtn.pickingMode = PickingMode.Position;
                showAllBtn.RegisterCallback<ClickEvent>(_ => ShowExpanded(popup, commentsPopup, comments, game, onCommentsChanged));
            }

            // Each Populate resets the layout to the compact tab with the expanded popup hidden.
            tab1.style.display = DisplayStyle.Flex;
            commentsPopup.style.display = DisplayStyle.None;
            tab2.style.display = DisplayStyle.None;

            // SetPageHandler replaces the handler that an earlier Populate left on the same button
            // instead of adding a second one.
            SetPageHandler(prevPageBtn, _ =>
            {
                // Until "show all" has stored a CommentsPageState, the page buttons do nothing.
                if (popup.userData is not CommentsPageState s) return;
                s.CurrentPage = Math.Max(1, s.CurrentPage - 1);
                RenderExpandedPage(commentsPopup, s);
            });
            SetPageHandler(nextPageBtn, _ =>
            {
                if (popup.userData is not CommentsPageState s) return;
                // Clamping at PageCount holds "next" on the last page; with 23 comments,
                // CurrentPage stops at 3.
                s.CurrentPage = Math.Min(PageCount(s.Comments.Count), s.CurrentPage + 1);
                RenderExpandedPage(commentsPopup, s);
            });

            ButtonFXUtil.RegisterAll(prevPageBtn, fxConfig);
            ButtonFXUtil.RegisterAll(nextPageBtn, fxConfig);
        }

        // ------------------------------------------------------------------
        // Comment cards
        // ------------------------------------------------------------------

        private static VisualElement BuildCommentCard(
            GameCommentDto comment, SharedGameDto game,
            VisualTreeAsset template, Func<UniTask> onCommentsChanged)
        {
            // Each card is a fresh clone, so its click callbacks belong to that card alone.
            var card = template.CloneTree();
            card.Q<Label>("user-name").text    = comment.playerName;
            var badge = card.Q<VisualElement>("user-level-badge");
            // The level badge is optional in the template and is hidden only when present.
            if (badge != null)
                badge.style.display = DisplayStyle.None;

            card.Q<Label>("comment-date").text = FormatCommentDate(comment.createdAt);
            card.Q<Label>("comment-text").text = comment.text;

            var deleteBtn = card.Q<Button>("comment-delete-btn");
            // Only the current player's own comments show a delete button and get a click handler.
            deleteBtn.visible = comment.playerId == PlayerManager.Obj.CurrentPlayer.playerId;
            if (deleteBtn.visible)
            {
                deleteBtn.RegisterCallback<ClickEvent>(async _ =>
                {
                    if (await SocialClient.DeleteComment(game.gameId, comment.commentId))
                    {
                        // Once the server confirms the delete, the shared game's count drops by
                        // one but never below zero, and then the caller's callback is awaited.
                        game.commentCount = Math.Max(0, game.commentCount - 1);
                        await onCommentsChanged.Invoke();
                    }
                });
            }

            return card;
        }

        // ------------------------------------------------------------------
        // Expanded comments view
        // ------------------------------------------------------------------

        private void ShowExpanded(
            VisualElement popup, VisualElement commentsPopup,
            List<GameCommentDto> comments, SharedGameDto game,
            Func<UniTask> onCommentsChanged)
        {
            var tab1 = popup.Q<VisualElement>("game-detail-tab");
            var tab2 = commentsPopup.Q<VisualElement>("comments-tab");
            tab1.style.display = DisplayStyle.None;
            commentsPopup.style.display = DisplayStyle.Flex;
            tab2.style.display = DisplayStyle.Flex;

            // The state keeps the list captured at Populate time, so the expanded view shows that
            // snapshot until Populate runs again.
            popup.userData = new CommentsPageState
            {
                Comments = comments, CurrentPage = 1, Game = game, OnCommentsChanged = onCommentsChanged
            };
            RenderExpandedPage(commentsPopup, (CommentsPageState)popup.userData);
        }

        /// <summary>Restores the compact comments panel if the expanded tab is currently shown.</summary>
        public static void CollapseExpandedIfOpen(VisualElement popup, VisualElement commentsPopup)
        {
            // Returns early when there is no expanded popup or it is not displayed as Flex, so
            // calling this on the compact view changes nothing.
            if (commentsPopup == null || commentsPopup.style.display != DisplayStyle.Flex)
                return;
            HideExpanded(popup, commentsPopup);
        }

        /// <summary>
        /// Reverses the display changes made by ShowExpanded and leaves popup.userData as it is.
        /// </summary>
        private static void HideExpanded(VisualElement popup, VisualElement commentsPopup)
        {
            var tab1 = popup.Q<VisualElement>("game-detail-tab");
            var tab2 = commentsPopup.Q<VisualElement>("comments-tab");
            tab1.style.display = DisplayStyle.Flex;
            tab2.style.display = DisplayStyle.None;
            commentsPopup.style.display = DisplayStyle.None;
        }

        private void RenderExpandedPage(VisualElement commentsPopup, CommentsPageState state)
        {
            var expandedList  = commentsPopup.Q<VisualElement>("comments-expanded-list");
            var prevBtn       = commentsPopup.Q<Button>("comments-prev-page");
            var nextBtn       = commentsPopup.Q<Button>("comments-next-page");
            var pageLabel     = commentsPopup.Q<Label>("comments-page-label");

            // With 23 comments PageCount gives 3; page 3 skips 20 and takes the remaining 3.
            int totalPages    = PageCount(state.Comments.Count);
            var pageComments  = state.Comments
                .Skip((state.CurrentPage - 1) * CommentsPerPage)
                .Take(CommentsPerPage)
                .ToList();

            expandedList.Clear();
            foreach (var item in pageComments)
            {
                var card = BuildCommentCard(item, state.Game, commentCardTemplate, state.OnCommentsChanged);
                expandedList.Add(card);
                ProfileImageLoader.Load(card.Q<VisualElement>("user-icon"), item.playerId).Forget();
            }

            pageLabel.text = $"Page {state.CurrentPage} of {totalPages}";
            // "Prev" is disabled on page 1 and "next" on the last page; when there is only one
            // page, both are disabled.
            prevBtn.SetEnabled(state.CurrentPage > 1);
            nextBtn.SetEnabled(state.CurrentPage < totalPages);
        }

        /// <summary>
        /// The dictionary maps each button to its current handler so that handler can be
        /// unregistered when a new one replaces it.
        /// </summary>
        private void SetPageHandler(Button btn, EventCallback<ClickEvent> handler)
        {
            if (pageHandlers.TryGetValue(btn, out var old))
                btn.UnregisterCallback(old);
            pageHandlers[btn] = handler;
            btn.RegisterCallback(handler);
        }

        /// <summary>
        /// Ceiling division: 23 gives (23 + 9) / 10 = 3. An empty list still counts as one page, so
        /// the label reads "Page 1 of 1".
        /// </summary>
        private static int PageCount(int total)
            => total > 0 ? (total + CommentsPerPage - 1) / CommentsPerPage : 1;

        /// <summary>
        /// A missing date gives an empty label. Otherwise the label shows the abbreviated month,
        /// the day without a leading zero and a four-digit year, with month names taken from the
        /// current culture.
        /// </summary>
        private static string FormatCommentDate(DateTime? dt)
            => dt.HasValue ? dt.Value.ToString("MMM d, yyyy") : "";
    }
}
