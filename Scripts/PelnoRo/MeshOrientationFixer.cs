/*
 * Rotates a binary glTF file about the Y axis in place by changing the rotation of each root node
 * of the first scene. RotateGlb reads the whole file and TryParseGlbChunks splits it into JSON
 * text and an optional binary chunk. ApplyRootNodeRotation then edits the parsed JSON, and
 * WriteGlb rewrites the file with the original version number and the binary bytes unchanged. A
 * root node given as a 16-element matrix is first turned into translation, rotation and scale, so
 * the new rotation can be stored as a quaternion. A failed header or scene check returns false
 * before the file is written.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PelnoRo
{
    public static class MeshOrientationFixer
    {
        private const uint GlbMagic = 0x46546C67; // "glTF"
        private const uint ChunkJson = 0x4E4F534A; // "JSON"
        private const uint ChunkBin = 0x004E4942; // "BIN\0"
        private const int HeaderSize = 12;
        private const int ChunkHeaderSize = 8;

        /// <summary>
        /// Returns true without touching the file when the angle is close to zero. False means the
        /// file was left as it was.
        /// </summary>
        public static bool RotateGlb(string filePath, float yRotationDegrees)
        {
            if (MathUtils.Approximately(yRotationDegrees, 0f))
                return true;

            byte[] glb = File.ReadAllBytes(filePath);

            if (!TryParseGlbChunks(glb, out var json, out var binData))
                return false;

            var gltf = JObject.Parse(json);

            if (!ApplyRootNodeRotation(gltf, yRotationDegrees))
                return false;

            var updatedJson = gltf.ToString(Newtonsoft.Json.Formatting.None);
            // The version sits at byte offset 4 of the header and is carried into the rewritten
            // file.
            uint version = BitConverter.ToUInt32(glb, 4);
            WriteGlb(filePath, updatedJson, binData, version);

            return true;
        }

        private static bool TryParseGlbChunks(byte[] glb, out string json, out byte[] binData)
        {
            json = null;
            binData = null;

            // The input must hold at least the 12-byte file header and one 8-byte chunk header, or
            // there is no room for a JSON chunk.
            if (glb.Length < HeaderSize + ChunkHeaderSize)
                return false;

            if (BitConverter.ToUInt32(glb, 0) != GlbMagic)
                return false;

            int offset = HeaderSize;

            uint jsonLen = BitConverter.ToUInt32(glb, offset);
            uint jsonType = BitConverter.ToUInt32(glb, offset + 4);
            if (jsonType != ChunkJson)
                return false;
            // The length field counts the padded payload. TrimEnd removes trailing space padding,
            // such as the spaces WriteGlb adds.
            json = Encoding.UTF8.GetString(glb, offset + ChunkHeaderSize, (int)jsonLen).TrimEnd();
            offset += ChunkHeaderSize + (int)jsonLen;

            // The binary chunk is read only if a full chunk header follows the JSON and its type
            // matches. Otherwise binData stays null and WriteGlb writes no binary chunk.
            if (offset + ChunkHeaderSize <= glb.Length)
            {
                uint binLen = BitConverter.ToUInt32(glb, offset);
                uint binType = BitConverter.ToUInt32(glb, offset + 4);
                if (binType == ChunkBin)
                {
                    binData = new byte[binLen];
                    Buffer.BlockCopy(glb, offset + ChunkHeaderSize, binData, 0, (int)binLen);
                }
            }

            return true;
        }

        private static bool ApplyRootNodeRotation(JObject gltf, float yDegrees)
        {
            var scenes = gltf["scenes"] as JArray;
            var nodes = gltf["nodes"] as JArray;
            if (scenes == null || nodes == null || scenes.Count == 0)
                return false;

            // Only the first scene's root nodes change; their children pick up the turn through
            // the node hierarchy.
            var rootIndices = scenes[0]["nodes"] as JArray;
            if (rootIndices == null)
                return false;

            float radians = yDegrees * 0.017453292f;
            // Quaternion for a turn about Y is (0, sin(θ/2), 0, cos(θ/2)). For example, 90 degrees
            // gives about (0, 0.7071, 0, 0.7071).
            var yRotation = new Quaternion(0, (float)Math.Sin(radians / 2), 0, (float)Math.Cos(radians / 2));

            foreach (var idxToken in rootIndices)
            {
                int idx = (int)idxToken;
                var node = (JObject)nodes[idx];

                var matrix = node["matrix"] as JArray;
                // A glTF node may not hold both a matrix and TRS values. The matrix is therefore
                // converted and then removed before the rotation is written.
                if (matrix != null && matrix.Count == 16)
                {
                    DecomposeAndReplaceTRS(node, matrix);
                    node.Remove("matrix");
                }

                var existingRot = Quaternion.identity;
                var rotArr = node["rotation"] as JArray;
                if (rotArr != null && rotArr.Count == 4)
                {
                    existingRot = new Quaternion(
                        (float)rotArr[0],
                        (float)rotArr[1],
                        (float)rotArr[2],
                        (float)rotArr[3]
                    );
                }

                // The Y rotation is the left factor, so it is applied after the node's own
                // rotation. A node with no rotation gets the Y rotation alone.
                var combined = yRotation * existingRot;
                node["rotation"] = new JArray { combined.x, combined.y, combined.z, combined.w };
            }

            return true;
        }

        /// <summary>
        /// Reads the column-major 4x4 matrix. Column lengths give the scale, dividing each column
        /// by its length leaves a pure rotation, and elements 12 to 14 give the translation.
        /// </summary>
        private static void DecomposeAndReplaceTRS(JToken node, JArray matrix)
        {
            float m0 = (float)matrix[0], m1 = (float)matrix[1], m2 = (float)matrix[2];
            float m4 = (float)matrix[4], m5 = (float)matrix[5], m6 = (float)matrix[6];
            float m8 = (float)matrix[8], m9 = (float)matrix[9], m10 = (float)matrix[10];
            float m12 = (float)matrix[12], m13 = (float)matrix[13], m14 = (float)matrix[14];

            // Example: a first column of (2, 0, 0) gives sx = 2 and r00 = 1.
            float sx = (float)Math.Sqrt(m0 * m0 + m1 * m1 + m2 * m2);
            float sy = (float)Math.Sqrt(m4 * m4 + m5 * m5 + m6 * m6);
            float sz = (float)Math.Sqrt(m8 * m8 + m9 * m9 + m10 * m10);

            float r00 = m0 / sx, r10 = m1 / sx, r20 = m2 / sx;
            float r01 = m4 / sy, r11 = m5 / sy, r21 = m6 / sy;
            float r02 = m8 / sz, r12 = m9 / sz, r22 = m10 / sz;

            float trace = r00 + r11 + r22;
            float qx, qy, qz, qw;
            // The branch is chosen by whichever of the trace or a diagonal element is largest,
            // which keeps s well away from zero. An identity rotation has trace 3, giving s = 4,
            // qw = 1 and qx = qy = qz = 0.
            if (trace > 0f)
            {
                float s = 2f * (float)Math.Sqrt(trace + 1f);
                qw = 0.25f * s;
                qx = (r21 - r12) / s;
                qy = (r02 - r20) / s;
                qz = (r10 - r01) / s;
            }
            else if (r00 > r11 && r00 > r22)
            {
                float s = 2f * (float)Math.Sqrt(1f + r00 - r11 - r22);
                qw = (r21 - r12) / s;
                qx = 0.25f * s;
                qy = (r01 + r10) / s;
                qz = (r02 + r20) / s;
            }
            else if (r11 > r22)
            {
                float s = 2f * (float)Math.Sqrt(1f + r11 - r00 - r22);
                qw = (r02 - r20) / s;
                qx = (r01 + r10) / s;
                qy = 0.25f * s;
                qz = (r12 + r21) / s;
            }
            else
            {
                float s = 2f * (float)Math.Sqrt(1f + r22 - r00 - r11);
                qw = (r10 - r01) / s;
                qx = (r02 + r20) / s;
                qy = (r12 + r21) / s;
                qz = 0.25f * s;
            }

            node["translation"] = new JArray { m12, m13, m14 };
            node["rotation"] = new JArray { qx, qy, qz, qw };
            node["scale"] = new JArray { sx, sy, sz };
        }

        private static void WriteGlb(string path, string json, byte[] binData, uint version)
        {
            var jsonBytes = Encoding.UTF8.GetBytes(json);
            // Chunks must end on a 4-byte boundary. For example, 10 bytes of JSON get 2 pad bytes,
            // while 12 get 0 because of the outer % 4.
            int jsonPad = (4 - (jsonBytes.Length % 4)) % 4;
            var paddedJson = new byte[jsonBytes.Length + jsonPad];
            Buffer.BlockCopy(jsonBytes, 0, paddedJson, 0, jsonBytes.Length);
            for (int i = jsonBytes.Length; i < paddedJson.Length; i++)
                paddedJson[i] = 0x20; // JSON padding uses spaces

            // The total counts the file header, every chunk header and every payload, so it must
            // use the padded JSON length.
            uint totalSize = (uint)(HeaderSize + ChunkHeaderSize + paddedJson.Length);
            if (binData != null)
                totalSize += (uint)(ChunkHeaderSize + binData.Length);

            // File.Create truncates the existing file. The original bytes were already read into
            // memory, so the rewrite replaces them.
            using var fs = File.Create(path);
            using var bw = new BinaryWriter(fs);

            // GLB header
            bw.Write(GlbMagic);
            bw.Write(version);
            bw.Write(totalSize);

            // JSON chunk
            bw.Write((uint)paddedJson.Length);
            bw.Write(ChunkJson);
            bw.Write(paddedJson);

            // BIN chunk
            if (binData != null)
            {
                bw.Write((uint)binData.Length);
                bw.Write(ChunkBin);
                bw.Write(binData);
            }
        }
    }
}
