using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace PelnoRo
{
    /// <summary>
    /// Engine-free RGBA image the AI layer passes around: decoded from PNG/JPG bytes, read and written
    /// per pixel, encoded back to PNG/JPG and to a data URI for LLM and provider requests.
    /// Rows are stored bottom-up, as textures are.
    /// </summary>
    public class ImageData
    {
        public string name;
        public int width { get; private set; }
        public int height { get; private set; }
        public bool isReadable { get; private set; } = true;
        /// <summary>Has a size and pixels that can be read.</summary>
        public bool IsValid => width > 0 && height > 0 && isReadable;
        /// <summary>The raw RGBA pixel bytes, top row first; null once released.</summary>
        public byte[] Bytes => isReadable ? ToRgbaTopDown() : null;
        private Color[] pixels;

        public ImageData(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        /// <summary>Decodes PNG/JPG bytes, replacing size and pixels. False when the bytes are not an image.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            width = img.Width;
            height = img.Height;
            pixels = new Color[width * height];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = ((height - 1 - y) * width + x) * 4;
                pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
            }
            isReadable = !markNonReadable;
            return true;
        }

        public Color GetPixel(int x, int y)
        {
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != pixels.Length) throw new ArgumentException("Pixel count does not match the image size.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        /// <summary>Releases the pixel data; the image is no longer readable afterwards.</summary>
        public void Dispose()
        {
            pixels = new Color[0];
            width = height = 0;
            isReadable = false;
        }

        /// <summary>Pixels are kept in memory; nothing to upload.</summary>
        public void Apply() { }

        private byte[] ToRgbaTopDown()
        {
            var data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var c = pixels[y * width + x];
                int i = ((height - 1 - y) * width + x) * 4;
                data[i] = ToByte(c.r); data[i + 1] = ToByte(c.g); data[i + 2] = ToByte(c.b); data[i + 3] = ToByte(c.a);
            }
            return data;
        }

        private static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);

        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(ToRgbaTopDown(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(ToRgbaTopDown(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
            return ms.ToArray();
        }

        /// <summary>A data URI of the file at path with the given media type; null when the file is missing.</summary>
        public static string ToDataUri(string path, string mimeType)
            => File.Exists(path) ? $"data:{mimeType ?? "application/octet-stream"};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}" : null;

        /// <summary>A JPEG data URI of the image, for requests that take inline images.</summary>
        public string ToDataUri(int quality = 85) => "data:image/jpeg;base64," + Convert.ToBase64String(EncodeToJPG(quality));
    }

    /// <summary>Engine-free RGBA colour, components 0..1.</summary>
    [Serializable]
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }
}
