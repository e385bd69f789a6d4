using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Opens the tooltip while the pointer is over this object; a click pins it open (the name-card
/// modal) until the click is repeated or ClearPin is called. One pin exists at a time.
/// </summary>
public class TooltipOpener : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    [TextArea] public string text;

    private static TooltipOpener pinned;
    private Func<string> textFunction;
    private TextAlignmentOptions alignment = TextAlignmentOptions.BottomLeft;

    private string CurrentText => textFunction != null ? textFunction() : text;

    public void SetText(string value)
    {
        text = value;
        textFunction = null;
    }

    public void SetTextFunction(Func<string> function)
    {
        textFunction = function;
    }

    public void SetAlignment(TextAlignmentOptions value)
    {
        alignment = value;
    }

    public static bool IsPinned => pinned != null;

    public static void ClearPin()
    {
        pinned = null;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (IsPinned) return;
        TooltipPopup.OpenAtObject(CurrentText, gameObject, alignment);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (IsPinned) return;
        TooltipPopup.Close();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (pinned == this)
        {
            TooltipPopup.Close();
            return;
        }
        TooltipPopup.OpenAtObject(CurrentText, gameObject, alignment);
        pinned = this;
    }

    private void OnDisable()
    {
        if (pinned == this) TooltipPopup.Close();
    }
}
