// Stand-in for the Unity engine (UnityEngine.dll): objects, game objects, components and
// transforms. Plain data where the engine would do the work; the host's frame loop calls Start and
// Update. Written from what BoltActionCrits calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, so Resources.FindObjectsOfTypeAll finds it.
        internal static readonly List<Object> Live = new List<Object>();
        static int _lastId;
        readonly int _id = ++_lastId;
        bool _destroyed;

        public Object() { Live.Add(this); }
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }

        /// <summary>
        /// Destruction takes effect at once here, where Unity waits until the end of the frame. A
        /// destroyed GameObject first destroys its children, then leaves its parent and marks its
        /// components destroyed.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            obj._destroyed = true;
            Live.Remove(obj);
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, true);
                foreach (Component c in go.Components) { c._destroyed = true; Live.Remove(c); }
            }
            else if (obj is Component comp) comp.gameObject.Components.Remove(comp);
        }

        // A destroyed object counts as null, as in the engine.
        static bool Dead(Object o) { return o is null || o._destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other == null ? _destroyed : ReferenceEquals(this, other); }
        public override int GetHashCode() { return _id; }
        public override string ToString() { return name; }
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { return Object.Live.OfType<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name) { this.name = name; AddComponent<Transform>(); }
        public Transform transform { get { return (Transform)Components[0]; } }
        public int layer { get; set; }
        public bool activeInHierarchy { get; set; } = true;

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Creates and attaches the component, then runs its Awake, as the engine does.
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            // Awake is the only message sent here. Unity would also send OnEnable to an enabled
            // component.
            componentType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public Component GetComponent(Type type) { return Components.Find(type.IsInstanceOfType); }
        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        /// <summary>
        /// includeInactive is ignored and inactive objects are always included, where Unity leaves
        /// them out when it is false. The object's own components come before its children's.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var all = new List<T>(Components.OfType<T>());
            foreach (Transform child in transform.children) all.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return all.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    // Position follows the parent without rotation or scale; forward is plain data.
    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// Matches only a direct child by its exact name. Unity's Find also follows a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string n) { return children.Find(c => c.name == n); }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }
        public Vector3 forward { get; set; } = Vector3.forward;
        public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
    }
}
