using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static PelnoRo.CoreServices;

namespace AILib.Internal
{
    /// <summary>
    /// Post-process Runware 3D Ultra GLBs that ship EXT_texture_webp images.
    /// Replaces every WebP image's bytes inside the BIN chunk with a JPEG
    /// re-encode produced by an injected callback,
    /// fixes the image's MIME type and the bufferView / buffer byte lengths, and
    /// removes any reference to the EXT_texture_webp extension in the JSON.
    /// </summary>
    public static class RunwareGlbFix
    {
        // GLB header constants (Khronos GLB 2.0 spec).
        private const uint GlbMagic = 0x46546C67;     // "glTF"
        private const uint JsonChunkType = 0x4E4F534A; // "JSON"
        private const uint BinChunkType = 0x004E4942;  // "BIN\0"

        private const string WebpMimeType = "image/webp";
        private const string JpegMimeType = "image/jpeg";

        private const string ExtensionName = "EXT_texture_webp";

        /// <summary>
        /// Apply the WebP→JPEG transcode fix to the given GLB bytes. transcodeWebpToJpeg
        /// is called once per WebP image with the image's own bytes (already aligned
        /// to its bufferView slice) and is expected to return a valid JPEG byte array.
        /// Returns the repacked GLB bytes, or the input bytes unchanged if no WebP
        /// images are found, the JSON is malformed, or the transcoder throws or returns null
        /// for any image (fail-open: serve a WebP-textured model rather than fail).
        /// </summary>
        public static byte[] Apply(byte[] glbBytes, System.Func<byte[], byte[]> transcodeWebpToJpeg)
        {
            if (transcodeWebpToJpeg == null)
            {
                Logger?.LogWarning("[RunwareGlbFix] No WebP transcoder injected — returning input unchanged");
                return glbBytes;
            }
            if (!TryParseGlb(glbBytes, out string jsonText, out byte[] binChunk, out int binStartInFile))
            {
                return glbBytes; // not a valid GLB or has unexpected shape
            }

            JObject root;
            try
            {
                root = JObject.Parse(jsonText);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"[RunwareGlbFix] GLB JSON parse failed; returning input unchanged: {ex.Message}");
                return glbBytes;
            }

            var extensionsUsed = root["extensionsUsed"] as JArray;
            // Only glTF files that declare the extension are changed. Files that use image/webp
            // without declaring it are returned as they are.
            bool anyWebpExtension = extensionsUsed?.OfType<JValue>().Any(v => (string)v == ExtensionName) == true;
            if (!anyWebpExtension)
            {
                return glbBytes; // nothing to do
            }

            var images = root["images"] as JArray ?? new JArray();
            var bufferViews = root["bufferViews"] as JArray ?? new JArray();

            // Pass 1 — collect WebP image indices.
            var webpImageIndices = new HashSet<int>();
            for (int i = 0; i < images.Count; i++)
            {
                var mime = images[i]?["mimeType"]?.Value<string>();
                if (mime == WebpMimeType) webpImageIndices.Add(i);
            }
            if (webpImageIndices.Count == 0)
            {
                // Returning here keeps the input byte-for-byte, including the extension
                // declaration.
                return glbBytes; // EXT_texture_webp declared but no WebP images actually referenced
            }

            // Fixed before the rebuild. Pass 3 and Pass 4 depend on each index below this count
            // being a JObject.
            int totalBufferViews = bufferViews.Count;

            // Pass 2 — transcode every WebP image to JPEG via the injected callback.
            // Abort the whole transcode if any single image fails (return input
            // unchanged so the model still loads with its original WebP — fail-open).
            var bvIndexToJpgBytes = new Dictionary<int, byte[]>();
            var bvIndexToWebpImageIndex = new Dictionary<int, int>();
            foreach (int i in webpImageIndices)
            {
                int? bvIdx = images[i]?["bufferView"]?.Value<int?>();
                // Images with no bufferView or an index outside the array are skipped and keep
                // their WebP MIME type.
                if (bvIdx == null) continue;
                if (bvIdx.Value < 0 || bvIdx.Value >= totalBufferViews) continue;

                var bvJson = (JObject)bufferViews[bvIdx.Value];
                int offset = bvJson["byteOffset"]?.Value<int>() ?? 0;
                int length = bvJson["byteLength"]?.Value<int>() ?? 0;
                // This checks only the WebP views; other views are copied in Pass 3 without the
                // same bounds check.
                if (offset + length > binChunk.Length)
                {
                    Logger?.LogWarning($"[RunwareGlbFix] image {i} bufferView {bvIdx.Value} out of bin range; aborting transcode");
                    return glbBytes;
                }

                var imgBytes = new byte[length];
                Buffer.BlockCopy(binChunk, offset, imgBytes, 0, length);

                byte[] jpgBytes;
                try
                {
                    jpgBytes = transcodeWebpToJpeg(imgBytes);
                }
                catch (Exception ex)
                {
                    Logger?.LogWarning($"[RunwareGlbFix] WebP transcode threw for image {i}: {ex.Message}");
                    return glbBytes;
                }
                if (jpgBytes == null)
                {
                    Logger?.LogWarning($"[RunwareGlbFix] WebP transcode returned null for image {i}");
                    return glbBytes;
                }

                // Keyed by bufferView, so two images on the same view transcode twice and the last
                // result wins.
                bvIndexToJpgBytes[bvIdx.Value] = jpgBytes;
                bvIndexToWebpImageIndex[bvIdx.Value] = i;
            }

            // Pass 3 — rebuild BIN chunk in original bufferView order with JPEG slices in place.
            var bvIndexByOrder = Enumerable.Range(0, totalBufferViews)
                .OrderBy(i => bufferViews[i]?["byteOffset"]?.Value<int>() ?? 0)
                .ToList();

            // The try/finally only disposes the stream. An exception in Passes 3–7 leaves this
            // method, and Apply does not catch it there.
            var newBinStream = new MemoryStream();
            try
            {
                var newBvOffsetLengths = new (int Offset, int Length)[totalBufferViews];
                foreach (int oldIdx in bvIndexByOrder)
                {
                    var oldBvJson = (JObject)bufferViews[oldIdx];
                    int oldOffset = oldBvJson["byteOffset"]?.Value<int>() ?? 0;
                    int oldLength = oldBvJson["byteLength"]?.Value<int>() ?? 0;

                    // glTF accessors need 4-byte aligned offsets, so every slice starts on a
                    // multiple of 4. A JPEG of 1001 bytes at offset 0 puts the next view at 1004,
                    // with 3 zero bytes between.
                    AlignTo4(newBinStream);
                    int newOffset = (int)newBinStream.Position;

                    byte[] slice;
                    if (bvIndexToJpgBytes.TryGetValue(oldIdx, out var jpgBytes))
                    {
                        slice = jpgBytes;
                    }
                    else
                    {
                        slice = new byte[oldLength];
                        Buffer.BlockCopy(binChunk, oldOffset, slice, 0, oldLength);
                    }

                    newBinStream.Write(slice, 0, slice.Length);
                    // Stored by original index so Pass 4 can write each view's new offset and
                    // length back to the same JSON entry.
                    newBvOffsetLengths[oldIdx] = (newOffset, slice.Length);
                }
                AlignTo4(newBinStream);

                byte[] newBinChunk = newBinStream.ToArray();

                // Pass 4 — update bufferView bookkeeping + image MIME types.
                for (int i = 0; i < totalBufferViews; i++)
                {
                    ((JObject)bufferViews[i])["byteOffset"] = newBvOffsetLengths[i].Offset;
                    ((JObject)bufferViews[i])["byteLength"] = newBvOffsetLengths[i].Length;
                }
                // Only images whose bytes were replaced are relabelled, so a skipped WebP image
                // never claims to be JPEG.
                foreach (var (bvIdx, imgIdx) in bvIndexToWebpImageIndex)
                {
                    ((JObject)images[imgIdx])["mimeType"] = JpegMimeType;
                }

                // Pass 5 — strip EXT_texture_webp from textures.extensions and from extensionsUsed / extensionsRequired.
                var textures = root["textures"] as JArray;
                if (textures != null)
                {
                    foreach (var tex in textures.OfType<JObject>())
                    {
                        var ext = tex["extensions"]?[ExtensionName] as JObject;
                        if (ext != null)
                        {
                            // The extension's source becomes the core texture source, so viewers
                            // that ignore EXT_texture_webp still find an image.
                            int? sourceIdx = ext["source"]?.Value<int?>();
                            if (sourceIdx != null) tex["source"] = sourceIdx.Value;
                            ((JObject)tex["extensions"]).Remove(ExtensionName);
                            // An empty extensions object is removed rather than left behind.
                            if (((JObject)tex["extensions"]).Count == 0) tex.Remove("extensions");
                        }
                    }
                }
                RemoveFromExtensionArray(root, "extensionsUsed");
                RemoveFromExtensionArray(root, "extensionsRequired");

                // Pass 6 — update buffer 0 byteLength.
                var buffers = root["buffers"] as JArray;
                // Only buffer 0 is updated, because the GLB's single BIN chunk backs that buffer.
                if (buffers != null && buffers.Count > 0)
                {
                    ((JObject)buffers[0])["byteLength"] = newBinChunk.Length;
                }

                // Pass 7 — serialise new JSON, pad to 4-byte alignment, repack.
                string newJsonText = root.ToString(Formatting.None);
                byte[] jsonUtf8 = Encoding.UTF8.GetBytes(newJsonText);
                // Pads to a multiple of 4 so the BIN chunk header starts aligned. 301 bytes of
                // JSON gets 3 padding bytes, giving 304.
                int jsonPadding = (4 - (jsonUtf8.Length & 3)) & 3;
                byte[] paddedJson = new byte[jsonUtf8.Length + jsonPadding];
                Buffer.BlockCopy(jsonUtf8, 0, paddedJson, 0, jsonUtf8.Length);
                // The GLB format pads the JSON chunk with spaces (0x20), not zeros.
                for (int p = jsonUtf8.Length; p < paddedJson.Length; p++) paddedJson[p] = (byte)0x20;

                // Made of a 12-byte file header, an 8-byte JSON chunk header, the JSON, then an
                // 8-byte BIN chunk header and its data. The BIN data is already a multiple of 4
                // from the last AlignTo4.
                int totalOutLength = 12 + 8 + paddedJson.Length + (8 + newBinChunk.Length);
                byte[] output = new byte[totalOutLength];

                int pos = 0;
                // BitConverter uses host byte order; GLB fields are little-endian, the order used
                // on .NET's usual platforms.
                Buffer.BlockCopy(BitConverter.GetBytes(GlbMagic), 0, output, pos, 4); pos += 4;
                // Container version 2.
                Buffer.BlockCopy(BitConverter.GetBytes(2u), 0, output, pos, 4); pos += 4;
                Buffer.BlockCopy(BitConverter.GetBytes(totalOutLength), 0, output, pos, 4); pos += 4;

                Buffer.BlockCopy(BitConverter.GetBytes(paddedJson.Length), 0, output, pos, 4); pos += 4;
                Buffer.BlockCopy(BitConverter.GetBytes(JsonChunkType), 0, output, pos, 4); pos += 4;
                Buffer.BlockCopy(paddedJson, 0, output, pos, paddedJson.Length); pos += paddedJson.Length;

                Buffer.BlockCopy(BitConverter.GetBytes(newBinChunk.Length), 0, output, pos, 4); pos += 4;
                Buffer.BlockCopy(BitConverter.GetBytes(BinChunkType), 0, output, pos, 4); pos += 4;
                Buffer.BlockCopy(newBinChunk, 0, output, pos, newBinChunk.Length); pos += newBinChunk.Length;

                Logger?.Log($"[RunwareGlbFix] Transcoded {webpImageIndices.Count} WebP texture(s) → JPEG ({glbBytes.Length / 1024}KB → {output.Length / 1024}KB)");
                return output;
            }
            finally
            {
                newBinStream.Dispose();
            }
        }

        // ── GLB segment parsing ────────────────────

        private static bool TryParseGlb(byte[] glbBytes, out string jsonText, out byte[] binChunk, out int binStartInFile)
        {
            jsonText = null;
            binChunk = null;
            binStartInFile = 0;
            // The smallest size that can hold the header plus two chunk headers: 12 + 8 + 8 = 28
            // bytes.
            if (glbBytes == null || glbBytes.Length < 12 + 8 + 8) return false;

            uint magic = BitConverter.ToUInt32(glbBytes, 0);
            if (magic != GlbMagic) return false;

            int jsonLen = BitConverter.ToInt32(glbBytes, 12);
            uint jsonType = BitConverter.ToUInt32(glbBytes, 16);
            if (jsonType != JsonChunkType) return false;
            // Also makes sure the 8-byte BIN chunk header after the JSON is inside the array
            // before it is read.
            if (20 + jsonLen + 8 > glbBytes.Length) return false;

            // Trailing spaces and NULs are JSON chunk padding and are removed before parsing.
            jsonText = Encoding.UTF8.GetString(glbBytes, 20, jsonLen).TrimEnd('\0', ' ');

            int binPrefix = 20 + jsonLen;
            int binLen = BitConverter.ToInt32(glbBytes, binPrefix);
            uint binType = BitConverter.ToUInt32(glbBytes, binPrefix + 4);
            if (binType != BinChunkType) return false;
            // Any bytes after the BIN chunk, such as extra chunks, are ignored and do not appear
            // in the output.
            if (binPrefix + 8 + binLen > glbBytes.Length) return false;

            binStartInFile = binPrefix + 8;
            binChunk = new byte[binLen];
            Buffer.BlockCopy(glbBytes, binStartInFile, binChunk, 0, binLen);
            return true;
        }

        private static void AlignTo4(MemoryStream s)
        {
            long rem = s.Position & 3;
            // Turns a remainder of 1, 2 or 3 into 3, 2 or 1 padding bytes, and a remainder of 0
            // into no padding.
            long pad = (4 - rem) & 3;
            for (int p = 0; p < pad; p++) s.WriteByte(0);
        }

        private static void RemoveFromExtensionArray(JObject root, string field)
        {
            var arr = root[field] as JArray;
            if (arr == null) return;
            // Collect first so we can mutate the JArray within the foreach body
            // (Remove() invalidates the current enumerator).
            foreach (var v in arr.OfType<JValue>().Where(v => (string)v == ExtensionName).ToList())
            {
                v.Remove();
            }
            // Drops the array when it becomes empty, so the output has no empty extensionsUsed or
            // extensionsRequired.
            if (arr.Count == 0) root.Remove(field);
        }
    }
}
