using System.Collections.Generic;

namespace Splats
{
    public class SplatMultiImageInput
    {
        public string FilePath;
        public string Url;
        /// <summary>
        /// Optional; a null value leaves the image's direction unspecified.
        /// </summary>
        public float? AzimuthDegrees;
    }

    /// What to send to the World API to create a world.
    public class SplatGenerationRequest
    {
        /// <summary>
        /// Default model name sent unless the caller overrides it.
        /// </summary>
        public string Model = "marble-1.1-plus";
        /// <summary>
        /// Selects which group of prompt fields below is used; fields for other kinds are ignored
        /// by the choice of Kind.
        /// </summary>
        public SplatPromptKind Kind;

        // --- prompt inputs (set the ones the chosen Kind needs) ---

        /// text to world
        public string TextPrompt;

        /// image to world
        public string ImageFilePath;
        /// <summary>
        /// Alternative to ImageFilePath for supplying the same image by URL.
        /// </summary>
        public string ImageUrl;
        public bool IsPano;

        /// multi-image to world
        public IReadOnlyList<SplatMultiImageInput> MultiImage;
        public bool ReconstructImages;

        /// video to world
        public string VideoFilePath;
        public string VideoUrl;

        /// depth + pano to world
        public string DepthPanoFilePath;
        public string DepthPanoUrl;
        /// <summary>
        /// Optional depth range used with the depth panorama; null leaves each bound unset.
        /// </summary>
        public float? ZMin;
        public float? ZMax;

        /// pano image + mask to world
        public string PanoImageFilePath;
        public string PanoImageUrl;
        /// <summary>
        /// The mask accompanies PanoImageFilePath or PanoImageUrl and is likewise given as a file
        /// or URL.
        /// </summary>
        public string PanoMaskFilePath;
        public string PanoMaskUrl;

        public bool DisableRecaption;

        // --- generation options ---

        public uint? Seed;

        // --- world options ---

        public string DisplayName;
        public string[] Tags;
        public bool Public;
        public bool AllowIdAccess;
        public IReadOnlyList<string> AllowedReaders;
        public IReadOnlyList<string> AllowedWriters;
    }
}
