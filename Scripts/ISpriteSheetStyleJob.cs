/*
 * Declares the contract for a job that makes one sprite-sheet image from a cover image and a
 * prompt, checks the result against its own rules and then applies the final PNG bytes and
 * texture.
 */
using UnityEngine;

public interface ISpriteSheetStyleJob
{
    string AssetCategory { get; }
    string CacheFileName { get; }
    string MediaType { get; }
    string SubFolderName { get; }
    Vector2Int ExpectedSize { get; }

    System.Collections.Generic.IReadOnlyList<Texture2D> BuildInputs(Texture2D coverImage);
    string BuildPrompt();
    string BuildAssetName();
    Texture2D ProvideOverrideResult();
    void OnStart();
    string Validate(Texture2D result);
    void Apply(byte[] finalPng, Texture2D finalTexture);
}
