/*
 * Names the kinds of splat prompt input, each pinned to an explicit integer value.
 */
namespace Splats
{
    public enum SplatPromptKind
    {
        Text = 0,
        Image = 1,
        MultiImage = 2,
        Video = 3,
        DepthPano = 4,
        InpaintPano = 5,
    }
}
