/*
 * Serializable score ledger entry tying points and icon data to a group and a game. count starts
 * at 1, and updatedUtc starts at the UTC construction time.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class DreamScoreEntry
    {
        public int category;             // DreamScoreCategory
        public int points;
        public int iconIndex;
        public int iconCount;
        public string groupKey = "";
        public string gameId = "";
        public string gameName = "";
        public int count = 1;
        public string description = "";
        public string iconPath = "";
        public DateTime updatedUtc = DateTime.UtcNow;
    }
}
