/*
 * Serializable social views: a user entry with follow flags, a relation with follow and block
 * flags, and a public profile that embeds a relation. In both types that have it, isFriend is
 * computed from the two follow flags and has no setter.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class SocialUserDto
    {
        public string playerId { get; set; } = string.Empty;
        public string displayName { get; set; } = string.Empty;
        public int dreamLevel { get; set; } = 1;
        public string profileImagePath { get; set; }
        public bool isFollowing { get; set; }
        public bool isFollowedBy { get; set; }

        /// <summary>
        /// Mutual follow. Derived (not stored).
        /// </summary>
        public bool isFriend => isFollowing && isFollowedBy;

        public DateTime lastSeenActivityUtc { get; set; }
    }

    [Serializable]
    public class FollowRelationDto
    {
        public bool following { get; set; }
        public bool followedBy { get; set; }
        /// <summary>
        /// True only when both flags are set: following true with followedBy false gives false. The
        /// blocked flag plays no part.
        /// </summary>
        public bool isFriend => following && followedBy;
        public bool blocked { get; set; }
    }

    [Serializable]
    public class PublicPlayerProfileDto
    {
        public string playerId { get; set; } = string.Empty;
        public string displayName { get; set; } = string.Empty;
        public int dreamLevel { get; set; } = 1;
        public string profileImagePath { get; set; }
        public int followerCount { get; set; }
        public int followingCount { get; set; }
        public int friendCount { get; set; }
        public int gamesCreated { get; set; }
        public DateTime createdAtUtc { get; set; }
        /// <summary>
        /// Starts as a new relation with every flag false, so it stays non-null unless it is
        /// explicitly set to null.
        /// </summary>
        public FollowRelationDto relation { get; set; } = new FollowRelationDto();
    }
}
