/*
 * Runs a profile popup in one of two modes: the signed-in player's own profile, or another
 * player's public profile. ShowPopup puts the target id in a static slot, spawns the prefab, and
 * claims the main screen; OnEnable takes the id, looks up and wires the UXML elements, then picks
 * a mode. Own mode follows PlayerManager updates and the shared picture cache. Other-user mode
 * fetches a public profile once and drives the follow button from its relation data. Each tab
 * switch clears the content area and builds a new view, and ClosePopup and OnDestroy both release
 * the screen claim and overlay mode.
 */
using System;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using UI.NewUI.Notifications;
using UI.NewUI.Profile.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile
{
    /// <summary>
    /// PelnoRo profile popup. Hosts a fixed header strip plus one of four tabs (Profile,
    /// Achievements, Games, People) in a switchable content area. The header (avatar, name,
    /// member-since, level, bell, gear) and the action row (Follow for other users) sit at
    /// the top; the tab content swaps below.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public class ProfilePanelUI : MonoBehaviour, IProfilePopup
    {
        /// <summary>
        /// Root of the UIDocument, set in OnEnable; every element lookup and class toggle goes
        /// through it.
        /// </summary>
        private VisualElement root;

        // Header elements.
        private VisualElement avatarEl;
        private VisualElement avatarEmpty;
        private VisualElement levelBadgeInner;
        private Label levelLabel;
        private Label usernameLabel;
        private VisualElement settingsGear;
        private Label memberSinceLabel;
        private VisualElement bellHex;
        private VisualElement bellDot;
        private Button followBtn;

        // Tab elements.
        private VisualElement tabContent;
        /// <summary>
        /// Indexed by the Tab enum's integer value, so the order here must match the enum's
        /// declaration order.
        /// </summary>
        private VisualElement[] tabButtons;
        private VisualElement[] tabUnderlines;
        private Tab activeTab = Tab.Profile;
        /// <summary>
        /// Stays null while the People tab shows its placeholder, so every call on it uses the
        /// null-conditional operator.
        /// </summary>
        private IProfileTabView activeTabView;

        /// <summary>
        /// ID of the player being viewed. Null = own profile.
        /// </summary>
        private string viewedPlayerId;

        /// <summary>
        /// One-shot hand-off so ShowPopup can hand the viewed-player id to a freshly spawned
        /// instance before its OnEnable reads it. Set and cleared in the same synchronous call.
        /// </summary>
        private static string _pendingViewedPlayerId;

        /// <summary>
        /// Relation data for the viewed player. Null = not yet queried or own profile.
        /// </summary>
        private FollowRelationDto currentRelation;

        /// <summary>
        /// HighlightTab casts these values to array indices, so Profile=0 through People=3 must
        /// line up with the element arrays.
        /// </summary>
        private enum Tab { Profile, Achievements, Games, People }

        /// <summary>
        /// If CurrentPlayer is null, any non-empty id counts as another user; passing the signed-in
        /// player's own id gives own-profile mode.
        /// </summary>
        private bool IsOtherUser =>
            !string.IsNullOrEmpty(viewedPlayerId) &&
            viewedPlayerId != Singleton<PlayerManager>.Obj.CurrentPlayer?.playerId;

        /// <summary>
        /// Instantiates the ProfilePanelUI prefab and returns the component.
        /// </summary>
        public static ProfilePanelUI ShowPopup(string viewedPlayerId = null)
        {
            // Set before Instantiate because Unity runs OnEnable on an active prefab's components
            // during Instantiate, which is where the id is read.
            _pendingViewedPlayerId = viewedPlayerId;
            var popupObj = Instantiate(Singleton<DialogPrefabs>.Obj.GetDialogPrefab(nameof(ProfilePanelUI)));
            var component = popupObj.GetComponent<ProfilePanelUI>();
            UIInterface.IsPopupOpen = true;
            // The claim is keyed by the spawned object; ClosePopup and OnDestroy remove it with
            // gameObject, which is that same object.
            Singleton<UIManager>.Obj?.UIClaims?.LayClaim(
                UIClaims.ClaimPriority.Exclusive,
                UIClaims.ClaimRegion.MainScreen,
                popupObj, false);
            Singleton<NavigationUI>.Obj?.SetOverlayMode(true);
            return component;
        }

        /// <summary>
        /// Closes and destroys the popup.
        /// </summary>
        public void ClosePopup()
        {
            // Hide cancels the entrance animation and hides the root right away, because Destroy
            // only takes effect at the end of the frame.
            UIInterface.IsPopupOpen = false;
            Singleton<UIManager>.Obj?.UIClaims?.RemoveClaim(gameObject);
            Singleton<NavigationUI>.Obj?.SetOverlayMode(false);
            Hide();
            Destroy(gameObject);
        }

        private void OnEnable()
        {
            // Consume the hand-off in the same synchronous frame this instance was spawned.
            viewedPlayerId = _pendingViewedPlayerId;
            // Cleared right after reading, so any later OnEnable, including re-enabling this
            // instance, sees null and shows the own profile unless ShowPopup ran again.
            _pendingViewedPlayerId = null;

            root = GetComponent<UIDocument>().rootVisualElement;

            // Must run first: ApplyLayoutClass, WireButtons, ConfigureForMode and OpenTab all use
            // the fields it fills.
            QueryElements();
            ApplyLayoutClass();
            ProfileScreenBackground.Apply(root.Q<VisualElement>("root"));
            WireButtons();
            ButtonFXUtil.RegisterAll(root, null);

            // Both depend on viewedPlayerId, which is set above, so the visibility of Follow,
            // gear, bell and the first tab view matches the mode.
            ConfigureForMode();
            OpenTab(Tab.Profile);

            if (IsOtherUser)
            {
                LoadOtherUserProfile().Forget();
            }
            else
            {
                // Subscribed only in own mode. OnDisable unsubscribes either way, and removing a
                // delegate that was never added does nothing.
                Singleton<PlayerManager>.Obj.OnPlayerUpdated += OnPlayerUpdated;
                UpdateHeader();
                // The header is filled from the cached player first; the backend fetch then runs
                // without being awaited.
                LoadProfilePicture().Forget();
                Singleton<PlayerManager>.Obj.FetchPlayerFromBackend().Forget();
            }

            // The backdrop is acquired with this component as owner and released with the same
            // owner in OnDisable.
            Singleton<BlurBackdropController>.Obj.Acquire(this);
            UIToolkitModalEntrance.SchedulePlay(root, this);
        }

        private void OnDisable()
        {
            if (Singleton<PlayerManager>.Obj != null)
            {
                Singleton<PlayerManager>.Obj.OnPlayerUpdated -= OnPlayerUpdated;
            }
            UIToolkitModalEntrance.Cancel(root);
            Singleton<BlurBackdropController>.Obj?.Release(this);
        }

        private void OnDestroy()
        {
            Singleton<UIManager>.Obj?.UIClaims?.RemoveClaim(gameObject);
            Singleton<NavigationUI>.Obj?.SetOverlayMode(false);
        }

        private void ApplyLayoutClass()
        {
            // Exactly one of the two layout classes is set each time, so the stylesheet can switch
            // on either.
            bool mobile = InputUtils.IsMobileOrSimulator;
            root.EnableInClassList("is-mobile", mobile);
            root.EnableInClassList("is-desktop", !mobile);
        }

        private void QueryElements()
        {
            avatarEl = root.Q<VisualElement>("avatar");
            avatarEmpty = root.Q<VisualElement>("avatar-empty");
            levelBadgeInner = root.Q<VisualElement>("level-badge");
            levelLabel = root.Q<Label>("level-label");
            usernameLabel = root.Q<Label>("username");
            settingsGear = root.Q<VisualElement>("settings-gear");
            memberSinceLabel = root.Q<Label>("member-since");
            bellHex = root.Q<VisualElement>("bell-hex");
            bellDot = root.Q<VisualElement>("bell-dot");
            followBtn = root.Q<Button>("follow-btn");
            tabContent = root.Q<VisualElement>("tab-content");

            // Same order as the Tab enum; the underline array below must keep that order too.
            tabButtons = new[]
            {
                root.Q<VisualElement>("tab-profile"),
                root.Q<VisualElement>("tab-achievements"),
                root.Q<VisualElement>("tab-games"),
                root.Q<VisualElement>("tab-people"),
            };
            tabUnderlines = new[]
            {
                root.Q<VisualElement>("tab-profile-underline"),
                root.Q<VisualElement>("tab-achievements-underline"),
                root.Q<VisualElement>("tab-games-underline"),
                root.Q<VisualElement>("tab-people-underline"),
            };
            foreach (var underline in tabUnderlines)
            {
                ProfileAccentUnderline.Apply(underline);
            }
        }

        private void WireButtons()
        {
            var closeBtn = root.Q<VisualElement>("close-btn");
            // BringToFront moves the close button to the end of its parent's children, so it draws
            // above its siblings and gets their clicks.
            closeBtn.BringToFront();
            closeBtn.RegisterCallback<ClickEvent>(_ => ClosePopup());

            avatarEl.RegisterCallback<ClickEvent>(_ =>
            {
                // The mode is checked when the click happens, so other users' avatars never open
                // the picture picker.
                if (!IsOtherUser) OnChangeProfilePictureClicked();
            });
            settingsGear.RegisterCallback<ClickEvent>(_ => SettingsScreen.Show(root));
            bellHex.RegisterCallback<ClickEvent>(_ => NotificationsPanel.Show(root));
            // For own profile the button is hidden, and OnFollowClicked returns early because no
            // relation was loaded.
            followBtn.clicked += () => OnFollowClicked().Forget();

            tabButtons[0].RegisterCallback<ClickEvent>(_ => OpenTab(Tab.Profile));
            tabButtons[1].RegisterCallback<ClickEvent>(_ => OpenTab(Tab.Achievements));
            tabButtons[2].RegisterCallback<ClickEvent>(_ => OpenTab(Tab.Games));
            tabButtons[3].RegisterCallback<ClickEvent>(_ => OpenTab(Tab.People));
        }

        private void ConfigureForMode()
        {
            bool otherUser = IsOtherUser;
            // Follow is shown only for other users; gear and bell only for the own profile.
            followBtn.EnableInClassList("df-hidden", !otherUser);
            settingsGear.EnableInClassList("df-hidden", otherUser);
            bellHex.EnableInClassList("df-hidden", otherUser);
            if (otherUser)
            {
                // Only ever added here. HideProfilePicture also skips removing it for other users,
                // so their empty-avatar placeholder never shows.
                avatarEmpty.AddToClassList("df-hidden");
            }
        }

        private void OpenTab(Tab tab)
        {
            activeTab = tab;
            HighlightTab(tab);
            // Reset before the switch so the People case leaves it null instead of keeping the
            // previous tab's view.
            activeTabView = null;
            tabContent.Clear();

            switch (tab)
            {
                case Tab.Profile:
                    activeTabView = new ProfileTabView(tabContent, viewedPlayerId);
                    break;
                case Tab.Achievements:
                    activeTabView = new AchievementsTabView(tabContent, viewedPlayerId);
                    break;
                case Tab.Games:
                    activeTabView = new GamesTabView(tabContent, viewedPlayerId);
                    break;
                case Tab.People:
                    MountPeoplePlaceholder();
                    break;
            }

            activeTabView?.Refresh();
            // Run again on every switch because Clear removed the elements that had effects
            // registered.
            ButtonFXUtil.RegisterAll(tabContent, null);
        }

        private void HighlightTab(Tab activeTab)
        {
            for (int i = 0; i < tabButtons.Length; i++)
            {
                // Example: opening Games gives index 2; button 2 gets the active class, and
                // underlines 0, 1 and 3 get hidden.
                bool active = i == (int)activeTab;
                tabButtons[i].EnableInClassList("profile-tab--active", active);
                tabUnderlines[i].EnableInClassList("df-hidden", !active);
            }
        }

        private void MountPeoplePlaceholder()
        {
            var label = new Label("Browsing people & profiles is coming soon.");
            label.AddToClassList("profile-people-coming-soon");
            tabContent.Add(label);
        }

        /// <summary>
        /// Ignores the event argument and reads CurrentPlayer again in UpdateHeader.
        /// </summary>
        private void OnPlayerUpdated(Player _)
        {
            UpdateHeader();
            activeTabView?.Refresh();
        }

        private void UpdateHeader()
        {
            var player = Singleton<PlayerManager>.Obj.CurrentPlayer;
            // A null player falls through both properties to "Guest"; with a null displayName,
            // name is used.
            string displayName = player?.displayName ?? player?.name ?? "Guest";
            // With no player the label shows the current month, formatted in the current culture
            // as abbreviated month and four-digit year.
            var createdAt = player?.createdAtUtc ?? DateTime.UtcNow;
            // Keeps the level in 1–100: a missing player gives 1, a stored 0 gives 1, and 250
            // gives 100.
            int level = Mathf.Clamp(player?.dreamLevel ?? 1, 1, 100);

            usernameLabel.text = displayName;
            memberSinceLabel.text = $"Member Since {createdAt:MMM yyyy}";
            levelLabel.text = $"Lvl {level}";
            DreamLevelBadgeView.Apply(levelBadgeInner, level);

            UpdateNotificationDot();
        }

        /// <summary>
        /// Shows or hides the bell dot from the NotificationManager's unseen count.
        /// </summary>
        private void UpdateNotificationDot()
        {
            // Without a NotificationManager the dot keeps its current visibility.
            if (NotificationManager.Obj == null) return;
            bellDot.EnableInClassList("df-hidden",
                NotificationManager.Obj.UnseenCount <= 0);
        }

        // --- Other-user profile ---

        private async UniTaskVoid LoadOtherUserProfile()
        {
            var playerData = await FollowClient.GetPublicProfile(viewedPlayerId);
            // this == null uses Unity's destroyed-object check, so a popup closed during the
            // request is not touched.
            if (playerData == null || this == null) return;

            // Kept for UpdateFollowButton and OnFollowClicked; it may be null if the profile came
            // without relation data.
            currentRelation = playerData.relation;
            int level = Mathf.Clamp(playerData.dreamLevel, 1, 100);
            usernameLabel.text = playerData.displayName;
            levelLabel.text = $"Lvl {level}";
            memberSinceLabel.text = $"Member Since {playerData.createdAtUtc:MMM yyyy}";
            DreamLevelBadgeView.Apply(levelBadgeInner, level);
            UpdateFollowButton();

            LoadOtherUserPicture(playerData.profileImagePath).Forget();
        }

        private async UniTaskVoid LoadOtherUserPicture(string blobPath)
        {
            if (string.IsNullOrEmpty(blobPath))
            {
                HideProfilePicture();
                return;
            }

            // The second tuple item is discarded; only the bytes decide whether the avatar shows.
            var (pngData, _) = await DreamFile.Load(blobPath);
            if (pngData == null || pngData.Length == 0 || this == null)
            {
                HideProfilePicture();
                return;
            }

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image,
            // and true marks it non-readable to free the CPU-side copy.
            var loadedTexture = new Texture2D(2, 2);
            loadedTexture.LoadImage(pngData, true);
            SetProfilePicture(loadedTexture);
        }

        private void UpdateFollowButton()
        {
            // Example: following only gives "✓ Following"; both flags give "✓ Friends"; followedBy
            // alone still gives "+ Follow".
            bool isMutual = currentRelation is { following: true, followedBy: true };
            bool isFriend = currentRelation?.following ?? false;

            followBtn.text = isMutual ? "✓ Friends" : isFriend ? "✓ Following" : "+ Follow";
            // The following style is used for both the Following and Friends states.
            followBtn.EnableInClassList("profile-following-btn", isFriend);
        }

        private async UniTaskVoid OnFollowClicked()
        {
            // Ignores clicks before the public profile has loaded or when it had no relation.
            if (currentRelation == null) return;

            // Disabled during the request so repeated clicks cannot send overlapping follow or
            // unfollow calls.
            followBtn.SetEnabled(false);
            if (currentRelation.following)
            {
                // Only the local following flag changes on success; followedBy is kept, so a
                // mutual pair drops to "+ Follow".
                if (await FollowManager.Obj.Unfollow(viewedPlayerId))
                    currentRelation.following = false;
            }
            else
            {
                // A null result leaves the old relation and the button text unchanged.
                var updated = await FollowManager.Obj.Follow(viewedPlayerId);
                if (updated != null)
                    currentRelation = updated;
            }
            // If the popup was destroyed while awaiting, the button is not touched.
            if (this == null) return;
            followBtn.SetEnabled(true);
            UpdateFollowButton();
        }

        private void Hide()
        {
            UIToolkitModalEntrance.Cancel(root);
            root.AddToClassList("df-hidden");
        }

        private void OnChangeProfilePictureClicked()
        {
            CrossPlatformImagePicker.PickImage(
                (path, sourceTexture) =>
                {
                    // A cancelled or failed pick gives a null path or texture and changes nothing.
                    if (path == null || sourceTexture == null)
                    {
                        return;
                    }

                    ProcessAndSaveProfilePicture(sourceTexture).Forget();
                },
                "Select Profile Picture"
            );
        }

        private async UniTaskVoid ProcessAndSaveProfilePicture(Texture2D sourceTexture)
        {
            // The panel is hidden while the crop UI is open and shown again before the null check,
            // so cancelling the crop still restores it.
            HidePanel();

            const int outputSize = 256;
            var croppedTexture = await CircleCropUI.ShowCropUI(sourceTexture, outputSize);

            ShowPanel();

            if (croppedTexture == null)
            {
                return;
            }

            var userObj = Singleton<PlayerManager>.Obj;
            var playerId = userObj.CurrentPlayer?.playerId;
            // The Unix-seconds suffix gives each upload its own name, for example seconds 12345
            // gives profiles/{playerId}/profile_12345.png.
            var filename = $"profile_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.png";
            var blobPath = $"profiles/{playerId}/{filename}";

            var pngBytes = croppedTexture.EncodeToPNG();
            await DreamFile.SaveDirectlyToBlob(pngBytes, blobPath);

            // The local copy mirrors the blob path under the generation cache root, with '/'
            // swapped for the platform's separator.
            var localPath = System.IO.Path.Combine(
                PathLocations.GenerationCacheRoot,
                blobPath.Replace('/', System.IO.Path.DirectorySeparatorChar));
            PelnoRo.FileUtils.WriteAllBytesWithDirectory(localPath, pngBytes);
            ProfilePictureCache.CleanOldProfileImages(localPath);

            // The backend gets the new blob path first, and only then is the player fetched again,
            // so profileImagePath reflects the upload.
            await BackendUtils.PostAsync<Player>("players/profile-image", blobPath);
            await userObj.FetchPlayerFromBackend();

            // The shared cache is updated so LoadProfilePicture in later popups uses this texture
            // without downloading.
            ProfilePictureCache.Replace(croppedTexture);
            SetProfilePicture(croppedTexture);

            // The source is destroyed only when the crop returned a different texture, so the
            // texture now on display is never freed.
            if (sourceTexture != croppedTexture)
            {
                Destroy(sourceTexture);
            }
        }

        private async UniTask LoadProfilePicture()
        {
            var currentPlayer = Singleton<PlayerManager>.Obj.CurrentPlayer;
            var profileImagePath = currentPlayer?.profileImagePath;

            if (string.IsNullOrEmpty(profileImagePath))
            {
                HideProfilePicture();
                return;
            }

            // Any cached texture is used without comparing it to profileImagePath; the blob is
            // loaded only when the cache is empty.
            if (ProfilePictureCache.Current != null)
            {
                SetProfilePicture(ProfilePictureCache.Current);
                return;
            }

            await ProfilePictureCache.LoadFromBlobAsync(profileImagePath);

            if (ProfilePictureCache.Current != null)
            {
                SetProfilePicture(ProfilePictureCache.Current);
            }
            else
            {
                HideProfilePicture();
            }
        }

        private void SetProfilePicture(Texture2D texture)
        {
            if (texture == null)
            {
                HideProfilePicture();
                return;
            }

            avatarEl.style.backgroundImage = new StyleBackground(texture);
            avatarEmpty.AddToClassList("df-hidden");
        }

        private void HideProfilePicture()
        {
            // default clears the inline style, so the stylesheet's background applies again.
            avatarEl.style.backgroundImage = default;
            if (!IsOtherUser)
            {
                avatarEmpty.RemoveFromClassList("df-hidden");
            }
        }

        /// <summary>
        /// Unlike Hide, these leave the entrance animation alone and are used as a pair around the
        /// crop UI.
        /// </summary>
        private void HidePanel() => root.AddToClassList("df-hidden");
        private void ShowPanel() => root.RemoveFromClassList("df-hidden");
    }
}
