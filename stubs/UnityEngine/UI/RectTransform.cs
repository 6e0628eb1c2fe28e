// Stand-in for Unity's RectTransform and RectTransformUtility: rectangles laid out against the parent's rect.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The position is the Transform's localPosition; anchoredPosition is measured from the anchor point
    // in the parent's rect. Changing a rect keeps the anchoredPosition of it and of every rect below it.
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        private Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_pivot = new Vector2(0.5f, 0.5f), m_sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => m_anchorMin; set => Relayout(() => m_anchorMin = value); }
        public Vector2 anchorMax { get => m_anchorMax; set => Relayout(() => m_anchorMax = value); }
        public Vector2 pivot { get => m_pivot; set => Relayout(() => m_pivot = value); }
        public Vector2 sizeDelta { get => m_sizeDelta; set => Relayout(() => m_sizeDelta = value); }

        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint();
            set { Vector2 a = AnchorPoint() + value; localPosition = new Vector3(a.x, a.y, localPosition.z); }
        }

        public Rect rect
        {
            get
            {
                Vector2 p = ParentRect().size, s = new Vector2(p.x * (m_anchorMax.x - m_anchorMin.x), p.y * (m_anchorMax.y - m_anchorMin.y)) + m_sizeDelta;
                return new Rect(-m_pivot.x * s.x, -m_pivot.y * s.y, s.x, s.y);
            }
        }

        // The lower-left corner from the lower-left anchor, and the upper-right from the upper-right.
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(m_sizeDelta, m_pivot);
            set { Vector2 d = value - offsetMin, pos = anchoredPosition + Mul(d, Vector2.one - m_pivot); Relayout(() => m_sizeDelta -= d); anchoredPosition = pos; }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(m_sizeDelta, Vector2.one - m_pivot);
            set { Vector2 d = value - offsetMax, pos = anchoredPosition + Mul(d, m_pivot); Relayout(() => m_sizeDelta += d); anchoredPosition = pos; }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 p = ParentRect().size, s = m_sizeDelta;
            if (axis == Axis.Horizontal) s.x = size - p.x * (m_anchorMax.x - m_anchorMin.x);
            else s.y = size - p.y * (m_anchorMax.y - m_anchorMin.y);
            sizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        private Rect ParentRect() => parent is RectTransform p ? p.rect : default(Rect);

        private Vector2 AnchorPoint()
        {
            Rect p = ParentRect();
            Vector2 a = m_anchorMin + Mul(m_anchorMax - m_anchorMin, m_pivot);
            return p.min + Mul(p.size, a);
        }

        private static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        private void Relayout(Action change)
        {
            var keep = new List<(RectTransform rt, Vector2 pos)>();
            Collect(this, keep);
            change();
            foreach (var k in keep) k.rt.anchoredPosition = k.pos;
        }

        private static void Collect(Transform t, List<(RectTransform, Vector2)> keep)
        {
            if (t is RectTransform rt) keep.Add((rt, rt.anchoredPosition));
            foreach (Transform c in t) Collect(c, keep);
        }
    }

    // Cameras are not modelled: world x and y are screen pixels, as under an overlay canvas.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            // Always true here; Unity returns false when the screen ray misses the rectangle's
            // plane.
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
    }
}
