/*
 * Turns a game ID and the player's FeedbackData into a serializable request, posts it to the
 * "feedback" backend endpoint through BackendUtils.PostWithResultAsync, logs the outcome and
 * returns the helper's success flag. SubmitFeedbackRequest and SubmitFeedbackResponse are the
 * plain shapes of the request and reply.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Feedback
{
    public static class FeedbackClient
    {
        /// <summary>
        /// Submits feedback to the server
        /// </summary>
        /// <param name="gameId">The ID of the game the feedback is for</param>
        /// <param name="data">The feedback data containing user responses</param>
        /// <returns>True if feedback was submitted successfully, false otherwise</returns>
        public static async UniTask<bool> SubmitFeedbackAsync(string gameId, FeedbackData data)
        {
            // Copies each answer field by field into the request, so data must be non-null or this
            // line throws a NullReferenceException.
            var request = new SubmitFeedbackRequest
            {
                gameId = gameId,
                funRating = data.FunRating,
                hadProblems = data.HadProblems,
                problemsDescription = data.ProblemsDescription,
                featureRequest = data.FeatureRequest,
                otherFeedback = data.OtherFeedback
            };

            // Only the helper's own success flag is used; the parsed SubmitFeedbackResponse in the
            // second tuple element is discarded.
            var (success, _) = await BackendUtils.PostWithResultAsync<SubmitFeedbackResponse>("feedback", request);

            if (success)
            {
                Debug.Log($"[FeedbackClient] Feedback submitted successfully for game {gameId}");
            }
            else
            {
                Debug.LogError($"[FeedbackClient] Failed to submit feedback for game {gameId}");
            }

            return success;
        }
    }

    [Serializable]
    public class SubmitFeedbackRequest
    {
        public string gameId;
        public int funRating;
        public bool hadProblems;
        public string problemsDescription;
        public string featureRequest;
        public string otherFeedback;
    }

    [Serializable]
    public class SubmitFeedbackResponse
    {
        public bool success;
    }
}
