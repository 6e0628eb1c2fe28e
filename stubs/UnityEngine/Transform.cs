// Stand-in for Unity's Transform: the parent/child hierarchy of game objects.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent
        {
            get => m_parent;
            set => SetParent(value);
        }

        public void SetParent(Transform p)
        {
            if (m_parent == p) return;
            bool was = gameObject.activeInHierarchy;
            if (m_parent != null) m_parent.m_children.Remove(this);
            else PlayerLoop.m_roots.Remove(gameObject);
            m_parent = p;
            if (p != null) p.m_children.Add(this);
            else PlayerLoop.m_roots.Add(gameObject);
            bool now = gameObject.activeInHierarchy;
            if (was != now) PlayerLoop.ActivationChanged(gameObject, now);
        }

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public IEnumerator GetEnumerator() => new List<Transform>(m_children).GetEnumerator();
    }
}
