/*
 * Shows the full text of the attached TextMeshPro label in a centered tooltip popup, but only when
 * the text is currently truncated. Hovering or clicking tries to open it, and leaving the label or
 * destroying it closes the popup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Utils;

public class TooltipTruncatedText : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    private TextMeshProUGUI textComponent;

    private void Start()
    {
        textComponent = GetComponent<TextMeshProUGUI>();
        
        MouseUtils.EnsureMouseInteractionComponents(gameObject);
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hovering does nothing while a tooltip is pinned, but a click still tries to open one.
        if(TooltipOpener.IsPinned)
            return;
        TryOpen();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        TooltipPopup.Close();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        TryOpen();
    }

    private void TryOpen()
    {
        if(textComponent != null && !string.IsNullOrEmpty(textComponent.text) && IsTextTruncated())
            TooltipPopup.Open(textComponent.text, TextAlignmentOptions.Center);
    }

    private bool IsTextTruncated()
    {
        if (textComponent == null)
            return false;
        // The forced mesh update makes isTextTruncated reflect the current text and size rather
        // than an older mesh.
        textComponent.ForceMeshUpdate();
        return textComponent.isTextTruncated;
    }

    private void OnDestroy()
    {
        TooltipPopup.Close();
    }
}
