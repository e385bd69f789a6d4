/*
 * Names the video resolutions a caller can request; implicit values count up from 0.
 */
namespace PelnoRo.Models
{
    /// <summary>Requested video resolution.</summary>
    public enum VideoResolution
    {
        HD720,
        HD1080,
        HD1080p,
        UHD4K,
    }
}
