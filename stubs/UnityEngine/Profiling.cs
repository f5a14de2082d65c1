// Stand-in for UnityEngine.Profiling.Profiler written for this build: memory numbers come from the .NET
// collector's heap; no object here has native memory, so its runtime size is 0.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetRuntimeMemorySizeLong(Object o) => 0;
    }
}
