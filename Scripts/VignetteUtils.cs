/*
 * Builds a procedural radial-gradient sprite that is clear in the centre and darkens toward the
 * edges, and caches it in a static field. GetOrCreateVignette returns an existing object with the
 * given name or makes a new one that stretches over its parent. The new object's Image ignores
 * raycasts, uses the cached sprite and starts fully transparent. ClearCache destroys both the
 * sprite and its texture. ResetStatics drops the cached reference at startup.
 */
using UnityEngine;
using UnityEngine.UI;

public static class VignetteUtils
{
    // 快取 Sprite 以避免重複建立
    private static Sprite cachedVignetteSprite;
    /// <summary>
    /// 取得或建立暈影 UI 物件（可當作暈影層的唯一入口）
    /// </summary>
    /// <param name="parent">要放暈影的父節點（傳入 Canvas 或其他 UI 容器）</param>
    /// <param name="name">暈影物件名稱（預設 "Vignette"）</param>
    /// <param name="asSibling">true = 作為 parent 的兄弟節點（Last Sibling），避免遮擋子層；false = 作為 parent 的子節點</param>
    public static Image GetOrCreateVignette(Transform parent, string name = "Vignette", bool asSibling = true)
    {
        // 如果 asSibling 就找 parent.parent，否則找 parent
        var searchParent = asSibling && parent.parent != null ? parent.parent : parent;

        // 查找是否已存在暈影物件
        var existing = searchParent?.Find(name);
        // Transform.Find with a plain name looks only at direct children. If a match has no Image,
        // this returns null.
        if (existing != null)
        {
            return existing.GetComponent<Image>();
        }

        // 創建暈影物件
        var vignetteObj = new GameObject(name);

        // 設置父級
        if (asSibling && parent.parent != null)
        {
            // With worldPositionStays false, the new object takes layout values relative to its
            // new parent instead of keeping its world placement.
            vignetteObj.transform.SetParent(parent.parent, false);
            // Drawn last among its siblings, so it renders above them.
            vignetteObj.transform.SetAsLastSibling(); // 放在最後，確保渲染在最上層
        }
        else
        {
            vignetteObj.transform.SetParent(parent, false);
        }

        // 添加 RectTransform 並設置為全屏
        var rectTransform = vignetteObj.AddComponent<RectTransform>();
        // Anchors at zero and one with zero offsets stretch the rect over the whole parent.
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;

        // 添加 Image 組件
        var vignetteImage = vignetteObj.AddComponent<Image>();
        // Keeps the overlay from catching clicks meant for the UI beneath it.
        vignetteImage.raycastTarget = false; // 不阻擋點擊事件

        vignetteImage.sprite = GetVignetteSprite();
        vignetteImage.type = Image.Type.Simple;
        vignetteImage.preserveAspect = false;

        // 設置初始顏色為透明
        vignetteImage.color = new Color(0, 0, 0, 0);

        return vignetteImage;
    }

    /// <summary>
    /// Runs before the first scene loads in each play session. With domain reload off, statics keep
    /// values from the previous session, so the cache is cleared here.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        cachedVignetteSprite = null;
    }

    /// <summary>
    /// 取得暈影 Sprite：快取命中直接回傳，否則建立並快取。
    /// </summary>
    public static Sprite GetVignetteSprite()
    {
        // The first call creates the sprite with default arguments. Every later call returns the
        // same instance until ClearCache or ResetStatics runs.
        if (cachedVignetteSprite != null) return cachedVignetteSprite;
        cachedVignetteSprite = CreateVignetteSprite();
        return cachedVignetteSprite;
    }

    /// <summary>
    /// 清除內存快取的 Sprite 及其貼圖。
    /// </summary>
    public static void ClearCache()
    {
        if (cachedVignetteSprite == null) return;
        // The texture is read before the sprite is destroyed, because only the sprite holds the
        // reference to it.
        var tex = cachedVignetteSprite.texture;
        Object.Destroy(cachedVignetteSprite);
        if (tex != null) Object.Destroy(tex);
        cachedVignetteSprite = null;
    }

    /// <summary>
    /// 創建一個徑向漸變暈影 Sprite（中心透明，四周逐漸變暗）
    /// </summary>
    /// <param name="size">Sprite 邊長（像素）</param>
    /// <param name="innerRadius">內圓半徑（0-1），此範圍內保持透明</param>
    /// <param name="maxAlpha">最暗處的透明度（0-1）</param>
    public static Sprite CreateVignetteSprite(int size = 256, float innerRadius = 0.5f, float maxAlpha = 0.75f)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.filterMode = FilterMode.Bilinear;

        // Distance is divided by half the size, so it is 1 at the middle of each edge and about
        // 1.414 at the corners.
        var center = new Vector2(size / 2f, size / 2f);
        var maxDistance = size / 2f;
        var outerRange = 1f - innerRadius;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                var pos = new Vector2(x, y);
                var distance = Vector2.Distance(pos, center) / maxDistance;

                // 計算透明度：內圓內為 0，之後線性增加到 maxAlpha
                var alpha = 0f;
                if (distance > innerRadius)
                {
                    // Example with innerRadius 0.5 and maxAlpha 0.75: a distance of 0.75 gives
                    // alpha 0.375, and the edge middle gives 0.75. Corners exceed 1, which the
                    // RGBA32 format clamps to 1.
                    alpha = ((distance - innerRadius) / outerRange) * maxAlpha;
                }

                // 黑色 + 計算出的透明度
                var color = new Color(0f, 0f, 0f, alpha);
                texture.SetPixel(x, y, color);
            }
        }

        // Apply uploads the pixels set with SetPixel to the GPU. Without it the sprite would not
        // show the gradient.
        texture.Apply();

        // 創建 Sprite（這裡用標準 Sprite）
        var sprite = Sprite.Create(
            texture,
            new Rect(0, 0, size, size),
            new Vector2(0.5f, 0.5f)
        );

        return sprite;
    }
}
