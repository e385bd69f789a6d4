/*
 * Pairs a URL string with the asset's metadata. The metadata stays null until assigned.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class GameAssetEntry
    {
        public string sasUrl { get; set; } = string.Empty;
        public AssetMetadata metadata { get; set; }
    }
}
