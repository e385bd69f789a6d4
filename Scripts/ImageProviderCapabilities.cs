/*
 * Capability table for image generation, keyed by a provider name or a "Provider:Model" string and
 * valued by ImageCapability flags. GetCapabilities resolves a key to its flags and gives any
 * unknown key a text-or-single-image default. SupportsCurrentQuery and CanGenerateText both start
 * from that lookup, so an entry added to the table changes all of their answers.
 * GetCapabilityBadge works on any flag set rather than a key and turns it into a letter code for
 * display.
 */
using System.Collections.Generic;

/// <summary>
/// Centralized capability map for image generation providers.
/// Mirrors backend ImageProviderCapabilities (ImageCaptioned2/.../Configuration/ImageProviderCapabilities.cs).
/// Keep the two in sync — capabilities here must match backend declarations exactly.
/// </summary>
public static class ImageProviderCapabilities
{
    /// <summary>
    /// Per-provider/model capabilities. Provider(s)/model names are the keys.
    /// Unlisted entries fall back to TextToImage|SingleImageToImage (T+I).
    /// </summary>
    private static readonly Dictionary<string, ImageCapability> Capabilities = new Dictionary<string, ImageCapability>
    {
        // Gemini and its models
        ["Gemini"]                            = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Gemini:Pro"]                        = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Gemini:Flash"]                      = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Gemini:NanoBanana"]                 = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Gemini:NanoBananaPro"]              = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Gemini:NanoBanana2"]                = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,

        // Fal models
        ["Fal:NanoBanana"]                    = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,

        // Runware models
        ["Runware:NanoBanana"]                = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Runware:NanoBananaPro"]             = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Runware:NanoBanana2"]               = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["Runware:GPTImage2"]                 = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,
        ["OpenAI:GPTImage2"]                  = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages | ImageCapability.TextRendering,

        // Runware models (Flux)
        ["Runware:FluxSchnell"]               = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["Runware:FluxDev"]                   = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["Runware:Flux2Klein"]                = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.TextRendering,
        ["Runware:Flux2Dev"]                  = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.TextRendering,
        ["Runware:RunwayImage"]               = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.TextRendering,

        // Fal models (Flux)
        ["Fal:FluxSchnell"]                   = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["Fal:FluxDev"]                       = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["Fal:Flux2TurboEdit"]                = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage,
        ["Fal:KontextPro"]                    = ImageCapability.TextToImage | ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage,
        ["Fal:SanaSprint"]                    = ImageCapability.TextToImage,
        ["Fal:Sana"]                          = ImageCapability.TextToImage,

        // Replicate models (Flux; legacy StyleTransfer/SanaSprint/Sana entries left for table UI continuity)
        ["Replicate:FluxSchnell"]             = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["Replicate:FluxDev"]                 = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["Replicate:StyleTransfer"]           = ImageCapability.SingleImageToImage | ImageCapability.RequiresInputImage,
        ["Replicate:SanaSprint"]              = ImageCapability.TextToImage,  // legacy, now Fal-only
        ["Replicate:Sana"]                    = ImageCapability.TextToImage,  // legacy, now Fal-only
        // PiAPI models
        ["PiAPI:FluxSchnell"]                 = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,
        ["PiAPI:FluxDev"]                     = ImageCapability.TextToImage | ImageCapability.SingleImageToImage,

        // AssetLibrary provider
        ["AssetLibrary"]                      = ImageCapability.TextToImage | ImageCapability.ContextImages,
    };

    /// <summary>
    /// Returns the capability set for the given provider and model.
    /// Falls back to TextToImage|SingleImageToImage for unlisted models.
    /// </summary>
    public static ImageCapability GetCapabilities(string providerName)
    {
        // The lookup uses the dictionary's default comparer, so it is exact and case-sensitive:
        // "gemini:pro" misses "Gemini:Pro" and gets the default below. A null name throws
        // ArgumentNullException from TryGetValue rather than falling back.
        if (Capabilities.TryGetValue(providerName, out var cap))
            return cap;

        // Unlisted: safe default supporting T+I only
        return ImageCapability.TextToImage | ImageCapability.SingleImageToImage;
    }

    /// <summary>
    /// Returns true if the model supports generating the current query style.
    /// TextToImage: no reference images.
    /// SingleImageToImage: exactly 1 reference image.
    /// MultiImageToImage: 2+ reference images.
    /// ContextImages: any reference images.
    /// </summary>
    public static bool SupportsCurrentQuery(string providerName, int imageCount, bool hasPerImagePrompts)
    {
        // Checks run in order and the first one that applies decides the answer. Example:
        // "Fal:SanaSprint" has only TextToImage, so it passes with 0 images and fails with 1 or
        // more.
        var cap = GetCapabilities(providerName);

        // An image-required model is rejected before the zero-image test below. Without this
        // check, "Replicate:StyleTransfer" with 0 images would still fail there, since it lacks
        // both TextToImage and ContextImages, but this makes the rule explicit.
        if ((cap & ImageCapability.RequiresInputImage) != 0 && imageCount == 0)
            return false;

        // With no images, either pure text generation or context-image support is enough. This is
        // why "AssetLibrary", which has TextToImage and ContextImages, passes.
        if (imageCount == 0)
            return (cap & (ImageCapability.TextToImage | ImageCapability.ContextImages)) != 0;

        // A single image counts as single-image only when it has no per-image prompts. Example:
        // "Runware:FluxDev" with 1 image passes with hasPerImagePrompts false and fails with it
        // true, because it lacks MultiImageToImage and ContextImages.
        if (imageCount == 1 && !hasPerImagePrompts)
            return (cap & (ImageCapability.SingleImageToImage | ImageCapability.MultiImageToImage | ImageCapability.ContextImages)) != 0;

        // Every count other than 0 or 1 reaches this line, and so does one image with per-image
        // prompts. A negative count is treated as a multi-image request too. SingleImageToImage
        // alone never passes here.
        return (cap & (ImageCapability.MultiImageToImage | ImageCapability.ContextImages)) != 0;
    }

    /// <summary>
    /// Returns true if the provider supports text rendering.
    /// </summary>
    public static bool CanGenerateText(string providerName)
    {
        // The fallback default has no TextRendering flag, so any unlisted name returns false here.
        return (GetCapabilities(providerName) & ImageCapability.TextRendering) != 0;
    }

    /// <summary>
    /// Get short capability badge string for display.
    /// </summary>
    public static string GetCapabilityBadge(ImageCapability cap)
    {
        // Letters are added in a fixed order, T, I, M, C, R, X, whatever order the flags were
        // combined in. Example: "Fal:Flux2TurboEdit" gives "TIM" and "Gemini" gives "TIMCX".
        var badges = new List<string>();
        if ((cap & ImageCapability.TextToImage) != 0) badges.Add("T");
        if ((cap & ImageCapability.SingleImageToImage) != 0) badges.Add("I");
        if ((cap & ImageCapability.MultiImageToImage) != 0) badges.Add("M");
        if ((cap & ImageCapability.ContextImages) != 0) badges.Add("C");
        // "R" appears only for entries that require an input image; in the table that is only
        // "Replicate:StyleTransfer", which shows as "IR".
        if ((cap & ImageCapability.RequiresInputImage) != 0) badges.Add("R");
        if ((cap & ImageCapability.TextRendering) != 0) badges.Add("X");

        // A value with none of the six tested flags set, such as zero, shows an em dash instead of
        // an empty string. Flags outside these six add no letter.
        return badges.Count > 0 ? string.Join("", badges) : "—";
    }
}
