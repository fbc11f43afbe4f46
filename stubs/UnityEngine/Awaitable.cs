// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Awaitable work on the main thread. Async methods start at once (hot); each one is awaited at most once.</summary>
    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder))]
    public class Awaitable
    {
        private bool _done;
        private ExceptionDispatchInfo _error;
        private Action _continuation;

        /// <summary>Completes on the next frame.</summary>
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default)
        {
            // Each call allocates a new Awaitable that is never reused. Unity pools its Awaitable
            // instances and recycles one after it completes, so code that awaits an instance
            // twice, or keeps one after completion, can work here and still fail in the engine.
            var a = new Awaitable();
            EngineHost.Wait(a, Time.frameCount + 1, 0, cancellationToken);
            return a;
        }

        /// <summary>Completes on the first frame at least that many seconds of game time later.</summary>
        public static Awaitable WaitForSecondsAsync(float seconds, CancellationToken cancellationToken = default)
        {
            var a = new Awaitable();
            EngineHost.Wait(a, 0, Time.time + seconds, cancellationToken);
            return a;
        }

        internal void Complete(Exception error)
        {
            Action continuation;
            lock (this)
            {
                _error = error == null ? null : ExceptionDispatchInfo.Capture(error);
                _done = true;
                continuation = _continuation;
                _continuation = null;
            }
            continuation?.Invoke();
        }

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable _a;

            internal Awaiter(Awaitable a) { _a = a; }

            public bool IsCompleted => _a._done;

            public void OnCompleted(Action continuation)
            {
                lock (_a)
                {
                    if (!_a._done) { _a._continuation = continuation; return; }
                }
                continuation();
            }

            public void GetResult() => _a._error?.Throw();
        }
    }

    [AsyncMethodBuilder(typeof(AwaitableAsyncMethodBuilder<>))]
    public class Awaitable<T>
    {
        internal readonly Awaitable _inner = new Awaitable();
        internal T _result;

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable<T> _a;

            internal Awaiter(Awaitable<T> a) { _a = a; }

            public bool IsCompleted => _a._inner.GetAwaiter().IsCompleted;

            public void OnCompleted(Action continuation) => _a._inner.GetAwaiter().OnCompleted(continuation);

            public T GetResult()
            {
                _a._inner.GetAwaiter().GetResult();
                return _a._result;
            }
        }
    }

    public struct AwaitableAsyncMethodBuilder
    {
        private IAsyncStateMachine _box;

        public Awaitable Task { get; private set; }

        public static AwaitableAsyncMethodBuilder Create() => new AwaitableAsyncMethodBuilder { Task = new Awaitable() };

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine) => _box = stateMachine;

        public void SetResult() => Task.Complete(null);

        public void SetException(Exception exception) => Task.Complete(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(StateMachineBox.Of(ref _box, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(StateMachineBox.Of(ref _box, ref stateMachine));
    }

    public struct AwaitableAsyncMethodBuilder<T>
    {
        private IAsyncStateMachine _box;

        public Awaitable<T> Task { get; private set; }

        public static AwaitableAsyncMethodBuilder<T> Create() => new AwaitableAsyncMethodBuilder<T> { Task = new Awaitable<T>() };

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();

        public void SetStateMachine(IAsyncStateMachine stateMachine) => _box = stateMachine;

        public void SetResult(T result)
        {
            Task._result = result;
            Task._inner.Complete(null);
        }

        public void SetException(Exception exception) => Task._inner.Complete(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.OnCompleted(StateMachineBox.Of(ref _box, ref stateMachine));

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => awaiter.UnsafeOnCompleted(StateMachineBox.Of(ref _box, ref stateMachine));
    }

    internal static class StateMachineBox
    {
        // Boxes the state machine on its first await; later awaits run inside that box and reuse it.
        internal static Action Of<TStateMachine>(ref IAsyncStateMachine box, ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            if (box == null)
            {
                box = stateMachine;
                box.SetStateMachine(box);
            }
            return box.MoveNext;
        }
    }
}
