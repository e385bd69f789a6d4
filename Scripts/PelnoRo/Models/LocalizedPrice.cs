/*
 * Price of one product: decimal amount, currency code, preformatted text and a numeric store item
 * definition id.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class LocalizedPrice
    {
        public string productId;
        public int steamItemDefId;
        public decimal price;
        public string currencyCode;
        public string formatted;
    }
}
