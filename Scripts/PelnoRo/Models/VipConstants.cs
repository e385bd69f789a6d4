/*
 * Returns baseCost unchanged for non-VIP players. Otherwise it scales the cost by one minus the
 * discount fraction and rounds to an int.
 */
using System;

namespace PelnoRo.Models
{
    public static class VipConstants
    {
        public static int ApplyDiscount(int baseCost, bool isVip, float discountFraction)
        {
            if (!isVip) return baseCost;
            // Math.Round sends halves to the even number. With a fraction of 0.5, a cost of 5
            // gives 2.5 and rounds to 2, while 7 gives 3.5 and rounds to 4.
            return (int)Math.Round(baseCost * (1.0 - discountFraction));
        }
    }
}
