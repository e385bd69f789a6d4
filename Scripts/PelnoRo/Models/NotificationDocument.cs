/*
 * Serializable notification for recipientId, with optional actor and game details, a seen flag and
 * push scheduling times.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class NotificationDocument
    {
        public string id { get; set; } = string.Empty;

        public string recipientId { get; set; } = string.Empty;

        /// <summary>See <see cref="NotificationType"/> constants.</summary>
        public string type { get; set; } = string.Empty;

        public string title { get; set; } = string.Empty;

        public string body { get; set; } = string.Empty;

        /// <summary>Aggregation count.</summary>
        public int count { get; set; } = 1;

        public string actorId { get; set; }

        public string actorName { get; set; }

        public string gameId { get; set; }

        public string gameName { get; set; }

        public int actorDreamLevel { get; set; }

        public string detail { get; set; }

        public int points { get; set; }

        /// <summary>
        /// Has no initializer, so it is DateTime.MinValue until assigned. seen starts false.
        /// </summary>
        public DateTime createdUtc { get; set; }

        public bool seen { get; set; }

        /// <summary>
        /// Both push times are nullable and start null, so "not scheduled" and "not yet pushed"
        /// stay distinct from any real time.
        /// </summary>
        public DateTime? pushAfterUtc { get; set; }

        public DateTime? pushedUtc { get; set; }

        /// <summary>Cosmos etag.</summary>
        public string _etag { get; set; }
    }
}
