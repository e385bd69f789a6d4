/*
 * Holds dream-score changes for a toast: per-entry deltas that convert to DreamScoreEntry records,
 * the level progress before and after, and reason text. The reason text is built by category, with
 * an optional game name and count.
 */
using System.Collections.Generic;
using PelnoRo.Models;
using UnityEngine;

namespace UI.NewUI.DreamScoreToast.Internal
{
    public class DreamScoreEntryDelta
    {
        public PointCategory Category;
        public string GameId;
        public string GameName;
        public int PointsDelta;
        public int CountDelta;

        public string Description;
        public string GroupKey;
        public string IconPath;
        public int IconCount;
        public int IconIndex;

        public DreamScoreEntry ToEntry()
        {
            // Null strings become empty, except GroupKey, which is copied as is; a count of zero
            // or less is stored as 1.
            return new DreamScoreEntry
            {
                category = (int)Category,
                groupKey = GroupKey,
                gameId = GameId ?? string.Empty,
                gameName = GameName ?? string.Empty,
                description = Description ?? string.Empty,
                points = PointsDelta,
                count = CountDelta > 0 ? CountDelta : 1,
                iconPath = IconPath ?? string.Empty,
                iconCount = IconCount,
                iconIndex = IconIndex,
            };
        }
    }

    public class DreamScoreToastDisplayData
    {
        public IReadOnlyList<DreamScoreEntryDelta> Deltas;

        public int FromLevel;
        public long FromInto;
        public int FromBand;
        public int ToLevel;
        public long ToInto;
        public int ToBand;

        public Player PendingPlayer;

        /// <summary>
        /// Strictly greater, so an unchanged or lower level does not count as crossed.
        /// </summary>
        public bool CrossedLevel => ToLevel > FromLevel;
        /// <summary>
        /// Needs both a pending player and a positive pendingLevelUpFrom; zero or a negative value
        /// yields false.
        /// </summary>
        public bool HasPendingLevelUp => PendingPlayer != null && PendingPlayer.pendingLevelUpFrom > 0;
    }

    public static class DreamScoreToastReason
    {
        public static string Describe(PointCategory category, string gameName, int countDelta, string fallbackDescription)
        {
            // The game name is wrapped in double quotes, or left null when empty so each case
            // picks its unnamed wording.
            var named = string.IsNullOrEmpty(gameName) ? null : "\"" + gameName + "\"";
            switch (category)
            {
                case PointCategory.Completed:
                    return named != null ? "Reached ending in " + named : "Reached ending";
                case PointCategory.Created:
                    return named != null ? "Created " + named : "Created game";
                case PointCategory.Liked:
                    return FormatSocial("Liked", "New likes on", countDelta, named);
                case PointCategory.Commented:
                    return FormatSocial("New comment on", "New comments on", countDelta, named);
                case PointCategory.Played:
                    return FormatSocial("New player tried", "New players tried", countDelta, named);
                default:
                    // Categories without a case use the caller's description, or a generic line
                    // when that description is empty.
                    return string.IsNullOrEmpty(fallbackDescription) ? "Dream Score earned" : fallbackDescription;
            }
        }

        private static string FormatSocial(string singular, string plural, int countDelta, string quoted)
        {
            // The plural and the count appear only above 1. For example, Liked with a count of 3
            // and game Foo gives 'New likes on "Foo" ×3', and without a name 'New likes on (×3)'.
            // With a count of 1 it gives 'Liked "Foo"'.
            var head = countDelta > 1 ? plural : singular;
            if (quoted == null) return countDelta > 1 ? head + " (×" + countDelta + ")" : head;
            return countDelta > 1 ? head + " " + quoted + " ×" + countDelta : head + " " + quoted;
        }
    }
}
