using PelnoRo;
using AILib;
using PelnoRo.Models;

namespace LanriNia
{
    public class GenerationRequest
    {
        public string Title;
        public string Prompt;
        public ImageData Image;
        public bool IsCharacter;
        /// <summary>
        /// With no Image, imageToMesh is called with null, and the mesh source must find an asset
        /// without one.
        /// </summary>
        public bool SkipImageGeneration;
        public bool SkipCleaning;
        /// <summary>
        /// Must be non-null. The pipeline writes generationTaskId into it and reads assetPath from
        /// it for cached metadata.
        /// </summary>
        public AssetMetadata Metadata;

        /// <summary>
        /// Cleaning runs only when this is an AIVisualObject. Other visuals are accepted but skip
        /// the cleaner.
        /// </summary>
        public AIVisualBase Visual;
        public string TooltipText;
        /// <summary>
        /// Takes precedence over Visual.RenderedImagePath when locating the image given to the
        /// cleaner.
        /// </summary>
        public string RenderedImagePathOverride;

        /// <summary>
        /// Optional track name under which the pipeline records its timing
        /// sub-tasks. When null, "Character: X" / "Object: X" is used.
        /// </summary>
        public string ParentTrackName;

        /// <summary>
        /// Optional override for the cleaner's description of the object.
        /// </summary>
        public string CleanerDescriptionOverride;

        /// <summary>
        /// How many cleaner-requested regenerations have already happened for
        /// this request. Incremented in <see cref="GenerationPipeline.Generate"/>
        /// on each cleaner-requested regeneration.
        /// </summary>
        public int CleanerRetryAttempts;

        /// <summary>
        /// Reason the cleaner rejected the previous generation. Set by
        /// <see cref="GenerationPipeline.Generate"/> alongside
        /// <see cref="CleanerFailedImagePath"/> when it regenerates after a
        /// cleaner rejection. Null on the first attempt.
        /// </summary>
        public string CleanerFailureReason;

        /// <summary>
        /// Path to the image the cleaner flagged on the previous (rejected)
        /// generation. Set alongside <see cref="CleanerFailureReason"/>; null
        /// on the first attempt.
        /// </summary>
        public string CleanerFailedImagePath;
    }

    /// <summary>Emitted when generation starts.</summary>
    public class GenerationStartedEvent
    {
        public GenerationRequest Request;
    }

    /// <summary>Emitted for progress updates.</summary>
    public class GenerationProgressEvent
    {
        public GenerationRequest Request;
        public float Progress;
        public string Status;
    }

    /// <summary>Emitted when image/mockup is ready.</summary>
    public class GenerationImageReadyEvent
    {
        public GenerationRequest Request;
        public ImageData Image;
    }

    /// <summary>Emitted when mesh is ready for preview.</summary>
    public class GenerationMeshReadyEvent
    {
        public GenerationRequest Request;
        public byte[] MeshBytes;
        public ImageData Image;
        public object GeneratedObj;
    }

}
