using System;
using Cysharp.Threading.Tasks;
using PelnoRo.Models;
using UI.Internal.RecentGames;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Notifications
{
    /// <summary>
    /// Renders one notification row: a round actor-avatar slot on the left
    /// (when there is an actor); the actor's name (link-blue) with "& N
    /// others" for grouped ones and the grey relative timestamp; below it the
    /// type-specific wording, the game name (a link when it has a gameId) and
    /// a points mark; and a game cover on the right when a gameId is attached.
    /// The whole row opens the game when there is one.
    /// </summary>
    public static class NotificationRow
    {
        private static readonly Color TextMain   = new(0.9019608f, 0.9019608f, 0.98039216f);
        private static readonly Color TextDim    = new(0.74509805f, 0.74509805f, 0.8627451f);
        /// <summary>
        /// LinkColor and PointsColor hold the same value but are kept as separate fields so either
        /// can change on its own.
        /// </summary>
        private static readonly Color LinkColor  = new(0.23921569f, 0.5372549f, 0.90588236f);
        private static readonly Color PointsColor = new(0.23921569f, 0.5372549f, 0.90588236f);
        private static readonly Color TimeColor  = new(0.5882353f, 0.5882353f, 0.7058824f);
        private static readonly Color SlotBg     = new(1f, 1f, 1f, 0.06f);

        /// <summary>
        /// Current layout scale, set by <see cref="Build"/> for its build pass.
        /// </summary>
        private static float rowScale = 1f;

        /// <summary>
        /// Full notification row: avatar, text block (actor line over the
        /// wording line, plus an optional detail line) and a trailing 74×54
        /// game cover that owns its own click.
        /// </summary>
        /// <param name="scale">Layout scale (1 = design size); every size in
        /// the row multiplies through it.</param>
        public static VisualElement Build(NotificationDocument n, Action dismiss, float scale = 1f)
        {
            // Must be set before any helper runs, because each of them sizes through rowScale.
            rowScale = scale;
            var row = new VisualElement();
            row.AddToClassList("df-fx");
            row.style.flexDirection = FlexDirection.Row;
            // Center the avatar/cover with the text block vertically.
            row.style.alignItems = Align.Center;
            // Let the text block shrink and wrap instead of widening the row.
            row.style.minWidth = 0;
            row.style.paddingTop = row.style.paddingBottom = 6f * rowScale;
            row.style.paddingLeft = row.style.paddingRight = 10f * rowScale;

            if (!string.IsNullOrEmpty(n.actorId))
                row.Add(BuildAvatar(n));

            var col = new VisualElement();
            col.style.flexGrow = 1;
            col.style.flexShrink = 1;
            col.style.minWidth = 0;
            // No avatar → nothing to separate from: reclaim the 9px gap.
            col.style.marginLeft = string.IsNullOrEmpty(n.actorId)
                ? 0f
                : 9f * rowScale;
            col.style.marginRight = 8f * rowScale;
            col.Add(BuildLine(n, dismiss));
            if (!string.IsNullOrEmpty(n.detail))
                col.Add(BuildDetail(n.detail));

            row.Add(col);

            if (!string.IsNullOrEmpty(n.gameId))
                row.Add(BuildCover(n, dismiss));

            // A row with no gameId gets no click handler, so tapping it does nothing.
            if (!string.IsNullOrEmpty(n.gameId))
                row.RegisterCallback<ClickEvent>(_ =>
                {
                    // The panel is dismissed before navigation starts, so the game view opens over
                    // the menu rather than behind the panel.
                    dismiss?.Invoke();
                    GameViewUI.OpenByIdAsync(n.gameId).Forget();
                });

            return row;
        }

        /// <summary>
        /// The notifier's round avatar slot, filled by the shared
        /// ProfileImageLoader.
        /// </summary>
        private static VisualElement BuildAvatar(NotificationDocument n)
        {
            var slot = new VisualElement { name = "notif-avatar" };
            // A radius of half the 44px side makes the slot a circle at any scale.
            slot.style.width = slot.style.height = 44f * rowScale;
            slot.style.flexShrink = 0;
            slot.style.alignSelf = Align.Center;
            slot.style.backgroundColor = SlotBg;
            slot.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            SetBorderRadius(slot, 22f * rowScale);
            ProfileImageLoader.Load(slot, n.actorId).Forget();
            return slot;
        }

        /// <summary>
        /// Text block: without an actor just the bold title; otherwise the
        /// actor run (name, "& N others", time) over the wording run (verb,
        /// game name, points).
        /// </summary>
        private static VisualElement BuildLine(NotificationDocument n, Action dismiss)
        {
            var line = new VisualElement();
            line.style.flexDirection = FlexDirection.Column;
            line.style.minWidth = 0;

            // Without an actor name the title is the only text shown. Type, game, points and time
            // are dropped, even if an actorId produced an avatar.
            if (string.IsNullOrEmpty(n.actorName))
            {
                line.Add(Span(n.title, TextMain, bold: true));
                return line;
            }

            var actorRun = InlineRow();
            actorRun.Add(Span(n.actorName, LinkColor, bold: true));
            // count is the group size including the named actor: 2 gives "& 1 other", 5 gives "& 4
            // others".
            if (n.count > 1)
            {
                int others = n.count - 1;
                actorRun.Add(Span($" & {others} {(others == 1 ? "other" : "others")}", TextMain, bold: true));
            }
            actorRun.Add(Span(" · ", TimeColor));
            actorRun.Add(Span(RelativeTime(n.createdUtc), TimeColor));
            line.Add(actorRun);

            var wording = InlineRow();
            wording.style.marginTop = 1f * rowScale;
            wording.Add(Span(Verb(n.type), TextDim));
            if (!string.IsNullOrEmpty(n.gameName))
            {
                wording.Add(Span(" ", TextDim));
                if (!string.IsNullOrEmpty(n.gameId))
                    wording.Add(Link(n.gameName, () =>
                    {
                        dismiss?.Invoke();
                        GameViewUI.OpenByIdAsync(n.gameId).Forget();
                    }));
                else
                    wording.Add(Span(n.gameName, TextMain, bold: true));
            }

            // Zero or negative points show no icon and no "+N".
            if (n.points > 0)
            {
                wording.Add(Span(" ", TextDim));
                var icon = new VisualElement();
                icon.AddToClassList("notif-points-icon");
                icon.style.width = icon.style.height = 26f * rowScale;
                icon.style.marginRight = 1f * rowScale;
                wording.Add(icon);
                wording.Add(Span($"+{n.points}", PointsColor, bold: true));
            }

            line.Add(wording);
            return line;
        }

        /// <summary>
        /// The noteworthy detail (e.g. a comment), shown as a dim italic quoted
        /// line.
        /// </summary>
        private static Label BuildDetail(string text)
        {
            var l = new Label("“" + text + "”");
            l.style.color = TextDim;
            l.style.fontSize = 12f * rowScale;
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.marginTop = 2f * rowScale;
            l.style.unityFontStyleAndWeight = FontStyle.Italic;
            return l;
        }

        /// <summary>
        /// Unknown or null types fall back to a generic phrase rather than throwing.
        /// </summary>
        private static string Verb(string type) => type switch
        {
            "GameLiked"                 => "liked",
            "GameCommented"             => "commented on",
            "GamePlayed"                => "played",
            "NewFollower"               => "started following you",
            "NowFriends"                => "is now your friend",
            "FollowedPublished"         => "published",
            "FriendReachedEnding"       => "reached an ending in",
            "FriendLikedGame"           => "liked",
            "FriendUnlockedAchievement" => "unlocked",
            "FriendLeveledUp"           => "leveled up",
            _                           => "sent you a notification",
        };

        private static Label Span(string text, Color color, bool bold = false)
        {
            var l = new Label(text);
            l.style.color = color;
            l.style.fontSize = 13f * rowScale;
            l.style.whiteSpace = WhiteSpace.Normal; // wrap
            l.style.flexShrink = 1;                 // let wrapping labels shrink with their column
            l.style.minWidth = 0;
            if (bold) l.style.unityFontStyleAndWeight = FontStyle.Bold;
            return l;
        }

        /// <summary>Tappable blue link span — consumes the click so the whole row
        /// doesn't also navigate.</summary>
        private static Label Link(string text, Action onClick)
        {
            var l = Span(text, LinkColor, bold: true);
            // Stopping propagation keeps the row's own click handler from opening the game a
            // second time.
            l.RegisterCallback<ClickEvent>(evt => { evt.StopPropagation(); onClick(); });
            return l;
        }

        /// <summary>Wrapping row for the body — children flow inline, and the
        /// spaces in the spans supply the gaps.</summary>
        private static VisualElement InlineRow()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexWrap = Wrap.Wrap,
                    alignItems = Align.Center,
                    minWidth = 0
                }
            };
        }

        private static VisualElement BuildCover(NotificationDocument n, Action dismiss)
        {
            var cover = new VisualElement
            {
                name = "notif-cover",
                style =
                {
                    width = 74f * rowScale,
                    height = 54f * rowScale,
                    flexShrink = 0,
                    alignSelf = Align.Center,
                    backgroundColor = SlotBg,
                    backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain)),
                }
            };
            SetBorderRadius(cover, 9f * rowScale);
            GameCoverLoader.LoadCoverAsBackgroundAsync(cover, n.gameId).Forget();
            cover.RegisterCallback<ClickEvent>(evt =>
            {
                // Same as Link: the row's handler would otherwise also fire and open the game
                // twice.
                evt.StopPropagation();
                dismiss?.Invoke();
                GameViewUI.OpenByIdAsync(n.gameId).Forget();
            });
            return cover;
        }

        /// <summary>Human-readable relative time, e.g. "2h ago".</summary>
        public static string RelativeTime(DateTime utc)
        {
            // Assumes createdUtc really is UTC. A future timestamp gives a negative span and shows
            // "just now".
            var ago = DateTime.UtcNow - utc;
            if (ago.TotalMinutes < 1) return "just now";
            // Truncates, so 59.9 minutes shows "59m ago", and anything from one to under two hours
            // shows "1h ago".
            if (ago.TotalMinutes < 60) return $"{(int)ago.TotalMinutes}m ago";
            if (ago.TotalHours < 24) return $"{(int)ago.TotalHours}h ago";
            if (ago.TotalDays < 7) return $"{(int)ago.TotalDays}d ago";
            // Seven days or more show a local date in the current culture's month format, with no
            // year.
            return utc.ToLocalTime().ToString("MMM d");
        }

        private static void SetBorderRadius(VisualElement el, float r)
            => el.style.borderTopLeftRadius = el.style.borderTopRightRadius
                = el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = r;
    }
}
