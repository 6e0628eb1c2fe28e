// Stand-in for Unity's Canvas, CanvasGroup and CanvasRenderer: the root of a UI tree and its group alpha.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        private RenderMode m_renderMode;
        private float m_scaleFactor = 1f;

        public RenderMode renderMode { get => m_renderMode; set { m_renderMode = value; Fit(); } }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get => m_scaleFactor; set { m_scaleFactor = value; Fit(); } }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c) root = c;
                return root;
            }
        }

        private void OnEnable() => Fit();

        // A root overlay canvas covers the screen: its world units are screen pixels, its size the
        // screen over the scale factor.
        private void Fit()
        {
            if (gameObject == null || m_renderMode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rt) || rootCanvas != this) return;
            rt.localScale = new Vector3(m_scaleFactor, m_scaleFactor, m_scaleFactor);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / m_scaleFactor, Screen.height / m_scaleFactor);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
        public float m_alpha = 1f;

        public void SetAlpha(float alpha) => m_alpha = alpha;
    }
}
