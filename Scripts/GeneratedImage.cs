using System.Collections.Generic;
using System.IO;
using PelnoRo;

/// <summary>
/// One generated (or library) image: the decoded image, the encoded bytes when new, the local file
/// path and the reported cost.
/// </summary>
public struct GeneratedImage
{
    /// <summary>Why a provider refused or botched an image.</summary>
    public enum FailureTypes
    {
        None,
        ContentPolicyRejection,
        SafetyFilter,
        CelebrityProperty,
        Blacklist,
        Artistry,
        ReviewConcerns,
        VisualPerspective,
        ViewingAngle,
        FacingDirection
    }

    public ImageData Texture;
    /// <summary>Encoded bytes of a newly generated image; null when it came from a cache or the library.</summary>
    public byte[] ImageBytes;
    public string Path;
    public float? CostUsd;
    /// <summary>True when the image was taken from the asset library rather than generated.</summary>
    public bool FromAssetDB;
    /// <summary>Search keywords describing the image, when the provider gives them.</summary>
    public List<string> Keywords;
    /// <summary>Text the provider returned beside the image (a multimodal answer's text part), if any.</summary>
    public string Text;
    /// <summary>Why the provider refused or botched this image; None for a usable image.</summary>
    public FailureTypes FailureType;
    /// <summary>The provider's own words about the failure, when it gave any.</summary>
    public string FailureDetail;

    public bool IsFailed => FailureType != FailureTypes.None;

    /// <summary>A readable line for <see cref="FailureType"/>.</summary>
    public string GetFailureDescription() => FailureType switch
    {
        FailureTypes.None => "No failure",
        FailureTypes.ContentPolicyRejection => "Rejected by the provider's content policy",
        FailureTypes.SafetyFilter => "Blocked by the provider's safety filter",
        FailureTypes.CelebrityProperty => "Refused: resembles a celebrity or protected property",
        FailureTypes.Blacklist => "Refused: prompt contains a blocked term",
        FailureTypes.Artistry => "Result failed the artistry check",
        FailureTypes.ReviewConcerns => "Result failed review",
        FailureTypes.VisualPerspective => "Wrong visual perspective",
        FailureTypes.ViewingAngle => "Wrong viewing angle",
        FailureTypes.FacingDirection => "Subject faces the wrong way",
        _ => FailureType.ToString(),
    };

    /// <summary>
    /// Writes the bytes under the generation cache: at assetPath when given, else at
    /// rootFolder/foldername/assetName with the extension of the encoded format. Returns the full
    /// path, or null when there is nothing to write.
    /// </summary>
    public static string SaveToLocalCache(byte[] bytes, string assetPath, string rootFolder, string foldername, string assetName)
    {
        if (bytes == null || bytes.Length == 0) return null;
        string relative = !string.IsNullOrEmpty(assetPath)
            ? assetPath
            : System.IO.Path.Combine(rootFolder ?? "Images", foldername ?? "", FileUtils.FileFriendlyName(assetName ?? "image") + ExtensionFor(bytes));
        string fullPath = System.IO.Path.Combine(PathLocations.GenerationCacheRoot, relative);
        FileUtils.WriteAllBytesWithDirectory(fullPath, bytes);
        return fullPath;
    }

    private static string ExtensionFor(byte[] bytes) =>
        bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 ? ".png" : ".jpg";
}
