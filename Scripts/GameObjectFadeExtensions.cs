using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Fades a UI object in or out through a CanvasGroup on it (added when missing).
/// </summary>
public static class GameObjectFadeExtensions
{
    /// <summary>
    /// Activates the object and fades its alpha up to 1. Unless showInstantly is set, the fade starts
    /// from 0; with it, the object shows at once at the alpha it has.
    /// </summary>
    public static async UniTask FadeIn(this GameObject go, float duration = 0.5f, bool showInstantly = false, bool unscaledTime = false)
    {
        if (go == null) return;
        var group = go.GetOrAddComponent<CanvasGroup>();
        group.DOKill();
        if (!showInstantly) group.alpha = 0f;
        go.SetActive(true);
        await group.DOFade(1f, duration).SetUpdate(unscaledTime).ToUniTask();
    }

    /// <summary>
    /// Fades the object's alpha down to 0, then deactivates it, or destroys it when destroy is set.
    /// </summary>
    public static async UniTask FadeOut(this GameObject go, bool destroy = false, float duration = 0.5f, bool unscaledTime = false)
    {
        if (go == null) return;
        var group = go.GetOrAddComponent<CanvasGroup>();
        group.DOKill();
        await group.DOFade(0f, duration).SetUpdate(unscaledTime).ToUniTask();
        if (go == null) return;
        if (destroy) Object.Destroy(go);
        else go.SetActive(false);
    }
}
