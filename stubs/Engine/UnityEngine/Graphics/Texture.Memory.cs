// Stand-in for Texture's texture-memory statistics: every live texture counts 4 bytes a texel; nothing streams, so the
// current, desired, non-streaming and total figures are the same.
using System.Linq;

namespace UnityEngine
{
    public partial class Texture
    {
        private static ulong LiveTextureBytes() =>
            (ulong)Resources.FindObjectsOfTypeAll<Texture>().Sum(t => (long)t.width * t.height * 4);

        public static ulong currentTextureMemory => LiveTextureBytes();
        public static ulong nonStreamingTextureMemory => LiveTextureBytes();
        public static ulong desiredTextureMemory => LiveTextureBytes();
        public static ulong totalTextureMemory => LiveTextureBytes();
    }
}
