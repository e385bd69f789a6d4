/*
 * Holds drawing settings for a character debug view: label helpers that file drawings under one of
 * two group names, plus arrow lengths, text height and a facing colour.
 */
using UnityEngine;

public class CharacterDebugView : MonoBehaviour
{
    private const string DrawGroup = "CharDbg";
    private const string BootstrapGroup = "CharDbgInit";
    private static string Tag(string handleCaption = "") => ShapeDebugViewer.GroupedDebugLabel(DrawGroup, handleCaption);
    /// <summary>
    /// Unlike Tag, BootstrapTag always passes an empty caption.
    /// </summary>
    private static string BootstrapTag() => ShapeDebugViewer.GroupedDebugLabel(BootstrapGroup, "");
    private const float ArrowLength = 0.6f;
    private const float TextHeightAboveHead = 0.4f;
    private static readonly Color FacingColor = new Color(1f, 0.4f, 0.7f); // hot pink
    private const float FacingArrowMaxLength = 3.0f;

}
