// Stand-in for Unity's UI graphics: Graphic, MaskableGraphic, Image, holding colour and sprite.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        private Sprite m_overrideSprite;

        public Sprite sprite { get; set; }
        // Reads as the sprite while no override is set.
        public Sprite overrideSprite { get => m_overrideSprite != null ? m_overrideSprite : sprite; set => m_overrideSprite = value; }
    }
}
