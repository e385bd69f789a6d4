/*
 * Drives a Slider from an estimated duration. Begin takes the estimate from
 * ProgressWaiter.timingCache or a default, Update advances the bar, and Complete fills it and
 * stores the measured time back under the same key; until Begin is called, Update does nothing.
 */
using UnityEngine;
using UnityEngine.UI;

public class ProgressEstimateUpdater : MonoBehaviour
{
    private Slider slider;
    private string estimateKey;
    private float estimatedDurationMs;
    private float elapsedMs;
    private bool isRunning;
    
    public void Begin(string key, float defaultEstimateSeconds)
    {
        slider = GetComponent<Slider>();
        estimateKey = key;
        elapsedMs = 0;
        
        float cachedMs = ProgressWaiter.timingCache.GetOrDefault(key);
        // A cached value of 10 ms or less counts as unknown, and the default in seconds is
        // converted to milliseconds instead.
        estimatedDurationMs = cachedMs > 10f ? cachedMs : defaultEstimateSeconds * 1000f;
        
        slider.value = 0f;
        isRunning = true;
    }
    
    public void Complete()
    {
        if (!isRunning) return;
        isRunning = false;
        slider.value = 1f;
        // Stores 15% more than the measured time, so a 2000 ms run is saved as 2300 ms.
        ProgressWaiter.timingCache[estimateKey] = elapsedMs * 1.15f;
    }
    
    void Update()
    {
        if (!isRunning) return;
        
        elapsedMs += Time.deltaTime * 1000f;
        float linear = elapsedMs / estimatedDurationMs;
        
        // The first half of the estimate fills linearly, and after that the bar eases toward 1
        // without reaching it. Example: linear 1.0 gives t 0.5, easeOut 1 - e^-2 ≈ 0.865, and a
        // value of about 0.93; only Complete sets 1.
        if (linear < 0.5f)
        {
            slider.value = linear;
        }
        else
        {
            float t = linear - 0.5f;  // 0 to 0.5 range for last half
            
            float k = 4f;
            float easeOut = 1f - Mathf.Exp(-k * t);
            
            slider.value = Mathf.Clamp01(0.5f + 0.5f * easeOut);
        }
    }
}
