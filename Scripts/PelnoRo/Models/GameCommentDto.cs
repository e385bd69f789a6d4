/*
 * Serializable comment view: comment and player ids, author name, dream level (default 1), text,
 * and a creation time that is DateTime.MinValue until set.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class GameCommentDto
    {
        public string commentId { get; set; } = string.Empty;
        public string playerId { get; set; } = string.Empty;
        public string playerName { get; set; } = string.Empty;
        public int playerDreamLevel { get; set; } = 1;
        public string text { get; set; } = string.Empty;
        public DateTime createdAt { get; set; }
    }
}
