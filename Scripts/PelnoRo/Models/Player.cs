using System.Collections.Generic;

namespace PelnoRo.Models
{
    [System.Serializable]
    public class Player
    {
        /// <summary>
        /// Public fields rather than properties, unlike the property-based DTOs in this namespace.
        /// </summary>
        public string playerId = string.Empty;
        public string email;
        public string displayName;
        public string name;
        /// <summary>
        /// Credits are whole-number ints, while the money fields use decimal USD.
        /// </summary>
        public int availableCredits;
        public int creditsPurchased;
        public int creditsSpent;
        public int gamesCreated;
        public int gamesPlayed;
        public bool isInternal; // Internal team member
        public bool canEditSwitchboard; // Can edit switchboard settings - admin only
        public bool isVip; // VIP subscriber - receives cost discounts
        /// <summary>
        /// This expiry only matters while isVip is true. An active VIP with null here never
        /// expires.
        /// </summary>
        public System.DateTime? vipExpirationUtc; // Null = indefinite (subscription)
        public string vipPurchaseStore; // "steam", "googleplay", "appstore", "stripe"
        public int referralBalance;
        public string profileImagePath;
        public decimal moneySpentOnCredits = 0.0m; // Total dollars spent on credit purchases.
        public decimal totalSpendUsd = 0.0m; // Dollars: sum of all card-charge transactions.
        public decimal totalForgeConversationCost = 0.0m; // Cumulative cost of Forge chat conversations.
        public decimal cappedLlmCostUsd = 0.0m; // Cumulative dollars of LLM cost that was capped.
        /// <summary>
        /// The lists are initialized so that a new Player never holds null collections.
        /// </summary>
        public List<string> likedGameIds = new List<string>();

        public List<DeviceToken> deviceTokens = new List<DeviceToken>();

        // Audit timestamps — set server-side only.
        public System.DateTime createdAtUtc = System.DateTime.UtcNow;        // Account created (first sign-in)
        public System.DateTime? lastLoginUtc;     // Last interactive sign-in
        public System.DateTime updatedAtUtc = System.DateTime.UtcNow;
        public System.DateTime? lastReengagementSentUtc;  // Last time a lapsed-player reengagement email was sent

        public List<string> playedGameIds = new List<string>();

        // DreamScore / DreamLevel engagement ledger. Server-managed; client never writes these directly.
        public int dreamLevel = 1;
        public System.DateTime? lastActiveUtc;
        /// <summary>
        /// Together with pushesSentToday, this forms a daily counter. When the current UTC day
        /// differs from the stored day, the count is stale.
        /// </summary>
        public System.DateTime? pushBudgetDayUtc; // UTC day the push budget counter applies to; null = never pushed.
        public int pushesSentToday;
        public System.DateTime? lastPushUtc;
        public int endingCount;
        public System.DateTime? lastEndingUtc;
        public int uniqueGamesPlayed;
        public int gamesCompleted;
        public List<DreamScoreEntry> recentScoreEntries = new List<DreamScoreEntry>();
        /// <summary>
        /// Set by the server when a level-up adds credits in this same response. Client displays the popup and clears.
        /// </summary>
        public int pendingLevelUpFrom;
        /// <summary>
        /// pendingLevelUpFrom and pendingLevelUpCredits are one-shot values. Zero is taken to mean
        /// no popup is pending.
        /// </summary>
        public int pendingLevelUpCredits;
        public string channelName;
        /// <summary>
        /// A long holds the cumulative score without risk of int overflow.
        /// </summary>
        public long dreamScore;
        /// <summary>
        /// Credit pool grant — set by the server when the player receives a pool grant.
        /// The client displays a popup with the message and then clears the fields (one-shot).
        /// </summary>
        public int poolGrantAmount;
        public System.DateTime? poolGrantedAtUtc;
        public string pendingPoolGrantMessage;
        /// <summary>
        /// The platform of the pool this player was granted from. Null when unknown.
        /// </summary>
        public string poolPlatform;

        /// <summary>
        /// One-shot Gleam grant notice, cleared by the client after display.
        /// </summary>
        public string pendingGleamGrantMessage;

        // Engagement ledger.
        public int likesReceived;
        public int commentsReceived;
        public int uniquePlayersAttracted;
        // Count of this player's mutual follow relationships.
        public int friendCount;
        public System.Collections.Generic.List<AchievementUnlock> unlockedAchievements = new System.Collections.Generic.List<AchievementUnlock>();
        public int followerCount;
        public int followingCount;
        /// <summary>
        /// Unseen count, kept as a separate field so the number does not have to be recomputed from
        /// notification documents.
        /// </summary>
        public int unseenNotificationCount;
    }
}
