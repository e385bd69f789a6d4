using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelnoRo.Models;

namespace PelnoRo
{
    /// <summary>Log sink the host installs (the engine's console in the game).</summary>
    public interface ICoreLogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }

    /// <summary>Plain HTTP the library uses for downloads and JSON posts; null on failure.</summary>
    public interface ICoreHttpClient
    {
        Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default, Dictionary<string, string> headers = null);
        Task<string> PostJsonAsync(string url, string json, Dictionary<string, string> headers = null, CancellationToken ct = default);
        /// <summary>Like PostJsonAsync, also returning the response headers. A non-success status throws BackendHttpException.</summary>
        Task<(string body, IReadOnlyDictionary<string, string> headers)> PostJsonWithHeadersAsync(string url, string json, Dictionary<string, string> headers = null, CancellationToken ct = default);
        Task<string> GetStringAsync(string url, Dictionary<string, string> headers = null, CancellationToken ct = default);
        /// <summary>Multipart form POST; a field value that is a (bytes, fileName, mimeType) tuple, or a list of them, is sent as file parts.</summary>
        Task<string> PostMultipartAsync(string url, Dictionary<string, object> formFields, Dictionary<string, string> headers = null, CancellationToken ct = default);
        Task<(string body, IReadOnlyDictionary<string, string> headers)> PostMultipartWithHeadersAsync(string url, Dictionary<string, object> formFields, Dictionary<string, string> headers = null, CancellationToken ct = default);
        /// <summary>True when the DELETE succeeded.</summary>
        Task<bool> DeleteAsync(string url, Dictionary<string, string> headers = null, CancellationToken ct = default);
    }

    /// <summary>Mesh post-processing: bounds and turntable renders of a GLB.</summary>
    public interface IMeshProcessor
    {
        Bounds GetBounds(byte[] glbBytes);
        Task<byte[][]> RenderAnglesAsync(byte[] glbBytes, MeshRenderSettings settings, CancellationToken ct = default);
        /// <summary>Turns the GLB file in place about the vertical axis.</summary>
        void RotateGlb(string glbPath, float yDegrees) => AILib.Internal.GlbRotation.RotateY(glbPath, yDegrees);
    }

    /// <summary>Persistence: the local data folder and the backend's blobs and asset library.</summary>
    public interface IFileService
    {
        string GetBasePath();
        Task<(byte[] bytes, string metadataJson)> DownloadAssetAsync(string assetPath);
        Task UploadAssetAsync(byte[] data, string assetPath, string metadataJson);
        Task UploadBlobOnlyAsync(byte[] data, string blobPath);
        Task<List<AssetSearchResult>> SearchAssetsByKeywordsAsync(AssetKeywordSearchRequest request);
        Task<List<AssetCatalogEntry>> GetAssetCatalogAsync(string assetType);
        Task<string> GetGenreCatalogAsync();
    }

    /// <summary>Loads a mesh file into the host as a scene object (returned as object).</summary>
    public interface ICoreMeshLoader
    {
        bool SupportsLoading { get; }
        string LastError { get; }
        Task<object> LoadAsync(string category, string name, string provider, string path, bool isCharacter = false, MeshAlphaMode alphaMode = MeshAlphaMode.Opaque);
        Task<string> ExtractTextureDataUriAsync(string path, object loadedMesh);
        void DestroyLoadedMesh(object loadedMesh);
        string GetRenderedImagePath(object loadedMesh);
        void SetRenderedImagePath(object loadedMesh, string path);
    }

    /// <summary>Signed-in access to the game's backend.</summary>
    public interface ICoreAuthProvider
    {
        string ApiBaseUrl { get; }
        Task<string> AcquireTokenAsync();
    }

    /// <summary>Analytics emitter.</summary>
    public interface ICoreAnalytics
    {
    }

    /// <summary>Voice chat service.</summary>
    public interface ICoreAudioService
    {
    }

    /// <summary>Image decoding, encoding and compositing in the host.</summary>
    public interface ICoreImageProcessor
    {
        ImageData LoadFromBytes(byte[] bytes);
        ImageData LoadFromPath(string path);
        byte[] EncodeToJPG(ImageData image, int quality);
        byte[] EncodeToJPGCapped(ImageData image);
        float[] GetColumnContentRatios(ImageData image, int columns);
        ImageData CreateSideBySide(ImageData left, ImageData right);
        /// <summary>A copy scaled down so its longer side is at most maxDimension (the image itself when already small enough).</summary>
        ImageData ScaleToMaxDim(ImageData image, int maxDimension);
        /// <summary>A copy with the title drawn in a band across the image (fontResourcePath null for the default font).</summary>
        ImageData BurnTitleText(ImageData image, string title, string fontResourcePath, string primaryColor, string outlineColor, float outlineThickness, float characterSpacing);
    }

    /// <summary>Host popups the library asks the player through.</summary>
    public interface ICoreUI
    {
        Task<bool> ConfirmAsync(string message, string title, string yesLabel = "Yes", string noLabel = "No");
        Task<string> SelectFromDropdownAsync(string message, string title, List<string> options, string defaultOption, int defaultIndex);
    }

    /// <summary>System clipboard.</summary>
    public interface IClipboard
    {
        void Copy(string text);
    }

    /// <summary>How a loaded mesh's materials treat alpha.</summary>
    public enum MeshAlphaMode
    {
        Opaque,
        Mask,
        Blend,
        /// <summary>As the GLB's own materials declare.</summary>
        Gltf,
    }
}
