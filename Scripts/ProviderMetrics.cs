using System;

/// <summary>
/// Call counts and latency of one provider in one switchboard category, as sent to the backend's
/// metrics endpoint.
/// </summary>
public class ProviderMetrics
{
    public string Category;
    public string Provider;
    public int HitCount;
    public int SuccessCount;
    public int FailureCount;
    public float AvgLatencyMs;
    public float MaxLatencyMs;
    public DateTime LastHitTime;
}
