/*
 * Builds a grayscale height texture from a color texture, and a packed normal texture from a
 * height texture. Both work on flat float buffers indexed y * w + x, and each pixel samples
 * neighbors that wrap around the edges. CreateHeightMapFromAlbedoLocal takes the luminance of each
 * pixel, runs BoxBlurInPlace passes and Normalize01, then writes gray pixels.
 * CreateNormalMapFromHeightLocal reads only the red channel, so the gray output of the first
 * method can feed straight into it.
 */
using UnityEngine;

// ------------------------
// Vision utils (local depth + normal)
// ------------------------

public static class VisionUtils
{
    // Tiny 3x3 box blur in place. 
    public static void BoxBlurInPlace(float[] data, int w, int h)
    {
    	// Averages go into a separate buffer so each one reads unblurred neighbors; the result is
    	// copied back at the end.
    	var tmp = new float[data.Length];
    	for (var y = 0; y < h; y++)
    	{
    		// Neighbors wrap around: with h = 4, row 0 takes row 3 as its upper neighbor and row 3
    		// takes row 0 as its lower one.
    		var ym1 = (y - 1 + h) % h;
    		var y0 = y;
    		var yp1 = (y + 1) % h;
    		for (var x = 0; x < w; x++)
    		{
    			var xm1 = (x - 1 + w) % w;
    			var x0 = x;
    			var xp1 = (x + 1) % w;
    			var sum = 0f;
    			sum += data[ym1 * w + xm1] + data[ym1 * w + x0] + data[ym1 * w + xp1];
    			sum += data[y0  * w + xm1] + data[y0  * w + x0] + data[y0  * w + xp1];
    			sum += data[yp1 * w + xm1] + data[yp1 * w + x0] + data[yp1 * w + xp1];
    			tmp[y * w + x] = sum / 9f;
    		}
    	}
    	System.Array.Copy(tmp, data, data.Length);
    }
    
    // Normalize 0..1
    public static void Normalize01(float[] data)
    {
    	var min = float.PositiveInfinity;
    	var max = float.NegativeInfinity;
    	for (var i = 0; i < data.Length; i++)
    	{
    		if (data[i] < min) min = data[i];
    		if (data[i] > max) max = data[i];
    	}
    	// The range floor keeps a constant buffer from dividing by zero: all values of 0.5 map to
    	// 0 instead of NaN.
    	var range = Mathf.Max(1e-6f, max - min);
    	for (var i = 0; i < data.Length; i++)
    	{
    		data[i] = (data[i] - min) / range;
    	}
    }

    /// <summary>
    /// Heuristic grayscale height (brightness → 0..1). Not true depth.
    /// </summary>
    public static Texture2D CreateHeightMapFromAlbedoLocal(Texture2D albedo, float gamma = 2.2f, int blurPasses = 1)
    {
        if (albedo == null)
            return null;

        var readable = albedo.MakeReadable();
        var w = readable.width;
        var h = readable.height;
        var pixels = readable.GetPixels();
        // The pixel array is already copied out, so the separate readable texture is no longer
        // needed.
        if (readable != albedo) Object.Destroy(readable);

        var lum = new float[w * h];
        for (var i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            // Linearize then compute luminance
            var lr = Mathf.Pow(c.r, gamma);
            var lg = Mathf.Pow(c.g, gamma);
            var lb = Mathf.Pow(c.b, gamma);
            // The weights sum to 1, so white gives 1 and black gives 0.
            var y = 0.2126f * lr + 0.7152f * lg + 0.0722f * lb; // linear luminance
            lum[i] = y;
        }

        // Light blur to suppress high-frequency edges
        for (var i = 0; i < Mathf.Max(0, blurPasses); i++)
            BoxBlurInPlace(lum, w, h);

        // The darkest pixel becomes 0 and the brightest becomes 1, so heights are relative to this
        // image.
        Normalize01(lum);

        var result = new Texture2D(w, h, TextureFormat.RGBA32, false);
        var outPix = new Color[w * h];
        for (var i = 0; i < outPix.Length; i++)
        {
            var t = lum[i];
            outPix[i] = new Color(t, t, t, 1f);
        }
        result.SetPixels(outPix);
        result.Apply();
        return result;
    }

    /// <summary>
    /// Converts a heightmap to a tangent-space normal map (local-space detail only).
    /// </summary>
    public static Texture2D  CreateNormalMapFromHeightLocal(Texture2D heightMap, float strength = 1f)
    {
        if (heightMap == null)
            return null;

        var w = heightMap.width;
        var h = heightMap.height;
        var px = heightMap.GetPixels();
        var h01 = new float[w * h];
        for (var i = 0; i < px.Length; i++) h01[i] = px[i].r;

        var packed = new Color[w * h];
        // The floor keeps a zero or negative strength from inverting or zeroing the tilt.
        var s = Mathf.Max(0.0001f, strength);

        for (var y = 0; y < h; y++)
        {
            var ym1 = (y - 1 + h) % h;
            var y0 = y;
            var yp1 = (y + 1) % h;

            for (var x = 0; x < w; x++)
            {
                var xm1 = (x - 1 + w) % w;
                var x0 = x;
                var xp1 = (x + 1) % w;

                // Sobel
                float tl = h01[ym1 * w + xm1], tc = h01[ym1 * w + x0], tr = h01[ym1 * w + xp1];
                float ml = h01[y0  * w + xm1], mc = h01[y0  * w + x0], mr = h01[y0  * w + xp1];
                float bl = h01[yp1 * w + xm1], bc = h01[yp1 * w + x0], br = h01[yp1 * w + xp1];

                // On a flat area dx = dy = 0, so the normal is (0,0,1) and is packed as
                // (0.5,0.5,1).
                var dx = (tr + 2f * mr + br) - (tl + 2f * ml + bl);
                var dy = (bl + 2f * bc + br) - (tl + 2f * tc + tr);

                // Strength scales the tilt while z stays at 1. For example, dx = 1 and s = 1 give
                // (-0.707,0,0.707) after normalizing, which packs to about (0.15,0.5,0.85).
                var n = new Vector3(-dx * s, -dy * s, 1f);
                n.Normalize();

                packed[y * w + x] = new Color(0.5f * (n.x + 1f), 0.5f * (n.y + 1f), 0.5f * (n.z + 1f), 1f);
            }
        }

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels(packed);
        tex.Apply();
        return tex;
    }
}
