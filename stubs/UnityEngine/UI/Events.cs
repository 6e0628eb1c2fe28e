// Stand-in for Unity's events: UnityAction and UnityEvent, which really call their listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Only Off is declared here; Unity's enum also has EditorAndRuntime and RuntimeOnly.
    /// </summary>
    public enum UnityEventCallState { Off = 0 }

    public abstract class UnityEventBase
    {
        // Listeners saved with the object (the game's prefabs); each can be switched off.
        public readonly List<(Delegate call, UnityEventCallState state)> m_PersistentCalls = new List<(Delegate, UnityEventCallState)>();
        // Listeners added at runtime.
        public readonly List<Delegate> m_Calls = new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_PersistentCalls[index] = (m_PersistentCalls[index].call, state);
        public void RemoveAllListeners() => m_Calls.Clear();

        protected List<Delegate> Listeners()
        {
            var all = new List<Delegate>();
            foreach (var p in m_PersistentCalls) if (p.state != UnityEventCallState.Off) all.Add(p.call);
            all.AddRange(m_Calls);
            return all;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        public void Invoke() { foreach (UnityAction a in Listeners()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Listeners()) a(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Empty here; Unity's UIBehaviour adds virtual hooks such as IsActive and
    /// OnRectTransformDimensionsChange.
    /// </summary>
    public class UIBehaviour : MonoBehaviour
    {
    }
}
