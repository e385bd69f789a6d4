/*
 * A popup whose Show and Hide only toggle its GameObject's active state. Both are virtual.
 */
using UnityEngine;

public class PopupBase : MonoBehaviour
{
    public virtual void Show()
    {
        gameObject.SetActive(true);
    }

    public virtual void Hide()
    {
        gameObject.SetActive(false);
    }
}
