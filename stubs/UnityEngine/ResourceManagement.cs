// Stand-in for Unity's ResourceManagement package (operations, handles, locations) written for this build.
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal interface IAsyncOperation
    {
        AsyncOperationStatus Status { get; }
        Exception OperationException { get; }
        int Version { get; }
        void OnDone(Action action);
        void AddCompleted(Action<AsyncOperationHandle> handler);
        void RemoveCompleted(Action<AsyncOperationHandle> handler);
    }

    /// <summary>
    /// An operation: Execute starts it, Complete ends it and calls the Completed handlers (each time it is
    /// called). Handlers added once it is done run at the start of the next frame.
    /// </summary>
    public abstract class AsyncOperationBase<TObject> : IAsyncOperation
    {
        Action<AsyncOperationHandle<TObject>> m_Completed;
        Action<AsyncOperationHandle> m_CompletedTypeless;
        Action m_OnDone;
        TaskCompletionSource<TObject> m_Task;
        internal int m_Version;

        public TObject Result { get; set; }
        public AsyncOperationStatus Status { get; private set; }
        public Exception OperationException { get; private set; }
        public bool IsDone => Status != AsyncOperationStatus.None;
        protected internal bool IsRunning { get; private set; }
        int IAsyncOperation.Version => m_Version;

        protected abstract void Execute();
        protected virtual bool InvokeWaitForCompletion() => IsDone;

        internal void Start(IAsyncOperation dependency)
        {
            if (dependency != null && dependency.Status == AsyncOperationStatus.None) { dependency.OnDone(() => Start(null)); return; }
            IsRunning = true;
            try { Execute(); }
            catch (Exception e) { Debug.LogException(e); Complete(default, false, e); }
        }

        public void Complete(TObject result, bool success, string errorMsg) => Complete(result, success, success ? null : new Exception(errorMsg));

        public void Complete(TObject result, bool success, Exception exception, bool releaseDependenciesOnFailure = true)
        {
            Result = result;
            OperationException = success ? null : exception;
            Status = success ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            IsRunning = false;
            var handle = new AsyncOperationHandle<TObject>(this, m_Version);
            Call(m_Completed, handle);
            Call(m_CompletedTypeless, (AsyncOperationHandle)handle);
            Call(m_OnDone, 0);
            m_Task?.TrySetResult(result);
        }

        // Unity logs an exception thrown by a Completed handler and goes on with the others.
        static void Call<T>(Delegate handlers, T arg)
        {
            if (handlers == null) return;
            foreach (var h in handlers.GetInvocationList())
                try { if (h is Action a) a(); else ((Action<T>)h)(arg); }
                catch (Exception e) { Debug.LogException(e); }
        }

        internal TObject Wait()
        {
            if (!IsDone) InvokeWaitForCompletion();
            return Result;
        }

        internal Task<TObject> Task
        {
            get
            {
                if (m_Task == null)
                {
                    m_Task = new TaskCompletionSource<TObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (IsDone) m_Task.SetResult(Result);
                }
                return m_Task.Task;
            }
        }

        void IAsyncOperation.OnDone(Action action)
        {
            if (IsDone) action();
            else m_OnDone += action;
        }

        internal void AddCompleted(Action<AsyncOperationHandle<TObject>> handler)
        {
            if (!IsDone) { m_Completed += handler; return; }
            var handle = new AsyncOperationHandle<TObject>(this, m_Version);
            Host.BeforeFrame += () => Call(handler, handle);
        }

        internal void RemoveCompleted(Action<AsyncOperationHandle<TObject>> handler) => m_Completed -= handler;

        void IAsyncOperation.AddCompleted(Action<AsyncOperationHandle> handler)
        {
            if (!IsDone) { m_CompletedTypeless += handler; return; }
            var handle = (AsyncOperationHandle)new AsyncOperationHandle<TObject>(this, m_Version);
            Host.BeforeFrame += () => Call(handler, handle);
        }

        void IAsyncOperation.RemoveCompleted(Action<AsyncOperationHandle> handler) => m_CompletedTypeless -= handler;
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        readonly AsyncOperationBase<TObject> m_Op;
        readonly int m_Version;

        internal AsyncOperationHandle(AsyncOperationBase<TObject> op, int version) { m_Op = op; m_Version = version; }

        AsyncOperationBase<TObject> Op => IsValid() ? m_Op : throw new Exception("Attempting to use an invalid operation handle");
        internal IAsyncOperation InternalOp => IsValid() ? m_Op : null;

        public bool IsValid() => m_Op != null && m_Op.m_Version == m_Version;
        public bool IsDone => !IsValid() || m_Op.IsDone;
        public TObject Result => Op.Result;
        public AsyncOperationStatus Status => Op.Status;
        public Exception OperationException => Op.OperationException;
        public float PercentComplete => IsDone ? 1f : 0f;
        public string DebugName => IsValid() ? m_Op.ToString() : "InvalidHandle";
        public Task<TObject> Task => Op.Task;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => Op.AddCompleted(value);
            remove => Op.RemoveCompleted(value);
        }

        public TObject WaitForCompletion() => Op.Wait();

        /// <summary>Makes every handle of the operation invalid.</summary>
        public void Release()
        {
            if (IsValid()) m_Op.m_Version++;
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> handle) => new AsyncOperationHandle(handle.m_Op, handle.m_Version);

        // Yielded in a coroutine, it waits until the operation is done.
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        readonly IAsyncOperation m_Op;
        readonly int m_Version;

        internal AsyncOperationHandle(IAsyncOperation op, int version) { m_Op = op; m_Version = version; }

        IAsyncOperation Op => IsValid() ? m_Op : throw new Exception("Attempting to use an invalid operation handle");
        internal IAsyncOperation InternalOp => IsValid() ? m_Op : null;

        public bool IsValid() => m_Op != null && m_Op.Version == m_Version;
        public bool IsDone => !IsValid() || m_Op.Status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => Op.Status;
        public Exception OperationException => Op.OperationException;

        public event Action<AsyncOperationHandle> Completed
        {
            add => Op.AddCompleted(value);
            remove => Op.RemoveCompleted(value);
        }

        /// <summary>The typed handle of the same operation; throws if the operation's result is of another type.</summary>
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>((AsyncOperationBase<T>)Op, m_Version);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    // An operation whose work runs at the start of the next frame, or at once when waited for.
    internal sealed class DeferredOperation<TObject> : AsyncOperationBase<TObject>
    {
        readonly Func<TObject> m_Work;
        internal DeferredOperation(Func<TObject> work) { m_Work = work; }

        protected override void Execute() => Host.BeforeFrame += Finish;

        protected override bool InvokeWaitForCompletion() { Finish(); return true; }

        void Finish()
        {
            if (IsDone) return;
            TObject result;
            try { result = m_Work(); }
            catch (Exception e) { Debug.LogException(e); Complete(default, false, e); return; }
            Complete(result, true, (Exception)null);
        }
    }

    internal sealed class CompletedOperation<TObject> : AsyncOperationBase<TObject>
    {
        readonly TObject m_Value;
        readonly Exception m_Exception;
        internal CompletedOperation(TObject value, Exception exception) { m_Value = value; m_Exception = exception; }
        protected override void Execute() => Complete(m_Value, m_Exception == null, m_Exception);
    }

    // Waits for its dependency, asks the callback for the operation to wrap, and ends as that one ends.
    internal sealed class ChainOperation<TObject, TDependency> : AsyncOperationBase<TObject>
    {
        readonly AsyncOperationHandle<TDependency> m_Dependency;
        readonly Func<AsyncOperationHandle<TDependency>, AsyncOperationHandle<TObject>> m_Callback;
        AsyncOperationHandle<TObject> m_Wrapped;

        internal ChainOperation(AsyncOperationHandle<TDependency> dependency, Func<AsyncOperationHandle<TDependency>, AsyncOperationHandle<TObject>> callback)
        {
            m_Dependency = dependency;
            m_Callback = callback;
        }

        protected override void Execute()
        {
            var wrapped = m_Wrapped = m_Callback(m_Dependency);
            if (!wrapped.IsValid()) throw new Exception("The chain callback returned an invalid operation handle");
            wrapped.InternalOp.OnDone(() => Complete(wrapped.Result, wrapped.Status == AsyncOperationStatus.Succeeded, wrapped.OperationException));
        }

        protected override bool InvokeWaitForCompletion()
        {
            if (!m_Dependency.IsDone) m_Dependency.WaitForCompletion();
            if (!IsDone && m_Wrapped.IsValid() && !m_Wrapped.IsDone) m_Wrapped.WaitForCompletion();
            return IsDone;
        }
    }
}

namespace UnityEngine.ResourceManagement
{
    public class ResourceManager
    {
        public AsyncOperationHandle<TObject> CreateCompletedOperation<TObject>(TObject result, string errorMsg = null)
            => CreateCompletedOperationWithException(result, string.IsNullOrEmpty(errorMsg) ? null : new Exception(errorMsg));

        public AsyncOperationHandle<TObject> CreateCompletedOperationWithException<TObject>(TObject result, Exception exception)
            => StartOperation(new CompletedOperation<TObject>(result, exception), default);

        public AsyncOperationHandle<TObject> CreateChainOperation<TObject, TObjectDependency>(AsyncOperationHandle<TObjectDependency> dependentOp, Func<AsyncOperationHandle<TObjectDependency>, AsyncOperationHandle<TObject>> callback)
        {
            var op = new ChainOperation<TObject, TObjectDependency>(dependentOp, callback);
            var handle = new AsyncOperationHandle<TObject>(op, op.m_Version);
            op.Start(dependentOp.InternalOp);
            return handle;
        }

        /// <summary>Starts the operation once the dependency (if any) is done.</summary>
        public AsyncOperationHandle<TObject> StartOperation<TObject>(AsyncOperationBase<TObject> operation, AsyncOperationHandle dependency)
        {
            var handle = new AsyncOperationHandle<TObject>(operation, operation.m_Version);
            operation.Start(dependency.InternalOp);
            return handle;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    /// <summary>A scene loaded through Addressables; when loaded with activateOnLoad false, ActivateAsync loads it into the game.</summary>
    public struct SceneInstance
    {
        internal sealed class State { public string name; public LoadSceneMode mode; public bool activated; }
        readonly State m_State;

        internal SceneInstance(string name, LoadSceneMode mode, bool activate)
        {
            m_State = new State { name = name, mode = mode, activated = activate };
            if (activate) SceneManager.Load(name, mode);
        }

        public AsyncOperation ActivateAsync()
        {
            if (m_State.activated)
            {
                var done = new AsyncOperation();
                done.Complete();
                return done;
            }
            m_State.activated = true;
            return SceneManager.LoadSceneAsync(m_State.name, m_State.mode);
        }
    }
}
