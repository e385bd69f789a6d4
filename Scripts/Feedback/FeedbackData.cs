/*
 * Plain mutable holder for a player's survey answers, which FeedbackClient copies field by field
 * into its request.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

namespace Feedback
{
    public class FeedbackData
    {
        public int FunRating;
        public bool HadProblems;
        public string ProblemsDescription;
        public string FeatureRequest;
        public string OtherFeedback;
    }
}
