using System.ComponentModel;
using UnityEngine;

namespace LanriNia.Internal
{
    /// <summary>
    /// Structured result for single-image direction marker orientation.
    /// </summary>
    public class MarkerOrientationResult
    {
        /// <summary>
        /// The Description text is given to the model as the meaning of this field, so rewording it
        /// changes the answers; the value is 1-based, 1 to 4.
        /// </summary>
        [System.ComponentModel.Description("Which numbered direction marker (1-4) faces the same way as the front of the object shown in the reference image.")]
        public int indexOfFront { get; set; }
        /// <summary>
        /// The range is asked of the model, not enforced here.
        /// </summary>
        [System.ComponentModel.Description("Confidence from 0-100.")]
        public int confidence { get; set; }
        [System.ComponentModel.Description("Brief reason for the choice.")]
        public string reason { get; set; }
    }

    /// <summary>
    /// Structured result for composite image orientation.
    /// </summary>
    public class CompositeOrientationResult
    {
        /// <summary>
        /// The column number is 1-based and matches the order in which the four rotations were
        /// placed side by side.
        /// </summary>
        [System.ComponentModel.Description("Which column (1-4) shows the front view of the object. Columns correspond to 4 horizontal rotation angles.")]
        public int indexOfFront { get; set; }
        [System.ComponentModel.Description("Confidence from 0-100.")]
        public int confidence { get; set; }
        [System.ComponentModel.Description("Brief reason for the choice.")]
        public string reason { get; set; }
    }

    /// <summary>
    /// A captured result of a pipeline step for diagnostic purposes.
    /// </summary>
    public class DiagnosticStep
    {
        /// <summary>
        /// Label, Prompt and Response are plain records for diagnosis; nothing here checks them.
        /// </summary>
        public string Label;
        public string Prompt;
        /// <summary>Images belonging to the step. May be null for text-only steps.</summary>
        public Texture2D[] Images;
        /// <summary>Captions for each image.</summary>
        public string[] ImageCaptions;
        public string Response;
        /// <summary>
        /// Milliseconds taken by the step.
        /// </summary>
        public float ElapsedMs;
    }
}
