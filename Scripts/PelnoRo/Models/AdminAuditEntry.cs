using System;

namespace PelnoRo.Models
{
    /// <summary>
    /// Immutable record of an admin change. Strings are used rather than enums so the stored log
    /// stays readable.
    /// </summary>
    public class AdminAuditEntry
    {
        public string id;
        public string adminPlayerId;     // Admin who did it
        public string adminEmail;
        public string action;            // AdminAuditAction
        public string targetPlayerId;    // Player or channel the change was about
        public string targetEmail;
        public string value;             // The new value (referral amount, channel name)
        public string reason;
        public DateTime timestampUtc = DateTime.UtcNow;
    }
}
