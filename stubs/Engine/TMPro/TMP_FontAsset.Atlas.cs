// Stand-in for TMP_FontAsset's atlas data: the pages and tables a font asset holds (empty until filled; nothing is drawn).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    public partial class TMP_Character
    {
        public uint unicode { get; set; }
        public uint glyphIndex { get; set; }
    }

    public partial class TMP_FontAsset
    {
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public List<Glyph> glyphTable { get; set; } = new List<Glyph>();
        public List<TMP_Character> characterTable { get; set; } = new List<TMP_Character>();
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
    }
}

namespace UnityEngine.TextCore
{
    public partial class Glyph
    {
        public uint index { get; set; }
    }
}
