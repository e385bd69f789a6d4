/*
 * Plays a staged, timed reveal on a UI overlay. The stages are a backdrop fade, a shader-driven
 * sweep and flash, a blurred content panel, decorative bars, the title and subtitle, and finally
 * the header, badge, social and action controls. Play resets everything to a hidden pose, then
 * awaits each phase in turn. Each phase starts DOTween tweens, records them in activeTweens, and
 * waits out its own length with UniTask delays tied to the current cancellation token. Stop and
 * FadeOut cancel that token, kill the recorded tweens and return every element to its hidden pose,
 * and OnDestroy frees the per-instance material copies made in Awake.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LeTai.Asset.TranslucentImage;

/// <summary>
/// Every Inspector reference is null-checked before use, so an element left unassigned is skipped
/// in its phase rather than failing the run.
/// </summary>
public class CeremonyController : MonoBehaviour
{
    [Header("Ceremony Elements")]
    [Tooltip("Full screen backdrop that fades in first")]
    [SerializeField] private Image backdrop;
    
    [Tooltip("The sweep effect image with CeremonySweep shader")]
    [SerializeField] private Image sweepEffect;
    
    [Tooltip("Main content panel with blur effect")]
    [SerializeField] private TranslucentImage contentPanel;
    
    [Tooltip("Top decorative bar with CeremonyBar shader")]
    [SerializeField] private Image topBar;
    
    [Tooltip("Bottom decorative bar with CeremonyBar shader")]
    [SerializeField] private Image bottomBar;
    
    [Tooltip("Main title text (e.g., ending title)")]
    [SerializeField] private TextMeshProUGUI titleText;
    
    [Tooltip("Optional secondary text (subtitle)")]
    [SerializeField] private TextMeshProUGUI subtitleText;

    /// <summary>
    /// Reset and fade both act on it only while its GameObject is active, so it must be activated
    /// before Play for it to appear.
    /// </summary>
    [Tooltip("Optional supplementary caption shown near the title (e.g. 'Ending 1 of 3'). Faded in with the subtitle in Phase 5. Owner toggles its GameObject active state externally — animation is skipped when inactive.")]
    [SerializeField] private TextMeshProUGUI endingCountText;
    
    [Tooltip("Optional header badge object shown near top")]
    [SerializeField] private GameObject header;

    [Tooltip("Image inside the header badge — its sprite is set to the AI-generated ending emblem when one is available. Drag the existing 'empty badge' icon here; GameCompletedUI swaps in the real badge once it loads.")]
    [SerializeField] private Image headerBadgeIcon;

    /// <summary>
    /// Applied to both the badge reveal rect and the badge icon in Awake and again after each
    /// sprite swap, so every icon gets the same 650×560 rect.
    /// </summary>
    private static readonly Vector2 HeaderBadgeSize = new Vector2(650f, 560f);
    
    [Tooltip("Optional top label shown above header (e.g., GAME COMPLETE)")]
    [SerializeField] private TextMeshProUGUI topHeaderText;

    /// <summary>
    /// Written to topHeaderText on every Play; an empty value leaves the label's current text in
    /// place.
    /// </summary>
    [Tooltip("Default text for top header label when present")]
    [SerializeField] private string topHeaderDefaultText = "Badge Unlocked";

    [Tooltip("Optional panel containing comment/share controls")]
    [SerializeField] private GameObject commentSharePanel;

    [Tooltip("Decorative glow lines and social row children revealed individually in Phase 6.")]
    [SerializeField] private GameObject socialGlowLine;
    [SerializeField] private GameObject headerGlowLine;
    [SerializeField] private Button socialLikeButton;
    [SerializeField] private Button socialShareButton;
    [SerializeField] private Button socialPublishButton;
    [SerializeField] private GameObject commentField;
    [SerializeField] private GameObject badgeReveal;
    
    [Tooltip("Primary action button (e.g., Continue, Play Again)")]
    [SerializeField] private Button primaryButton;
    
    [Tooltip("Secondary action button (e.g., Main Menu, Quit)")]
    [SerializeField] private Button secondaryButton;
    
    [Tooltip("Optional tertiary action button")]
    [SerializeField] private Button tertiaryButton;
    
    [Tooltip("Canvas group for the entire ceremony (for master fade)")]
    [SerializeField] private CanvasGroup ceremonyCanvasGroup;
    
    [Tooltip("Full screen perimeter glow effect with CeremonyScreenEffect shader")]
    [SerializeField] private Image screenEffect;
    
    [Header("Timing - Phase 1: Backdrop")]
    [SerializeField] private float backdropFadeDuration = 0.4f;
    /// <summary>
    /// Phase 1 fades the backdrop from the 0 set by the reset up to this alpha, so 0.7 leaves the
    /// scene partly visible behind it.
    /// </summary>
    [SerializeField] private float backdropTargetAlpha = 0.7f;
    [SerializeField] private float backdropDelay = 0f;
    
    [Header("Timing - Phase 2: Sweep Effect")]
    [SerializeField] private float sweepDelay = 0.1f;
    [SerializeField] private float sweepDuration = 0.6f;
    [SerializeField] private float expansionDuration = 0.4f;
    /// <summary>
    /// Not a wait after the sweep: the expansion starts this long before the sweep tween ends. With
    /// a 0.6 s sweep and 0.2 s here, the expansion and flash begin 0.4 s into the sweep.
    /// </summary>
    [SerializeField] private float expansionDelay = 0.2f;
    [SerializeField] private AnimationCurve sweepCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField] private AnimationCurve expansionCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    
    [Header("Timing - Phase 3: Content Panel")]
    [SerializeField] private float panelFadeDelay = 0.5f;
    [SerializeField] private float panelFadeDuration = 0.3f;
    
    [Header("Timing - Phase 4: Bars")]
    [SerializeField] private float barsDelay = 0.1f;
    [SerializeField] private float barsRevealDuration = 0.5f;
    
    [Header("Timing - Phase 5: Text")]
    [SerializeField] private float textDelay = 0.2f;
    [SerializeField] private float textScaleInDuration = 0.4f;
    /// <summary>
    /// The title grows from 0 to this scale in 60% of textScaleInDuration and settles back to 1 in
    /// the remaining 40%. With the defaults it reaches 1.3 at 0.24 s and 1 at 0.4 s.
    /// </summary>
    [SerializeField] private float textOvershootScale = 1.3f;
    [SerializeField] private float textFlashDuration = 0.15f;
    [SerializeField] private float textFlashIntensity = 3f;
    
    [SerializeField] private float subtitleDelay = 0.3f;
    [SerializeField] private float subtitleFadeDuration = 0.4f;
    
    [Header("Timing - Phase 6: Buttons")]
    [SerializeField] private float buttonsDelay = 0.3f;
    [SerializeField] private float buttonScaleInDuration = 0.35f;
    /// <summary>
    /// Shared by the buttons, the decorative elements and the top header label in Phase 6. With the
    /// defaults they reach 1.15 after 0.21 s and settle at 1 after 0.35 s.
    /// </summary>
    [SerializeField] private float buttonOvershootScale = 1.15f;
    [SerializeField] private float buttonStaggerDelay = 0.1f;
    
    [Header("Sweep Effect Settings")]
    [SerializeField] private float sweepFlashIntensity = 2f;
    /// <summary>
    /// Split 30/70: the flash rises for 30% of this value and falls for the other 70%, so 0.2 gives
    /// 0.06 s up and 0.14 s down.
    /// </summary>
    [SerializeField] private float sweepFlashDuration = 0.2f;
    
    [Header("Screen Effect Settings")]
    [SerializeField] private float screenEffectFadeInDuration = 0.3f;
    [SerializeField] private float screenEffectHoldDuration = 0f;
    
    [Header("Audio (Optional)")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip sweepSound;
    [SerializeField] private AudioClip impactSound;
    
    [Header("Debug")]
    [SerializeField] private bool playOnStart = false;
    [SerializeField] private string debugVictoryText = "YOU WIN!";
    [SerializeField] private string debugSubtitleText = "Congratulations!";
    
    private Material sweepMaterial;
    private Material topBarMaterial;
    private Material bottomBarMaterial;
    private Material screenEffectMaterial;
    /// <summary>
    /// Every tween a phase or helper starts is recorded here so CleanupTweens can kill them all at
    /// once.
    /// </summary>
    private List<Tween> activeTweens = new List<Tween>();
    private bool isPlaying = false;
    private Sequence currentSequence;
    private CeremonyBadgeVfx badgeVfx;
    /// <summary>
    /// Replaced on each Play. The phases read playToken instead of taking a parameter, so
    /// cancelling this source stops whichever run is current at its next delay.
    /// </summary>
    private CancellationTokenSource playCts;
    private CancellationToken playToken;
    
    /// <summary>
    /// Shader property IDs are resolved once, so the tween setters that run every frame avoid
    /// string lookups.
    /// </summary>
    private static readonly int PropSweepProgress = Shader.PropertyToID("_SweepProgress");
    private static readonly int PropExpansionProgress = Shader.PropertyToID("_ExpansionProgress");
    private static readonly int PropFlashIntensity = Shader.PropertyToID("_FlashIntensity");
    private static readonly int PropRevealProgress = Shader.PropertyToID("_RevealProgress");
    private static readonly int PropImpactScale = Shader.PropertyToID("_ImpactScale");
    private static readonly int PropEffectProgress = Shader.PropertyToID("_EffectProgress");
    
    /// <summary>
    /// Raised only when all phases finish without cancellation; Stop or FadeOut during a run means
    /// it is never raised for that run.
    /// </summary>
    public event Action OnCeremonyComplete;
    
    public bool IsPlaying => isPlaying;
    
    /// <summary>
    /// Materials must be copied before ResetToInitialState, because the reset writes shader
    /// properties only to those copies. The reset also builds the badge VFX through EnsureBadgeVfx.
    /// </summary>
    private void Awake()
    {
        InitializeMaterials();
        ApplyHeaderBadgeSize();
        ResetToInitialState();
    }
    
    private void Start()
    {
        if (playOnStart)
        {
            Play(debugVictoryText, debugSubtitleText).Forget();
        }
    }
    
    /// <summary>
    /// Cancels first so pending phase delays end. Tweens are killed before the materials are
    /// destroyed because their setters write into those materials every frame.
    /// </summary>
    private void OnDestroy()
    {
        playCts?.Cancel();
        CleanupTweens();
        CleanupMaterials();
        badgeVfx?.Dispose();
        badgeVfx = null;
    }
    
    /// <summary>
    /// Gives each shader-driven image its own material copy, so SetFloat calls change only this
    /// instance and not the shared material asset. An image without a material leaves the matching
    /// field null, which turns off that image's shader animation in later phases.
    /// </summary>
    private void InitializeMaterials()
    {
        if (sweepEffect != null && sweepEffect.material != null)
        {
            sweepMaterial = new Material(sweepEffect.material);
            sweepEffect.material = sweepMaterial;
        }
        
        if (topBar != null && topBar.material != null)
        {
            topBarMaterial = new Material(topBar.material);
            topBar.material = topBarMaterial;
        }
        
        if (bottomBar != null && bottomBar.material != null)
        {
            bottomBarMaterial = new Material(bottomBar.material);
            bottomBar.material = bottomBarMaterial;
        }
        
        if (screenEffect != null && screenEffect.material != null)
        {
            screenEffectMaterial = new Material(screenEffect.material);
            screenEffect.material = screenEffectMaterial;
        }
    }
    
    /// <summary>
    /// A null sprite, or no icon image, leaves the current icon untouched. Otherwise only the
    /// sprite changes and the fixed badge size is re-applied, so this works before or during a run.
    /// </summary>
    public void SetHeaderBadgeIcon(Sprite sprite)
    {
        if (headerBadgeIcon != null && sprite != null)
        {
            headerBadgeIcon.sprite = sprite;
            ApplyHeaderBadgeSize();
        }
    }

    private void ApplyHeaderBadgeSize()
    {
        if (badgeReveal != null && badgeReveal.transform is RectTransform badgeRect)
        {
            badgeRect.sizeDelta = HeaderBadgeSize;
        }

        if (headerBadgeIcon != null)
        {
            headerBadgeIcon.rectTransform.sizeDelta = HeaderBadgeSize;
        }
    }

    /// <summary>
    /// Builds the hidden start pose that the phases animate out of: alpha 0 on the backdrop, panel
    /// and texts, scale 0 on the animated transforms, shader progress at 0, and effect objects
    /// inactive. Running tweens are not killed here, which is why Stop calls CleanupTweens first.
    /// </summary>
    public void ResetToInitialState()
    {
        if (backdrop != null)
        {
            Color backdropColor = backdrop.color;
            backdrop.color = new Color(backdropColor.r, backdropColor.g, backdropColor.b, 0f);
        }
        
        if (sweepEffect != null)
        {
            sweepEffect.gameObject.SetActive(false);
            
            if (sweepMaterial != null)
            {
                sweepMaterial.SetFloat(PropSweepProgress, 0f);
                sweepMaterial.SetFloat(PropExpansionProgress, 0f);
                sweepMaterial.SetFloat(PropFlashIntensity, 0f);
            }
        }
        
        if (contentPanel != null)
        {
            Color panelColor = contentPanel.color;
            contentPanel.color = new Color(panelColor.r, panelColor.g, panelColor.b, 0f);
        }
        
        if (topBar != null)
        {
            topBar.gameObject.SetActive(false);
            
            if (topBarMaterial != null)
            {
                topBarMaterial.SetFloat(PropRevealProgress, 0f);
            }
        }
        
        if (bottomBar != null)
        {
            bottomBar.gameObject.SetActive(false);
            
            if (bottomBarMaterial != null)
            {
                bottomBarMaterial.SetFloat(PropRevealProgress, 0f);
            }
        }
        
        if (titleText != null)
        {
            // The title starts at scale 0 because Phase 5 scales it up; the subtitle below keeps
            // scale 1 because it only fades.
            titleText.transform.localScale = Vector3.zero;
            titleText.alpha = 0f;
        }
        
        if (subtitleText != null)
        {
            subtitleText.transform.localScale = Vector3.one;
            subtitleText.alpha = 0f;
        }

        // Checked for being active, matching Phase 5, which also skips an inactive caption.
        if (endingCountText != null && endingCountText.gameObject.activeSelf)
        {
            endingCountText.alpha = 0f;
        }
        
        // The header object itself is never hidden; Phase 6 only sets it active again.
        if (header != null)
        {
            header.SetActive(true);
        }
        
        if (topHeaderText != null)
        {
            topHeaderText.transform.localScale = Vector3.zero;
            topHeaderText.alpha = 0f;
        }
        
        if (commentSharePanel != null)
        {
            commentSharePanel.SetActive(false);
        }

        // Scale 0 plus CanvasGroup alpha 0 is the pose AnimateElementIn and AnimateButtonIn grow
        // from. AnimateButtonIn does not zero the scale itself, so the buttons rely on this reset.
        ResetRevealElement(socialGlowLine);
        ResetRevealElement(headerGlowLine);
        ResetRevealElement(commentField);
        ResetRevealElement(badgeReveal);
        // On the first reset, which happens in Awake, this also creates the badge VFX.
        EnsureBadgeVfx()?.Reset();
        ResetButton(socialLikeButton);
        ResetButton(socialShareButton);
        ResetButton(socialPublishButton);
        
        if (primaryButton != null)
        {
            ResetButton(primaryButton);
        }
        
        if (secondaryButton != null)
        {
            ResetButton(secondaryButton);
        }

        if (tertiaryButton != null)
        {
            ResetButton(tertiaryButton);
        }

        if (screenEffect != null)
        {
            screenEffect.gameObject.SetActive(false);
            
            if (screenEffectMaterial != null)
            {
                screenEffectMaterial.SetFloat(PropEffectProgress, 0f);
            }
        }
        
        if (ceremonyCanvasGroup != null)
        {
            // Restores the master alpha to 1, since FadeOut drives it to 0.
            ceremonyCanvasGroup.alpha = 1f;
        }
        
        isPlaying = false;
    }
    
    /// <summary>
    /// The await completes when the ceremony ends or is cancelled. Cancellation is caught inside,
    /// so callers never see OperationCanceledException. A call made while a run is in progress
    /// returns at once and changes nothing.
    /// </summary>
    public async UniTask Play(string victoryMessage = null, string subtitle = null)
    {
        if (isPlaying)
            return;
            
        // Activation comes before the reset so a controller deactivated by Stop can be replayed.
        gameObject.SetActive(true);
        
        ResetToInitialState();
        isPlaying = true;
        // Kept in a local so the catch block can tell whether this run still owns playCts.
        var cts = new CancellationTokenSource();
        playCts = cts;
        playToken = cts.Token;
        
        // Null or empty arguments keep whatever text the labels already show.
        if (titleText != null && !string.IsNullOrEmpty(victoryMessage))
        {
            titleText.text = victoryMessage;
        }
        
        if (subtitleText != null && !string.IsNullOrEmpty(subtitle))
        {
            subtitleText.text = subtitle;
        }
        
        if (topHeaderText != null && !string.IsNullOrEmpty(topHeaderDefaultText))
        {
            topHeaderText.text = topHeaderDefaultText;
        }
        
        try
        {
            await PlayPhase1_Backdrop();
            await PlayPhase2_Sweep();

            // Content panel fades up independently while the bars reveal.
            PlayPhase3_ContentPanel().Forget();

            // Phase 3 runs alongside this one. With the defaults it waits 0.5 s and fades for 0.3
            // s, ending 0.8 s after Phase 2. The bars take 0.6 s, so the panel finishes just as
            // Phase 5's 0.2 s text delay ends.
            await PlayPhase4_Bars();
            await PlayPhase5_TextReveal();
            await PlayPhase6_Buttons();
            
            // Cleared before the event is raised so a handler can call Play again.
            isPlaying = false;

            OnCeremonyComplete?.Invoke();
        }
        catch (OperationCanceledException)
        {
            // Stop may already have let a newer Play replace playCts. Only the run that still owns
            // it clears the flag, so a late cancellation cannot mark the newer run as not playing.
            if (playCts == cts)
                isPlaying = false;
        }
    }
    
    /// <summary>
    /// Waits out the fade's full duration instead of awaiting the tween, so cancellation interrupts
    /// the wait while the tween itself runs on until CleanupTweens kills it.
    /// </summary>
    private async UniTask PlayPhase1_Backdrop()
    {
        if (backdrop == null)
            return;
            
        if (backdropDelay > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(backdropDelay), cancellationToken: playToken);
        }
        
        var tween = DOTween.ToAlpha(
            () => backdrop.color,
            x => backdrop.color = x,
            backdropTargetAlpha,
            backdropFadeDuration
        ).SetEase(Ease.OutQuad);
        
        activeTweens.Add(tween);
        
        await UniTask.Delay(TimeSpan.FromSeconds(backdropFadeDuration), cancellationToken: playToken);
    }
    
    private async UniTask PlayPhase2_Sweep()
    {
        // Without the material copy there is nothing to animate, so the whole phase is skipped,
        // including its delay.
        if (sweepEffect == null || sweepMaterial == null)
            return;
        
        if (sweepDelay > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(sweepDelay), cancellationToken: playToken);
        }
        
        sweepEffect.gameObject.SetActive(true);
        PlaySound(sweepSound);
        
        var sweepTween = DOTween.To(
            () => sweepMaterial.GetFloat(PropSweepProgress),
            x => sweepMaterial.SetFloat(PropSweepProgress, x),
            1f,
            sweepDuration
        ).SetEase(sweepCurve);
        
        activeTweens.Add(sweepTween);
        
        // Starts the expansion expansionDelay before the sweep tween completes, so the two
        // overlap.
        await UniTask.Delay(TimeSpan.FromSeconds(sweepDuration - expansionDelay), cancellationToken: playToken);
        
        var expansionTween = DOTween.To(
            () => sweepMaterial.GetFloat(PropExpansionProgress),
            x => sweepMaterial.SetFloat(PropExpansionProgress, x),
            1f,
            expansionDuration
        ).SetEase(expansionCurve);
        
        activeTweens.Add(expansionTween);
        
        // Both flash tweens drive the same property back to back. The fade-out is created only
        // after the rise has had its 0.06 s, so the two never write the value at the same time.
        var flashTween = DOTween.To(
            () => sweepMaterial.GetFloat(PropFlashIntensity),
            x => sweepMaterial.SetFloat(PropFlashIntensity, x),
            sweepFlashIntensity,
            sweepFlashDuration * 0.3f
        ).SetEase(Ease.OutQuad);
        
        activeTweens.Add(flashTween);
        
        await UniTask.Delay(TimeSpan.FromSeconds(sweepFlashDuration * 0.3f), cancellationToken: playToken);
        
        var fadeOutTween = DOTween.To(
            () => sweepMaterial.GetFloat(PropFlashIntensity),
            x => sweepMaterial.SetFloat(PropFlashIntensity, x),
            0f,
            sweepFlashDuration * 0.7f
        ).SetEase(Ease.InQuad);
        
        activeTweens.Add(fadeOutTween);
        
        // Subtracts the flash rise already waited, so the total since the expansion began equals
        // expansionDuration: 0.06 + 0.34 = 0.4 s with the defaults. The whole phase then lasts 0.1
        // + 0.4 + 0.4 = 0.9 s.
        await UniTask.Delay(TimeSpan.FromSeconds(expansionDuration - sweepFlashDuration * 0.3f), cancellationToken: playToken);
        
        if (sweepEffect != null)
        {
            sweepEffect.gameObject.SetActive(false);
        }
    }
    
    /// <summary>
    /// Started without being awaited, so its delay counts from the end of Phase 2 and overlaps
    /// Phase 4; it still observes playToken.
    /// </summary>
    private async UniTask PlayPhase3_ContentPanel()
    {
        if (contentPanel == null)
            return;
            
        if (panelFadeDelay > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(panelFadeDelay), cancellationToken: playToken);
        }
        
        var tween = DOTween.ToAlpha(
            () => contentPanel.color,
            x => contentPanel.color = x,
            1f,
            panelFadeDuration
        ).SetEase(Ease.OutQuad);
        
        activeTweens.Add(tween);
        
        await UniTask.Delay(TimeSpan.FromSeconds(panelFadeDuration), cancellationToken: playToken);
    }
    
    /// <summary>
    /// Skipped only when neither bar has both an image and a material. A bar with an image but no
    /// material copy is shown at once, with no reveal tween.
    /// </summary>
    private async UniTask PlayPhase4_Bars()
    {
        if ((topBar == null || topBarMaterial == null) && (bottomBar == null || bottomBarMaterial == null))
            return;
        
        if (barsDelay > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(barsDelay), cancellationToken: playToken);
        }
        
        if (topBar != null)
        {
            topBar.gameObject.SetActive(true);
        }
        
        if (bottomBar != null)
        {
            bottomBar.gameObject.SetActive(true);
        }
        
        if (topBarMaterial != null)
        {
            // OutBack overshoots, so _RevealProgress briefly goes above 1 before settling at 1.
            var topBarTween = DOTween.To(
                () => topBarMaterial.GetFloat(PropRevealProgress),
                x => topBarMaterial.SetFloat(PropRevealProgress, x),
                1f,
                barsRevealDuration
            ).SetEase(Ease.OutBack);
            
            activeTweens.Add(topBarTween);
        }
        
        if (bottomBarMaterial != null)
        {
            var bottomBarTween = DOTween.To(
                () => bottomBarMaterial.GetFloat(PropRevealProgress),
                x => bottomBarMaterial.SetFloat(PropRevealProgress, x),
                1f,
                barsRevealDuration
            ).SetEase(Ease.OutBack);
            
            activeTweens.Add(bottomBarTween);
        }
        
        await UniTask.Delay(TimeSpan.FromSeconds(barsRevealDuration), cancellationToken: playToken);
    }
    
    /// <summary>
    /// The title scale, title alpha, subtitle fade and caption fade all start together after
    /// textDelay. The phase then waits the longer of textScaleInDuration and subtitleFadeDuration,
    /// which is 0.4 s with the defaults.
    /// </summary>
    private async UniTask PlayPhase5_TextReveal()
    {
        if (titleText == null && subtitleText == null)
            return;
        
        if (textDelay > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(textDelay), cancellationToken: playToken);
        }
        
        PlaySound(impactSound);
        
        if (titleText != null)
        {
            var textSequence = DOTween.Sequence();
            
            textSequence.Append(
                titleText.transform.DOScale(textOvershootScale, textScaleInDuration * 0.6f)
                    .SetEase(Ease.OutQuad)
            );
            
            textSequence.Append(
                titleText.transform.DOScale(1f, textScaleInDuration * 0.4f)
                    .SetEase(Ease.OutBack)
            );
            
            activeTweens.Add(textSequence);
            
            // Alpha reaches 1 halfway through the scale-in, at 0.2 s of 0.4 s, while the title is
            // still overshooting.
            var flashTween = DOTween.To(
                () => titleText.alpha,
                x => titleText.alpha = x,
                1f,
                textScaleInDuration * 0.5f
            ).SetEase(Ease.OutQuad);
            
            activeTweens.Add(flashTween);
        }
        
        if (subtitleText != null)
        {
            var subtitleTween = DOTween.To(
                () => subtitleText.alpha,
                x => subtitleText.alpha = x,
                1f,
                subtitleFadeDuration
            ).SetEase(Ease.OutQuad);
            
            activeTweens.Add(subtitleTween);
        }

        // Subordinate caption rides on the subtitle's fade.
        if (endingCountText != null && endingCountText.gameObject.activeSelf)
        {
            var countTween = DOTween.To(
                () => endingCountText.alpha,
                x => endingCountText.alpha = x,
                1f,
                subtitleFadeDuration
            ).SetEase(Ease.OutQuad);

            activeTweens.Add(countTween);
        }
        
        await UniTask.Delay(TimeSpan.FromSeconds(Mathf.Max(textScaleInDuration, subtitleFadeDuration)), cancellationToken: playToken);
    }
    
    /// <summary>
    /// Every listed element starts in the same frame, and the phase returns after one element's
    /// scale-in time, 0.35 s by default. The whole phase, delay included, is skipped only when
    /// every one of these references is unassigned.
    /// </summary>
    private async UniTask PlayPhase6_Buttons()
    {
        if (primaryButton == null && secondaryButton == null && tertiaryButton == null &&
            header == null && topHeaderText == null && badgeReveal == null && commentSharePanel == null &&
            socialGlowLine == null && headerGlowLine == null && commentField == null &&
            socialLikeButton == null && socialShareButton == null && socialPublishButton == null)
            return;
            
        if (buttonsDelay > 0)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(buttonsDelay), cancellationToken: playToken);
        }
        
        if (headerGlowLine != null) AnimateElementIn(headerGlowLine);
        if (topHeaderText != null) AnimateTextIn(topHeaderText);
        if (header != null) header.SetActive(true);
        if (badgeReveal != null)
        {
            // The badge VFX starts in the same frame the badge begins scaling in.
            EnsureBadgeVfx()?.Play();
            AnimateElementIn(badgeReveal);
        }
        if (commentSharePanel != null) commentSharePanel.SetActive(true);
        if (socialGlowLine != null) AnimateElementIn(socialGlowLine);
        if (socialLikeButton != null) AnimateButtonIn(socialLikeButton);
        if (socialShareButton != null) AnimateButtonIn(socialShareButton);
        if (socialPublishButton != null) AnimateButtonIn(socialPublishButton);
        if (commentField != null) AnimateElementIn(commentField);
        if (primaryButton != null) AnimateButtonIn(primaryButton);
        if (secondaryButton != null) AnimateButtonIn(secondaryButton);
        if (tertiaryButton != null) AnimateButtonIn(tertiaryButton);
        
        await UniTask.Delay(TimeSpan.FromSeconds(buttonScaleInDuration), cancellationToken: playToken);
    }

    // Lazily constructs the badge VFX driver against the badge reveal. The
    // same instance is reused across replays.
    private CeremonyBadgeVfx EnsureBadgeVfx()
    {
        if (badgeVfx != null)
            return badgeVfx;

        // Returns null without caching when the badge is missing or is not a RectTransform, so a
        // later call tries again; callers use ?. for this case.
        if (badgeReveal == null || !(badgeReveal.transform is RectTransform revealRect))
            return null;

        badgeVfx = new CeremonyBadgeVfx(revealRect);
        return badgeVfx;
    }
    
    /// <summary>
    /// The caller must pass a non-null button. It scales from its current scale, which is 0 after
    /// ResetButton, out to the overshoot and back to 1. The fade runs only when the button has a
    /// CanvasGroup; otherwise the button shows as soon as it has any scale.
    /// </summary>
    private void AnimateButtonIn(Button button)
    {
        var buttonTransform = button.transform;
        CanvasGroup canvasGroup = button.GetComponent<CanvasGroup>();
        
        var buttonSequence = DOTween.Sequence();
        
        buttonSequence.Append(
            buttonTransform.DOScale(buttonOvershootScale, buttonScaleInDuration * 0.6f)
                .SetEase(Ease.OutQuad)
        );
        
        buttonSequence.Append(
            buttonTransform.DOScale(1f, buttonScaleInDuration * 0.4f)
                .SetEase(Ease.OutBack)
        );
        
        activeTweens.Add(buttonSequence);
        
        if (canvasGroup != null)
        {
            var fadeTween = DOTween.To(
                () => canvasGroup.alpha,
                x => canvasGroup.alpha = x,
                1f,
                buttonScaleInDuration * 0.5f
            ).SetEase(Ease.OutQuad);
            
            activeTweens.Add(fadeTween);
        }
    }
    
    /// <summary>
    /// Unlike AnimateButtonIn, this activates the object and forces scale 0 itself, so it also
    /// works on an element the reset did not touch.
    /// </summary>
    private void AnimateElementIn(GameObject obj)
    {
        if (obj == null)
            return;
        
        obj.SetActive(true);
        obj.transform.localScale = Vector3.zero;
        
        var elementSequence = DOTween.Sequence();
        
        elementSequence.Append(
            obj.transform.DOScale(buttonOvershootScale, buttonScaleInDuration * 0.6f)
                .SetEase(Ease.OutQuad)
        );
        
        elementSequence.Append(
            obj.transform.DOScale(1f, buttonScaleInDuration * 0.4f)
                .SetEase(Ease.OutBack)
        );
        
        activeTweens.Add(elementSequence);
        
        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            var fadeTween = DOTween.To(
                () => cg.alpha,
                x => cg.alpha = x,
                1f,
                buttonScaleInDuration * 0.5f
            ).SetEase(Ease.OutQuad);
            
            activeTweens.Add(fadeTween);
        }
    }
    
    /// <summary>
    /// Labels fade through the TextMeshPro alpha rather than a CanvasGroup, so the fade always
    /// runs.
    /// </summary>
    private void AnimateTextIn(TextMeshProUGUI text)
    {
        if (text == null)
            return;
        
        text.transform.localScale = Vector3.zero;
        
        var textSequence = DOTween.Sequence();
        
        textSequence.Append(
            text.transform.DOScale(buttonOvershootScale, buttonScaleInDuration * 0.6f)
                .SetEase(Ease.OutQuad)
        );
        
        textSequence.Append(
            text.transform.DOScale(1f, buttonScaleInDuration * 0.4f)
                .SetEase(Ease.OutBack)
        );
        
        activeTweens.Add(textSequence);
        
        var fadeTween = DOTween.To(
            () => text.alpha,
            x => text.alpha = x,
            1f,
            buttonScaleInDuration * 0.5f
        ).SetEase(Ease.OutQuad);
        
        activeTweens.Add(fadeTween);
    }
    
    /// <summary>
    /// A null button passes null on through ?., and ResetRevealElement ignores null, so unassigned
    /// buttons can be reset without checks.
    /// </summary>
    private static void ResetButton(Button button)
    {
        ResetRevealElement(button?.gameObject);
    }

    private static void ResetRevealElement(GameObject obj)
    {
        if (obj == null)
            return;
        
        obj.transform.localScale = Vector3.zero;
        
        CanvasGroup cg = obj.GetComponent<CanvasGroup>();
        if (cg != null)
            cg.alpha = 0f;
    }
    
    /// <summary>
    /// Cancels the current run and kills every recorded tween so none keep writing over the reset
    /// values. It then restores the hidden pose and deactivates the object, and OnCeremonyComplete
    /// is not raised.
    /// </summary>
    public void Stop()
    {
        playCts?.Cancel();
        CleanupTweens();
        ResetToInitialState();
        gameObject.SetActive(false);
        isPlaying = false;
    }
    
    /// <summary>
    /// Cancels the run so no further phases begin, fades the whole ceremony through the master
    /// CanvasGroup, then calls Stop, which resets alpha to 1 while deactivating the object. Its own
    /// delay ignores playToken, so it always lasts the full duration. With no canvas group it
    /// returns at once and leaves any run going.
    /// </summary>
    public async UniTask FadeOut(float duration = 0.5f)
    {
        if (ceremonyCanvasGroup == null)
            return;
            
        playCts?.Cancel();
        var tween = DOTween.To(
            () => ceremonyCanvasGroup.alpha,
            x => ceremonyCanvasGroup.alpha = x,
            0f,
            duration
        ).SetEase(Ease.InQuad);
        
        activeTweens.Add(tween);
        
        await UniTask.Delay(TimeSpan.FromSeconds(duration));
        
        Stop();
    }
    
    /// <summary>
    /// PlayOneShot lets the sweep and impact clips overlap on the one source without cutting each
    /// other off.
    /// </summary>
    private void PlaySound(AudioClip clip)
    {
        if (audioSource != null && clip != null)
        {
            audioSource.PlayOneShot(clip);
        }
    }
    
    /// <summary>
    /// Kills only tweens that are still alive, skipping finished or already-killed ones, and
    /// empties the list either way. Killing a sequence also stops the scale tweens appended to it.
    /// </summary>
    private void CleanupTweens()
    {
        foreach (var tween in activeTweens)
        {
            if (tween != null && tween.IsActive())
            {
                tween.Kill();
            }
        }
        activeTweens.Clear();
        
        if (currentSequence != null && currentSequence.IsActive())
        {
            currentSequence.Kill();
        }
        currentSequence = null;
    }
    
    /// <summary>
    /// Destroy is deferred and allowed only in play mode; outside play mode in the editor,
    /// DestroyImmediate frees the copies instead.
    /// </summary>
    private void CleanupMaterials()
    {
        if (sweepMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(sweepMaterial);
            else
                DestroyImmediate(sweepMaterial);
        }
        
        if (topBarMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(topBarMaterial);
            else
                DestroyImmediate(topBarMaterial);
        }
        
        if (bottomBarMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(bottomBarMaterial);
            else
                DestroyImmediate(bottomBarMaterial);
        }
        
        if (screenEffectMaterial != null)
        {
            if (Application.isPlaying)
                Destroy(screenEffectMaterial);
            else
                DestroyImmediate(screenEffectMaterial);
        }
    }
}
