// Stand-in for the Unity engine (UnityEngine UI), which can't be had here: the UI components
// keep their text, colour and image settings; nothing is laid out or drawn.
namespace UnityEngine
{
    // The root of a UI tree. Its reference pixels per unit is how many sprite pixels make one
    // canvas unit for the images under it.
    public class Canvas : Behaviour
    {
        public float referencePixelsPerUnit { get; set; } = 100f;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        // Sprite pixels per canvas unit: the sprite's own ppu over the canvas's reference ppu
        // (100 without a canvas above), as sliced and tiled images measure their tiles.
        public float pixelsPerUnit
        {
            get
            {
                float spritePpu = sprite != null ? sprite.pixelsPerUnit : 100f;
                Canvas canvas = GetComponentInParent<Canvas>();
                float reference = canvas != null ? canvas.referencePixelsPerUnit : 100f;
                return spritePpu / reference;
            }
        }
    }
}
