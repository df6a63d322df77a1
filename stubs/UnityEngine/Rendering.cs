// Stand-in for the Unity engine (UnityEngine rendering), which can't be had here: renderers,
// sprites, textures, materials, lights and animators keep what is set on them and compute the
// geometry the plug-in reads back (sprite and renderer bounds, an image's size from its file
// header), but nothing is ever drawn, decoded into pixels or animated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // The sorting layers of the stand-in game, in drawing order (value). Default keeps id 0;
    // the others have plain ids. The names are the ones the plug-in and maps use.
    public struct SortingLayer
    {
        static readonly SortingLayer[] all =
        {
            new SortingLayer(1, "Background", 0),
            new SortingLayer(0, "Default", 1),
            new SortingLayer(2, "Liquid", 2),
            new SortingLayer(3, "Effects", 3),
            new SortingLayer(4, "UI 1", 4),
        };

        SortingLayer(int id, string name, int value) { this.id = id; this.name = name; this.value = value; }

        public int id { get; }
        public string name { get; }
        public int value { get; }

        public static SortingLayer[] layers => (SortingLayer[])all.Clone();

        // An unknown name gives 0, Default's id, which is where such a renderer draws.
        public static int NameToID(string name)
        {
            foreach (SortingLayer l in all) if (l.name == name) return l.id;
            return 0;
        }

        public static string IDToName(int id)
        {
            foreach (SortingLayer l in all) if (l.id == id) return l.name;
            return "";
        }

        internal static bool Known(int id)
        {
            foreach (SortingLayer l in all) if (l.id == id) return true;
            return false;
        }
    }

    public class Renderer : Component
    {
        int layerId;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public Material sharedMaterial { get; set; }

        public int sortingLayerID
        {
            get { return layerId; }
            set { layerId = SortingLayer.Known(value) ? value : 0; }
        }

        public string sortingLayerName
        {
            get { return SortingLayer.IDToName(layerId); }
            set { layerId = SortingLayer.NameToID(value); }
        }

        // World-space box around what the renderer would draw; a renderer with nothing to draw
        // is an empty box at its transform.
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        // The world box around local points put through the transform.
        internal Bounds AroundLocal(IEnumerable<Vector3> local)
        {
            Transform t = transform;
            bool any = false;
            Bounds b = new Bounds(t.position, Vector3.zero);
            foreach (Vector3 p in local)
            {
                Vector3 w = t.TransformPoint(p);
                if (!any) { b = new Bounds(w, Vector3.zero); any = true; }
                else b.Encapsulate(w);
            }
            return b;
        }
    }

    public enum SpriteDrawMode { Simple = 0, Sliced = 1, Tiled = 2 }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; } = SpriteDrawMode.Simple;

        // The sprite's rectangle in local units (pixels over pixels per unit, placed so the pivot
        // sits at the origin), flipped about the pivot, then through the transform.
        internal override Bounds WorldBounds()
        {
            Sprite s = sprite;
            if (s == null) return base.WorldBounds();
            float ppu = s.pixelsPerUnit;
            float x0 = -s.pivot.x / ppu, x1 = (s.rect.width - s.pivot.x) / ppu;
            float y0 = -s.pivot.y / ppu, y1 = (s.rect.height - s.pivot.y) / ppu;
            if (flipX) { float t = x0; x0 = -x1; x1 = -t; }
            if (flipY) { float t = y0; y0 = -y1; y1 = -t; }
            return AroundLocal(new[]
            {
                new Vector3(x0, y0, 0f), new Vector3(x1, y0, 0f), new Vector3(x1, y1, 0f), new Vector3(x0, y1, 0f)
            });
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        // Growing keeps the existing points and adds points at the origin.
        public int positionCount
        {
            get { return positions.Length; }
            set
            {
                var next = new Vector3[Math.Max(0, value)];
                Array.Copy(positions, next, Math.Min(positions.Length, next.Length));
                positions = next;
            }
        }

        // Sets as many points as there are, up to positionCount.
        public void SetPositions(Vector3[] points)
        {
            var next = (Vector3[])positions.Clone();
            Array.Copy(points, next, Math.Min(points.Length, next.Length));
            positions = next;
        }

        // The line's points, widened by half the larger width on every side.
        internal override Bounds WorldBounds()
        {
            if (positions.Length == 0) return base.WorldBounds();
            Bounds b;
            if (useWorldSpace)
            {
                b = new Bounds(positions[0], Vector3.zero);
                foreach (Vector3 p in positions) b.Encapsulate(p);
            }
            else b = AroundLocal(positions);
            float w = Math.Max(Math.Abs(startWidth), Math.Abs(endWidth));
            b.Expand(w);
            return b;
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    // A sprite is a rectangle of a texture with a pivot: given as a fraction of the rectangle to
    // Create, kept and read back in pixels from the rectangle's corner.
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        // The rectangle in local units, the pivot at the origin.
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 centre = (rect.size * 0.5f - pivot) / pixelsPerUnit;
                return new Bounds(centre, size);
            }
        }

        // A rectangle reaching outside the texture, or a ppu that is not positive, makes no
        // sprite: an error is logged and null returned, as callers check for.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
            uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.width <= 0f || rect.height <= 0f || rect.x < 0f || rect.y < 0f
                || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create a Sprite: the rectangle " + rect + " is not inside the "
                    + texture.width + "x" + texture.height + " texture");
                return null;
            }
            if (!(pixelsPerUnit > 0f))
            {
                Debug.LogError("Could not create a Sprite: pixelsPerUnit must be positive, not " + pixelsPerUnit);
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    // Only the size is real: pixels are checked for count and dropped, since nothing draws.
    public class Texture2D : Texture
    {
        // Cleared by Apply(_, true) or LoadImage(_, _, true); pixels can't be set after that.
        internal bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive");
            this.width = width;
            this.height = height;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable");
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("SetPixels32 needs " + (width * height) + " pixels for texture '" + name + "'");
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }
    }

    public static class ImageConversion
    {
        // Takes the image's size from its header: a PNG's IHDR chunk or a JPEG's start-of-frame
        // segment. Anything else leaves the texture as it was and returns false.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) return false;
            if (!PngSize(data, out int w, out int h) && !JpegSize(data, out w, out h)) return false;
            if (w <= 0 || h <= 0) return false;
            tex.width = w;
            tex.height = h;
            if (markNonReadable) tex.readable = false;
            return true;
        }

        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Signature (8 bytes), then the first chunk must be IHDR: length (4), "IHDR" (4),
        // width (4, big-endian), height (4, big-endian).
        static bool PngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (d[i] != PngSignature[i]) return false;
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = BigEndian(d, 16, 4);
            h = BigEndian(d, 20, 4);
            return true;
        }

        // SOI (FF D8), then segments (FF marker, 2-byte length) up to a start-of-frame marker
        // (C0-CF except C4 DHT, C8 JPG, CC DAC), whose data is precision (1), height (2), width (2).
        static bool JpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 4 <= d.Length)
            {
                if (d[i] != 0xFF) return false;
                byte marker = d[i + 1];
                if (marker == 0xFF) { i++; continue; }                 // fill byte
                if (marker == 0xD8 || marker >= 0xD0 && marker <= 0xD7) { i += 2; continue; }   // no length
                if (marker == 0xD9 || marker == 0xDA) return false;   // end, or scan data before a frame
                int len = BigEndian(d, i + 2, 2);
                if (len < 2) return false;
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    if (i + 9 > d.Length) return false;
                    h = BigEndian(d, i + 5, 2);
                    w = BigEndian(d, i + 7, 2);
                    return true;
                }
                i += 2 + len;
            }
            return false;
        }

        static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | d[at + i];
            return v;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

        // No shader code exists here, so any name is found; the same name gives the same shader.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!known.TryGetValue(name, out Shader s) || s == null)
                known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Shader shader { get; set; }

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class RuntimeAnimatorController : Object { }

    // Keeps its parameters and nothing more: there are no states or clips to play. A trigger
    // stays set until ResetTrigger, since no transition consumes it.
    // The tables are replaced rather than edited, so a copy made by Instantiate keeps its own.
    public class Animator : Behaviour
    {
        Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public void SetBool(string name, bool value) => Set(name, value);
        public void SetTrigger(string name) => Set(name, true);
        public void ResetTrigger(string name) => Set(name, false);

        void Set(string name, bool value)
        {
            bools = new Dictionary<string, bool>(bools) { [name] = value };
        }
    }
}
