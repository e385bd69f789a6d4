using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Flashes an object once: its CanvasGroup fades in, then back out, over the given time.
/// Playing again restarts the flash.
/// </summary>
[RequireComponent(typeof(CanvasGroup))]
public class FadeInOut : MonoBehaviour
{
    private int playId;

    /// <summary>Completes when the flash ends (or is restarted, or the object is destroyed).</summary>
    public async UniTask Play(float duration)
    {
        int id = ++playId;
        var group = GetComponent<CanvasGroup>() ?? gameObject.AddComponent<CanvasGroup>();
        gameObject.SetActive(true);
        float half = Mathf.Max(0.0001f, duration * 0.5f);
        float t = 0f;
        while (t < duration)
        {
            if (this == null || id != playId) return;
            group.alpha = t < half ? t / half : 1f - (t - half) / half;
            await UniTask.Yield();
            t += Time.deltaTime;
        }
        if (this != null && id == playId) group.alpha = 0f;
    }
}
