/*
 * Finds the first open step, in OpenSteps order, whose pick-up or examine verb targets the named
 * object; returns null when none matches.
 */
using System;
using System.Linq;
using AILib;

namespace Gameplay.Steps.Internal
{
    /// <summary>Finds the open step a pick-up or examine of an object would complete.</summary>
    public static class ExaminePickUpOpenStepRouting
    {
        public static AIStep FindOpenPickUpStep(string targetName) =>
            GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb is PickUpVerb v && Same((string)v.Target, targetName));

        public static AIStep FindOpenExamineStep(string targetName) =>
            GameplayStepsManager.OpenSteps.FirstOrDefault(s => s.Verb is ExamineVerb v && Same((string)v.Target, targetName));

        /// <summary>
        /// Names match ignoring surrounding spaces and case, so " Lamp " matches "lamp"; a null on
        /// either side never matches.
        /// </summary>
        private static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
