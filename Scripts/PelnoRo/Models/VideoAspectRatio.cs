namespace PelnoRo.Models
{
    /// <summary>Requested video aspect ratio.</summary>
    public enum VideoAspectRatio
    {
        Auto,
        Landscape,
        Landscape16x9,
        Portrait9x16,
    }
}
