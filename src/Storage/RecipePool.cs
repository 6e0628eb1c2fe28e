/*
 * Reuses recipe-list row objects. Release parks rows in a stack capped at 400, and Get pops one
 * and clears its state, or instantiates the prefab when none fits. Between BeginDefer and
 * EndDefer, Activate holds back rows that would switch on. EndDefer then reveals them all or
 * leaves them hidden.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Meldador.Storage
{
    // Pools recipe rows parked under the recipe list root instead of destroying them.
    internal static class RecipePool
    {
        const int Max = 400;
        static readonly Stack<GameObject> _free = new Stack<GameObject>();

        public static void Release(UnityEngine.Object o)
        {
            var go = o as GameObject;
            var gui = InventoryGui.instance;
            // Anything that is not a GameObject, arrives when the pool is full, or is not a direct
            // child of m_recipeListRoot is destroyed as usual.
            if (go == null || gui == null || _free.Count >= Max || go.transform.parent != gui.m_recipeListRoot)
            { UnityEngine.Object.Destroy(o); return; }
            // A parked row stays under the list root, only deactivated.
            go.SetActive(false);
            _free.Push(go);
        }

        // A row we reuse must not carry a previous click handler or selection.
        public static GameObject Get(GameObject prefab, Transform parent)
        {
            while (_free.Count > 0)
            {
                var go = _free.Pop();
                // Entries destroyed since they were pooled compare equal to null and are dropped.
                if (go == null) continue;
                // A row pooled under another parent is destroyed rather than moved.
                if (go.transform.parent != parent) { UnityEngine.Object.Destroy(go); continue; }
                var btn = go.GetComponent<Button>();
                if (btn != null) btn.onClick.RemoveAllListeners();
                var sel = go.transform.Find("selected");
                if (sel != null && sel.gameObject.activeSelf) sel.gameObject.SetActive(false);
                return go;
            }
            // An empty pool, or one holding no usable row, falls back to a fresh instance.
            return UnityEngine.Object.Instantiate(prefab, parent);
        }

        // While deferring, rows to be shown stay hidden until EndDefer decides.
        static readonly List<GameObject> _deferred = new List<GameObject>();
        static bool _deferring;

        public static void BeginDefer()
        {
            _deferring = true;
            _deferred.Clear();
        }

        public static void EndDefer(bool showAll)
        {
            _deferring = false;
            // With showAll false, every deferred row stays inactive.
            if (showAll)
                for (int i = 0; i < _deferred.Count; i++)
                {
                    var go = _deferred[i];
                    if (go != null && !go.activeSelf) go.SetActive(true);
                }
            _deferred.Clear();
        }

        public static void Activate(GameObject go, bool value)
        {
            if (go == null) return;
            // Only switching an inactive row on is deferred. Deactivation, and rows already
            // active, apply at once.
            if (value && _deferring && !go.activeSelf) { _deferred.Add(go); return; }
            go.SetActive(value);
        }
    }
}
