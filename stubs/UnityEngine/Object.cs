// Stand-in for Unity's object model: Object (destroyed equals null), GameObject, Component, Behaviour, MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static int _nextId;
        internal readonly int m_id = ++_nextId;
        internal bool m_destroyed;
        internal string m_name = "";

        // Every live object in creation order, for the Find* lookups.
        internal static readonly SortedDictionary<int, Object> m_live = new SortedDictionary<int, Object>();

        public Object() { m_live[m_id] = this; }

        // A component shares its game object's name, as in Unity.
        public string name
        {
            get => this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.m_name : m_name;
            set { if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.m_name = value; else m_name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_id;

        public static implicit operator bool(Object o) => !IsNull(o);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && IsNull(this);
        public override int GetHashCode() => m_id;
        /// <summary>
        /// This gives the short type name, as in "Cube (GameObject)". Unity gives the full name
        /// with its namespace, as in "Cube (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) => PlayerLoop.Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) => PlayerLoop.Destroy(obj, t);
        public static void DestroyImmediate(Object obj) => PlayerLoop.DestroyNow(obj);

        /// <summary>A clone keeping the original's local pose under <paramref name="parent"/>.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var root = Clone.RootOf(original);
            Vector3 pos = root.transform.position;
            Quaternion rot = root.transform.rotation;
            var copy = Clone.Copy(original, out var go);
            go.transform.SetParent(parent, false);
            if (worldPositionStays) { go.transform.position = pos; go.transform.rotation = rot; }
            Clone.Wake(go);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Clone.Copy(original, out var go);
            go.transform.localPosition = position;
            go.transform.localRotation = rotation;
            Clone.Wake(go);
            return copy;
        }

        /// <summary>The live objects of type T in the scene (components and game objects of loaded scenes).</summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var o in new List<Object>(m_live.Values))
            {
                if (o.m_destroyed || !(o is T t)) continue;
                var go = o as GameObject ?? (o as Component)?.gameObject;
                if (ReferenceEquals(go, null)) continue;
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                found.Add(t);
            }
            return found.ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, true) { }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        // A clone's objects are built outside the scene roots, then placed.
        internal GameObject(string name, bool root)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            m_components.Add(transform);
            if (root) PlayerLoop.m_roots.Add(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_destroyed && m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) PlayerLoop.ActivationChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t) { ReplaceTransform(t); return t; }
            m_components.Add(c);
            if (activeInHierarchy) PlayerLoop.Wake(c);
            return c;
        }

        // A RectTransform (or other Transform) added takes the place of the plain Transform,
        // keeping its place in the hierarchy and its local pose.
        internal void ReplaceTransform(Transform t)
        {
            var old = transform;
            t.m_parent = old.m_parent;
            t.m_children.AddRange(old.m_children);
            foreach (var ch in t.m_children) ch.m_parent = t;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = t;
            t.m_localPosition = old.m_localPosition;
            t.m_localRotation = old.m_localRotation;
            t.m_localScale = old.m_localScale;
            m_components[m_components.IndexOf(old)] = t;
            transform = t;
            old.m_destroyed = true;
            m_live.Remove(old.m_id);
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => transform.GetComponent(type);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            foreach (var c in gameObject.m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in gameObject.m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in gameObject.m_components)
                if (!c.m_destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        /// <summary>This object and its descendants, depth first; inactive ones only when asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.m_components)
                if (!c.m_destroyed && c is T x) into.Add(x);
            foreach (var ch in t.m_children) Collect(ch, includeInactive, into);
        }

        /// <summary>This object and its ancestors, nearest first; inactive ones only when asked.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_components)
                    if (!c.m_destroyed && c is T x) return x;
            }
            return default;
        }

        public void GetComponentsInParent<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            for (var t = transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.m_components)
                    if (!c.m_destroyed && c is T x) results.Add(x);
            }
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && m_awoken)
                    PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        internal bool m_awoken;
        internal bool m_started;
        public bool isActiveAndEnabled => m_enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.StartRoutine(this, routine);

        /// <summary>Whether OnGUI also gets the layout pass; kept, the stand-in has one OnGUI pass.</summary>
        public bool useGUILayout { get; set; } = true;

        /// <summary>Calls the method named <paramref name="methodName"/> after <paramref name="time"/> seconds, then every <paramref name="repeatRate"/> seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => PlayerLoop.AddInvoke(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvokes(this, methodName);
    }

    /// <summary>Marks a non-public field that Instantiate copies.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
