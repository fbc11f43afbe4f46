// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !_destroyed && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        /// <summary>Adds the component; a MonoBehaviour gets Awake and OnEnable at once when the object is active.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            if (c is MonoBehaviour b) EngineHost.Track(b);
            c.Refresh();
            return c;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            RefreshTree();
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
        }

        // Sends OnEnable/OnDisable where the active state of this object or a parent changed.
        internal void RefreshTree()
        {
            foreach (var c in Components.ToArray()) c.Refresh();
            foreach (var child in transform._children.ToArray()) child.gameObject.RefreshTree();
        }

        internal override void OnDestroyObject()
        {
            if (_destroyed) return;
            foreach (var child in transform._children.ToArray()) child.gameObject.OnDestroyObject();
            foreach (var c in Components.ToArray()) c.OnDestroyObject();
            base.OnDestroyObject();
            transform._parent?._children.Remove(transform);
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal virtual void Refresh() { }

        internal override void OnDestroyObject()
        {
            base.OnDestroyObject();
            gameObject.Components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        /// <summary>
        /// worldPositionStays is ignored because this stub Transform keeps no position. In Unity,
        /// true keeps the child's world position across the reparenting.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            gameObject.RefreshTree();
        }
    }

    /// <summary>
    /// The body is empty here. Unity's Behaviour carries the enabled flag, so in this stub a
    /// component cannot be switched off on its own, and OnEnable/OnDisable follow only the
    /// GameObject's active state.
    /// </summary>
    public class Behaviour : Component
    {
    }

    /// <summary>Script component: Awake/OnEnable/Start/Update/OnDisable/OnDestroy are found by name, private ones included.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awake, _running, _started;

        internal override void Refresh()
        {
            bool on = !_destroyed && gameObject.activeInHierarchy;
            if (on == _running) return;
            _running = on;
            if (!on) { EngineHost.Send(this, "OnDisable"); return; }
            if (!_awake) { _awake = true; EngineHost.Send(this, "Awake"); }
            EngineHost.Send(this, "OnEnable");
            if (!_started) EngineHost.QueueStart(this);
        }

        internal override void OnDestroyObject()
        {
            if (_destroyed) return;
            if (_running) { _running = false; EngineHost.Send(this, "OnDisable"); }
            if (_awake) EngineHost.Send(this, "OnDestroy");
            base.OnDestroyObject();
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only runs the constructor. Unity also calls Awake and OnEnable on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
