/*
 * Carries the inputs for one game generation: the prompt, quality tier, player and game
 * identifiers, and paths to inspiration images and voice samples.
 */
using AILib;

namespace LanriNia
{
    public class GameGenerationRequest
    {
        public GamePrompt Prompt { get; set; }
        public string QualityTier { get; set; }

        public string PlayerId { get; set; }
        public string PlayerName { get; set; }

        public string GameId { get; set; }

        public string[] InspirationImagePaths { get; set; }
        public string[] VoiceSamplePaths { get; set; }
    }
}
