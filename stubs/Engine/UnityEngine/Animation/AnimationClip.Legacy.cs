// Stand-in for UnityEngine.AnimationClip: the legacy flag (clips played by the legacy Animation component).
namespace UnityEngine
{
    public partial class AnimationClip
    {
        public bool legacy { get; set; }
    }
}
