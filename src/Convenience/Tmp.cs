/*
 * Small TextMeshPro helpers. They fetch a TMP_Text from a GameObject, and set text or font size
 * only when the value differs. They also remember each component's first-seen font size by
 * instance ID, so RestoreSize can set the res_amount child under a given root back to it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Meldador.Convenience;

static class Tmp
{
    static readonly Dictionary<int, float> _orig = new Dictionary<int, float>();

    public static TMP_Text Get(GameObject go)
    {
        if (go != null) return go.GetComponent<TMP_Text>();
        return null;
    }

    public static void SetText(TMP_Text c, string s)
    {
        if (c.text != s) c.text = s;
    }

    public static float OriginalSize(TMP_Text c)
    {
        // The first call records the current size; later calls return that recorded value even if
        // the size has changed since then.
        int id = c.GetInstanceID();

        if (!_orig.TryGetValue(id, out var size))
        {
            size = c.fontSize;
            _orig[id] = size;
        }

        return size;
    }

    public static void SetSize(TMP_Text c, float f)
    {
        if (c.fontSize != f) c.fontSize = f;
    }

    public static void RestoreSize(Transform root)
    {
        // Nothing is restored until OriginalSize has recorded at least one size, and a component
        // without a record is left alone.
        if (_orig.Count == 0 || root == null) return;

        var t = root.Find("res_amount");
        if (t == null) return;

        var txt = Get(t.gameObject);

        if (txt != null && _orig.TryGetValue(txt.GetInstanceID(), out var size))
            SetSize(txt, size);
    }
}
