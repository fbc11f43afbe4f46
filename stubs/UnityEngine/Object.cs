// A plain stand-in for the Unity engine, written from how this project's code uses it.
namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool _destroyed;

        public string name { get; set; }

        /// <summary>The first component of type T on an active GameObject, or null.</summary>
        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var go in GameObject.Live)
                if (go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is T t) return t;
            return null;
        }

        // There are no scenes here: every object lives until it is destroyed or the host shuts down.
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            if (obj != null) obj.OnDestroyObject();
        }

        internal virtual void OnDestroyObject() => _destroyed = true;

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o._destroyed;

        public static bool operator ==(Object x, Object y) => IsNull(x) && IsNull(y) || ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
    }
}
