// Stand-in for the game's server: placeholder media for the AI proxies — blank PNG images of the requested size
// (own encoder; an image edit's answer is its input image at that size), a minimal valid GLB mesh (rigged or not, a
// rigged one with or without one animation clip), a silent WAV of a given length, a minimal MP4 and FBX file.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Backend
{
    internal static class Media
    {
        /// <summary>A blank opaque RGBA PNG of the given size in one flat colour.</summary>
        public static byte[] Png(int width, int height, byte r = 200, byte g = 200, byte b = 200)
        {
            width = Math.Clamp(width, 1, 8192);
            height = Math.Clamp(height, 1, 8192);
            var raw = new byte[(width * 4 + 1) * height];
            for (int y = 0; y < height; y++)
            {
                int row = y * (width * 4 + 1);
                for (int x = 0; x < width; x++)
                {
                    int i = row + 1 + x * 4;
                    raw[i] = r; raw[i + 1] = g; raw[i + 2] = b; raw[i + 3] = 255;
                }
            }
            return Encode(width, height, raw);
        }

        /// <summary>An image edit's answer: its input image (PNG or JPEG) as a PNG of the given size, by nearest pixel; null when the bytes are no image.</summary>
        public static byte[] Resized(byte[] image, int width, int height)
        {
            StbImageSharp.ImageResult src;
            try { src = StbImageSharp.ImageResult.FromMemory(image, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return null; }
            width = Math.Clamp(width, 1, 8192);
            height = Math.Clamp(height, 1, 8192);
            var raw = new byte[(width * 4 + 1) * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Array.Copy(src.Data, ((long)y * src.Height / height * src.Width + (long)x * src.Width / width) * 4, raw, y * (width * 4 + 1) + 1 + x * 4, 4);
            return Encode(width, height, raw);
        }

        /// <summary>PNG bytes of RGBA rows, each led by its filter byte (0).</summary>
        static byte[] Encode(int width, int height, byte[] raw)
        {
            using var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) zs.Write(raw);
            var ihdr = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
            BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8; ihdr[9] = 6;
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            s.Write(head);
            s.Write(data);
            uint crc = Crc32(head.AsSpan(4), 0xFFFFFFFF);
            crc = Crc32(data, crc) ^ 0xFFFFFFFF;
            var c = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(c, crc);
            s.Write(c);
        }

        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint Crc32(ReadOnlySpan<byte> data, uint crc)
        {
            foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        /// <summary>Width and height for an OpenAI-style size ("1024x1536", "auto") or an aspect ratio ("16:9") at a long side.</summary>
        public static (int w, int h) Size(string size, string aspect = null, int longSide = 1024)
        {
            if (!string.IsNullOrEmpty(size))
            {
                var parts = size.ToLowerInvariant().Split('x', '*', '×');
                if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h) && w > 0 && h > 0) return (w, h);
                if (size.EndsWith("K", StringComparison.OrdinalIgnoreCase) && int.TryParse(size[..^1], out var k)) longSide = 1024 * k;
            }
            if (!string.IsNullOrEmpty(aspect))
            {
                // The preset names stand only for ratios at the long side, so square gives
                // 1024×1024 by default, whereas the image APIs that use these presets make square
                // 512×512 and keep 1024×1024 for square_hd.
                var named = aspect.ToLowerInvariant() switch
                {
                    "square" or "square_hd" => "1:1", "landscape_4_3" => "4:3", "landscape_16_9" => "16:9",
                    "portrait_4_3" => "3:4", "portrait_16_9" => "9:16", _ => aspect,
                };
                var ar = named.Split(':');
                if (ar.Length == 2 && double.TryParse(ar[0], System.Globalization.CultureInfo.InvariantCulture, out var a) &&
                    double.TryParse(ar[1], System.Globalization.CultureInfo.InvariantCulture, out var b) && a > 0 && b > 0)
                    return a >= b ? (longSide, (int)Math.Round(longSide * b / a)) : ((int)Math.Round(longSide * a / b), longSide);
            }
            // With neither a parsed size nor a ratio, which includes OpenAI's "auto", the result
            // is a square at the long side, 1024×1024 by default, whereas OpenAI lets the model
            // choose the size for "auto".
            return (longSide, longSide);
        }

        /// <summary>
        /// A minimal valid glTF 2.0 binary: one unit cube mesh (positions, normals, indices) in one node. A rigged one is a
        /// skinned cube (JOINTS_0/WEIGHTS_0: every vertex on the hip) with a skin over a biped skeleton whose joints carry the
        /// names the game maps to humanoid bones (Tripo's: Hip, Waist, Head, L_/R_ Upperarm, Forearm, Hand, Thigh, Calf, Foot).
        /// A rigged one given a clip name also carries one animation of that name: a one-second walk cycle swinging the thighs
        /// in turn (rotation keyframes at 0, 0.5 and 1 s, linear).
        /// </summary>
        public static byte[] Glb(string name = "mesh", bool rigged = false, string clip = null)
        {
            var corners = new List<float>();
            var normals = new List<float>();
            var idx = new List<ushort>();
            float[][] faceNormals = { new float[] { 1, 0, 0 }, new float[] { -1, 0, 0 }, new float[] { 0, 1, 0 }, new float[] { 0, -1, 0 }, new float[] { 0, 0, 1 }, new float[] { 0, 0, -1 } };
            foreach (var n in faceNormals)
            {
                int axis = Array.FindIndex(n, v => v != 0), u = (axis + 1) % 3, v2 = (axis + 2) % 3;
                int start = corners.Count / 3;
                foreach (var (su, sv) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    var p = new float[3];
                    p[axis] = n[axis] * 0.5f; p[u] = su * 0.5f; p[v2] = sv * 0.5f;
                    if (n[axis] < 0) p[u] = -p[u];
                    corners.AddRange(p);
                    normals.AddRange(n);
                }
                idx.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 }.Select(i => (ushort)i));
            }
            var bin = new MemoryStream();
            void Floats(IEnumerable<float> fs) { foreach (var f in fs) bin.Write(BitConverter.GetBytes(f)); }
            Floats(corners);
            int posLen = corners.Count * 4;
            Floats(normals);
            int nrmLen = normals.Count * 4;
            foreach (var i in idx) bin.Write(BitConverter.GetBytes(i));
            int idxLen = idx.Count * 2;
            while (bin.Length % 4 != 0) bin.WriteByte(0);
            // The skeleton: (name, parent, offset from the parent); each side's arm hangs from the waist, its leg from the hip.
            var bones = new List<(string Name, int Parent, float[] At)> { ("Hip", -1, new[] { 0f, 0f, 0f }), ("Waist", 0, new[] { 0f, 0.1f, 0f }), ("Head", 1, new[] { 0f, 0.3f, 0f }) };
            foreach (var (side, x) in new[] { ("L", 1f), ("R", -1f) })
            {
                int arm = bones.Count;
                bones.AddRange(new[] { (side + "_Upperarm", 1, new[] { 0.2f * x, 0.2f, 0f }), (side + "_Forearm", arm, new[] { 0.15f * x, 0f, 0f }), (side + "_Hand", arm + 1, new[] { 0.1f * x, 0f, 0f }) });
                int leg = bones.Count;
                bones.AddRange(new[] { (side + "_Thigh", 0, new[] { 0.1f * x, -0.05f, 0f }), (side + "_Calf", leg, new[] { 0f, -0.2f, 0f }), (side + "_Foot", leg + 1, new[] { 0f, -0.2f, 0f }) });
            }
            int vertexCount = corners.Count / 3, skinAt = (int)bin.Length;
            if (rigged)
            {
                for (int v = 0; v < vertexCount; v++) bin.Write(new byte[] { 0, 0, 0, 0 });
                for (int v = 0; v < vertexCount; v++) Floats(new[] { 1f, 0f, 0f, 0f });
                // Each joint's inverse bind matrix (column-major) undoes its rest position: a translation by minus its world offset.
                foreach (var bone in bones)
                {
                    var at = new float[3];
                    for (var b = bone; ; b = bones[b.Parent]) { for (int k = 0; k < 3; k++) at[k] += b.At[k]; if (b.Parent < 0) break; }
                    Floats(new[] { 1f, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -at[0], -at[1], -at[2], 1 });
                }
                if (clip != null)
                {
                    Floats(new[] { 0f, 0.5f, 1f });
                    // Each thigh's rotation about X: forward, back, forward (the right one in the opposite phase).
                    foreach (var phase in new[] { 1f, -1f })
                        foreach (var swing in new[] { phase, -phase, phase })
                            Floats(new[] { MathF.Sin(0.2f * swing), 0f, 0f, MathF.Cos(0.2f * swing) });
                }
            }
            var binBytes = bin.ToArray();
            var json = new JObject
            {
                ["asset"] = new JObject { ["version"] = "2.0", ["generator"] = "backend stand-in" },
                ["scene"] = 0,
                ["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) }),
                ["nodes"] = new JArray(new JObject { ["name"] = name, ["mesh"] = 0 }),
                ["meshes"] = new JArray(new JObject
                {
                    ["name"] = name,
                    ["primitives"] = new JArray(new JObject { ["attributes"] = new JObject { ["POSITION"] = 0, ["NORMAL"] = 1 }, ["indices"] = 2, ["material"] = 0 }),
                }),
                ["materials"] = new JArray(new JObject { ["name"] = "placeholder", ["pbrMetallicRoughness"] = new JObject { ["baseColorFactor"] = new JArray(0.8, 0.8, 0.8, 1.0), ["metallicFactor"] = 0.0 } }),
                ["buffers"] = new JArray(new JObject { ["byteLength"] = binBytes.Length }),
                ["bufferViews"] = new JArray(
                    new JObject { ["buffer"] = 0, ["byteOffset"] = 0, ["byteLength"] = posLen, ["target"] = 34962 },
                    new JObject { ["buffer"] = 0, ["byteOffset"] = posLen, ["byteLength"] = nrmLen, ["target"] = 34962 },
                    new JObject { ["buffer"] = 0, ["byteOffset"] = posLen + nrmLen, ["byteLength"] = idxLen, ["target"] = 34963 }),
                ["accessors"] = new JArray(
                    new JObject { ["bufferView"] = 0, ["componentType"] = 5126, ["count"] = corners.Count / 3, ["type"] = "VEC3", ["min"] = new JArray(-0.5, -0.5, -0.5), ["max"] = new JArray(0.5, 0.5, 0.5) },
                    new JObject { ["bufferView"] = 1, ["componentType"] = 5126, ["count"] = normals.Count / 3, ["type"] = "VEC3" },
                    new JObject { ["bufferView"] = 2, ["componentType"] = 5123, ["count"] = idx.Count, ["type"] = "SCALAR" }),
            };
            if (rigged)
            {
                var attributes = (JObject)json["meshes"][0]["primitives"][0]["attributes"];
                attributes["JOINTS_0"] = 3;
                attributes["WEIGHTS_0"] = 4;
                json["nodes"][0]["skin"] = 0;
                json["scenes"][0]["nodes"] = new JArray(0, 1);
                for (int b = 0; b < bones.Count; b++)
                {
                    var children = Enumerable.Range(0, bones.Count).Where(c => bones[c].Parent == b).Select(c => c + 1).ToList();
                    var node = new JObject { ["name"] = bones[b].Name, ["translation"] = new JArray(bones[b].At) };
                    if (children.Count > 0) node["children"] = new JArray(children);
                    ((JArray)json["nodes"]).Add(node);
                }
                json["skins"] = new JArray(new JObject { ["inverseBindMatrices"] = 5, ["joints"] = new JArray(Enumerable.Range(1, bones.Count)), ["skeleton"] = 1 });
                foreach (var (length, target) in new[] { (vertexCount * 4, 34962), (vertexCount * 16, 34962), (bones.Count * 64, 0) })
                {
                    var view = new JObject { ["buffer"] = 0, ["byteOffset"] = skinAt, ["byteLength"] = length };
                    if (target != 0) view["target"] = target;
                    ((JArray)json["bufferViews"]).Add(view);
                    skinAt += length;
                }
                ((JArray)json["accessors"]).Add(new JObject { ["bufferView"] = 3, ["componentType"] = 5121, ["count"] = vertexCount, ["type"] = "VEC4" });
                ((JArray)json["accessors"]).Add(new JObject { ["bufferView"] = 4, ["componentType"] = 5126, ["count"] = vertexCount, ["type"] = "VEC4" });
                ((JArray)json["accessors"]).Add(new JObject { ["bufferView"] = 5, ["componentType"] = 5126, ["count"] = bones.Count, ["type"] = "MAT4" });
                if (clip != null)
                {
                    ((JArray)json["bufferViews"]).Add(new JObject { ["buffer"] = 0, ["byteOffset"] = skinAt, ["byteLength"] = 12 + 2 * 48 });
                    ((JArray)json["accessors"]).Add(new JObject { ["bufferView"] = 6, ["componentType"] = 5126, ["count"] = 3, ["type"] = "SCALAR", ["min"] = new JArray(0.0), ["max"] = new JArray(1.0) });
                    var channels = new JArray();
                    var samplers = new JArray();
                    foreach (var (thigh, s) in new[] { ("L_Thigh", 0), ("R_Thigh", 1) })
                    {
                        ((JArray)json["accessors"]).Add(new JObject { ["bufferView"] = 6, ["byteOffset"] = 12 + s * 48, ["componentType"] = 5126, ["count"] = 3, ["type"] = "VEC4" });
                        samplers.Add(new JObject { ["input"] = 6, ["output"] = 7 + s, ["interpolation"] = "LINEAR" });
                        channels.Add(new JObject { ["sampler"] = s, ["target"] = new JObject { ["node"] = 1 + bones.FindIndex(b => b.Name == thigh), ["path"] = "rotation" } });
                    }
                    json["animations"] = new JArray(new JObject { ["name"] = clip, ["channels"] = channels, ["samplers"] = samplers });
                }
            }
            var jsonBytes = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
            int jsonPad = (4 - jsonBytes.Length % 4) % 4;
            using var glb = new MemoryStream();
            void U32(uint v) => glb.Write(BitConverter.GetBytes(v));
            U32(0x46546C67); U32(2); U32((uint)(12 + 8 + jsonBytes.Length + jsonPad + 8 + binBytes.Length));
            U32((uint)(jsonBytes.Length + jsonPad)); U32(0x4E4F534A);
            glb.Write(jsonBytes);
            for (int i = 0; i < jsonPad; i++) glb.WriteByte(0x20);
            U32((uint)binBytes.Length); U32(0x004E4942);
            glb.Write(binBytes);
            return glb.ToArray();
        }

        /// <summary>A silent 16-bit mono PCM WAV of the given length.</summary>
        public static byte[] Wav(double seconds, int sampleRate = 22050)
        {
            int samples = (int)Math.Round(Math.Clamp(seconds, 0.1, 600) * sampleRate);
            int dataLen = samples * 2;
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLen); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(sampleRate); w.Write(sampleRate * 2); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLen);
            w.Write(new byte[dataLen]);
            return ms.ToArray();
        }

        /// <summary>A silent MPEG-1 Layer III stream (128 kbit/s, 44.1 kHz, mono) of the given length.</summary>
        public static byte[] Mp3(double seconds)
        {
            const int frameBytes = 417;
            int frames = Math.Max(1, (int)Math.Ceiling(Math.Clamp(seconds, 0.1, 600) * 44100 / 1152));
            var bytes = new byte[frames * frameBytes];
            for (int f = 0; f < frames; f++)
            {
                int o = f * frameBytes;
                bytes[o] = 0xFF; bytes[o + 1] = 0xFB; bytes[o + 2] = 0x90; bytes[o + 3] = 0xC4;
            }
            return bytes;
        }

        /// <summary>Audio in the wanted format ("mp3"/"mpeg" or WAV) as (bytes, extension).</summary>
        public static (byte[] bytes, string ext) Audio(double seconds, string format) =>
            format != null && (format.Contains("mp3", StringComparison.OrdinalIgnoreCase) || format.Contains("mpeg", StringComparison.OrdinalIgnoreCase))
                ? (Mp3(seconds), "mp3") : (Wav(seconds), "wav");

        /// <summary>Seconds of speech for a text at an ordinary speaking rate.</summary>
        public static double SpeechSeconds(string text) => Math.Max(0.5, Web.WordCount(text) / 2.5);

        /// <summary>A minimal ISO-BMFF (MP4) file: ftyp, a movie header of the given duration, an empty media box.</summary>
        public static byte[] Mp4(double seconds)
        {
            using var ms = new MemoryStream();
            void Box(string type, byte[] payload)
            {
                var h = new byte[8];
                BinaryPrimitives.WriteInt32BigEndian(h, 8 + payload.Length);
                Encoding.ASCII.GetBytes(type, 0, 4, h, 4);
                ms.Write(h); ms.Write(payload);
            }
            Box("ftyp", Encoding.ASCII.GetBytes("isom").Concat(new byte[] { 0, 0, 2, 0 }).Concat(Encoding.ASCII.GetBytes("isomiso2mp41")).ToArray());
            var mvhd = new byte[100];
            BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(12), 1000);
            BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(16), (int)(Math.Max(0.1, seconds) * 1000));
            BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(20), 0x00010000);
            BinaryPrimitives.WriteInt16BigEndian(mvhd.AsSpan(24), 0x0100);
            foreach (var (off, v) in new[] { (36, 0x00010000), (52, 0x00010000), (68, 0x40000000) }) BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(off), v);
            BinaryPrimitives.WriteInt32BigEndian(mvhd.AsSpan(96), 1);
            var moov = new MemoryStream();
            var mh = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(mh, 8 + mvhd.Length);
            Encoding.ASCII.GetBytes("mvhd", 0, 4, mh, 4);
            moov.Write(mh); moov.Write(mvhd);
            Box("moov", moov.ToArray());
            Box("mdat", Array.Empty<byte>());
            return ms.ToArray();
        }

        /// <summary>A minimal binary FBX (header and an empty top-level record list).</summary>
        public static byte[] Fbx()
        {
            var ms = new MemoryStream();
            ms.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  \0"));
            ms.Write(new byte[] { 0x1A, 0x00 });
            ms.Write(BitConverter.GetBytes(7400));
            ms.Write(new byte[13]);
            return ms.ToArray();
        }
    }
}
