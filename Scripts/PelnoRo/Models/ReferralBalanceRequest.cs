namespace PelnoRo.Models
{
    /// <summary>
    /// Admin per-player referral balance override request. amount is an absolute value (mode "set") or a
    /// delta (mode "adjust").
    /// </summary>
    public class ReferralBalanceRequest
    {
        /// <summary>
        /// Any mode other than "set" or "adjust" is left to the handler.
        /// </summary>
        public int amount;
        public string mode = "set";
        public string reason;
    }
}
