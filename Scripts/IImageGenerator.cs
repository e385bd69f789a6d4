using System.Collections.Generic;
using System.Threading.Tasks;
using PelnoRo;

/// <summary>
/// Generates images from a prompt and optional input images.
/// </summary>
public interface IImageGenerator
{
    /// <summary>How many input images the provider takes at most (0: text only).</summary>
    int MaxInputImages { get; }

    /// <summary>
    /// Generates images. A stored file at assetPath is returned instead when forceGenerate is
    /// false. Returns null or an empty list on failure.
    /// </summary>
    Task<List<GeneratedImage>> GenerateImages(
        List<ImageData> inputImages, string rootFolder, string foldername,
        int maxInputResolution = 512, bool forceGenerate = false,
        OutputData? outputData = null, bool ignoreSimilarCache = false, string prompt = null,
        string assetName = null, string assetPath = null, string mediaType = null,
        AILogType logType = AILogType.General);

    /// <summary>Like GenerateImages, with a caption for each input image added to the prompt.</summary>
    Task<List<GeneratedImage>> GenerateImagesWithPrompts(
        List<ImageWithPrompt> imagesWithPrompts, string rootFolder, string foldername,
        int maxInputResolution = 512, bool forceGenerate = false,
        OutputData? outputData = null, bool ignoreSimilarCache = false, string prompt = null,
        string assetName = null, string assetPath = null, string mediaType = null,
        AILogType logType = AILogType.General);
}
