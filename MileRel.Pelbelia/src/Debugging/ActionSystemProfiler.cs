/*
 * Measures how much managed memory is allocated while the action system runs. Awake makes sure an
 * ObjectActions component exists and builds a MemoryWatch over the Mono used-heap size. It then
 * queues a sequence that starts the watch after a short delay. Update logs the allocated byte
 * total each time MemoryTestDuration elapses and restarts the watch.
 */
using UnityEngine;
using UnityEngine.Profiling;
using MileRel.Extensions.Component;
using ActionSystem;
using MileRel.Extensions;

namespace MileRel.Pelbelia.Debugging
{
    public class ActionSystemProfiler: MonoBehaviour
    {
        public float MemoryTestDuration = 5.0f;
        private MemoryWatch Watch;

        private ObjectActions Actions;

        void Awake()
        {
            Actions = this.GetOrAddComponent<ObjectActions>();
            Watch = new MemoryWatch(Profiler.GetMonoUsedSizeLong);

            // The start goes through the action sequence instead of a direct call, so measuring
            // begins 0.2 seconds after Awake.
            var seq = Action.Sequence(this.GetActions());
            Action.Delay(seq, 0.2f);
            Action.Call(seq, this.OnTimerStart);
        }

        void OnTimerStart()
        {
            Watch.Start();
        }

        void Update()
        {
            // After each report the watch is reset and started again, so this logs once per test period.
            if (Watch.ElapsedSeconds >= MemoryTestDuration)
            {
                Watch.Stop();
                Debug.Log($"A total of {Watch.AllocatedBytes} bytes were allocated after {MemoryTestDuration} seconds.");
                Watch.Reset();
                Watch.Start();
            }
        }

        long GetMem()
        {
            return Profiler.GetRuntimeMemorySizeLong(Actions);
        }
    }
}
