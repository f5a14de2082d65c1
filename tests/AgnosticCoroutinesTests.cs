using System.Collections;
using MileRel.AgnosticCoroutines;
using UnityEngine;
using Xunit;

public class AgnosticCoroutinesTests
{
    public class Runner : MonoBehaviour { }

    static IEnumerator Wait(float seconds, System.Action done)
    {
        yield return new AgnosticWaitForSecondsRealtime(seconds);
        done();
    }

    [Fact]
    public void RealtimeWaitIgnoresTimeScaleAndCanBeStopped()
    {
        Host.Reset();
        var runner = new GameObject("r").AddComponent<Runner>();
        int done = 0, stopped = 0;
        Time.timeScale = 0;
        try
        {
            var handle = runner.StartAgnosticCoroutine(Wait(1f, () => done++));
            var other = runner.StartAgnosticCoroutine(Wait(1f, () => stopped++));
            Assert.False(handle.IsEditor);
            Assert.NotNull(handle.PlayerRoutine);
            runner.StopAgnosticCoroutine(other);
            Host.RunFrames(3, 0.25f);
            Assert.Equal(0, done);
            Host.RunFrames(2, 0.25f);
            Assert.Equal(1, done);
            Assert.Equal(0, stopped);
        }
        finally { Time.timeScale = 1; }
    }
}
