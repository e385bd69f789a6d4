/*
 * Keeps one shared tooltip instance and the object it is tied to, if any. Open and OpenAtObject
 * create the instance from UIInterface.TooltipPrefab under UIInterface.TopCanvas when none exists,
 * and otherwise reuse it. Close destroys it. For object tooltips, TooltipClosedForObject fires for
 * the previous target before TooltipOpenedForObject fires for the new one. Every frame the
 * instance measures its text, steps the font size down until it fits the root canvas, and places
 * itself above the pointer, clamped inside a screen margin.
 */
using Object = UnityEngine.Object;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class TooltipPopup : MonoBehaviour
{
    /// <summary>
    /// Shared by every caller. It is reset to null only by Close, so the next Open has to
    /// instantiate again.
    /// </summary>
    public static TooltipPopup CurrentTooltip = null;
    public static bool IsShowingObjectTooltip => targetObject != null;
    /// <summary>
    /// Null for plain Open tooltips, which makes IsShowingObjectTooltip false even while a text
    /// tooltip is visible.
    /// </summary>
    private static GameObject targetObject;
    public TextMeshProUGUI tooltipText;

    public float YOffset = 35;
    /// <summary>
    /// Given in screen pixels. Update converts it to canvas units before it is used as the edge
    /// margin.
    /// </summary>
    public float ScreenMargin = 30;
    /// <summary>
    /// The shrink loop in Update stops once the font size is at or below this value.
    /// </summary>
    public int MinFontSize = 8;

    public float CornerOffset = 20; // Tooltip 距角落的距離

    public static DreamEvent<GameObject> TooltipOpenedForObject = new();
    public static DreamEvent<GameObject> TooltipClosedForObject = new();

    public static void Open(string text, TextAlignmentOptions alignment = TextAlignmentOptions.BottomLeft)
    {
        // 非 gameplay 模式不顯示，避免在 edit mode 下建立 tooltip 物件。
        // build 下 Application.isPlaying 永遠是 true。
        if (!Application.isPlaying) return;
        if (InputUtils.IsMobileOrSimulator) return;
        if (UIInterface.TooltipPrefab == null) return;

        var prev = targetObject;
        // If an object tooltip was showing, its target is closed first. No opened event follows,
        // because a plain tooltip has no target.
        if (prev != null) TooltipClosedForObject.Invoke(prev);

        if (CurrentTooltip == null) CurrentTooltip = Instantiate(UIInterface.TooltipPrefab, UIInterface.TopCanvas.transform);
        CurrentTooltip.tooltipText.text = text;
        CurrentTooltip.tooltipText.alignment = alignment;
        targetObject = null;
    }

    public static void OpenAtObject(string text, GameObject target, TextAlignmentOptions alignment = TextAlignmentOptions.BottomLeft)
    {
        if (!Application.isPlaying) return;
        if (InputUtils.IsMobileOrSimulator) return;
        if (UIInterface.TooltipPrefab == null) return;
        // When the target is already showing, the method returns early, so new text or alignment
        // for that target is not applied.
        if (target == targetObject) return; // 同一物件重複觸發，略過（避免不必要的廣播）

        var prev = targetObject;
        // Close comes before open, so a listener always sees the old target end before the new one
        // starts.
        if (prev != null) TooltipClosedForObject.Invoke(prev);

        if (CurrentTooltip == null) CurrentTooltip = Instantiate(UIInterface.TooltipPrefab, UIInterface.TopCanvas.transform);
        CurrentTooltip.tooltipText.text = text;
        CurrentTooltip.tooltipText.alignment = alignment;
        targetObject = target;
        TooltipOpenedForObject.Invoke(target);
    }

    public static void Close()
    {
        // 名片 modal 應隨 tooltip 一併結束（防止 mouse-off / pin 釋放後 modal 留殘）
        TooltipOpener.ClearPin();

        // The target is captured and cleared before the event fires, so a handler that reads
        // IsShowingObjectTooltip sees false.
        var prev = targetObject;

        if (CurrentTooltip != null)
        {
            Destroy(CurrentTooltip.gameObject);
            // Cleared at once, even though Destroy only takes effect later in the frame, so an
            // Open in the same frame makes a new instance.
            CurrentTooltip = null;
        }

        targetObject = null;
        if (prev != null) TooltipClosedForObject.Invoke(prev);
    }

    void Start()
    {
        // Positions the tooltip as soon as the instance starts, in addition to the regular
        // per-frame pass.
        Update();
    }

    void Update()
    {
        Vector2 mousePosition;
        RectTransform tooltipRect;
        Canvas canvas;
        Rect canvasRect;
        Vector2 tooltipSize;
        Vector2 offset;
        Vector3 newLocalPosition;
        float minX, maxX, minY, maxY;

        // 嘗試獲取滑鼠位置
        if (!InputUtils.TryGetPointerPosition(out mousePosition))
        {
            // With no pointer position the tooltip stays where it was last placed.
            return; // 如果無法獲取位置則不更新
        }

        tooltipRect = GetComponent<RectTransform>();
        // Using rootCanvas means the bounds are those of the outermost canvas, not of a nested
        // one.
        canvas = tooltipRect.GetComponentInParent<Canvas>().rootCanvas;
        canvasRect = canvas.GetComponent<RectTransform>().rect; // 取得Canvas的邊界

        // 強制重新計算文字佈局以獲取準確尺寸
        tooltipText.ForceMeshUpdate();
        // The mesh update and the layout rebuild have to run first, or rect.size would still
        // reflect the previous text.
        LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipRect);
        tooltipSize = tooltipRect.rect.size;

        // Example: the text is 2000 units wide at size 20 on a 1920-wide canvas. The font drops to
        // 19, the layout is rebuilt and measured again, and so on. The size is never restored, so
        // later frames start from the reduced size.
        while ((tooltipSize.x > canvasRect.width || tooltipSize.y > canvasRect.height) && tooltipText.fontSize > MinFontSize)
        {
            tooltipText.fontSize -= 1;
            tooltipText.ForceMeshUpdate();
            LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipRect);
            tooltipSize = tooltipRect.rect.size; // 重新獲取尺寸
        }

        // 獲取Canvas範圍，考慮螢幕寬高比（畫素→Canvas 單位用 UIUtil 統一）
        newLocalPosition = Utils.UIUtil.ScreenToCanvasPosition(canvas, mousePosition + new Vector2(0, YOffset));
        // Subtracting the converted origin leaves only the canvas-space size of ScreenMargin, with
        // no position offset in it.
        offset = Utils.UIUtil.ScreenToCanvasPosition(canvas, new Vector2(ScreenMargin, ScreenMargin))
               - Utils.UIUtil.ScreenToCanvasPosition(canvas, Vector2.zero);

        // 根據 Tooltip pivot 明確計算四個方向的邊界（pivot = 名片上「錨定」的那個角落 / 中心）
        // 容許 name card 往任一方向延伸只要還在 ScreenMargin 範圍內
        var pivot = tooltipRect.pivot;
        // Example with pivot (0,0), width 300, canvas x from -960 to 960, margin 30: minX is -930
        // and maxX is 630. The left edge stays 30 from the left side and the right edge 30 from
        // the right side.
        minX = canvasRect.xMin + tooltipSize.x * pivot.x + offset.x;
        maxX = canvasRect.xMax - tooltipSize.x * (1 - pivot.x) - offset.x;
        minY = canvasRect.yMin + tooltipSize.y * pivot.y + offset.y;
        maxY = canvasRect.yMax - tooltipSize.y * (1 - pivot.y) - offset.y;

        // 滑鼠在哪 tooltip 就在它旁邊（仍 clamp 在 ScreenMargin 範圍內避免超出畫面）
        newLocalPosition.x = Mathf.Clamp(newLocalPosition.x, minX, maxX);
        newLocalPosition.y = Mathf.Clamp(newLocalPosition.y, minY, maxY);

        tooltipRect.localPosition = newLocalPosition;
    }
}
