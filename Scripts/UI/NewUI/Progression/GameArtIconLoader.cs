/*
 * Loads image bytes through DreamFile.Load, decodes them into a texture, and puts either one
 * sliced badge or the whole image on a VisualElement's background. Load returns at once and the
 * work continues asynchronously. Every texture and sprite created across all Load calls is kept
 * until Dispose destroys it. Failures are logged as warnings and leave the icon unchanged.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Backend;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Progression
{
    // Loads an icon sheet via DreamFile.Load and slices it into per-ending sprites.
    // Dispose() destroys every sprite and texture created during the run — Sprite.Create
    // detaches the sprite from the backing Texture2D, so Object.Destroy(tex) alone doesn't release it.
    public sealed class GameArtIconLoader : IDisposable
    {
        private readonly List<Texture2D> ownedTextures = new();
        private readonly List<Sprite>    ownedSprites  = new();

        public void Load(VisualElement icon, string iconPath, int iconCount, int iconIndex)
        {
            if (string.IsNullOrEmpty(iconPath)) return;
            // Forget discards the task; exceptions are caught and logged inside LoadAsync.
            LoadAsync(icon, iconPath, iconCount, iconIndex).Forget();
        }

        private async UniTaskVoid LoadAsync(VisualElement icon, string iconPath,
                                            int iconCount, int iconIndex)
        {
            try
            {
                (byte[] bytes, _) = await DreamFile.Load(iconPath);
                // Missing or empty data leaves the icon as it was.
                if (bytes == null || bytes.Length == 0) return;

                // The 2x2 size is only a placeholder, because LoadImage replaces the texture's
                // size with the decoded image's.
                var tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, bytes))
                {
                    // An undecodable texture is destroyed here, since it was never added to
                    // ownedTextures.
                    UnityEngine.Object.Destroy(tex);
                    return;
                }
                // The texture is tracked before slicing, so Dispose still releases it if slicing
                // throws.
                ownedTextures.Add(tex);

                if (iconCount > 0)
                {
                    var (cols, rows) = EndingBadgeSheetSlicer.ComputeGrid(iconCount);
                    var sprites = EndingBadgeSheetSlicer.Slice(tex, iconCount, cols, rows);
                    // Every slice is kept, including those not displayed, so that Dispose frees
                    // them all.
                    ownedSprites.AddRange(sprites);

                    // An out-of-range index sets no image, but the slices stay owned.
                    if (iconIndex >= 0 && iconIndex < sprites.Length)
                    {
                        icon.style.backgroundImage = new StyleBackground(sprites[iconIndex]);
                        icon.style.backgroundSize  = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                    }
                }
                else
                {
                    // iconCount=0 → whole sheet is a single sprite, no slicing.
                    icon.style.backgroundImage = new StyleBackground(tex);
                    icon.style.backgroundSize  = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; objects added to the lists before the failure remain
                // owned.
                Debug.LogWarning($"[GameArtIconLoader] Failed to load '{iconPath}': {e.Message}");
            }
        }

        public void Dispose()
        {
            foreach (var s in ownedSprites)
                if (s != null) UnityEngine.Object.Destroy(s);
            ownedSprites.Clear();

            foreach (var t in ownedTextures)
                if (t != null) UnityEngine.Object.Destroy(t);
            ownedTextures.Clear();
        }
    }
}
