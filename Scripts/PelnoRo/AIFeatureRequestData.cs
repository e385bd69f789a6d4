/*
 * Holds the fields of a feature request: game, category, title, description, justification and
 * story context.
 */
namespace PelnoRo
{
    public class AIFeatureRequestData
    {
        public string GameId;
        public string Category;
        public string Title;
        public string Description;
        public string Justification;
        public string StoryContext;
    }
}
