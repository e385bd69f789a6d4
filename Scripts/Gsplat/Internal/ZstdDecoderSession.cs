using System;
using ZstdSharp;

namespace Gsplat.Internal
{
    /// <summary>
    /// One decoder session holding a single Decompressor.
    ///
    /// Reusing one Decompressor across frames avoids creating a new one for
    /// every frame.  The Decompressor stays alive until the session is disposed.
    ///
    /// Keep this type free of UnityEngine references so the Gsplat.ZstdSharp
    /// assembly (which holds it) can compile in editor-agnostic managed code.
    /// </summary>
    public sealed class ZstdDecoderSession : IDisposable
    {
        readonly Decompressor _dec = new Decompressor();

        public int Decompress(byte[] compressed, byte[] destination)
        {
            // Unwrap returns the count of bytes written; destination must be large enough for the
            // whole decompressed frame, or the call throws instead of truncating.
            return _dec.Unwrap(compressed, destination);
        }

        public void Dispose()
        {
            // Calling Decompress after this is unsupported.
            _dec.Dispose();
        }
    }
}
