/*
 * Serializable product entry: an id (default empty), an integer price and a description.
 */
using System;

namespace PelnoRo.Models
{
    [System.Serializable]
    public class PelnoroProduct
    {
        public string id { get; set; } = string.Empty;
        public int price { get; set; }
        public string description { get; set; }
    }
}
