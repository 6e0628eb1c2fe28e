// Stand-in for Unity's Sprite: an image reference, no pixels.
namespace UnityEngine
{
    public class Sprite : Object
    {
    }
}
