/*
 * Applies RunwareGlbFix to GLB bytes using the CoreServices WebP transcoder.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace AILib.Internal
{
    public static class RunwareWebpGlbFix
    {
        public static byte[] Apply(byte[] glbBytes)
        {
            return RunwareGlbFix.Apply(glbBytes, PelnoRo.CoreServices.WebpTranscoder);
        }
    }
}
