using System;
using UnityEngine;
using UnityEngine.EventSystems;

// Added at runtime to each inventory button; the closeup only runs its
// hover spin while the pointer is over it.
internal sealed class InventoryItemHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action OnEnter;
    public Action OnExit;

    public void OnPointerEnter(PointerEventData _) => OnEnter?.Invoke();
    public void OnPointerExit(PointerEventData _) => OnExit?.Invoke();
}
