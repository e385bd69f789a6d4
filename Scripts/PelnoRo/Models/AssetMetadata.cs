/*
 * Serializable description of one asset: its location, categories, generation source and model,
 * size bounds, and validation and rating state. assetPath and mimeType start empty, gamesUsedIn
 * starts at 1, and the other strings start null.
 */
using System;
using System.Collections.Generic;

namespace PelnoRo.Models
{
    [Serializable]
    public class AssetMetadata
    {
        public string assetPath { get; set; } = string.Empty;
        public string assetName { get; set; }
        public string category { get; set; }
        public string assetType { get; set; }
        public string mediaCategory { get; set; }
        public string characterType { get; set; }
        public bool fromReferenceImage { get; set; }
        public string assetDescription { get; set; }
        public string genre { get; set; }
        public string prompt { get; set; }
        public IEnumerable<string> keywords { get; set; }
        public string mimeType { get; set; } = string.Empty;
        public string quality { get; set; }
        /// <summary>
        /// Null until assigned, which keeps "no duration" apart from a duration of 0.
        /// </summary>
        public double? duration { get; set; }
        public int gamesUsedIn { get; set; } = 1;
        public string imagePath { get; set; }
        public string modelProvider { get; set; }
        public string modelVersion { get; set; }
        public string generationTaskId { get; set; }
        /// <summary>
        /// Both indices default to 0, which is the same value as an explicit first index.
        /// </summary>
        public int indexOfFront { get; set; }
        public int indexOfWallMountingSide { get; set; }
        public Vector3Data minimumSize { get; set; }
        public Vector3Data maximumSize { get; set; }
        public bool generationIsCorrect { get; set; }
        public string generationProblems { get; set; }
        public bool generationIsValidated { get; set; }
        public bool verified { get; set; }
        /// <summary>
        /// Null until a rating is set, so an unrated asset differs from one rated 0.
        /// </summary>
        public int? qualityRating { get; set; }
    }
}
