using System.Threading.Tasks;
using PelnoRo;

/// <summary>
/// Generates a video (encoded bytes) from a first frame and a prompt.
/// </summary>
public interface IVideoGenerator
{
    Task<byte[]> GenerateVideo(ImageData image, string prompt = null, string assetPath = null, string mediaType = null);

    /// <summary>First and optional last frame, with duration, resolution and aspect ratio in options.</summary>
    Task<byte[]> GenerateVideoAdvanced(ImageData firstFrame, ImageData lastFrame, VideoGenerationOptions options, string mediaType = null);
}
