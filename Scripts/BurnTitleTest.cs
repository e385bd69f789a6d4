/*
 * Draws an on-screen button that burns a randomly chosen sample title onto a random cached JPEG
 * and saves the output. On click, RunTest picks an image under the generation cache, preferring
 * paths containing "Cover Image" or "Cover_Image", then picks a title, font, colours, band alpha
 * and buffer at random. These go to ImageProcessingUtils.BurnTitleText, and the returned texture
 * is written as a JPEG under the debug images folder and opened with the system's default viewer.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

/// <summary>
/// Debug test for burnTitle. Click the on-screen button to test with a random cached image + random title.
/// </summary>
internal class BurnTitleTest : MonoBehaviour
{
    /// <summary>
    /// Titles range from one word to long phrases with colons and ampersands, so each click
    /// exercises a different text length.
    /// </summary>
    private static readonly string[] SampleTitles =
    {
        "The Enchanted Ruins of Forgotten Kingdoms",
        "Starfall",
        "Beneath the Iron Sky",
        "Chronicles of the Last Ember",
        "Whispers in the Hollow",
        "The Clockwork Conspiracy: A Steampunk Odyssey",
        "Neon Requiem",
        "Curse of the Midnight Throne",
        "Echoes of Eternity",
        "The Wanderer's Lament",
        "Shadowpact: Rise of the Fallen",
        "A Quiet Place Among the Stars",
        "Blood & Brimstone",
        "The Forgotten Lighthouse at the Edge of the World",
        "Duskborne",
        "Legends of the Crimson Veil",
        "Into the Abyssal Deep",
        "The Secret Garden of Dr. Moreau"
    };

    /// <summary>
    /// Hex colour strings passed straight through as the primary and outline colours.
    /// </summary>
    private static readonly string[] PrimaryColors = { "#FFFFFF", "#FFD700", "#F0E6D2", "#FF6B35", "#E8E8E8", "#C0F0FF", "#FFB6C1" };
    private static readonly string[] OutlineColors = { "#000000", "#1A1A2E", "#2D1B00", "#0D0D0D" };

    private void OnGUI()
    {
        const float btnW = 180f, btnH = 50f, margin = 20f;
        // Anchors the button at the bottom-right corner, for example at x = 1920 − 180 − 20 = 1720
        // on a 1920-pixel-wide screen.
        if (GUI.Button(new Rect(Screen.width - btnW - margin, Screen.height - btnH - margin, btnW, btnH), "Burn Title Test"))
            RunTest();
    }

    private void RunTest()
    {
        // Pick a random cached image
        var cacheRoot = PathLocations.GenerationCacheRoot;
        if (!Directory.Exists(cacheRoot))
        {
            Debug.LogError($"[BurnTitleTest] GenerationCache not found at: {cacheRoot}");
            return;
        }

        // Gather cover jpg files from the cache
        var allImages = Directory.GetFiles(cacheRoot, "*.jpg", SearchOption.AllDirectories)
            .Where(f => f.Contains("Cover Image") || f.Contains("Cover_Image"))
            .ToArray();

        // If no cover image is found, any JPEG in the cache is used instead.
        if (allImages.Length == 0)
        {
            // Fallback: try any images
            allImages = Directory.GetFiles(cacheRoot, "*.jpg", SearchOption.AllDirectories);
        }

        if (allImages.Length == 0)
        {
            Debug.LogError("[BurnTitleTest] No jpg images found in GenerationCache.");
            return;
        }

        // The integer overload of Random.Range excludes its upper bound, so the index always falls
        // between 0 and Length − 1.
        var randomImagePath = allImages[Random.Range(0, allImages.Length)];
        var tex = ImageProcessingUtils.LoadTextureFromPath(randomImagePath);
        if (tex == null)
        {
            Debug.LogError($"[BurnTitleTest] Failed to load: {randomImagePath}");
            return;
        }

        // Random title & parameters
        var title = SampleTitles[Random.Range(0, SampleTitles.Length)];
        var fonts = (TitleFont[])System.Enum.GetValues(typeof(TitleFont));
        var randomFont = fonts[Random.Range(0, fonts.Length)];
        // A font without an entry in FontFileNames passes null as the font file.
        var fontFile = TitleFontExtensions.FontFileNames.TryGetValue(randomFont, out var fileName)
            ? $"TitleFonts/{fileName}" : null;

        // Sometimes make it uppercase for impact
        if (Random.value > 0.4f) title = title.ToUpperInvariant();

        var primary = PrimaryColors[Random.Range(0, PrimaryColors.Length)];
        var outline = OutlineColors[Random.Range(0, OutlineColors.Length)];
        // The float overload of Random.Range includes both ends, giving an alpha of 0.1 to 0.3 and
        // a buffer of 0 to 4 dp.
        var bandAlpha = Random.Range(0.1f, 0.3f);
        var bandBufferDp = Random.Range(0f, 4f);

        Debug.Log($"[BurnTitleTest] Source: {Path.GetFileName(randomImagePath)} | Title: \"{title}\" | Font: {randomFont} | Color: {primary}");

        // Burn it
        var result = ImageProcessingUtils.BurnTitleText(tex, title, fontFile, primary, outline, bandAlpha, bandBufferDp, 0.08f, 0.06f);

        // Save to DebugImages
        var outputDir = Path.Combine(PathLocations.DebugImagesRoot, "BurnTitleTest");
        Directory.CreateDirectory(outputDir);
        // File names have one-second resolution, so two clicks within the same second write to the
        // same file.
        var savedPath = Path.Combine(outputDir, $"burn_title_{System.DateTime.Now:yyyyMMdd_HHmmss}.jpg");
        // Encodes the result at JPEG quality 95.
        File.WriteAllBytes(savedPath, result.EncodeToJPG(95));

        Debug.Log($"[BurnTitleTest] Saved: {savedPath} ({result.width}x{result.height})");

        // Open saved image with the default viewer so we can actually see it
        Process.Start(new ProcessStartInfo(savedPath) { UseShellExecute = true });
    }
}
