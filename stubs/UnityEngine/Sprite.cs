// Stand-in for Unity's Sprite: a region of a texture.
namespace UnityEngine
{
    public class Sprite : Object
    {
        internal Texture2D m_texture;
        internal Rect m_rect;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { m_texture = texture, m_rect = rect };
    }
}
