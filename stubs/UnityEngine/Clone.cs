// Stand-in for Unity's object cloning behind Instantiate: a copy of a hierarchy with its serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // What is copied, as Unity serializes it: public fields of scripts (not [NonSerialized]), all
    // fields of the engine's own types, Object references (remapped into the copy where they point
    // inside it), arrays, Lists and [Serializable] plain classes (deep). Delegates (runtime listeners) and anything
    // else keep what the new instance's constructor gave them.
    internal static class Clone
    {
        private static readonly object Skip = new object();
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject RootOf(Object original) =>
            original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Only game objects and components can be cloned here.");

        /// <summary>Copies the hierarchy of <paramref name="original"/>; the copy is unparented, not in the scene roots and not awake.</summary>
        internal static T Copy<T>(T original, out GameObject root) where T : Object
        {
            var src = RootOf(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            root = Build(src, map);
            root.m_name = src.m_name + "(Clone)";
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
            return (T)map[original];
        }

        private static GameObject Build(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.m_name, false) { layer = src.layer, m_activeSelf = src.m_activeSelf };
            map[src] = go;
            foreach (var c in src.m_components)
            {
                if (c.m_destroyed) continue;
                Component copy;
                if (c is Transform t)
                {
                    if (t.GetType() != typeof(Transform)) go.ReplaceTransform((Transform)Activator.CreateInstance(t.GetType(), true));
                    copy = go.transform;
                    copy.gameObject = go;
                    go.transform.m_localPosition = t.m_localPosition;
                    go.transform.m_localRotation = t.m_localRotation;
                    go.transform.m_localScale = t.m_localScale;
                }
                else
                {
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.gameObject = go;
                    go.m_components.Add(copy);
                    if (c is Behaviour b) ((Behaviour)copy).m_enabled = b.m_enabled;
                }
                map[c] = copy;
            }
            foreach (var ch in src.transform.m_children)
            {
                if (ch.gameObject.m_destroyed) continue;
                var child = Build(ch.gameObject, map);
                child.transform.m_parent = go.transform;
                go.transform.m_children.Add(child.transform);
            }
            return go;
        }

        /// <summary>Puts the copy in the scene roots if it has no parent, then wakes what is active.</summary>
        internal static void Wake(GameObject go)
        {
            if (go.transform.m_parent == null && !PlayerLoop.m_roots.Contains(go)) PlayerLoop.m_roots.Add(go);
            if (go.activeInHierarchy) PlayerLoop.ActivationChanged(go, true);
        }

        private static bool IsEngine(Type t) => t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));

        // The engine's own bookkeeping is not copied field by field.
        private static bool IsCore(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object) && !IsCore(t); t = t.BaseType)
            {
                bool engine = IsEngine(t);
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsLiteral || (!engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField)))) continue;
                    var v = CopyValue(f.GetValue(from), map);
                    if (v != Skip) f.SetValue(to, v);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            // A null field of a [Serializable] plain class stays null in the copy. Unity's
            // serializer gives such a field of a script a fresh instance instead.
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Delegate) return Skip;
            if (v is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            // A plain object reached twice maps to one shared copy here, so shared references
            // survive the clone. Unity serializes plain objects inline, so each field in its clone
            // gets its own separate copy.
            if (map.TryGetValue(v, out var done)) return done;
            var type = v.GetType();
            if (v is Array a)
            {
                if (typeof(Delegate).IsAssignableFrom(type.GetElementType())) return Skip;
                var arr = Array.CreateInstance(type.GetElementType(), a.Length);
                map[v] = arr;
                for (int i = 0; i < a.Length; i++) { var e = CopyValue(a.GetValue(i), map); arr.SetValue(e == Skip ? null : e, i); }
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (typeof(Delegate).IsAssignableFrom(type.GetGenericArguments()[0])) return Skip;
                var list = (IList)Activator.CreateInstance(type);
                map[v] = list;
                foreach (var item in (IList)v) { var e = CopyValue(item, map); list.Add(e == Skip ? null : e); }
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) || IsEngine(type))
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (ctor != null) ctor.Invoke(copy, null);
                map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            return Skip;
        }
    }
}
