using System.Linq;
using System.Threading.Tasks;
using AILib;
using PelnoRo;
using UnityEngine;

/// <summary>
/// Mesh files into the scene for the library, over <see cref="AILib.MeshLoader"/>: the loaded object is a
/// <see cref="GameObject"/> carrying its <see cref="GenerationInfo"/>.
/// </summary>
public class UnityMeshLoader : ICoreMeshLoader
{
    public bool SupportsLoading => true;

    public string LastError => AILib.MeshLoader.LastError;

    public async Task<object> LoadAsync(string category, string name, string provider, string path, bool isCharacter = false, MeshAlphaMode alphaMode = MeshAlphaMode.Opaque)
    {
        var loaded = await AILib.MeshLoader.Do(category, name, provider, path, isCharacter, alphaMode);
        if (loaded != null && loaded.TryGetComponent<GenerationInfo>(out var info))
            info.Generator = provider;
        return loaded;
    }

    /// <summary>The loaded mesh's first base-colour texture as a PNG data URI; null when it has none.</summary>
    public Task<string> ExtractTextureDataUriAsync(string path, object loadedMesh)
    {
        var texture = (loadedMesh as GameObject)?.GetComponentsInChildren<Renderer>(true)
            .SelectMany(r => r.sharedMaterials)
            .Select(m => m != null ? m.mainTexture as Texture2D : null)
            .FirstOrDefault(t => t != null);
        return Task.FromResult(texture != null ? ImageProcessingUtils.ToDataUri(texture, forcePng: true) : null);
    }

    public void DestroyLoadedMesh(object loadedMesh)
    {
        if (loadedMesh is GameObject go && go != null) Object.Destroy(go);
    }

    public string GetRenderedImagePath(object loadedMesh) =>
        (loadedMesh as GameObject)?.GetComponent<GenerationInfo>()?.RenderedImagePath;

    public void SetRenderedImagePath(object loadedMesh, string path)
    {
        if (loadedMesh is GameObject go && go != null)
            go.GetOrAddComponent<GenerationInfo>().RenderedImagePath = path;
    }
}
