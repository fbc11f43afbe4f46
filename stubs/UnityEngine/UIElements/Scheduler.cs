// A plain stand-in for the Unity engine: the element scheduler (timed callbacks run during frames).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        /// <summary>
        /// Only the plain Action overload exists here; Unity also offers one taking
        /// Action&lt;TimerState&gt;.
        /// </summary>
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        // Active items in the order they were started.
        internal static readonly List<ScheduledItem> Active = new List<ScheduledItem>();
        private readonly VisualElement _element;

        internal Scheduler(VisualElement element) { _element = element; }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(_element, updateEvent);
            item.Resume();
            return item;
        }

        internal static double NowMs => Time.realtimeSinceStartupAsDouble * 1000.0;

        // Runs the items that are due, on elements attached to a panel; items started meanwhile wait for the next tick.
        internal static void Tick()
        {
            var now = NowMs;
            foreach (var item in Active.ToArray())
                if (item.isActive && item.element.panel != null) item.RunIfDue(now);
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action _action;
        private long _delayMs;
        private long _intervalMs;
        private double _startMs;
        private double _lastRunMs = -1;
        private Func<bool> _until;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            _action = action;
        }

        internal VisualElement element { get; }
        internal bool isActive { get; private set; }

        public void Resume()
        {
            _startMs = Scheduler.NowMs;
            _lastRunMs = -1;
            if (isActive) return;
            isActive = true;
            Scheduler.Active.Add(this);
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            Scheduler.Active.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            _delayMs = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delayMs = delayMs;
            _startMs = Scheduler.NowMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _intervalMs = intervalMs;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            _until = stopCondition;
            return this;
        }

        internal void RunIfDue(double now)
        {
            var due = _lastRunMs < 0 ? _startMs + _delayMs : _lastRunMs + _intervalMs;
            if (now < due) return;
            if (_until != null && _until())
            {
                Pause();
                return;
            }
            _lastRunMs = now;
            // A one-shot item is done once it has run.
            if (_intervalMs <= 0) Pause();
            try { _action?.Invoke(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }
}
