/*
 * Serializable upload request for a game definition. definition is typed object and starts as a
 * new object, so it accepts any shape and is non-null by default.
 */
using System;

namespace PelnoRo.Models
{
    [Serializable]
    public class UploadGameDefinitionRequest
    {
        public string gameId { get; set; } = string.Empty;
        public string name { get; set; } = string.Empty;
        public object definition { get; set; } = new object();
        public string description { get; set; }
        public string coverImagePath { get; set; }
        public string creatingUserId { get; set; } = string.Empty;
        public string qualityTier { get; set; }
    }
}
