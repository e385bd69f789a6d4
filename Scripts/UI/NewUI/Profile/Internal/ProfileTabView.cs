/*
 * Builds the profile tab from a UXML template loaded from Resources and fills it either as a self
 * view, backed by the current player, or as a read-only view of another player whose public
 * profile is fetched over the network. The constructor runs in a fixed order: it clones the
 * template, rearranges it into two columns on desktop, looks up the named elements, then attaches
 * the button handlers. Refresh picks a path by comparing the viewed id with the current player's
 * id. Both paths toggle the df-hidden class on the self-only sections and share PaintLevelRow and
 * SetStat. The VIP card is painted by a ProfileVipCardView bound over the cloned card.
 */
using System;
using System.Globalization;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.NewUI.DreamScoreToast;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{
    /// <summary>
    /// Owns the cloned profile tab tree and fills it from the player data.
    /// </summary>
    public class ProfileTabView : IProfileTabView
    {
        /// <summary>
        /// Resources path, without extension, of the template cloned into the container.
        /// </summary>
        private const string Uxml = "UI/Profile/Tabs/ProfileTab";

        private readonly VisualElement root;
        /// <summary>
        /// Null, empty, or equal to the current player's id means the self view.
        /// </summary>
        private readonly string viewedPlayerId;

        private VisualElement hexEmblem;
        private Label levelTitle;
        private VisualElement xpFill;
        private Label xpCaption;

        private Label stat0Value, stat0Label;
        private Label stat1Value, stat1Label;
        private Label stat2Value, stat2Label;
        private VisualElement stat3Cell;
        private Label stat3Value, stat3Label;

        private VisualElement selfCards;

        private Label creditsValue, referralsValue;
        private Button creditsBtn, referralsBtn;

        private VisualElement vipCard;
        private ProfileVipCardView vipView;

        private VisualElement logoutRow;
        private Button logoutBtn;

        /// <summary>
        /// If the template fails to load, nothing is cloned and every later query returns null; the
        /// paint code null-checks each element, so the tab stays blank instead of throwing.
        /// </summary>
        public ProfileTabView(VisualElement container, string viewedPlayerId)
        {
            this.viewedPlayerId = viewedPlayerId;
            var asset = Resources.Load<VisualTreeAsset>(Uxml);
            if (asset != null) asset.CloneTree(container);
            root = container;
            // The columns are built only here, so a later change of the is-desktop/is-mobile
            // classes does not rearrange the tab.
            if (IsDesktopLayout(container)) BuildDesktopColumns();
            QueryElements();
            WireButtons();
        }

        /// <summary>
        /// Decides the surface by the nearest is-desktop/is-mobile ancestor, falling
        /// back to InputUtils when none is found.
        /// </summary>
        internal static bool IsDesktopLayout(VisualElement el)
        {
            // Walks up from the element itself, and the nearest marker wins: an is-mobile
            // container inside an is-desktop ancestor returns false.
            for (var n = el; n != null; n = n.parent)
            {
                if (n.ClassListContains("is-desktop")) return true;
                if (n.ClassListContains("is-mobile")) return false;
            }
            // Reached only when no element in the chain carries either class.
            return !InputUtils.IsMobileOrSimulator;
        }

        /// <summary>
        /// Desktop only: build a two-column container — level row, stats row and VIP
        /// card on the left, the self cards on the right. Mobile keeps the
        /// single-column composition unchanged.
        /// </summary>
        private void BuildDesktopColumns()
        {
            var tabRoot = root.Q<VisualElement>("profile-tab-root");
            var levelRow = root.Q<VisualElement>("pt-level-row");
            var statsRow = root.Q<VisualElement>("pt-stats-row");
            var selfCardsRef = root.Q<VisualElement>("pt-self-cards");
            var vipCardRef = root.Q<VisualElement>("pt-vip-card");
            // If any of the five elements is missing, the tree is left in its single-column form.
            if (tabRoot == null || levelRow == null || statsRow == null || selfCardsRef == null || vipCardRef == null) return;

            var columns = new VisualElement { name = "pt-columns" };
            columns.AddToClassList("pt-columns");
            var left = new VisualElement { name = "pt-col-left" };
            left.AddToClassList("pt-col-left");
            var right = new VisualElement { name = "pt-col-right" };
            right.AddToClassList("pt-col-right");
            columns.Add(left);
            columns.Add(right);
            // IndexOf is read before levelRow is moved, so the columns take the level row's old
            // position in the tab.
            tabRoot.Insert(tabRoot.IndexOf(levelRow), columns);

            // Add re-parents each element, taking it out of tabRoot and into its column.
            left.Add(levelRow);
            left.Add(statsRow);
            left.Add(vipCardRef);
            right.Add(selfCardsRef);
        }

        private void QueryElements()
        {
            hexEmblem = root.Q<VisualElement>("pt-hex-emblem");
            levelTitle = root.Q<Label>("pt-level-title");
            xpFill = root.Q<VisualElement>("pt-xp-fill");
            xpCaption = root.Q<Label>("pt-xp-caption");

            stat0Value = root.Q<Label>("pt-stat-0-value"); stat0Label = root.Q<Label>("pt-stat-0-label");
            stat1Value = root.Q<Label>("pt-stat-1-value"); stat1Label = root.Q<Label>("pt-stat-1-label");
            stat2Value = root.Q<Label>("pt-stat-2-value"); stat2Label = root.Q<Label>("pt-stat-2-label");
            stat3Cell = root.Q<VisualElement>("pt-stat-3");
            stat3Value = root.Q<Label>("pt-stat-3-value"); stat3Label = root.Q<Label>("pt-stat-3-label");

            selfCards = root.Q<VisualElement>("pt-self-cards");
            creditsValue = root.Q<Label>("pt-credits-value"); creditsBtn = root.Q<Button>("pt-credits-btn");
            referralsValue = root.Q<Label>("pt-referrals-value"); referralsBtn = root.Q<Button>("pt-referrals-btn");

            vipCard = root.Q<VisualElement>("pt-vip-card");
            vipView = new ProfileVipCardView();
            // The card's button goes to OnVipClicked, which chooses management or purchase from
            // the current membership.
            vipView.Bind(vipCard, OnVipClicked);

            logoutRow = root.Q<VisualElement>("pt-logout-row");
            logoutBtn = root.Q<Button>("pt-logout-btn");
        }

        private void WireButtons()
        {
            // Handlers are attached only to buttons the template actually contains.
            if (creditsBtn != null)
                creditsBtn.clicked += () => PurchaseSubscriptionHandler.Show();

            if (referralsBtn != null)
                referralsBtn.clicked += OnSendInviteClicked;

            if (logoutBtn != null)
                logoutBtn.clicked += () => LogoutAsync().Forget();
        }

        public void Refresh()
        {
            // Self-view reads PlayerManager; the other-user view fetches the public profile.
            if (IsOtherUser) RefreshOtherUser().Forget();
            else RefreshSelf();
        }

        /// <summary>
        /// With no manager or no current player the comparison is against null, so any non-empty id
        /// counts as another user.
        /// </summary>
        private bool IsOtherUser =>
            !string.IsNullOrEmpty(viewedPlayerId)
            && viewedPlayerId != Singleton<PlayerManager>.Obj?.CurrentPlayer?.playerId;

        /// <summary>
        /// A missing manager or player counts as not VIP.
        /// </summary>
        private static bool IsVipMember =>
            Singleton<PlayerManager>.Obj?.CurrentPlayer?.isVip == true;

        private void RefreshSelf()
        {
            // Undoes the hiding done by RefreshOtherUser, because IsOtherUser depends on the
            // current player and can change between refreshes.
            selfCards?.RemoveFromClassList("df-hidden");
            vipCard?.RemoveFromClassList("df-hidden");
            logoutRow?.RemoveFromClassList("df-hidden");
            stat3Cell?.RemoveFromClassList("df-hidden");

            var player = Singleton<PlayerManager>.Obj?.CurrentPlayer;
            // Clamps to 1..100, so 0 becomes 1 and 150 becomes 100; a missing player gives level
            // 1.
            int level = Mathf.Clamp(player?.dreamLevel ?? 1, 1, 100);

            PaintLevelRow(level, player?.dreamScore ?? 0);
            PaintSelfLabels();
            SetStat(stat0Value, stat0Label, (player?.dreamScore ?? 0).ToString("N0", CultureInfo.InvariantCulture), "DREAM SCORE");
            // The second stat and the referrals card both show referralBalance.
            SetStat(stat1Value, stat1Label, (player?.referralBalance ?? 0).ToString("N0", CultureInfo.InvariantCulture), "REFERRALS");
            SetStat(stat2Value, stat2Label, (player?.gamesCreated ?? 0).ToString("N0", CultureInfo.InvariantCulture), "GAMES CREATED");
            SetStat(stat3Value, stat3Label, (player?.gamesPlayed ?? 0).ToString("N0", CultureInfo.InvariantCulture), "GAMES PLAYED");

            int credits = player?.availableCredits ?? 0;
            int referrals = player?.referralBalance ?? 0;
            // "N0" with the invariant culture groups thousands with commas: 12345 becomes "12,345
            // Credits".
            if (creditsValue != null) creditsValue.text = $"{credits.ToString("N0", CultureInfo.InvariantCulture)} Credits";
            if (referralsValue != null) referralsValue.text = $"{referrals.ToString("N0", CultureInfo.InvariantCulture)} Referrals";
            creditsBtn?.RemoveFromClassList("pt-mini-btn--dim");
            // The referral button is disabled and dimmed when the balance is zero or negative.
            bool canReferFriend = referrals > 0;
            if (referralsBtn != null)
            {
                referralsBtn.SetEnabled(canReferFriend);
                referralsBtn.EnableInClassList("pt-mini-btn--dim", !canReferFriend);
            }

            vipView?.Refresh();
        }

        private void PaintLevelRow(int level, long dreamScore)
        {
            if (hexEmblem != null) DreamLevelBadgeView.Apply(hexEmblem, level);
            if (levelTitle != null) levelTitle.text = (DreamLevelConfig.TitleForLevel(level) ?? "").ToUpperInvariant();

            // At the level cap the bar is full and LevelBand is not called.
            if (level >= 100)
            {
                if (xpFill != null) xpFill.style.width = new StyleLength(Length.Percent(100));
                if (xpCaption != null) xpCaption.text = "Max Level";
                return;
            }

            // For within 250 and range 1000, the fraction is 0.25, the bar is 25% wide and the
            // caption reads "250 / 1,000". A range of zero or less gives an empty bar instead of a
            // division by zero.
            var (within, range) = DreamLevelConfig.LevelBand(dreamScore, level);
            float fraction = range > 0 ? Mathf.Clamp01((float)within / range) : 0f;
            if (xpFill != null) xpFill.style.width = new StyleLength(Length.Percent(fraction * 100f));
            if (xpCaption != null)
                xpCaption.text = $"{within.ToString("N0", CultureInfo.InvariantCulture)} / {range.ToString("N0", CultureInfo.InvariantCulture)}";
        }

        private void PaintSelfLabels()
        {
            if (stat0Label != null) stat0Label.text = "DREAM SCORE";
            if (stat1Label != null) stat1Label.text = "REFERRALS";
            if (stat2Label != null) stat2Label.text = "GAMES CREATED";
            if (stat3Label != null) stat3Label.text = "GAMES PLAYED";
        }

        private async UniTaskVoid RefreshOtherUser()
        {
            // The self-only sections are hidden before the await, so self data is not shown while
            // the fetch runs.
            selfCards?.AddToClassList("df-hidden");
            vipCard?.AddToClassList("df-hidden");
            logoutRow?.AddToClassList("df-hidden");
            stat3Cell?.AddToClassList("df-hidden");

            var publicProfile = await FollowClient.GetPublicProfile(viewedPlayerId);
            // Stops when the fetch returns null, or when the tab left its panel during the await,
            // so detached elements are not painted.
            if (publicProfile == null || root.panel == null) return;

            int level = Mathf.Clamp(publicProfile.dreamLevel, 1, 100);
            // A score of 0 is passed, so the bar comes from LevelBand with no progress; level 100
            // still shows Max Level.
            PaintLevelRow(level, 0);
            // Only three stats are set because the fourth cell is hidden in this view.
            SetStat(stat0Value, stat0Label, publicProfile.followerCount.ToString("N0", CultureInfo.InvariantCulture), "FOLLOWERS");
            SetStat(stat1Value, stat1Label, publicProfile.followingCount.ToString("N0", CultureInfo.InvariantCulture), "FOLLOWING");
            SetStat(stat2Value, stat2Label, publicProfile.friendCount.ToString("N0", CultureInfo.InvariantCulture), "FRIENDS");
        }

        private static void SetStat(Label valueLabel, Label captionLabel, string value, string caption)
        {
            if (valueLabel != null) valueLabel.text = value;
            if (captionLabel != null) captionLabel.text = caption;
        }

        private void OnSendInviteClicked()
        {
            // When the tab is not in a panel, null is passed as the target tree.
            ReferralScreen.Show(root.panel?.visualTree);
        }

        private void OnVipClicked()
        {
            // Non-members get the purchase flow, with Refresh as its callback so the tab repaints
            // afterwards.
            if (IsVipMember)
                PurchaseSubscriptionHandler.ShowVipManagement();
            else
                PurchaseSubscriptionHandler.ShowVip(() => Refresh());
        }

        private async UniTaskVoid LogoutAsync()
        {
            // Closes the profile popup and the escape menu first, finding them even while
            // inactive.
            var profileUI = UnityEngine.Object.FindAnyObjectByType<ProfilePanelUI>(FindObjectsInactive.Include);
            profileUI?.ClosePopup();
            var escapeMenu = UnityEngine.Object.FindAnyObjectByType<EscapeMenuUI>(FindObjectsInactive.Include);
            if (escapeMenu != null) escapeMenu.Toggle(false);

            // Sign-out starts only after unregistration completes, and the landing screen appears
            // after both.
            await PushNotificationService.UnregisterFromBackend();
            await Singleton<BackendAuthProvider>.Obj.SignOutAsync();
            LandingUI.Show();
        }
    }
}
