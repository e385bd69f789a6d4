using System.Threading.Tasks;
using PelnoRo.Models;

namespace Backend
{
    /// <summary>
    /// Endings the player has reached: recording one, and the per-game summary for the profile.
    /// </summary>
    public static class PlayerEndingsClient
    {
        public static Task<PlayerEndingsSummaryDto> GetSummary() =>
            BackendUtils.GetAsync<PlayerEndingsSummaryDto>("endings/summary");

        /// <summary>
        /// Records that the player reached ending <paramref name="endingIndex"/> of the game. The game id
        /// travels in the query, as the request body has no field for it.
        /// </summary>
        public static async Task<RecordEndingResponseDto> RecordEnding(string gameId, int endingIndex, string endingTitle,
            int endingCount, string gameTitle, int dreamScoreBonus = 0)
        {
            var request = new RecordEndingRequest
            {
                endingIndex = endingIndex,
                endingCount = endingCount,
                endingTitle = endingTitle ?? string.Empty,
                gameTitle = gameTitle ?? string.Empty,
                dreamScoreBonus = dreamScoreBonus,
            };
            var (success, response) = await BackendUtils.PostWithResultAsync<RecordEndingResponseDto>(
                $"endings/record?gameId={BackendNetworkUtils.Escape(gameId)}", request);
            if (!success)
                throw new System.InvalidOperationException($"Recording ending {endingIndex} of {gameId} failed");
            return response;
        }
    }
}
