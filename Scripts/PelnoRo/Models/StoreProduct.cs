/*
 * Serializable store catalogue entry: product ids, credit amount, USD price, VIP discount and
 * value percentages, VIP and subscription flags, store item id, VIP duration and a price id.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class StoreProduct
    {
        public string id;
        public string productId;        // "m_Credits50", "credits_1000", etc.
        /// <summary>
        /// Nullable fields here stay null unless set, which keeps "not given" apart from 0.
        /// </summary>
        public int? creditAmount;
        public string description;
        public decimal? priceUsd;
        public int discountPercentageVIP;
        public int fakeValuePercentage;
        public bool isVIP;
        public bool isSubscription;
        public int? steamItemDefId;
        public int? vipDurationDays;
        // Stripe product price ID.
        public string stripePriceId;
    }
}
