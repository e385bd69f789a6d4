/*
 * Shows a glow behind a badge: Play flashes it in while scaling it up, then leaves it pulsing in a
 * loop, and Reset hides it again. The glow image is made on the first Play as a child of the given
 * RectTransform and kept for later plays. Only one DOTween sequence is held at a time, and Kill
 * stops it along with any tween on the glow, so Play, Reset and Dispose can be called in any
 * order.
 */
using System;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Badge-reveal effect for the ceremony: a glow placed behind the badge that flashes in with a
/// scale punch on Play and then breathes until Reset. Owns the glow object; Dispose destroys it.
/// </summary>
public sealed class CeremonyBadgeVfx : IDisposable
{
    private const float FlashDuration = 0.35f;
    private const float PeakAlpha = 0.9f;
    private const float RestAlpha = 0.45f;
    private const float BreatheDuration = 1.2f;
    private const float StartScale = 0.6f;
    private const float GlowOversize = 1.25f;

    private readonly RectTransform reveal;
    private Image glow;
    private Sequence sequence;

    public CeremonyBadgeVfx(RectTransform reveal)
    {
        this.reveal = reveal;
    }

    public void Play()
    {
        if (reveal == null) return;
        EnsureGlow();
        // Killing first keeps an earlier flash or breathing loop from competing with the new one,
        // whose start alpha and scale are set next.
        Kill();

        glow.gameObject.SetActive(true);
        glow.color = glow.color.WithAlpha(0f);
        glow.rectTransform.localScale = Vector3.one * StartScale;

        sequence = DOTween.Sequence();
        sequence.Append(glow.DOFade(PeakAlpha, FlashDuration).SetEase(Ease.OutQuad));
        sequence.Join(glow.rectTransform.DOScale(Vector3.one, FlashDuration).SetEase(Ease.OutBack));
        sequence.Append(glow.DOFade(RestAlpha, FlashDuration).SetEase(Ease.InOutSine));
        // After the flash (0.35 s up to 0.9 alpha, then 0.35 s down to 0.45), a new sequence fades
        // between 0.45 and 0.63 alpha, 1.2 s each way, with no end. It replaces the field, so Kill
        // can still stop it.
        sequence.OnComplete(() =>
        {
            if (glow == null) return;
            sequence = DOTween.Sequence();
            sequence.Append(glow.DOFade(PeakAlpha * 0.7f, BreatheDuration).SetEase(Ease.InOutSine));
            sequence.SetLoops(-1, LoopType.Yoyo);
        });
    }

    public void Reset()
    {
        Kill();
        if (glow == null) return;
        glow.color = glow.color.WithAlpha(0f);
        glow.rectTransform.localScale = Vector3.one * StartScale;
        glow.gameObject.SetActive(false);
    }

    public void Dispose()
    {
        Kill();
        if (glow != null)
            UnityEngine.Object.Destroy(glow.gameObject);
        glow = null;
    }

    private void Kill()
    {
        sequence?.Kill();
        sequence = null;
        if (glow != null)
        {
            glow.DOKill();
            glow.rectTransform.DOKill();
        }
    }

    private void EnsureGlow()
    {
        if (glow != null) return;
        var go = new GameObject("BadgeGlow", typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(reveal, false);
        // As first sibling the glow is drawn before the reveal's other children, so it appears
        // behind them.
        rt.SetAsFirstSibling();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = reveal.rect.size * GlowOversize;
        glow = go.GetComponent<Image>();
        // With raycasting off, the glow does not catch clicks meant for the badge.
        glow.raycastTarget = false;
        glow.color = new Color(1f, 0.85f, 0.45f, 0f);
        go.SetActive(false);
    }
}
