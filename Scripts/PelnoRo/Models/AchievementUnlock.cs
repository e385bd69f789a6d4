using System;

namespace PelnoRo.Models
{
    /// <summary>One achievement the player has unlocked, and when.</summary>
    [Serializable]
    public class AchievementUnlock
    {
        public string id;
        public DateTime unlockedUtc;
    }
}
