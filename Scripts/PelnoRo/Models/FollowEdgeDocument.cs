/*
 * Serializable record of one relationship between ownerId and otherId. It holds a follow flag in
 * each direction, a block flag, two timestamps and a cached name of the other player.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class FollowEdgeDocument
    {
        public string id { get; set; } = string.Empty;

        public string ownerId { get; set; } = string.Empty;

        public string otherId { get; set; } = string.Empty;

        public bool following { get; set; }

        public bool followedBy { get; set; }

        public bool blocked { get; set; }

        /// <summary>
        /// Has no initializer, so it holds DateTime.MinValue until assigned. lastSeenActivityUtc
        /// works the same way.
        /// </summary>
        public DateTime createdAtUtc { get; set; }

        public DateTime lastSeenActivityUtc { get; set; }

        /// <summary>
        /// Cached display name of the other player.
        /// </summary>
        public string otherNameSnapshot { get; set; }
    }
}
