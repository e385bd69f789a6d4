using System.Collections.Generic;
using System.Text;
using AILib;
using UnityEngine;

/// <summary>
/// Restyles UISpriteRestyler's target sprite atlas using the reference atlas
/// as a layout template. The job builds the inputs, validates the result and
/// loads the final image into the target atlas.
/// </summary>
public class AtlasRestyleJob : ISpriteSheetStyleJob
{
    /// <summary>
    /// Owns the reference and target atlases; this job reads them from it and writes into the
    /// target.
    /// </summary>
    private readonly UISpriteRestyler host;

    public AtlasRestyleJob(UISpriteRestyler host)
    {
        this.host = host;
    }

    public string AssetCategory => "UI";
    public string CacheFileName => "restyled_atlas.png";
    public string MediaType => "Restyled Atlas";
    public string SubFolderName => "SpriteAtlas";
    /// <summary>
    /// The result must match the target atlas dimensions, so the target's size drives validation.
    /// </summary>
    public Vector2Int ExpectedSize => new Vector2Int(host.TargetAtlas.width, host.TargetAtlas.height);

    public IReadOnlyList<Texture2D> BuildInputs(Texture2D coverImage)
    {
        var inputs = new List<Texture2D>();
        // Order matters: the prompt treats the first input as the layout reference and the second
        // as the cover.
        inputs.Add(host.ReferenceAtlas);
        inputs.Add(coverImage);
        return inputs;
    }

    public string BuildPrompt() => UISpriteRestyler.DEFAULT_PROMPT;

    public string BuildAssetName() => BuildSearchPrompt();

    public Texture2D ProvideOverrideResult()
    {
        if (host.OverrideResultTexture == null) return null;
        // A copy is returned so the host's override texture is untouched when the caller destroys
        // the result.
        return ImageProcessingUtils.DuplicateTexture(host.OverrideResultTexture);
    }

    public void OnStart() => host.CacheOriginal();

    public string Validate(Texture2D result) =>
        UISpriteRestyler.ValidateRestyledAtlas(host.ReferenceAtlas, result);

    public void Apply(byte[] finalPng, Texture2D finalTexture)
    {
        // The final bytes are loaded straight into the target atlas; the
        // decoded texture is not kept.
        ImageConversion.LoadImage(host.TargetAtlas, finalPng);
        // LoadImage resizes and fills the target in place, so the decoded texture is no longer
        // needed.
        if (finalTexture != null) Object.Destroy(finalTexture);
    }

    private static string BuildSearchPrompt()
    {
        var prompt = AIGameDefinition.CurrentGame?.Prompt;
        // Without a current game, only the generic atlas keywords are used.
        if (prompt == null) return "ui sprite sheet atlas buttons panels frames";

        var sb = new StringBuilder();
        if (TextUtils.IsSet(prompt.GameVisualStyle)) sb.Append(prompt.GameVisualStyle).Append(' ');
        sb.Append(prompt.GameFictionGenre.DisplayName()).Append(' ');
        if (TextUtils.IsSet(prompt.GameTitle)) sb.Append(prompt.GameTitle).Append(' ');
        if (TextUtils.IsSet(prompt.Room)) sb.Append(prompt.Room).Append(' ');
        sb.Append("ui sprite sheet atlas buttons panels frames");
        return sb.ToString();
    }
}
