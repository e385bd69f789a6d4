using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Cysharp.Threading.Tasks;

namespace Utils
{
    /// <summary>
    /// Memory-efficient texture loader that keeps textures in GPU memory and optionally
    /// scales them down to reduce memory usage. Large textures stored as readable Texture2D
    /// can use a lot of memory; this class addresses that by compressing and optionally
    /// scaling textures.
    /// </summary>
    public static class MemoryEfficientTextureLoader
    {
        // Maximum texture dimension to keep in memory (scale down if larger)
        // Note: Memory usage is primarily determined by texture resolution, not disk file size
        public static int MaxTextureDimension = 1024; // Default 1K max
        public static int MaxTextureDimensionForMobile = 512; // Max for mobile platforms (aggressive downscale to fit memory budget)
        public static int MaxTextureDimensionForLowEndDevices = 256; // More aggressive downscaling for low-end devices
        
        // Use compressed texture formats for low-end devices (if available)
        public static bool UseCompressedFormatsOnLowEnd = true;
        
        // Whether to compress readable textures to a GPU format (reduces memory significantly)
        public static bool CompressToGPUFormat = true;
        
        // Check if device is low-end (uses memory-optimized settings)
        public static bool IsLowEndDevice
        {
            // Any one of these three conditions is enough to count the device as low-end. Memory
            // sizes are reported in megabytes, and a shader level of 35 corresponds to shader
            // model 3.5.
            get
            {
                // Consider devices with < 3GB RAM or < 1GB GPU RAM as low-end
                return SystemInfo.systemMemorySize < 3000 || 
                       SystemInfo.graphicsMemorySize < 1000 ||
                       SystemInfo.graphicsShaderLevel < 35;
            }
        }

        /// <summary>
        /// Downloads and loads a texture from URL, scaling it down if it's too large.
        /// Keeps the texture in GPU memory (non-readable) to save RAM.
        /// On low-end devices, scales textures more aggressively.
        /// </summary>
        /// <param name="url">URL to download texture from</param>
        /// <param name="nonReadable">If true, texture will be marked non-readable to free CPU memory</param>
        /// <returns>Memory-optimized Texture2D</returns>
        public static async UniTask<Texture2D> LoadFromUrl(string url, bool nonReadable = true)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            // When nonReadable is true, the downloaded texture never has a CPU copy.
            using (var request = UnityWebRequestTexture.GetTexture(url, nonReadable))
            {
                try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    return null;
                }

                var texture = DownloadHandlerTexture.GetContent(request);
                
                // Calculate effective max dimension (use more aggressive scaling on low-end devices)
                int effectiveMaxDimension = GetEffectiveMaxDimension();
                
                // Check if texture needs scaling
                if (texture != null && (texture.width > effectiveMaxDimension || texture.height > effectiveMaxDimension))
                {
                    // Blitting works on non-readable textures as well, because it reads from GPU
                    // memory. The result always comes back readable, which is why it is marked
                    // non-readable again below.
                    var scaledTexture = ScaleTextureGPU(texture, effectiveMaxDimension);
                    UnityEngine.Object.Destroy(texture);
                    texture = scaledTexture;
                    
                    // Mark scaled texture as non-readable if requested
                    if (nonReadable && texture != null)
                    {
                        MakeNonReadable(texture);
                    }
                    
                    // Force GC on low-end devices after scaling to free memory
                    if (IsLowEndDevice)
                    {
                        ForceGarbageCollection();
                    }
                }

                // Compress readable textures to a GPU format if enabled
                if (texture != null && CompressToGPUFormat && !nonReadable)
                {
                    texture = CompressTexture(texture);
                }

                return texture;
            }
        }
        
        /// <summary>
        /// Gets the effective maximum texture dimension based on device capabilities
        /// </summary>
        private static int GetEffectiveMaxDimension()
        {
            // Each limit can only lower the result, never raise it. On a mobile low-end device
            // with the defaults, min(1024, 512, 256) gives 256.
            int effectiveMax = MaxTextureDimension;
            
            if (Application.isMobilePlatform)
            {
                effectiveMax = Mathf.Min(effectiveMax, MaxTextureDimensionForMobile);
            }
            
            if (IsLowEndDevice)
            {
                effectiveMax = Mathf.Min(effectiveMax, MaxTextureDimensionForLowEndDevices);
            }
            
            return effectiveMax;
        }

        /// <summary>
        /// Downloads and loads a texture from URL with explicit scaling
        /// </summary>
        public static async UniTask<Texture2D> LoadFromUrlScaled(string url, int maxDimension, bool nonReadable = false)
        {
            // Apply device-specific limits
            maxDimension = Mathf.Min(maxDimension, GetEffectiveMaxDimension());
            
            // First load normally
            var texture = await LoadFromUrl(url, false); // Keep readable temporarily for scaling
            
            if (texture == null)
            {
                return null;
            }

            // Check if we need to scale down
            if (texture.width <= maxDimension && texture.height <= maxDimension)
            {
                // No scaling needed, just make non-readable if requested
                if (nonReadable)
                {
                    MakeNonReadable(texture);
                }
                return texture;
            }

            // Scale down to save memory
            var scaledTexture = ScaleTextureGPU(texture, maxDimension);
            UnityEngine.Object.Destroy(texture);

            // Force GC on low-end devices after scaling
            if (IsLowEndDevice)
            {
                ForceGarbageCollection();
            }

            // Optionally mark as non-readable to free CPU memory
            if (nonReadable && scaledTexture != null)
            {
                MakeNonReadable(scaledTexture);
            }

            return scaledTexture;
        }

        /// <summary>
        /// Loads texture from byte array with memory optimization
        /// </summary>
        /// <param name="bytes">Texture byte data (PNG/JPG)</param>
        /// <param name="nonReadable">If true, marks texture as non-readable to free CPU memory</param>
        /// <returns>Memory-optimized Texture2D</returns>
        public static Texture2D LoadFromBytes(byte[] bytes, bool nonReadable = true)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            // Create texture (initially readable to allow loading)
            var texture = new Texture2D(2, 2);
            // LoadImage resizes the 2x2 placeholder to the image's real size. It returns false for
            // data it cannot decode, in which case the placeholder is destroyed so it does not
            // leak.
            if (!texture.LoadImage(bytes, nonReadable))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            // Check if we need to scale down
            int effectiveMaxDimension = GetEffectiveMaxDimension();
            if (texture.width > effectiveMaxDimension || texture.height > effectiveMaxDimension)
            {
                // Reload as readable so the texture can be scaled
                if (nonReadable)
                {
                    UnityEngine.Object.Destroy(texture);
                    texture = new Texture2D(2, 2);
                    texture.LoadImage(bytes, false); // Load readable first
                }

                var scaledTexture = ScaleTextureGPU(texture, effectiveMaxDimension);
                UnityEngine.Object.Destroy(texture);
                texture = scaledTexture;

                if (nonReadable && texture != null)
                {
                    MakeNonReadable(texture);
                }
                
                // Force GC on low-end devices after scaling
                if (IsLowEndDevice)
                {
                    ForceGarbageCollection();
                }
            }

            // Optionally compress readable textures to a GPU format
            if (texture != null && CompressToGPUFormat && !nonReadable)
            {
                texture = CompressTexture(texture);
            }

            return texture;
        }

        /// <summary>
        /// Loads texture from byte array with explicit scaling
        /// </summary>
        public static Texture2D LoadFromBytesScaled(byte[] bytes, int maxDimension, bool nonReadable = false)
        {
            // Apply device-specific limits
            maxDimension = Mathf.Min(maxDimension, GetEffectiveMaxDimension());
            
            // First load normally
            var texture = LoadFromBytes(bytes, false); // Keep readable temporarily for scaling

            if (texture == null)
            {
                return null;
            }

            // Check if we need to scale down
            if (texture.width <= maxDimension && texture.height <= maxDimension)
            {
                // No scaling needed
                if (nonReadable)
                {
                    MakeNonReadable(texture);
                }
                return texture;
            }

            // Scale down to save memory
            var scaledTexture = ScaleTextureGPU(texture, maxDimension);
            UnityEngine.Object.Destroy(texture);

            // Force GC on low-end devices after scaling
            if (IsLowEndDevice)
            {
                ForceGarbageCollection();
            }

            // Optionally mark as non-readable to free CPU memory
            if (nonReadable && scaledTexture != null)
            {
                MakeNonReadable(scaledTexture);
            }

            return scaledTexture;
        }

        /// <summary>
        /// Loads texture from local file path with memory optimization
        /// </summary>
        /// <param name="filePath">Local file path (relative or absolute)</param>
        /// <param name="maxDimension">Maximum dimension (0 = only the device-based limits apply)</param>
        /// <param name="nonReadable">If true, marks texture as non-readable to free CPU memory</param>
        /// <returns>Memory-optimized Texture2D</returns>
        public static async UniTask<Texture2D> LoadFromFile(string filePath, int maxDimension = 0, bool nonReadable = true)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return null;
            }

            // Load via file:// URL
            var fileUrl = $"file://{Path.GetFullPath(filePath).Replace("\\", "/")}";
            
            // A maxDimension of zero or less skips the explicit limit, and only the device-based
            // limits apply.
            if (maxDimension > 0)
            {
                return await LoadFromUrlScaled(fileUrl, maxDimension, nonReadable);
            }

            return await LoadFromUrl(fileUrl, nonReadable);
        }

        /// <summary>
        /// Downloads texture data only (no texture creation) - useful for file storage
        /// </summary>
        public static async UniTask<byte[]> DownloadBytesOnly(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }

            using (var request = UnityWebRequest.Get(url))
            {
                // The response is buffered fully in managed memory; the returned array holds the
                // entire body.
                request.downloadHandler = new DownloadHandlerBuffer();
                try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    return null;
                }

                return request.downloadHandler.data;
            }
        }

        /// <summary>
        /// Downloads data and saves directly to file (bypasses GPU/CPU memory)
        /// </summary>
        public static async UniTask<bool> DownloadToFile(string url, string savePath)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(savePath))
            {
                return false;
            }

            using (var request = UnityWebRequest.Get(url))
            {
                // Ensure directory exists
                var directory = Path.GetDirectoryName(savePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Data is streamed straight to disk without being held in memory. On failure the
                // function returns false, and a partial file may still be left on disk.
                request.downloadHandler = new DownloadHandlerFile(savePath);
                try { await request.SendWebRequest(); } catch (UnityWebRequestException) { }

                return request.result == UnityWebRequest.Result.Success;
            }
        }

        /// <summary>
        /// Optimizes existing texture by scaling and making non-readable
        /// </summary>
        public static Texture2D Optimize(Texture2D source)
        {
            if (source == null)
            {
                return null;
            }

            int effectiveMaxDimension = GetEffectiveMaxDimension();
            
            // Scale if needed
            if (source.width > effectiveMaxDimension || source.height > effectiveMaxDimension)
            {
                var scaled = ScaleTextureGPU(source, effectiveMaxDimension);
                // The source is never destroyed here and stays the caller's to release. When no
                // scaling happens, it is returned unchanged and still readable.
                if (scaled != null && scaled != source)
                {
                    MakeNonReadable(scaled);
                    return scaled;
                }
            }

            return source;
        }

        /// <summary>
        /// Scales texture using a GPU blit, then reads the result back into a new texture.
        /// This is much more memory-efficient than CPU-based scaling
        /// </summary>
        private static Texture2D ScaleTextureGPU(Texture2D source, int maxDimension)
        {
            if (source == null)
            {
                return null;
            }

            // Calculate scaled dimensions
            float scale = Mathf.Min(
                (float)maxDimension / source.width,
                (float)maxDimension / source.height
            );

            // When the scale is 1 or more, the same instance is returned. Callers that destroy the
            // source after scaling rely on having checked the size first, or they would destroy
            // their own result.
            if (scale >= 1.0f)
            {
                // No scaling needed
                return source;
            }

            // Both axes use the same factor, so the aspect ratio is kept, and each side is clamped
            // to at least 1 pixel. With a max of 512, a 2048x1024 source gives scale 0.25 and a
            // result of 512x256.
            int newWidth = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int newHeight = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));

            // Create target RenderTexture for GPU blit
            var renderTexture = RenderTexture.GetTemporary(
                newWidth,
                newHeight,
                0,
                RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Default
            );

            // Blit source to target (GPU-to-GPU operation, no CPU move)
            var previousRT = RenderTexture.active;
            
            // Bilinear filtering on the source makes the downscaling blit average neighbouring
            // texels instead of picking single ones. This changes the caller's texture too, which
            // matters in Optimize, where the source is handed back to the caller.
            source.filterMode = FilterMode.Bilinear;
            Graphics.Blit(source, renderTexture);

            // Read back to CPU texture
            RenderTexture.active = renderTexture;
            
            // The result is RGB24, so any alpha channel is lost, and it has no mipmaps. It is a
            // new readable texture owned by the caller; the temporary render texture is released
            // here.
            var scaledTexture = new Texture2D(
                newWidth,
                newHeight,
                TextureFormat.RGB24,
                false
            );
            scaledTexture.filterMode = FilterMode.Bilinear;
            scaledTexture.wrapMode = source.wrapMode;
            // Copy pixels from RenderTexture to Texture2D
            scaledTexture.ReadPixels(new Rect(0, 0, newWidth, newHeight), 0, 0);
            // Apply uploads the read-back pixels to the GPU. Mipmaps are not regenerated because
            // the texture was created without them.
            scaledTexture.Apply(false);
            
            // Restore previous render texture and release temporary
            RenderTexture.active = previousRT;
            RenderTexture.ReleaseTemporary(renderTexture);

            return scaledTexture;
        }

        /// <summary>
        /// Compresses texture to GPU-native format (reduces memory significantly on low-end devices)
        /// </summary>
        private static Texture2D CompressTexture(Texture2D source)
        {
            if (source == null || !source.isReadable)
            {
                return source;
            }

            // Compress to GPU format (ETC2, ASTC, etc. depending on platform)
            source.Compress(true); // High quality compression
            // Apply with makeNoLongerReadable set to true uploads the data and frees the CPU copy.
            // After this call, GetPixels and further Compress calls on the texture are no longer
            // possible.
            source.Apply(false, true); // Non-readable after compression
            
            return source;
        }

        /// <summary>
        /// Marks texture as non-readable to free CPU memory (keeps in GPU)
        /// </summary>
        private static void MakeNonReadable(Texture2D texture)
        {
            if (texture != null && texture.isReadable)
            {
                texture.Apply(false, true); // Make non-readable
            }
        }

        /// <summary>
        /// Forces garbage collection to free memory (useful after texture operations on low-end devices)
        /// </summary>
        private static void ForceGarbageCollection()
        {
            // WaitForPendingFinalizers runs between the two collections so that objects released
            // by finalizers are gone before unused assets are unloaded.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Resources.UnloadUnusedAssets();
        }

        /// <summary>
        /// Unloads unused textures to free memory (call periodically or when switching scenes)
        /// </summary>
        public static void UnloadUnusedTextures()
        {
            Resources.UnloadUnusedAssets();
            GC.Collect();
        }

        /// <summary>
        /// Estimates memory usage of a texture in bytes
        /// </summary>
        public static long EstimateMemoryUsage(Texture2D texture)
        {
            if (texture == null)
            {
                return 0;
            }

            // Get approximate bytes per pixel based on format
            int bytesPerPixel = texture.format switch
            {
                TextureFormat.RGB24 => 3,
                TextureFormat.RGBA32 => 4,
                TextureFormat.ARGB32 => 4,
                TextureFormat.RGB565 => 2,
                TextureFormat.RGBA4444 => 2,
                TextureFormat.DXT1 => 1,
                TextureFormat.DXT5 => 1,
                TextureFormat.ETC_RGB4 => 1,
                TextureFormat.ETC2_RGB => 1,
                TextureFormat.ETC2_RGBA8 => 1,
                TextureFormat.PVRTC_RGB4 => 1,
                TextureFormat.ASTC_4x4 => 1,
                TextureFormat.ASTC_6x6 => 1,
                _ => 4 // Default assume RGBA32
            };
            
            // The multiplication is done in long so large sizes cannot overflow. For example, a
            // 1024x1024 RGB24 texture gives 3,145,728 bytes before the adjustments below.
            long memoryUsage = (long)texture.width * texture.height * bytesPerPixel;
            
            // Add CPU memory if readable
            if (texture.isReadable)
            {
                // Readable textures are counted twice, once for the CPU copy and once for the GPU
                // copy. The 1024x1024 RGB24 example becomes 6,291,456 bytes.
                memoryUsage *= 2; // Rough estimate: CPU copy + GPU copy
            }

            // Add mipmaps if enabled
            if (texture.mipmapCount > 1)
            {
                // A full mip chain adds about a third of the base level. The example then grows to
                // roughly 8.4 million bytes, which displays as 8.0 MB.
                memoryUsage = (long)(memoryUsage * 1.33f); // Mipmaps add ~33%
            }

            return memoryUsage;
        }

        /// <summary>
        /// Gets human-readable memory usage string
        /// </summary>
        public static string GetMemoryUsageString(Texture2D texture)
        {
            long bytes = EstimateMemoryUsage(texture);
            
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }
            else if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0f:F1} KB";
            }
            else
            {
                return $"{bytes / (1024.0f * 1024.0f):F1} MB";
            }
        }
    }
}
