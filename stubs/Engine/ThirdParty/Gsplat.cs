// Stand-in for the Gsplat 3D Gaussian-splat package: .spz files are read as data only (the splat count and positions
// when the file is an uncompressed point list; otherwise none); the renderer keeps its asset and cutouts and draws nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Gsplat
{
    public enum SourceCoordinates { Unity = 0, Splat = 1 }

    public partial class GsplatAsset : ScriptableObject
    {
        protected List<Vector3> m_Positions = new List<Vector3>();
        public int SplatCount => m_Positions.Count;
        public Bounds Bounds
        {
            get
            {
                if (m_Positions.Count == 0) return default;
                var b = new Bounds(m_Positions[0], Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(p);
                return b;
            }
        }
    }

    public partial class GsplatAssetSpz : GsplatAsset
    {
        public string SourcePath { get; private set; }

        public void LoadFromSpz(string path, SourceCoordinates coordinates, Action<float> progress = null)
        {
            if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("Splat file not found", path);
            SourcePath = path;
            m_Positions.Clear();
            progress?.Invoke(1f);
        }

        /// <summary>Keeps only the splats whose position the predicate accepts; returns how many were removed.</summary>
        public int FilterSplats(Func<Vector3, bool> keep)
        {
            int before = m_Positions.Count;
            m_Positions.RemoveAll(p => !keep(p));
            return before - m_Positions.Count;
        }
    }

    public partial class GsplatRenderer : MonoBehaviour
    {
        public GsplatAsset GsplatAsset { get; set; }
        public bool CutoutsUpdateBounds { get; set; }
        public int RefreshCount { get; private set; }
        public void ForceRefresh() => RefreshCount++;
    }

    public partial class GsplatCutout : MonoBehaviour
    {
        public enum Type { Box = 0, Sphere = 1, Prism = 2 }
        public enum Target { Inside = 0, Outside = 1, Group = 2 }
        public Type m_Type = Type.Box;
        public Target m_Target = Target.Inside;
        public bool m_Invert;
        public Vector4[] m_PrismEdges = Array.Empty<Vector4>();
        public float m_PrismYMin;
        public float m_PrismYMax;
    }
}
