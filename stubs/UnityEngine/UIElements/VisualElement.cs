// A plain stand-in for the Unity engine: the UI Toolkit element tree.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Callback
        {
            internal Type Type;
            internal Delegate Original;
            internal Action<EventBase> Invoke;
            internal bool Trickle;
        }

        private List<Callback> _callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            _callbacks ??= new List<Callback>();
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (_callbacks.Any(c => c.Type == typeof(TEventType) && c.Trickle == trickle && Equals(c.Original, callback))) return;
            _callbacks.Add(new Callback { Type = typeof(TEventType), Original = callback, Invoke = e => callback((TEventType)e), Trickle = trickle });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            var trickle = useTrickleDown == TrickleDown.TrickleDown;
            _callbacks?.RemoveAll(c => c.Type == typeof(TEventType) && c.Trickle == trickle && Equals(c.Original, callback));
        }

        // Runs this handler's callbacks for the event in the given phases; an exception is logged, as Unity does.
        internal void HandleEvent(EventBase e, bool trickle, bool bubble)
        {
            if (_callbacks == null) return;
            foreach (var c in _callbacks.ToArray())
            {
                if (c.Type != e.GetType() || (c.Trickle ? !trickle : !bubble) || !_callbacks.Contains(c)) continue;
                try { c.Invoke(e); }
                catch (Exception ex) { Debug.LogException(ex); }
                if (e.immediatePropagationStopped) return;
            }
        }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }

        public virtual void Focus()
        {
            if (focusable && this is VisualElement ve && ve.enabledInHierarchy && ve.panel is Panel p) p.focus.SetFocus(this);
        }

        public virtual void Blur()
        {
            if (this is VisualElement ve && ve.panel is Panel p && p.focus.focusedElement == this) p.focus.SetFocus(null);
        }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        internal void SetFocus(Focusable f)
        {
            if (f == focusedElement) return;
            var old = focusedElement;
            focusedElement = f;
            // Only FocusOutEvent and FocusInEvent are sent here. Unity also sends BlurEvent to the
            // element losing focus and FocusEvent to the one gaining it.
            if (old is VisualElement o) EventDispatch.Send(o, new FocusOutEvent());
            if (f is VisualElement n) EventDispatch.Send(n, new FocusInEvent());
        }

        internal void Forget(Focusable f)
        {
            if (focusedElement == f) focusedElement = null;
        }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public enum PickingMode { Position, Ignore }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly InlineStyle _inline;
        private VisualElement _parent;
        private Panel _panel;
        private string _name;
        private bool _enabledSelf = true;
        private ResolvedStyle _resolved;
        private Scheduler _scheduler;
        private ComputedStyle _computed;
        internal readonly List<StyleSheet> ownSheets = new List<StyleSheet>();
        // Set by the layout pass.
        internal Rect layoutRect;
        internal Rect contentRectInternal;
        internal int heightPass, widthPass;
        internal float measuredFor, measuredHeight, measuredWidth;
        // Parts a control builds for itself (ScrollView viewport, document roots): the screen text shows only their children.
        internal bool isInternal;

        public VisualElement()
        {
            _inline = new InlineStyle(this);
        }

        public string name
        {
            get => _name;
            set { _name = value; StyleChanged(); }
        }

        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public IStyle style => _inline;
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public Hierarchy hierarchy => new Hierarchy(this);
        public IPanel panel => _panel;
        public VisualElement parent => _parent;
        public virtual VisualElement contentContainer => this;
        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public Rect layout => layoutRect;
        public Rect contentRect => contentRectInternal;

        public Rect worldBound
        {
            get
            {
                float x = 0, y = 0;
                // Only layout positions are added up, so translate, rotate and scale are left out.
                // Unity's worldBound applies them.
                for (var e = this; e != null; e = e._parent) { x += e.layoutRect.x; y += e.layoutRect.y; }
                return new Rect(x, y, layoutRect.width, layoutRect.height);
            }
        }

        internal InlineStyle inlineStyle => _inline;
        internal IReadOnlyList<VisualElement> hierarchyChildren => _children;
        internal IReadOnlyList<string> classes => _classes;

        internal ComputedStyle computedStyle => _computed ??= ComputedStyle.Compute(this);

        // Drops the cached computed style of this subtree (inherited values follow) and, unless only the look
        // changed, asks for a layout pass.
        internal void StyleChanged(bool layout = true)
        {
            DropComputed();
            if (layout) UiHost.LayoutDirty = true;
        }

        private void DropComputed()
        {
            _computed = null;
            foreach (var c in _children) c.DropComputed();
        }

        // ---- enabled state
        public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

        /// <summary>
        /// Only the flag changes here, with no style refresh. Unity also sets the :disabled
        /// pseudo-state that USS rules can match.
        /// </summary>
        public void SetEnabled(bool value) => _enabledSelf = value;

        // ---- classes
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
            _classes.Add(className);
            StyleChanged();
        }

        public void RemoveFromClassList(string className)
        {
            if (_classes.Remove(className)) StyleChanged();
        }

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public bool ClassListContains(string cls) => _classes.Contains(cls);

        // ---- tree (Add, Insert, Remove, Clear and the child accessors act on contentContainer)
        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) HierarchyInsert(index, element);
            else contentContainer.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) HierarchyRemove(element);
            else contentContainer.Remove(element);
        }

        public void Clear()
        {
            var host = contentContainer;
            foreach (var c in host._children.ToArray()) host.HierarchyRemove(c);
        }

        public void RemoveFromHierarchy() => _parent?.HierarchyRemove(this);

        public void BringToFront()
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
            UiHost.LayoutDirty = true;
        }

        public int childCount => contentContainer._children.Count;
        public VisualElement this[int key] => contentContainer._children[key];
        public int IndexOf(VisualElement element) => contentContainer._children.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer._children;

        // True when child is a descendant of this element.
        public bool Contains(VisualElement child)
        {
            for (var e = child?._parent; e != null; e = e._parent)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var e = _parent; e != null; e = e._parent)
                if (e is T t) return t;
            return null;
        }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child._parent == this && _children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            _children.Insert(Math.Max(0, Math.Min(index, _children.Count)), child);
            child._parent = this;
            child.StyleChanged();
            if (_panel != null) child.SetPanel(_panel);
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (!_children.Contains(child)) return;
            if (child._panel != null) child.SetPanel(null);
            _children.Remove(child);
            child._parent = null;
            UiHost.LayoutDirty = true;
        }

        // Attaches (p set) or detaches (p null) this subtree, sending AttachToPanel/DetachFromPanel to each element.
        internal void SetPanel(Panel p)
        {
            var all = new List<VisualElement>();
            Collect(all);
            if (p == null)
            {
                foreach (var e in all) EventDispatch.Send(e, new DetachFromPanelEvent());
                foreach (var e in all)
                {
                    e._panel?.Forget(e);
                    e._panel = null;
                }
                return;
            }
            foreach (var e in all) e._panel = p;
            foreach (var e in all)
            {
                if (e._panel != p) continue;
                e.MarkDirtyRepaint();
                EventDispatch.Send(e, new AttachToPanelEvent());
            }
        }

        private void Collect(List<VisualElement> all)
        {
            all.Add(this);
            foreach (var c in _children) c.Collect(all);
        }

        // ---- rendering
        public void MarkDirtyRepaint() => UiHost.Repaint.Add(this);

        // Offsets applied to the children's layout (a ScrollView viewport scrolls its content).
        internal virtual Vector2 childOffset => new Vector2(0f, 0f);
        // Text for the screen and for a click by text; the value a control shows.
        internal virtual string displayText => null;
        internal virtual string displayValue => null;
        // Height of the element's own content (a line of text) when nothing sets it.
        internal virtual float IntrinsicHeight(float width) => 0f;
        internal virtual float IntrinsicWidth() => 0f;
        // A pointer click on this element (Button, Toggle).
        internal virtual bool OnClick() => false;
    }

    public struct Hierarchy
    {
        private readonly VisualElement _owner;
        internal Hierarchy(VisualElement owner) { _owner = owner; }
        public void Add(VisualElement child) => _owner.HierarchyInsert(_owner.hierarchyChildren.Count, child);
    }

    public struct VisualElementStyleSheetSet
    {
        private readonly VisualElement _owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { _owner = owner; }
        public bool Contains(StyleSheet styleSheet) => _owner.ownSheets.Contains(styleSheet);

        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null || _owner.ownSheets.Contains(styleSheet)) return;
            _owner.ownSheets.Add(styleSheet);
            _owner.StyleChanged();
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        private readonly VisualElement _root;
        private readonly string _name;
        private readonly string _className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            _root = root;
            _name = name;
            _className = className;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            UQueryExtensions.Find(_root, _name, _className, list, false);
            return list;
        }

        public void ForEach(Action<T> funcCall) => ToList().ForEach(funcCall);
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var list = new List<T>();
            Find(e, name, className, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);

        // Depth-first over the hierarchy, the start element included.
        internal static bool Find<T>(VisualElement e, string name, string className, List<T> found, bool first) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                found.Add(t);
                if (first) return true;
            }
            foreach (var c in e.hierarchyChildren)
                if (Find(c, name, className, found, first)) return true;
            return false;
        }
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p)
        {
            // Only the world offset is subtracted here. For a scaled or rotated element, Unity
            // maps the point differently, because it applies the inverse world transform.
            var w = ele.worldBound;
            return new Vector2(p.x - w.x, p.y - w.y);
        }
    }
}
