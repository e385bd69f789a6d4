/*
 * Holds one verdict on whether a generated mesh is structurally broken. ObjectCleaner.Clean copies
 * isCorrect and problems onto its result, and it asks for regeneration only when isCorrect is
 * false and confidence is at least 75.
 */
using System.ComponentModel;
using AILib;
using PelnoRo;

namespace LanriNia.Internal
{
    public class ErrorDetectionResult
    {
        [Description("Is the 3D mesh structurally sound? True unless there are MAJOR mesh failures like duplicated geometry stacked on itself, severely corrupted/broken mesh, or completely wrong object. Minor differences from concept are fine.")]
        public bool isCorrect { get; set; }

        [Description("If isCorrect is false, describe the specific mesh generation failure (e.g., 'duplicated mesh stacked on itself', 'mesh is completely broken/corrupted').")]
        [AllowEmpty]
        public string? problems { get; set; }

        [Description("Confidence level from 0-100 in this assessment.")]
        public int confidence { get; set; }
    }
}
