// Stand-in for Unity's player loop: the frame the host steps (FixedUpdate, Start, Update, coroutines,
// LateUpdate, OnGUI, end-of-frame destruction) and the messages it sends to MonoBehaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class Coroutine
    {
        internal Coroutine() { }
    }

    public static class PlayerLoop
    {
        internal static readonly List<GameObject> m_roots = new List<GameObject>();
        private static readonly List<Behaviour> _behaviours = new List<Behaviour>();
        private static bool _sorted = true;
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> _routines = new List<(MonoBehaviour, IEnumerator)>();
        private static readonly List<(Object obj, float at)> _doomed = new List<(Object, float)>();
        private static readonly List<Invocation> _invokes = new List<Invocation>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static float _fixedAccum;

        /// <summary>Runs one frame of <paramref name="dt"/> seconds.</summary>
        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup = Time.unscaledTime;
            Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;

            _fixedAccum += Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && _fixedAccum >= Time.fixedDeltaTime)
            {
                _fixedAccum -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Pass("FixedUpdate");
            }
            foreach (var b in Live())
                if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }
            Pass("Update");
            RunInvokes();
            RunRoutines();
            Pass("LateUpdate");
            // OnGUI gets one call per frame here, while Unity calls it once for each GUI event,
            // layout and repaint included.
            Pass("OnGUI");
            Bury();
        }

        /// <summary>Ends the program: OnApplicationQuit, then every object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Quit()
        {
            foreach (var b in Live()) Send(b, "OnApplicationQuit");
            foreach (var go in m_roots.ToArray()) DestroyNow(go);
        }

        private static List<Behaviour> Live()
        {
            if (!_sorted)
            {
                _sorted = true;
                var order = new List<Behaviour>(_behaviours);
                _behaviours.Clear();
                // A stable sort: equal orders keep the order the behaviours woke in.
                int i = 0;
                var keyed = order.ConvertAll(b => (b, Order(b.GetType()), i++));
                keyed.Sort((x, y) => x.Item2 != y.Item2 ? x.Item2.CompareTo(y.Item2) : x.Item3.CompareTo(y.Item3));
                foreach (var k in keyed) _behaviours.Add(k.b);
            }
            return new List<Behaviour>(_behaviours);
        }

        private static int Order(Type t) => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        private static void Pass(string message)
        {
            foreach (var b in Live())
                if (!b.m_destroyed && b.m_started && b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Send(Object target, string message)
        {
            var t = target.GetType();
            if (!_messages.TryGetValue((t, message), out var m))
            {
                for (var k = t; k != null && m == null; k = k.BaseType)
                    m = k.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(t, message)] = m;
            }
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb) StartRoutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Wake(Component c)
        {
            if (!(c is Behaviour b) || b.m_awoken) return;
            b.m_awoken = true;
            _behaviours.Add(b);
            _sorted = false;
            Send(b, "Awake");
            if (b.m_enabled && !b.m_destroyed) Send(b, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.m_components.ToArray())
            {
                if (!(c is Behaviour b)) continue;
                if (active) { if (!b.m_awoken) Wake(b); else if (b.m_enabled) Send(b, "OnEnable"); }
                else if (b.m_awoken && b.m_enabled) { Send(b, "OnDisable"); StopRoutines(b); }
            }
            foreach (var child in go.transform.m_children.ToArray())
                if (child.gameObject.m_activeSelf) ActivationChanged(child.gameObject, active);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            // As in Unity, the routine runs at once up to its first yield.
            if (routine.MoveNext()) _routines.Add((owner, routine));
            return new Coroutine();
        }

        private static void StopRoutines(Behaviour owner) => _routines.RemoveAll(r => ReferenceEquals(r.owner, owner));

        private static void RunRoutines()
        {
            foreach (var r in _routines.ToArray())
            {
                if (!_routines.Contains(r)) continue;
                _routines.Remove(r);
                if (r.owner.m_destroyed) continue;
                bool more;
                // The yielded value is never read: every routine moves one step per frame, so
                // WaitForSeconds, WaitForEndOfFrame or a nested coroutine does not delay it as it
                // would in Unity.
                try { more = r.routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); continue; }
                if (more) _routines.Add(r);
            }
        }

        private sealed class Invocation
        {
            public MonoBehaviour owner;
            public string method;
            public float at, repeat;
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat) =>
            _invokes.Add(new Invocation { owner = owner, method = method, at = Time.time + time, repeat = repeat });

        internal static void CancelInvokes(MonoBehaviour owner, string method) =>
            _invokes.RemoveAll(i => ReferenceEquals(i.owner, owner) && i.method == method);

        // Invoked methods run by name when their time comes, while the object is active; repeating ones are rescheduled.
        private static void RunInvokes()
        {
            foreach (var i in _invokes.ToArray())
            {
                if (i.owner.m_destroyed) { _invokes.Remove(i); continue; }
                if (i.at > Time.time || !i.owner.gameObject.activeInHierarchy || !_invokes.Contains(i)) continue;
                if (i.repeat > 0f) i.at += i.repeat; else _invokes.Remove(i);
                // A name with no matching method is skipped silently here; Unity logs an error for
                // it.
                Send(i.owner, i.method);
            }
        }

        internal static void Destroy(Object obj, float delay)
        {
            if (!ReferenceEquals(obj, null)) _doomed.Add((obj, Time.time + delay));
        }

        private static void Bury()
        {
            foreach (var d in _doomed.ToArray())
            {
                if (d.at > Time.time) continue;
                _doomed.Remove(d);
                DestroyNow(d.obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.m_components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                if (go.transform.m_parent != null) go.transform.m_parent.m_children.Remove(go.transform);
                else m_roots.Remove(go);
                go.transform.m_destroyed = true;
                go.m_destroyed = true;
                Object.m_live.Remove(go.transform.m_id);
                Object.m_live.Remove(go.m_id);
                return;
            }
            if (obj is Behaviour b && b.m_awoken)
            {
                if (b.m_enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
                _behaviours.Remove(b);
                StopRoutines(b);
                _invokes.RemoveAll(i => ReferenceEquals(i.owner, b));
            }
            if (obj is Component comp) comp.gameObject.m_components.Remove(comp);
            obj.m_destroyed = true;
            Object.m_live.Remove(obj.m_id);
        }
    }
}
