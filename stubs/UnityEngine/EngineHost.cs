// A plain stand-in for the Unity engine: the player's main loop, driven by the example and the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>Plays the Unity player's part: main thread, frame loop, boot and shutdown.</summary>
    public static class EngineHost
    {
        private static MainThreadContext _context;
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _starting = new List<MonoBehaviour>();
        private static readonly List<(Awaitable done, int frame, double time, CancellationToken token)> _waits = new List<(Awaitable, int, double, CancellationToken)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        public static bool QuitRequested { get; internal set; }

        internal static event Action UiFrame;
        internal static event Action UiShutdown;

        /// <summary>Makes the calling thread the main thread, resets Time and sets the streaming assets path.</summary>
        public static void Start(string streamingAssetsPath)
        {
            _context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            Time.Reset();
            Application.streamingAssetsPath = streamingAssetsPath;
            PlayerPrefs.Reload();
            QuitRequested = false;
        }

        /// <summary>Calls every [RuntimeInitializeOnLoadMethod] static method: BeforeSceneLoad ones first, then AfterSceneLoad.</summary>
        public static void RunInitializeMethods(params Assembly[] assemblies)
        {
            var methods = assemblies.SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attr != null)
                .OrderBy(x => x.attr.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1)
                .ToList();
            foreach (var x in methods)
                Run(() => x.method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null));
        }

        /// <summary>One frame: posted continuations, due waits, pending Start, Update, then the UI.</summary>
        public static void Frame()
        {
            // The frame's thread is the main thread: whatever context its caller left there (a test
            // runner's, say), awaits started in the game resume on the frame loop.
            SynchronizationContext.SetSynchronizationContext(_context);
            Time.Advance();
            _context.RunPosted();

            var due = _waits.Where(IsDue).ToList();
            _waits.RemoveAll(IsDue);
            foreach (var w in due)
                Run(() => w.done.Complete(w.token.IsCancellationRequested ? new OperationCanceledException(w.token) : null));

            foreach (var b in _starting.ToArray())
            {
                if (b._destroyed) _starting.Remove(b);
                else if (b._running) { _starting.Remove(b); b._started = true; Send(b, "Start"); }
            }
            foreach (var b in _behaviours.ToArray())
                if (b._started && b._running) Send(b, "Update");

            Run(() => UiFrame?.Invoke());
        }

        /// <summary>Runs frames at about 60 a second for that much real time, or until Application.Quit.</summary>
        public static void RunFor(double seconds)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!QuitRequested && clock.Elapsed.TotalSeconds < seconds)
            {
                double start = clock.Elapsed.TotalSeconds;
                Frame();
                double rest = 1.0 / 60 - (clock.Elapsed.TotalSeconds - start);
                if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
            }
        }

        /// <summary>OnDestroy on every live behaviour, destroys every object and drops all pending work.</summary>
        public static void Shutdown()
        {
            foreach (var go in GameObject.Live.ToArray()) Object.Destroy(go);
            _behaviours.Clear();
            _starting.Clear();
            _waits.Clear();
            Run(() => UiShutdown?.Invoke());
            _context = null;
            SynchronizationContext.SetSynchronizationContext(null);
        }

        internal static void Track(MonoBehaviour b) => _behaviours.Add(b);

        internal static void QueueStart(MonoBehaviour b)
        {
            if (!_starting.Contains(b)) _starting.Add(b);
        }

        internal static void Wait(Awaitable done, int frame, double time, CancellationToken token) => _waits.Add((done, frame, time, token));

        private static bool IsDue((Awaitable done, int frame, double time, CancellationToken token) w)
            => w.token.IsCancellationRequested || Time.frameCount >= w.frame && Time.time >= w.time;

        /// <summary>Calls a Unity message (e.g. "Start") on the behaviour if its class declares one.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!_messages.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[key] = method;
            }
            if (method != null) Run(() => method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null));
        }

        // Engine callbacks never stop the loop: what they throw goes to the log, as in the player.
        private static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// <summary>Every await on the main thread resumes here, on a later frame.</summary>
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> _posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));

            public override SynchronizationContext CreateCopy() => this;

            internal void RunPosted()
            {
                for (int n = _posted.Count; n > 0 && _posted.TryDequeue(out var item); n--)
                    Run(() => item.callback(item.state));
            }
        }
    }
}
