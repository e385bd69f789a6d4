using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using PelnoRo;

namespace Backend
{
    /// <summary>
    /// Sends the AI's requests for game features it lacked (from the companion or gameplay) to the
    /// server, and lists the recent ones for developers.
    /// </summary>
    public static class AIFeatureRequestClient
    {
        public class FeatureRequestDto
        {
            public string gameId, category, title, description, justification, storyContext;
            public DateTime createdAt;
        }

        /// <summary>Sends in the background; failures are only logged.</summary>
        public static void QueueFeatureRequest(AIFeatureRequestData request) => SubmitFeatureRequestAsync(request).Forget();

        public static async Task<bool> SubmitFeatureRequestAsync(AIFeatureRequestData request)
        {
            if (request == null) return false;
            var (ok, _) = await BackendUtils.PostWithResultAsync<object>("feature-requests", new
            {
                gameId = request.GameId, category = request.Category, title = request.Title, description = request.Description,
                justification = request.Justification, storyContext = request.StoryContext,
            });
            return ok;
        }

        public static async Task<List<FeatureRequestDto>> GetRecentRequestsAsync() =>
            await BackendUtils.GetAsync<List<FeatureRequestDto>>("feature-requests/recent") ?? new List<FeatureRequestDto>();
    }
}
