// A plain stand-in for the Unity engine: UI Toolkit events and their dispatch (trickle-down, then bubble-up).
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        internal bool isPropagationStopped;
        internal bool immediatePropagationStopped;

        // Events that go only to their target (attach, detach, geometry, pointer leave, capture out).
        internal virtual bool propagates => true;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            immediatePropagationStopped = true;
        }

        // The stand-in's controls have no default actions (such as paste) to prevent.
        public void PreventDefault() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    internal static class EventDispatch
    {
        private static int _depth;
        private static readonly Queue<(VisualElement, EventBase)> _queued = new Queue<(VisualElement, EventBase)>();

        internal static void Send(VisualElement target, EventBase e)
        {
            _depth++;
            try { Dispatch(target, e); }
            finally { _depth--; }
            while (_depth == 0 && _queued.Count > 0)
            {
                var (t, q) = _queued.Dequeue();
                Send(t, q);
            }
        }

        // Sent from inside a handler, the event waits until the one being dispatched is done, as Unity queues it.
        internal static void Queue(VisualElement target, EventBase e)
        {
            if (_depth == 0) Send(target, e);
            else _queued.Enqueue((target, e));
        }

        // Trickle-down callbacks from the root to the target's parent, both kinds at the target, then
        // bubble-up callbacks back to the root.
        private static void Dispatch(VisualElement target, EventBase e)
        {
            e.target = target;
            if (!e.propagates)
            {
                target.HandleEvent(e, true, true);
                return;
            }
            var path = new List<VisualElement>();
            for (var p = target.parent; p != null; p = p.parent) path.Add(p);
            for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].HandleEvent(e, true, false);
            if (!e.isPropagationStopped) target.HandleEvent(e, true, true);
            for (var i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].HandleEvent(e, false, true);
        }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public int button { get; internal set; }
        public Vector3 position { get; internal set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerOverEvent : PointerEventBase<PointerOverEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool propagates => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        internal override bool propagates => false;
    }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; internal set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public bool ctrlKey { get; internal set; }
        public bool commandKey { get; internal set; }
        public bool shiftKey { get; internal set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
    }

    public abstract class CommandEventBase<T> : EventBase<T> where T : CommandEventBase<T>, new()
    {
        public string commandName { get; internal set; }
    }

    public sealed class ExecuteCommandEvent : CommandEventBase<ExecuteCommandEvent> { }
    public sealed class ValidateCommandEvent : CommandEventBase<ValidateCommandEvent> { }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect newRect { get; internal set; }
        internal override bool propagates => false;
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool propagates => false;
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool propagates => false;
    }

    // Pointer capture: move and up events go to the capturing element; losing capture sends PointerCaptureOutEvent.
    public static class PointerCaptureHelper
    {
        internal static readonly Dictionary<int, IEventHandler> Captures = new Dictionary<int, IEventHandler>();

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            Captures.TryGetValue(pointerId, out var old);
            if (old == handler) return;
            Captures[pointerId] = handler;
            // Only the element that loses capture gets an event here; Unity also sends a
            // PointerCaptureEvent to the new capturer.
            if (old is VisualElement o) EventDispatch.Queue(o, new PointerCaptureOutEvent());
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            Captures.TryGetValue(pointerId, out var h) && h == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!HasPointerCapture(handler, pointerId)) return;
            Captures.Remove(pointerId);
            // No event goes to any element that keeps or takes capture; Unity's release likewise
            // sends PointerCaptureOutEvent, but the stub queues it rather than sending it at once
            // when a dispatch is running.
            if (handler is VisualElement e) EventDispatch.Queue(e, new PointerCaptureOutEvent());
        }

        internal static IEventHandler GetCapturingElement(int pointerId) =>
            Captures.TryGetValue(pointerId, out var h) ? h : null;
    }
}
