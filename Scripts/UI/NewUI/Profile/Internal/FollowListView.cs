/*
 * Shows followers, following or friends as clickable rows in one container. Refresh starts an
 * async fetch from FollowManager for the chosen filter and clears the existing rows first. A
 * version counter drops the results of any refresh that a newer one has overtaken. Each row shows
 * the name, level and relation tag, and a click passes the person's playerId to the callback.
 */
using System;
using System.Collections.Generic;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Single reusable list for Following / Followers / Friends (one population path,
    /// filtered by a local enum).
    /// </summary>
    public sealed class FollowListView
    {
        public enum Filter { Following, Followers, Friends }

        readonly VisualElement listContainer;
        readonly VisualElement emptyStateLabel;
        readonly System.Action<string> onPersonClicked;
        /// <summary>
        /// Incremented by each refresh; an awaited result is used only while it still matches.
        /// </summary>
        int refreshVersion;

        public FollowListView(VisualElement listContainer, VisualElement emptyStateLabel,
            System.Action<string> onPersonClicked)
        {
            this.listContainer = listContainer;
            this.emptyStateLabel = emptyStateLabel;
            this.onPersonClicked = onPersonClicked;
        }

        public void Refresh(Filter filter)
        {
            RefreshAsync(filter).Forget();
        }

        async UniTaskVoid RefreshAsync(Filter filter)
        {
            // The list is cleared before the fetch. Only the latest of overlapping refreshes
            // appends rows.
            int version = ++refreshVersion;
            Clear();

            List<SocialUserDto> people = filter switch
            {
                Filter.Followers => await SingletonNoMono<FollowManager>.Obj.GetFollowers(),
                Filter.Friends => await SingletonNoMono<FollowManager>.Obj.GetFriends(),
                _ => await SingletonNoMono<FollowManager>.Obj.GetFollowing(),
            };
            // A newer Refresh started during the await, so these results are stale and dropped.
            if (version != refreshVersion) return;

            bool empty = people.Count == 0;
            // The empty label shows for an empty list and is hidden otherwise.
            emptyStateLabel.EnableInClassList("df-hidden", !empty);
            if (empty) return;

            foreach (var person in people)
            {
                listContainer.Add(BuildRow(person));
            }
        }

        VisualElement BuildRow(SocialUserDto person)
        {
            var row = new VisualElement();
            row.AddToClassList("profile-follow-row");
            row.AddToClassList("df-fx");

            var name = new Label($"{person.displayName}  ·  Lv {person.dreamLevel}");
            name.AddToClassList("profile-follow-row-name");
            row.Add(name);

            // Friends are tagged first; someone who follows the user without being followed back
            // gets "Follows you"; anyone else gets no tag.
            var tag = person.isFriend ? "Friends"
                : (!person.isFollowing && person.isFollowedBy ? "Follows you" : "");
            if (tag.Length > 0)
            {
                var tagLabel = new Label(tag);
                tagLabel.AddToClassList("profile-follow-row-tag");
                row.Add(tagLabel);
            }

            row.RegisterCallback<ClickEvent>(_ => onPersonClicked?.Invoke(person.playerId));
            return row;
        }

        /// <summary>
        /// Removes only the rows; the empty-state label keeps its current visibility.
        /// </summary>
        public void Clear()
        {
            listContainer.Clear();
        }
    }
}
