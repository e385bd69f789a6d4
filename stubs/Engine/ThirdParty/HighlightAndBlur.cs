// Stand-ins for HighlightPlus (outline/glow highlight) and LeTai TranslucentImage (blurred UI backdrop): components
// holding their settings; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace HighlightPlus
{
    public enum HighlightOnHover { None = 0 }
    public enum SeeThroughMode { WhenHighlighted = 0, AlwaysWhenOccluded = 1, Never = 2 }

    public partial class HighlightProfile : ScriptableObject { }

    public partial class HighlightEffect : MonoBehaviour
    {
        public bool highlighted { get; set; }
        public bool ignore;
        public float overlay;
        public Color overlayColor = Color.yellow;
        public float outline = 1f;
        public Color outlineColor = Color.black;
        public float outlineWidth = 0.45f;
        public float glow = 1f;
        public float glowWidth = 0.4f;
        public Color glowHQColor = new Color(0.64f, 1f, 0f, 1f);
        public float innerGlow;
        public Color innerGlowColor = Color.white;
        public SeeThroughMode seeThrough = SeeThroughMode.Never;
        public HighlightProfile profile;
        public bool targetFX;
        public void SetHighlighted(bool state) => highlighted = state;
        public void Refresh() { }
        public void Refresh(bool discardCachedMeshes) { }
        public void ProfileLoad(HighlightProfile profile) => this.profile = profile;
        public void UpdateMaterialProperties() { }
    }

    public partial class HighlightManager : MonoBehaviour
    {
        private static HighlightManager s_Instance;
        public static HighlightManager instance => s_Instance != null ? s_Instance : (s_Instance = FindFirstObjectByType<HighlightManager>());
        public LayerMask layerMask = -1;
        public float maxDistance;
        public bool selectOnClick;
        public void SwitchesCollider(Transform t) { }
    }
}

namespace LeTai.Asset.TranslucentImage
{
    public partial class ScalableBlurConfig : BlurConfig
    {
        public float Radius { get; set; } = 4f;
        public int Iteration { get; set; } = 4;
        public float Strength { get; set; } = 16f;
    }

    public partial class TranslucentImageSource : MonoBehaviour
    {
        public BlurConfig BlurConfig { get; set; }
        public int Downsample { get; set; }
        public bool SkipCulling { get; set; }
        public float MaxUpdateRate { get; set; } = float.PositiveInfinity;
        public Rect BlurRegion { get; set; } = new Rect(0, 0, 1, 1);
        public bool Preview { get; set; }
    }

    public partial class TranslucentImage : Image
    {
        public TranslucentImageSource source { get; set; }
        public float vibrancy { get; set; } = 1f;
        public float brightness { get; set; }
        public float flatten { get; set; } = 0.1f;
        public float spriteBlending { get; set; } = 0.65f;
    }
}

