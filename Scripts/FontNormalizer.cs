using UnityEngine;
using UnityEngine.UIElements;
using TMPro;

/// <summary>
/// Normalizes Toolkit TextElements and TMP_Text to the Typography scale token system.
/// </summary>
public static class FontNormalizer
{
    /// <summary>
    /// Normalizes all TextElement instances within UIDocument hierarchies that use ScaleWithScreenSize.
    /// Preserves the original font size in userData.
    /// </summary>
    public static ToolkitReport NormalizeAllToolkitDocuments(bool captureSkipReasons = false)
    {
        System.Collections.Generic.List<string> skipReasons = captureSkipReasons ? new System.Collections.Generic.List<string>(8) : null;
        int elementsNormalized = 0;
        int documentsSkipped = 0;

        var documents = Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None);

        foreach (var doc in documents)
        {
            if (!ShouldNormalizeToolkitDocument(doc, out string skipWhy))
            {
                documentsSkipped++;
                skipReasons?.Add(skipWhy);
                continue;
            }

            if (doc.rootVisualElement == null)
            {
                documentsSkipped++;
                skipReasons?.Add(FormatDoc(doc) + ": rootVisualElement null");
                continue;
            }

            elementsNormalized += NormalizeVisualSubtree(doc.rootVisualElement);
        }

        // An empty array stands in for the list when reasons are not captured, so SkipReasons is
        // never null.
        return new ToolkitReport(elementsNormalized, documentsSkipped, skipReasons ?? (System.Collections.Generic.IReadOnlyList<string>)System.Array.Empty<string>());
    }

    /// <summary>
    /// Normalizes all active TextMeshProUGUI components in the loaded scenes.
    /// </summary>
    public static TmpReport NormalizeTmpUnderKnownCanvases()
    {
        // This overload leaves out inactive objects, and the loop also skips anything not active
        // in the hierarchy.
        var tmpTexts = Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None);
        int tmpNormalized = 0;

        foreach (var tmp in tmpTexts)
        {
            if (tmp == null) continue;
            if (!tmp.gameObject.activeInHierarchy) continue;

            // Check if cached, if not cache the original size
            float originalSize;
            // The first size seen is cached, so repeated runs always snap from that original size
            // and never from an already snapped one.
            var cache = tmp.GetComponent<FontSizeCache>();
            if (cache == null)
            {
                cache = tmp.gameObject.AddComponent<FontSizeCache>();
                cache.OriginalSize = tmp.fontSize;
                cache.Captured = true;
            }
            else if (!cache.Captured)
            {
                cache.OriginalSize = tmp.fontSize;
                cache.Captured = true;
            }

            originalSize = cache.OriginalSize;

            var normalized = Typography.Normalize(originalSize);

            // Apply normalization
            tmp.fontSize = normalized;
            tmpNormalized++;

            Debug.Log($"Normalized TMP: {tmp.name} | {originalSize} → {normalized}");
        }

        return new TmpReport(tmpNormalized);
    }

    private static bool ShouldNormalizeToolkitDocument(UIDocument doc, out string reason)
    {
        reason = null;

        if (doc == null)
        {
            reason = "(null UIDocument)";
            return false;
        }

        var docGo = doc.gameObject;

        // UIDocuments whose GameObject name starts with "StoryGraphUI" are never normalized.
        if (docGo != null && docGo.name.StartsWith("StoryGraphUI"))
        {
            reason = FormatDoc(doc) + ": StoryGraph UI";
            return false;
        }

        var settings = doc.panelSettings;
        if (settings == null)
        {
            reason = FormatDoc(doc) + ": no PanelSettings";
            return false;
        }

        // Only documents whose panels scale with screen size are normalized; other scale modes are
        // reported as skipped.
        if (settings.scaleMode != PanelScaleMode.ScaleWithScreenSize)
        {
            reason = $"{FormatDoc(doc)}: PanelSettings.scaleMode={settings.scaleMode} (not ScaleWithScreenSize / DefaultPanelSettings)";
            return false;
        }

        return true;
    }

    private static string FormatDoc(UIDocument doc)
    {
        if (doc == null) return "?";
        return doc.gameObject.name;
    }

    private static int NormalizeVisualSubtree(VisualElement root)
    {
        int count = 0;

        root.Query<TextElement>().ForEach(te =>
        {
            if (te == null) return;

            // TextField 的子 TextElement 是 inline edit caret 模式下 IME 渲染管線的注入點，
            // Normalize 會改掉該路徑字型大小或間距造成 caret 跳動。
            if (te.GetFirstAncestorOfType<TextField>() != null) return;

            float originalPx = ReadBaseFontSizePx(te);
            // Elements whose size cannot be read as pixels are left unchanged.
            if (originalPx <= 0f) return;

            // The original size is stored in userData only when userData is not already this type.
            // Other userData on the element is overwritten.
            var ud = te.userData as ToolkitOriginalFontUserData;
            if (ud == null)
            {
                ud = new ToolkitOriginalFontUserData { OriginalPx = originalPx };
                te.userData = ud;
            }

            float normalized = Typography.Normalize(ud.OriginalPx);
            te.style.fontSize = new StyleLength(new Length(normalized, LengthUnit.Pixel));
            count++;
        });

        return count;
    }

    /// <summary>
    /// Attempts to read the base font size from a TextElement.
    /// </summary>
    private static float ReadBaseFontSizePx(TextElement te)
    {
        // Try resolvedStyle first (this is the computed value accounting for stylesheets)
        var resolvedPx = te.resolvedStyle.fontSize;
        // Falls back to the inline style when the resolved size is zero or not yet computed, as
        // happens before layout.
        if (resolvedPx > 0.01f)
        {
            return resolvedPx;
        }

        // Fallback to inline style if resolvedStyle is not set
        var style = te.style.fontSize;
        if (style.keyword == StyleKeyword.Undefined)
        {
            var v = style.value;
            if (v.unit == LengthUnit.Pixel)
            {
                return v.value;
            }
        }

        return 0f;
    }

    /// <summary>
    /// Private userData class for storing original Toolkit text size.
    /// </summary>
    private sealed class ToolkitOriginalFontUserData
    {
        internal float OriginalPx;
    }

    /// <summary>
    /// Report from NormalizeAllToolkitDocuments.
    /// </summary>
    public readonly struct ToolkitReport
    {
        public readonly int ElementsNormalized;
        public readonly int DocumentsSkipped;
        /// <summary>略過的原因，供診斷（僅在 captureSkipReasons 為 true 時填入）。</summary>
        public readonly System.Collections.Generic.IReadOnlyList<string> SkipReasons;

        public ToolkitReport(int elementsNormalized, int documentsSkipped, System.Collections.Generic.IReadOnlyList<string> skipReasons)
        {
            ElementsNormalized = elementsNormalized;
            DocumentsSkipped = documentsSkipped;
            SkipReasons = skipReasons;
        }
    }

    /// <summary>
    /// Report from NormalizeTmpUnderKnownCanvases.
    /// </summary>
    public readonly struct TmpReport
    {
        public readonly int ComponentsNormalized;

        public TmpReport(int componentsNormalized)
        {
            ComponentsNormalized = componentsNormalized;
        }
    }
}
