using System.IO;
using PelnoRo;

/// <summary>
/// The local cache folders, all under the host's data folder (<see cref="IFileService.GetBasePath"/>),
/// or under the working folder when no file service is installed.
/// </summary>
public static class PathLocations
{
    private static string Root => CoreServices.File?.GetBasePath() is { Length: > 0 } basePath ? basePath : Directory.GetCurrentDirectory();

    public static string GenerationCacheRoot => Path.Combine(Root, "GenerationCache");
    public static string BackendCacheRoot => Path.Combine(Root, "BackendCache");
    public static string MeshCacheRoot => Path.Combine(GenerationCacheRoot, "Meshes");
    public static string AudioCacheRoot => Path.Combine(GenerationCacheRoot, "Audio");
    public static string SplatCacheRoot => Path.Combine(GenerationCacheRoot, "Splats");
    public static string InspirationImagesRoot => Path.Combine(GenerationCacheRoot, "Inspiration");
    public static string DebugImagesRoot => Path.Combine(Root, "DebugImages");
    public static string DebugVoiceRoot => Path.Combine(Root, "DebugVoice");
    public static string AssetsCsvPath => Path.Combine(GenerationCacheRoot, "assets.csv");
}
