using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace InspirationBar
{

/// <summary>
/// Handles progress slider display with tweened fill animations.
/// Fills at a constant speed toward the target score and wraps to the next level when a threshold is crossed.
/// </summary>
public class InspirationProgressSlider
{
    private readonly Image background;
    private readonly Image foreground;
    private readonly TextMeshProUGUI levelText;
    private readonly PulseUI pulse;
    private readonly InspirationBarVisuals shaderVisuals;

    // Brightness of background diamond relative to current level
    // (0=black, 1=full brightness)
    private const float BackgroundDimFactor = 0.25f;

    // Duration for one level's worth of score (goes from 0 to 1 bar)
    // Used to keep constant fill speed regardless of score increment size
    private const float FullBarDuration = 3f;
    
    private float displayedScore;
    private int displayedLevel;
    /// <summary>
    /// Guards against starting a second HandleLevelWrap while one is still awaiting its delay.
    /// While set, per-frame fill updates are skipped so the wrap animation owns the images.
    /// </summary>
    private bool isWrapping;

    // Active lerp tween (cancellable)
    private Tweener scoreTween;

    /// <summary>
    /// Whether shader-based visuals are active (bar + tub rendered by GLSL shader)
    /// </summary>
    private bool UseShaderVisuals => shaderVisuals != null;

    /// <summary>
    /// Raised with the new level index, both from a threshold crossing during the tween and from
    /// the final sync when the tween completes.
    /// </summary>
    public event Action<int> OnLevelChanged;

    public InspirationProgressSlider(
        Image background,
        Image foreground,
        TextMeshProUGUI levelText,
        PulseUI pulse,
        InspirationBarVisuals shaderVisuals = null)
    {
        this.background = background;
        this.foreground = foreground;
        this.levelText = levelText;
        this.pulse = pulse;
        this.shaderVisuals = shaderVisuals;
    }
    
    /// <summary>
    /// Snaps the display to the score with no animation and no level-change event. Call this before
    /// the first SetTargetScore so displayedLevel matches the score.
    /// </summary>
    public void Initialize(float score)
    {
        displayedScore = score;
        displayedLevel = InspirationLevelSystem.GetLevelIndex(score);
        isWrapping = false;
        UpdateImmediate();
    }
    
    /// <summary>
    /// Set target score with lerp animation
    /// </summary>
    public void SetTargetScore(float newScore)
    {
        // Changes under 0.01 are ignored, so a running tween toward an almost equal score is not
        // restarted.
        if (Mathf.Abs(newScore - displayedScore) < 0.01f)
        {
            return;
        }

        // Killing the running tween leaves displayedScore wherever it stopped, so the new tween
        // starts from the visible position rather than jumping.
        scoreTween?.Kill();

        int fromLevel = InspirationLevelSystem.GetLevelIndex(displayedScore);
        int toLevel = InspirationLevelSystem.GetLevelIndex(newScore);
        float fromProgress = InspirationLevelSystem.GetLevelProgress(displayedScore, fromLevel);
        float toProgress = InspirationLevelSystem.GetLevelProgress(newScore, toLevel);

        // Constant speed: 1 level = 1 bar = FullBarDuration seconds
        float totalLevels = toLevel > fromLevel
            ? (1f - fromProgress) + toProgress + (toLevel - fromLevel - 1)
            : Mathf.Abs(toProgress - fromProgress);
        // Sets a 0.5 s floor so tiny increments still read as movement.
        float duration = Mathf.Max(totalLevels * FullBarDuration, 0.5f);

        // Start pulsing while the bar fills (shader uses its own glow)
        if (!UseShaderVisuals) pulse?.StartPulsing();

        // Tween the actual score value — HandleLevelWrap fires automatically on threshold crossing
        scoreTween = DOTween.To(
            () => displayedScore,
            x => { displayedScore = x; UpdateFromDisplayedScore(); },
            newScore,
            duration)
            .SetEase(Ease.InOutQuad)
            .OnComplete(() =>
            {
                // A tween killed by a new target never reaches this, so SetTargetScore owns the
                // pulse and sync for it.
                SyncFinalStateToScore();
                if (!UseShaderVisuals) pulse?.StopPulsing();
            });
    }
    
    /// <summary>
    /// Reset display to starting state (score=0, level 1)
    /// </summary>
    public void Reset()
    {
        // Tweens must die first, or a live tween setter would write the old score back over the
        // reset values.
        KillTweens();
        displayedScore = 0;
        displayedLevel = 0;
        isWrapping = false;
        if (!UseShaderVisuals) pulse?.ResetImmediate();
        UpdateImmediate();
    }
    
    /// <summary>
    /// Update visual display from current score (called each tween frame)
    /// </summary>
    private void UpdateFromDisplayedScore()
    {
        // Without shader visuals the foreground is the only place to draw the fill, so nothing is
        // updated without it.
        if (!UseShaderVisuals && (foreground == null))
        {
            return;
        }

        // Check for level wrap BEFORE updating fill — fires when score crosses threshold
        if (InspirationLevelSystem.GetLevelIndex(displayedScore) > displayedLevel && !isWrapping)
        {
            // Advances one level at a time. If the score jumped several levels, later frames raise
            // the next wraps once isWrapping clears. SyncFinalStateToScore catches any level still
            // behind at the end.
            HandleLevelWrap(displayedLevel + 1).Forget();
        }

        if (!isWrapping)
        {
            // Clamped because displayedScore can be past this level's top while the wrap is
            // pending.
            float progress = Mathf.Min(InspirationLevelSystem.GetLevelProgress(displayedScore, displayedLevel), 1f);

            if (UseShaderVisuals)
            {
                shaderVisuals.SetProgress(progress);
                shaderVisuals.SetLevel(displayedLevel);
            }
            else
            {
                foreground.fillAmount = progress;

                Color baseColor = InspirationLevelSystem.Levels[displayedLevel].ProgressColor;
                if (pulse != null)
                {
                    pulse.SetBaseColor(baseColor);
                }
                else
                {
                    foreground.color = WithAlpha(baseColor);
                }
            }
        }
    }
    
    /// <summary>
    /// Handle level wrap animation - bar reaches 1, snaps to 0, fills with new color.
    /// Only one upward wrap at a time.
    /// </summary>
    private async UniTask HandleLevelWrap(int newLevel)
    {
        // Must be set synchronously before the first await, so frames ticking during the delay do
        // not start another wrap.
        isWrapping = true;

        if (UseShaderVisuals)
        {
            // Shader: fill bar, then snap to 0 and update color — the shader renders the BG diamond directly.
            shaderVisuals.SetProgress(1f);
            // Holds the full bar for the same 0.15 s the image path uses for its fill-to-top.
            await UniTask.Delay(TimeSpan.FromSeconds(0.15f));
            shaderVisuals.SetLevel(newLevel);
            shaderVisuals.SetProgress(0f);
        }
        else
        {
            if (foreground == null || background == null)
            {
                // Clears the flag on this early exit, because the wrap never runs and progress
                // would otherwise stay frozen.
                isWrapping = false;
                return;
            }

            // Captures the colour as it looks now, pulse whiteness included, before SetBaseColor
            // changes it. The background then takes over exactly the colour the foreground had.
            Color oldColor = pulse != null ? pulse.GetCurrentColor() : WithAlpha(InspirationLevelSystem.Levels[displayedLevel].ProgressColor);
            Color newColor = InspirationLevelSystem.Levels[newLevel].ProgressColor;

            // Set foreground to new color
            Color newForColor = WithAlpha(newColor);
            if (pulse != null)
            {
                pulse.SetBaseColor(newColor);
            }
            else
            {
                foreground.color = newForColor;
            }

            // Background shows old fill color
            background.color = GetBackgroundColor(newLevel);

            // Animate foreground fill from current to 1
            DOTween.To(
                () => foreground.fillAmount,
                x => foreground.fillAmount = x,
                1f,
                0.15f
            ).SetEase(Ease.OutQuad);

            // Not cancelled by KillTweens or Reset, so the steps after it still run even if a
            // reset happens during the delay.
            await UniTask.Delay(TimeSpan.FromSeconds(0.15f));

            // Snap assignments - background takes the old bar color, then fades to the dimmed color
            background.color = oldColor;
            // After the snap the full background stands in for the finished bar while the
            // foreground restarts at zero.
            background.fillAmount = 1f;

            // Foreground becomes new bar at empty
            foreground.fillAmount = 0f;
            Color barColor = GetBackgroundColor(newLevel);
            DOTween.To(
                () => background.color,
                x => background.color = x,
                barColor,
                0.4f
            ).SetEase(Ease.InQuad);
        }

        // The level changes only after the animation, so frames during the wrap still index the
        // old level.
        displayedLevel = newLevel;
        UpdateLevelText(newLevel);

        OnLevelChanged?.Invoke(newLevel);

        isWrapping = false;
    }
    
    /// <summary>
    /// Snap displayed state to match current score (called on tween complete)
    /// </summary>
    private void SyncFinalStateToScore()
    {
        // Forces the flag off in case a wrap is still awaiting. A wrap that finishes afterwards
        // can still set its level over this sync.
        isWrapping = false;

        int actualLevel = InspirationLevelSystem.GetLevelIndex(displayedScore);
        // Covers levels skipped because a wrap was still in progress, and also downward changes,
        // which never trigger a wrap.
        if (actualLevel != displayedLevel)
        {
            displayedLevel = actualLevel;
            UpdateLevelText(actualLevel);
            OnLevelChanged?.Invoke(actualLevel);
        }

        UpdateImmediate();
    }

    /// <summary>
    /// Returns color with specified alpha (preserving RGB)
    /// </summary>
    private static Color WithAlpha(Color c, float alpha = 0.8f)
    {
        return new Color(c.r, c.g, c.b, alpha);
    }
    
    /// <summary>
    /// Get background color (dimmed version of the previous level's progress color)
    /// </summary>
    private static Color GetBackgroundColor(int level)
    {
        // Level 0 has no previous level, so it uses its own colour.
        int prevLevel = level > 0 ? level - 1 : 0;
        // RGB is multiplied by 0.25; for example (0.8, 0.4, 1) becomes (0.2, 0.1, 0.25) at full
        // alpha.
        return WithAlpha(InspirationLevelSystem.Levels[prevLevel].ProgressColor * BackgroundDimFactor, 1f);
    }

    /// <summary>
    /// Update display immediately without animation
    /// </summary>
    private void UpdateImmediate()
    {
        // Unclamped here, unlike the per-frame path, because displayedLevel has just been synced
        // to the score.
        float progress = InspirationLevelSystem.GetLevelProgress(displayedScore, displayedLevel);

        if (UseShaderVisuals)
        {
            shaderVisuals.SetProgress(progress);
            shaderVisuals.SetLevel(displayedLevel);
        }
        else
        {
            if (foreground == null) return;

            foreground.fillAmount = progress;

            Color fillColor = InspirationLevelSystem.Levels[displayedLevel].ProgressColor;
            if (pulse != null)
            {
                pulse.SetBaseColor(fillColor);
                // Clears any pulse whiteness so the snapped colour is the plain base colour.
                pulse.ResetImmediate();
            }
            else
            {
                foreground.color = WithAlpha(fillColor);
            }

            if (background != null)
            {
                background.fillAmount = 1f;
                background.color = GetBackgroundColor(displayedLevel);
            }
        }

        UpdateLevelText(displayedLevel);
    }
    
    /// <summary>
    /// Update level text to show current level
    /// </summary>
    private void UpdateLevelText(int level)
    {
        if (levelText == null)
        {
            return;
        }

        LevelDefinition levelDef = InspirationLevelSystem.Levels[level];
        // The last entry in Levels is the cap and gets the MAX suffix.
        bool isMaxLevel = level == InspirationLevelSystem.Levels.Count - 1;

        levelText.text = isMaxLevel
            ? $"{levelDef.Emoji} {levelDef.Name} MAX"
            : $"{levelDef.Emoji} {levelDef.Name}";
    }
    
    /// <summary>
    /// Kill all active tweens
    /// </summary>
    public void KillTweens()
    {
        scoreTween?.Kill();
        // Only tweens targeted at these images die here. DOTween.To tweens started by
        // HandleLevelWrap and StopPulsing are not bound to them.
        if (!UseShaderVisuals) pulse?.ResetImmediate();
        if (foreground != null)
        {
            foreground.DOKill();
        }
        if (background != null)
        {
            background.DOKill();
        }
    }
}

}
