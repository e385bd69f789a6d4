// Stand-in for Unity Adaptive Performance: no provider is present on this host, so Holder.Instance is null.
using System;

namespace UnityEngine.AdaptivePerformance
{
    public enum WarningLevel { NoWarning = 0, ThrottlingImminent = 1, Throttling = 2 }
    public enum Feature { None = 0, WarningLevel = 1, TemperatureLevel = 2, TemperatureTrend = 4, CpuPerformanceLevel = 8, GpuPerformanceLevel = 16 }

    public struct ThermalMetrics
    {
        public WarningLevel WarningLevel { get; set; }
        public float TemperatureLevel { get; set; }
        public float TemperatureTrend { get; set; }
    }

    public delegate void ThermalEventHandler(ThermalMetrics thermalMetrics);

    public interface IThermalStatus
    {
        ThermalMetrics ThermalMetrics { get; }
        event ThermalEventHandler ThermalEvent;
    }

    public interface IDevicePerformanceControl
    {
        bool AutomaticPerformanceControl { get; set; }
        int CpuLevel { get; set; }
        int GpuLevel { get; set; }
    }

    public interface IAdaptivePerformance
    {
        bool Initialized { get; }
        bool Active { get; }
        IThermalStatus ThermalStatus { get; }
        IDevicePerformanceControl DevicePerformanceControl { get; }
        bool SupportedFeature(Feature feature);
    }

    public static class Holder
    {
        /// <summary>
        /// This stub leaves Instance null, unlike Unity, which sets it when Adaptive Performance
        /// starts up with a provider loaded.
        /// </summary>
        public static IAdaptivePerformance Instance { get; internal set; }
    }
}

namespace UnityEngine.AdaptivePerformance.Provider
{
    public abstract class AdaptivePerformanceSubsystem { }
}
