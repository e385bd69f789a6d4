// Stand-in for UnityEngine.Profiling.Profiler's memory queries: managed-heap and process figures from the .NET runtime,
// object sizes from what each object holds (texture pixels, mesh vertices, audio samples). There is no graphics driver.
using System;
using System.Diagnostics;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);

        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;

        public static long GetTotalAllocatedMemoryLong() => Math.Max(GetMonoUsedSizeLong(), Process.GetCurrentProcess().PrivateMemorySize64);

        public static long GetTotalReservedMemoryLong() => Math.Max(GetTotalAllocatedMemoryLong(), Process.GetCurrentProcess().WorkingSet64);

        public static long GetAllocatedMemoryForGraphicsDriver() => 0;

        /// <summary>Bytes the object's data takes: 4 per texel, 48 per vertex (position, normal, uv, tangent), 4 per audio sample.</summary>
        public static long GetRuntimeMemorySizeLong(Object o) => o switch
        {
            null => 0,
            Texture t => (long)t.width * t.height * 4,
            Mesh m => (long)m.vertexCount * 48,
            AudioClip a => (long)a.samples * a.channels * 4,
            _ => 0,
        };
    }
}
