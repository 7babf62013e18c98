// Stand-in for Unity's Material, Shader, textures, Sprite, Camera and screen capture (UnityEngine): property bags and pixels, no drawing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        internal readonly Dictionary<string, object> m_Defaults = new Dictionary<string, object>();

        private Shader() { }

        public static Shader Find(string name)
        {
            if (s_shaders.TryGetValue(name, out Shader s) && s != null) return s;
            // Any name, even an unknown one, yields a shader here; Unity returns null for a shader
            // it cannot find.
            s = new Shader { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (name == "Standard" || name == "Legacy Shaders/Diffuse")
            {
                s.m_Defaults["_Color"] = Color.white;
                s.m_Defaults["_MainTex"] = null;
            }
            if (name == "Standard")
            {
                s.m_Defaults["_Glossiness"] = 0.5f;
                s.m_Defaults["_Metallic"] = 0f;
                s.m_Defaults["_BumpMap"] = null;
                s.m_Defaults["_BumpScale"] = 1f;
                s.m_Defaults["_EmissionColor"] = Color.black;
                s.m_Defaults["_Cutoff"] = 0.5f;
            }
            return s_shaders[name] = s;
        }

        public static int PropertyToID(string name)
        {
            if (s_ids.TryGetValue(name, out int id)) return id;
            s_names.Add(name);
            return s_ids[name] = s_names.Count;
        }

        internal static string IdToName(int id) => id >= 1 && id <= s_names.Count ? s_names[id - 1] : "";
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> m_Props = new Dictionary<string, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();
        private Shader m_Shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (KeyValuePair<string, object> p in source.m_Props) m_Props[p.Key] = p.Value;
            foreach (string k in source.m_Keywords) m_Keywords.Add(k);
        }

        public Shader shader
        {
            get => m_Shader;
            set
            {
                m_Shader = value;
                if (value == null) return;
                foreach (KeyValuePair<string, object> d in value.m_Defaults)
                {
                    if (!m_Props.ContainsKey(d.Key)) m_Props[d.Key] = d.Value;
                }
            }
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// True for any name ever set on this material, because it checks the material's own
        /// property bag; in Unity, SetFloat on a name the shader lacks does not make HasProperty
        /// true.
        /// </summary>
        public bool HasProperty(string name) => m_Props.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IdToName(nameID));
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        private T Get<T>(string name, T fallback) => m_Props.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public float GetFloat(string name) => Get(name, 0f);
        public float GetFloat(int nameID) => GetFloat(Shader.IdToName(nameID));
        public void SetFloat(string name, float value) => m_Props[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IdToName(nameID), value);
        public Color GetColor(string name) => Get(name, default(Color));
        public void SetColor(string name, Color value) => m_Props[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IdToName(nameID), value);
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public void SetTexture(string name, Texture value) => m_Props[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IdToName(nameID), value);

        internal override Object CloneAsset() => new Material(this);
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        internal Color[] m_Pixels = new Color[0];

        internal void Allocate(int w, int h)
        {
            width = w;
            height = h;
            m_Pixels = new Color[Math.Max(0, w * h)];
        }
    }

    public sealed partial class Texture2D : Texture
    {
        /// <summary>
        /// mipChain and linear are ignored here; only the format is recorded.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        public TextureFormat format { get; private set; }
        private void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) m_Pixels[y * width + x] = color;
        }


        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < m_Pixels.Length; i++) m_Pixels[i] = colors[i];
        }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        /// <summary>
        /// Empty here, since pixels live only in memory and nothing is uploaded;
        /// makeNoLongerReadable is also ignored, unlike Unity.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Reads a block of the active render texture into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            // With no active render texture nothing is read here, whereas Unity then reads from
            // the screen.
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, rt.m_Pixels[sy * rt.width + sx]);
                }
            }
        }
    }

    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            Allocate(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        /// <summary>
        /// Always allocates a new texture, unlike Unity, which reuses textures from a pool of
        /// temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);
    }

    public static partial class Graphics
    {
        // Copies the source's pixels into the target, nearest sample when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null || source.width == 0 || source.height == 0) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width, sy = y * source.height / dest.height;
                    dest.m_Pixels[y * dest.width + x] = source.m_Pixels[sy * source.width + sx];
                }
            }
        }
    }

    public sealed partial class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        /// <summary>
        /// pivot and pixelsPerUnit are ignored; the sprite keeps only its texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) => new Sprite { texture = texture, rect = rect };
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        // The first enabled, active camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
    }

    public static partial class ScreenCapture
    {
        // Nothing is drawn in the stand-in, so there is no screen to capture and no file is written.
        public static void CaptureScreenshot(string filename) { }
    }
}
