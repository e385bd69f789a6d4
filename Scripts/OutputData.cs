using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Settings for the images a generator returns: aspect ratio, JPEG download and quality, an
/// optional shrink, and per-provider request overrides from the switchboard config.
/// </summary>
public struct OutputData
{
    /// <summary>Pixel area the aspect ratio is fitted to (1024 x 1024).</summary>
    private const int TargetArea = 1024 * 1024;

    /// <summary>"W:H", for example "16:9"; null or unparsable means square.</summary>
    public string AspectRatio;
    /// <summary>Quality for JPEG encoding (1-100); 0 leaves the encoder default.</summary>
    public int JpegQuality;
    public bool DownloadAsJpeg;
    /// <summary>When above 0, the stored image is shrunk so its long side is this many pixels.</summary>
    public int ShrinkToSize;
    /// <summary>Request fields set by the switchboard config for the provider that serves the call.</summary>
    public Dictionary<string, string> ProviderSettings;

    public static OutputData Default => new OutputData { AspectRatio = "1:1", JpegQuality = 90, DownloadAsJpeg = true };
    public static OutputData Square => new OutputData { AspectRatio = "1:1", JpegQuality = 90, DownloadAsJpeg = true };
    public static OutputData Widescreen => new OutputData { AspectRatio = "16:9", JpegQuality = 90, DownloadAsJpeg = true };

    /// <summary>Width over height of AspectRatio (1 when unset).</summary>
    private float AspectValue
    {
        get
        {
            var parts = (AspectRatio ?? "").Split(':');
            if (parts.Length == 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var h)
                && w > 0 && h > 0)
                return w / h;
            return 1f;
        }
    }

    /// <summary>Width and height with the aspect ratio and about a 1024 x 1024 pixel area.</summary>
    public (int width, int height) ToPixelDimensions()
    {
        float ratio = AspectValue;
        int width = (int)Math.Round(Math.Sqrt(TargetArea * ratio));
        int height = (int)Math.Round(width / ratio);
        return (width, height);
    }
}
