// Stand-in for Unity's Awaitable written for this build: the thread hops. Awaiting MainThreadAsync resumes
// on the thread that runs the frames, at the start of the next frame; BackgroundThreadAsync on a pool thread.
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class Awaitable
    {
        readonly bool m_ToMainThread;

        Awaitable(bool toMainThread) { m_ToMainThread = toMainThread; }

        public static Awaitable MainThreadAsync() => new Awaitable(true);
        public static Awaitable BackgroundThreadAsync() => new Awaitable(false);

        public Awaiter GetAwaiter() => new Awaiter(m_ToMainThread);

        public struct Awaiter : INotifyCompletion
        {
            readonly bool m_ToMainThread;

            internal Awaiter(bool toMainThread) { m_ToMainThread = toMainThread; }

            public bool IsCompleted => false;

            public void OnCompleted(Action continuation)
            {
                if (m_ToMainThread) Host.BeforeFrame += continuation;
                else ThreadPool.QueueUserWorkItem(_ => continuation());
            }

            public void GetResult() { }
        }
    }
}
