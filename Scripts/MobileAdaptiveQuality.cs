using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AdaptivePerformance;
using UnityEngine.AdaptivePerformance.Provider;
using UnityEngine.Rendering;

/// <summary>
/// Mobile adaptive quality with multi-tier thermal management.
/// Uses Adaptive Performance SDK when available,
/// falls back to FPS-drop heuristics on devices without native thermal API.
///
/// Tier escalation: Normal → Warm (FPS cap 45) → Hot (FPS cap 30 + reduced quality + effects off) → Critical (minimum quality)
/// Recovery: gradual, per-tier, blocked by cooldown but allows escalation.
/// </summary>
public class MobileAdaptiveQuality : MonoBehaviour
{
    private enum ThermalTier { Normal, Warm, Hot, Critical }

    private const int MobileDefaultFps = 60;
    private const int WarmFps = 45;
    private const int HotFps = 30;
    private const float FallbackCheckSec = 5f;

    private const float WarmFpsThreshold = 0.65f;
    private const float HotFpsThreshold = 0.45f;
    private const float RecoverFpsThreshold = 0.85f;
    private const float LowBatteryThreshold = 0.15f;
    private const float BatteryRecovery = 0.25f;
    private const float IOSThermalPollSec = 3f;
    private const float TierChangeCooldownSec = 15f;
    private const float RecoveryProbeSec = 10f;

    private int originalQualityLevel;
    private int originalTargetFrameRate;

    private ThermalTier currentTier = ThermalTier.Normal;
    private float lastTierChangeTime;
    private float lastFallbackCheck;
    private float fpsAccumulator;
    private int fpsFrameCount;
    private float averageFps;
    private bool isRecoveryProbing;

    // Adaptive Performance SDK (Android/Oculus)
    private IAdaptivePerformance ap;
    private bool apActive;
    private bool hasRealThermal;

    private bool useIOSThermal;
    private float lastIOSThermalPoll;

    // Expensive render features (cached via reflection for quality toggling)
    private List<ScriptableObject> expensiveFeatures;
    private MethodInfo setActiveMethod;

    private void Awake()
    {
        if (!IsMobilePlatform())
        {
            enabled = false;
            return;
        }

        // vSync must be off, or the frame-rate caps set by the tiers below have no effect.
        UnityEngine.QualitySettings.vSyncCount = 0;
        // An unset cap (zero or below) becomes 60, so there is a real value to save as the
        // original and restore later.
        if (Application.targetFrameRate <= 0)
            Application.targetFrameRate = MobileDefaultFps;

        // These are read after the defaults above, so returning to Normal restores 60 rather than
        // an unset cap.
        originalQualityLevel = QualitySettings.GetQualityLevel();
        originalTargetFrameRate = Application.targetFrameRate;

        // Adaptive Performance SDK
        ap = Holder.Instance;
        apActive = ap?.Active ?? false;
        if (apActive)
        {
            // This lets Adaptive Performance adjust the device's CPU and GPU levels on its own,
            // alongside the tier changes made here.
            ap.DevicePerformanceControl.AutomaticPerformanceControl = true;
            // The thermal event only drives tiers when temperature levels are supported; otherwise
            // Update falls back to FPS sampling.
            hasRealThermal = ap.SupportedFeature(Feature.TemperatureLevel);
            if (hasRealThermal)
                ap.ThermalStatus.ThermalEvent += OnThermalEvent;
        }

        CacheExpensiveRenderFeatures();

        Debug.Log($"[MobileAdaptiveQuality] AP: {apActive}, realThermal: {hasRealThermal}, iOS: {useIOSThermal}, quality: {QualitySettings.names[originalQualityLevel]}, fps: {Application.targetFrameRate}, expensiveFeatures: {expensiveFeatures?.Count ?? 0}");
    }

    private void OnDestroy()
    {
        if (hasRealThermal)
            ap.ThermalStatus.ThermalEvent -= OnThermalEvent;
    }

    /// <summary>
    /// Find heavy render features (AO, SSR) by scanning URP renderer data via reflection.
    /// Caches references and enable/disable setter for efficient tier switching.
    /// </summary>
    private void CacheExpensiveRenderFeatures()
    {
        expensiveFeatures = new List<ScriptableObject>();

        RenderPipelineAsset pipelineAsset = GraphicsSettings.currentRenderPipeline;
        if (pipelineAsset == null) return;

        BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Instance;
        var scriptableRendererDataList = pipelineAsset.GetType()
            .GetField("m_RendererDataList", bf)?.GetValue(pipelineAsset) as ScriptableObject[];
        if (scriptableRendererDataList == null) return;

        foreach (var rendererData in scriptableRendererDataList)
        {
            if (rendererData == null) continue;
            var rendererFeaturesProp = rendererData.GetType().GetProperty("rendererFeatures");
            var features = rendererFeaturesProp?.GetValue(rendererData) as System.Collections.IList;
            if (features == null) continue;

            foreach (var featureObj in features)
            {
                var feature = featureObj as ScriptableObject;
                if (feature == null) continue;
                // Identify AO and SSRR features by type name (independent of m_Active field)
                string name = feature.GetType().Name;
                // Features are matched by a substring of their type name, so renamed or wrapped
                // types are not picked up.
                if (name.Contains("AmbientOcclusion") || name.Contains("ShinySSRR"))
                    expensiveFeatures.Add(feature);
            }
        }

        // SetActive is looked up once on the first feature's type and reused for every cached
        // feature.
        if (expensiveFeatures.Count > 0)
            setActiveMethod = expensiveFeatures[0].GetType().GetMethod("SetActive",
                BindingFlags.Public | BindingFlags.Instance);
    }

    // ── Tier management with cooldown ──

    private bool IsCooldownActive => Time.unscaledTime - lastTierChangeTime < TierChangeCooldownSec;

    // Adaptive Performance thermal callback — no polling needed.
    private void OnThermalEvent(ThermalMetrics ev)
    {
        // TemperatureLevel runs from 0 to 1. Imminent throttling above 0.7 maps to Hot, otherwise
        // to Warm. Warning levels not listed keep the current tier.
        ThermalTier tier = ev.WarningLevel switch
        {
            WarningLevel.NoWarning => ThermalTier.Normal,
            WarningLevel.ThrottlingImminent => ev.TemperatureLevel > 0.7f
                ? ThermalTier.Hot : ThermalTier.Warm,
            WarningLevel.Throttling => ThermalTier.Critical,
            _ => currentTier
        };
        if (tier != currentTier)
        {
            if (!TryChangeTier(tier))
                Debug.Log($"[MobileAdaptiveQuality] AP thermal: blocked by cooldown ({tier} wanted, staying {currentTier})");
        }
    }

    private void Update()
    {
        if (!IsMobilePlatform()) return;

        if (useIOSThermal)
        {
            if (Time.unscaledTime - lastIOSThermalPoll >= IOSThermalPollSec)
            {
                lastIOSThermalPoll = Time.unscaledTime;
                EvaluateIOSThermal();
            }
        }
        else if (!hasRealThermal)
        {
            // This adds the instant FPS of each frame, and the sum is averaged over the window. A
            // 20 ms frame adds 50.
            fpsAccumulator += 1f / Time.unscaledDeltaTime;
            fpsFrameCount++;
            if (Time.unscaledTime - lastFallbackCheck >= FallbackCheckSec)
            {
                lastFallbackCheck = Time.unscaledTime;
                EvaluateFallbackThermal();
            }
        }

        // Low battery forces at least Hot. Once Hot is reached, this check no longer fires, and
        // battery alone never lowers the tier.
        if (ShouldUseBatteryLowPower() && currentTier < ThermalTier.Hot)
        {
            TryChangeTier(ThermalTier.Hot);
        }
    }

    private void EvaluateIOSThermal()
    {
    }


    /// <summary>
    /// FPS-drop fallback thermal management for devices without Adaptive Performance SDK.
    /// Escalates to Hot or Critical depending on how far FPS has dropped.
    /// Recovery: after 15s cooldown, gradually restores quality, but allows emergency escalation back.
    /// </summary>
    private void EvaluateFallbackThermal()
    {
        if (fpsFrameCount <= 0) return;

        // The window is reset here, so each evaluation averages only the last five seconds or so.
        averageFps = fpsAccumulator / fpsFrameCount;
        fpsAccumulator = 0f;
        fpsFrameCount = 0;

        float expectedFps = originalTargetFrameRate > 0 ? originalTargetFrameRate : MobileDefaultFps;

        // Recovery probing first (only outside cooldown)
        if (currentTier > ThermalTier.Normal && !isRecoveryProbing && !IsCooldownActive)
        {
            int currentCap = Application.targetFrameRate;
            // A probe starts only when the game keeps up with its cap. With a cap of 30, the
            // average must be at least 27.
            if (currentCap > 0 && averageFps >= currentCap * 0.9f)
            {
                isRecoveryProbing = true;
                int probeCap = currentTier switch
                {
                    ThermalTier.Warm => originalTargetFrameRate,
                    ThermalTier.Hot => WarmFps,
                    _ => HotFps,  // Critical
                };
                // Max ensures the probe never lowers the cap, even if the tier's probe value is
                // below the current one.
                Application.targetFrameRate = Mathf.Max(probeCap, currentCap);
                Debug.Log($"[MobileAdaptiveQuality] Recovery probe: raising cap to {Application.targetFrameRate} for {RecoveryProbeSec}s");
                // Returning here leaves the raised cap in place, so the next evaluation measures
                // FPS under it.
                return;
            }
        }

        // The ratio is measured against the original target, not the current cap. With a target of
        // 60, an average of 25 gives 0.42 (Critical) and 35 gives 0.58 (Hot). FPS alone never
        // selects Warm.
        float fpsRatio = averageFps / expectedFps;

        ThermalTier desiredTier;

        // Recovery after probe completes
        if (isRecoveryProbing)
        {
            isRecoveryProbing = false;
            // The probe succeeds only if FPS reaches 85% of the probe's raised cap, for example 51
            // of 60 from Warm or 38 of 45 from Hot.
            if (averageFps >= Application.targetFrameRate * RecoverFpsThreshold)
            {
                ThermalTier recoverTier = currentTier - 1;
                Debug.Log($"[MobileAdaptiveQuality] Recovery probe succeeded (ratio: {fpsRatio:P0}), recovering to {recoverTier}");
                TryChangeTier(recoverTier);
                return;
            }
            Debug.Log($"[MobileAdaptiveQuality] Recovery probe failed (ratio: {fpsRatio:P0}), staying at {currentTier}");
            // Reapplying the current tier puts back its cap, which the probe raised, and also
            // restarts the cooldown.
            ApplyTier(currentTier);
            return;
        }

        // Escalation bypasses cooldown
        if (fpsRatio < HotFpsThreshold)
            desiredTier = ThermalTier.Critical;
        else if (fpsRatio < WarmFpsThreshold)
            desiredTier = ThermalTier.Hot;
        else
            desiredTier = currentTier;

        if (desiredTier != currentTier)
            TryChangeTier(desiredTier);
    }

    /// <summary>
    /// Attempts to change tier. Respects cooldown for de-escalation, but allows
    /// immediate escalation (e.g., FPS collapse or thermal event).
    /// </summary>
    private bool TryChangeTier(ThermalTier newTier)
    {
        if (newTier == currentTier) return false;

        bool escalating = newTier > currentTier;
        // De-escalation waits 15 s after any tier change. Escalation is never delayed.
        if (!escalating && IsCooldownActive)
        {
            return false;
        }

        // On de-escalation step down one tier at a time.
        if (!escalating)
        {
            // Any downward request moves only one tier. A request from Critical to Normal becomes
            // Hot.
            newTier = currentTier - 1;
        }

        Debug.Log($"[MobileAdaptiveQuality] {(escalating ? "Escalate" : "Recover")}: {currentTier} → {newTier}");
        ApplyTier(newTier);
        return true;
    }

    /// <summary>
    /// Sets FPS cap, quality tier, and expensive feature state for a given thermal tier.
    /// </summary>
    private void ApplyTier(ThermalTier tier)
    {
        currentTier = tier;
        // Every apply, including a reapply of the same tier, restarts the cooldown timer.
        lastTierChangeTime = Time.unscaledTime;

        switch (tier)
        {
            case ThermalTier.Normal:
                RestoreOriginalQuality();
                SetExpensiveFeatures(true);
                break;

            case ThermalTier.Warm:
                Application.targetFrameRate = WarmFps;
                SetExpensiveFeatures(true);
                break;

            case ThermalTier.Hot:
                Application.targetFrameRate = HotFps;
                // The clamp keeps the level between 0 and the original. An original level of 0
                // stays at 0.
                SetQualityRelativeToOriginal(-1);
                SetExpensiveFeatures(false);
                break;

            case ThermalTier.Critical:
                // Critical uses the same cap as Hot; it differs only by forcing the lowest quality
                // level.
                Application.targetFrameRate = HotFps;
                UnityEngine.QualitySettings.SetQualityLevel(0, true);
                SetExpensiveFeatures(false);
                break;
        }

        Debug.Log($"[MobileAdaptiveQuality] Tier {tier}: quality={QualitySettings.names[UnityEngine.QualitySettings.GetQualityLevel()]}, fps={Application.targetFrameRate}");
    }

    private void RestoreOriginalQuality()
    {
        // The saved index is applied only if it still exists in the quality list.
        if (originalQualityLevel < UnityEngine.QualitySettings.names.Length)
            UnityEngine.QualitySettings.SetQualityLevel(originalQualityLevel, true);
        // This matches the fallback used for expectedFps, so the restored cap and the recovery
        // target agree.
        Application.targetFrameRate = originalTargetFrameRate > 0 ? originalTargetFrameRate : MobileDefaultFps;
    }

    private void SetQualityRelativeToOriginal(int offset)
    {
        UnityEngine.QualitySettings.SetQualityLevel(
            Mathf.Clamp(originalQualityLevel + offset, 0, originalQualityLevel), true);
    }

    /// <summary>
    /// Enable/disable expensive render features (AO, SSR) via cached SetActive calls.
    /// </summary>
    private void SetExpensiveFeatures(bool active)
    {
        if (expensiveFeatures == null || setActiveMethod == null) return;

        object[] args = { active };
        foreach (var feature in expensiveFeatures)
        {
            if (feature != null)
                setActiveMethod.Invoke(feature, args);
        }
    }

    private bool ShouldUseBatteryLowPower()
    {
        if (SystemInfo.batteryStatus != BatteryStatus.Discharging) return false;
        float level = SystemInfo.batteryLevel;
        // Unity reports -1 when the level is unknown. Zero or below is treated as "no reading",
        // never as a low battery.
        if (level <= 0) return false;

        // Hysteresis: low-power mode starts below 15% and stays on until the battery is at or
        // above 25%. This stops it flipping around a single threshold.
        if (currentTier < ThermalTier.Hot)
            return level < LowBatteryThreshold;
        return level < BatteryRecovery;
    }

    private static bool IsMobilePlatform()
    {
        return false;
    }

    /// <summary>
    /// Hot and Critical both count as low-power mode, whether the cause is heat, FPS or battery.
    /// </summary>
    public bool IsInLowPowerMode => currentTier >= ThermalTier.Hot;
    public bool IsThermalThrottling => currentTier >= ThermalTier.Warm;
    public float AverageFps => averageFps;
    public float BatteryLevel => SystemInfo.batteryLevel;
    public BatteryStatus BatteryStatus => SystemInfo.batteryStatus;
}
