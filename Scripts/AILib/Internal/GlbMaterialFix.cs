/*
 * Sets the metallic factor of every material in a binary glTF (GLB) model to zero and rebuilds the
 * file. TrySplitGlb takes the JSON text and binary buffer out of the input, NeutralizeMetallic
 * edits the parsed JSON, and RepackWithJson writes a new GLB that holds only those two chunks. If
 * the input cannot be split or parsed, or has no materials, the original array is returned
 * unchanged.
 */
using System;
using System.Linq;
using static PelnoRo.CoreServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AILib.Internal
{
    public static class GlbMaterialFix
    {
        private const uint GlbMagic = 0x46546C67;
        private const uint JsonChunkType = 0x4E4F534A;
        private const uint BinChunkType = 0x004E4942;

        /// <summary>
        /// Every early exit returns the same array reference it was given, so comparing the result
        /// with the input by reference shows whether the file was rebuilt.
        /// </summary>
        public static byte[] NeutralizeMetallic(byte[] glbBytes)
        {
            if (!TrySplitGlb(glbBytes, out string jsonText, out byte[] binChunk))
            {
                return glbBytes;
            }

            JObject root;
            try
            {
                root = JObject.Parse(jsonText);
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"[GlbMaterialFix] GLB JSON parse failed; returning input unchanged: {ex.Message}");
                return glbBytes;
            }

            if (!(root["materials"] is JArray materials) || materials.Count == 0)
            {
                return glbBytes;
            }

            int touched = 0;
            // Entries that are not JSON objects are skipped and not counted. An object without
            // pbrMetallicRoughness gets an empty one added so the factor can be set.
            foreach (JObject material in materials.OfType<JObject>())
            {
                if (!(material["pbrMetallicRoughness"] is JObject pbr))
                {
                    pbr = new JObject();
                    material["pbrMetallicRoughness"] = pbr;
                }

                // This overwrites any existing value, including one that is already zero, so
                // touched counts materials visited rather than values changed.
                pbr["metallicFactor"] = 0f;
                touched++;
            }

            return RepackWithJson(root, binChunk, glbBytes, touched);
        }

        private static byte[] RepackWithJson(JObject root, byte[] binChunk, byte[] original, int touched)
        {
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(root.ToString(Formatting.None));

            const int headerLength = 12;
            // Each chunk must end on a 4-byte boundary. For 1001 bytes: 1001 & 3 = 1, then 4 - 1 =
            // 3, then & 3 = 3 bytes of padding. For 1000 bytes the final & 3 turns 4 into 0.
            int jsonPad = (4 - (jsonBytes.Length & 3)) & 3;
            int binPad = (4 - (binChunk.Length & 3)) & 3;

            int totalLength = headerLength
                            + 8 + jsonBytes.Length + jsonPad
                            + 8 + binChunk.Length + binPad;

            // A new array starts zero-filled, so the binary chunk's padding stays as zeros, while
            // the JSON padding is written as spaces below.
            byte[] output = new byte[totalLength];
            int cursor = 0;

            void WriteUInt32(uint value) { BitConverter.GetBytes(value).CopyTo(output, cursor); cursor += 4; }

            WriteUInt32(GlbMagic);
            WriteUInt32(2);
            WriteUInt32((uint)totalLength);

            WriteUInt32((uint)(jsonBytes.Length + jsonPad));
            WriteUInt32(JsonChunkType);
            Buffer.BlockCopy(jsonBytes, 0, output, cursor, jsonBytes.Length);
            cursor += jsonBytes.Length;
            for (int i = 0; i < jsonPad; i++) output[cursor++] = 0x20;

            // Only the JSON and binary chunks are written; any input bytes after the binary chunk
            // are not carried over.
            WriteUInt32((uint)(binChunk.Length + binPad));
            WriteUInt32(BinChunkType);
            Buffer.BlockCopy(binChunk, 0, output, cursor, binChunk.Length);
            cursor += binChunk.Length;

            Logger.Log($"[GlbMaterialFix] Zeroed metallic on {touched} material(s) ({original.Length / 1024}KB → {output.Length / 1024}KB)");
            return output;
        }

        private static bool TrySplitGlb(byte[] glb, out string jsonText, out byte[] binChunk)
        {
            jsonText = null;
            binChunk = Array.Empty<byte>();
            if (glb == null || glb.Length < 20) return false;

            uint magic = BitConverter.ToUInt32(glb, 0);
            if (magic != GlbMagic) return false;

            int jsonChunkLength = BitConverter.ToInt32(glb, 12);
            uint jsonChunkType = BitConverter.ToUInt32(glb, 16);
            // This also requires room for a following chunk header, so a file with only a JSON
            // chunk fails here and is returned unchanged.
            if (jsonChunkType != JsonChunkType || 20 + jsonChunkLength + 8 > glb.Length) return false;

            jsonText = System.Text.Encoding.UTF8.GetString(glb, 20, jsonChunkLength).TrimEnd('\0', ' ');

            int binHeaderOffset = 20 + jsonChunkLength;
            int binChunkLength = BitConverter.ToInt32(glb, binHeaderOffset);
            uint binChunkType = BitConverter.ToUInt32(glb, binHeaderOffset + 4);
            if (binChunkType != BinChunkType
                || binHeaderOffset + 8 + binChunkLength > glb.Length) return false;

            binChunk = new byte[binChunkLength];
            Buffer.BlockCopy(glb, binHeaderOffset + 8, binChunk, 0, binChunkLength);
            return true;
        }
    }
}
