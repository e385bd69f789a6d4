/*
 * Names the video lengths a caller can request; values count up from 0 in order.
 */
namespace PelnoRo.Models
{
    /// <summary>Requested video length.</summary>
    public enum VideoDuration
    {
        VeryShort,
        Seconds5,
        SixSeconds,
        Medium,
        Long,
    }
}
