/*
 * Rewrites a GLB file in place so that its model turns about the Y axis. RotateY checks the file
 * header and the first chunk's header, then parses the JSON chunk with Newtonsoft.Json. It gives
 * every scene one new root node that holds a rotation quaternion and takes the scene's former
 * roots as its children. It then writes a new header and the re-serialized, padded JSON, followed
 * by the rest of the file copied byte for byte. It returns false without writing if the file is
 * missing, too short, not GLB, not JSON-first or not parseable, and true after the write.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static PelnoRo.CoreServices;

namespace AILib.Internal
{
    /// <summary>
    /// Turns a binary glTF (GLB) file about the vertical axis by placing each scene's root nodes
    /// under one new rotated node, rewriting only the JSON chunk. Files it cannot read are left
    /// unchanged.
    /// </summary>
    public static class GlbRotation
    {
        /// <summary>
        /// Each is compared with the little-endian uint read at offset 0 and offset 16, and both
        /// are written back unchanged.
        /// </summary>
        private const uint GlbMagic = 0x46546C67;
        private const uint JsonChunkType = 0x4E4F534A;

        public static bool RotateY(string glbPath, float degrees)
        {
            byte[] glb = System.IO.File.Exists(glbPath) ? System.IO.File.ReadAllBytes(glbPath) : null;
            // The offsets follow the GLB layout: magic at 0, version at 4, total length at 8, the
            // first chunk's length at 12 and its type at 16, with the chunk data from 20. Fewer
            // than 20 bytes cannot hold both headers.
            if (glb == null || glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != GlbMagic
                || BitConverter.ToUInt32(glb, 16) != JsonChunkType)
                return false;
            // The JSON chunk must fit inside the file: if 20 plus its length is more than the byte
            // count, the file is left alone.
            int jsonLength = BitConverter.ToInt32(glb, 12);
            if (20 + jsonLength > glb.Length) return false;

            JObject root;
            // Trailing NULs and spaces are trimmed because the JSON chunk is padded to a 4-byte
            // boundary.
            try { root = JObject.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength).TrimEnd('\0', ' ')); }
            catch (JsonException ex)
            {
                Logger?.LogWarning($"[GlbRotation] GLB JSON parse failed; {glbPath} left unchanged: {ex.Message}");
                return false;
            }

            // A file with no nodes array gets one, because the new rotation nodes have to be
            // appended to it.
            var nodes = root["nodes"] as JArray ?? new JArray();
            root["nodes"] = nodes;
            // A Y rotation by θ is the quaternion (0, sin θ/2, 0, cos θ/2) in glTF's x, y, z, w
            // order, and degrees·π/360 is θ/2 in radians. For example, 90 degrees gives half = π/4
            // and rotation (0, 0.7071, 0, 0.7071).
            double half = degrees * Math.PI / 360.0;
            foreach (JObject scene in (root["scenes"] as JArray ?? new JArray()))
            {
                nodes.Add(new JObject
                {
                    ["name"] = "RotateGlb",
                    ["rotation"] = new JArray(0.0, Math.Sin(half), 0.0, Math.Cos(half)),
                    ["children"] = scene["nodes"] ?? new JArray(),
                });
                // The new node was just appended, so its index is nodes.Count − 1, and the scene's
                // root list becomes that one index. With 5 existing nodes, the first scene's
                // rotator gets index 5 and the second scene's gets 6.
                scene["nodes"] = new JArray(nodes.Count - 1);
            }

            byte[] json = Encoding.UTF8.GetBytes(root.ToString(Formatting.None));
            // JSON chunk lengths must be multiples of 4, and pad is the shortfall. For example,
            // 1001 bytes gives 1001 & 3 = 1, so pad is 3.
            int pad = (4 - (json.Length & 3)) & 3;
            int restOffset = 20 + jsonLength;
            int restLength = glb.Length - restOffset;
            using var output = new MemoryStream();
            using (var w = new BinaryWriter(output, Encoding.UTF8, true))
            {
                w.Write(GlbMagic);
                w.Write(2u);
                // The total length is the 12-byte header, plus the 8-byte chunk header, plus the
                // padded JSON, plus every byte after the old JSON chunk. The old chunk's padding
                // lay inside jsonLength, so none of it is carried over. The version is always
                // written as 2.
                w.Write((uint)(12 + 8 + json.Length + pad + restLength));
                w.Write((uint)(json.Length + pad));
                w.Write(JsonChunkType);
                w.Write(json);
                for (int i = 0; i < pad; i++) w.Write((byte)0x20);
                w.Write(glb, restOffset, restLength);
            }
            System.IO.File.WriteAllBytes(glbPath, output.ToArray());
            return true;
        }
    }
}
