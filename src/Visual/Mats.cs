/*
 * Builds and caches one set of materials per quality tier. For clamps the quality, and on the
 * first request for a tier it makes six materials from that tier's Spec row, then stores them in
 * Tiers. Make creates each material on the Standard shader, or a diffuse fallback. It sets colour,
 * metallic and gloss, and attaches diffuse and normal textures that Load reads from the plugin's
 * asset folder. Load caches every file by name, so roles that share a texture name also share one
 * Texture2D.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PigRiding.Visual
{
    // Per quality tier, one material per role.
    internal sealed class TierMats
    {
        public Material Leather;
        public Material Strap;
        public Material Metal;
        public Material Cloth;
        public Material Pelt;
        public Material Plate;
    }

    internal static class Mats
    {
        /// <summary>
        /// Indexed by quality minus one and filled lazily; a null slot means that tier has not been
        /// requested yet.
        /// </summary>
        private static readonly TierMats[] Tiers = new TierMats[7];
        /// <summary>
        /// Keyed by file name. A stored null records a failed or missing file.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>();
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int GlossId = Shader.PropertyToID("_Glossiness");
        private static readonly int BumpId = Shader.PropertyToID("_BumpMap");

        // Per quality tier, per role. Each tier's materials are built once and reused
        // by every request after.
        private static readonly (string Tex, Color Base, float Metallic, float Gloss)[,] Spec =
        {
            { ("leather", new Color(0.66f, 0.47f, 0.30f), 0f, 0.22f),
              ("leather", new Color(0.40f, 0.27f, 0.16f), 0f, 0.25f),
              ("metal",   new Color(0.36f, 0.36f, 0.35f), 0.15f, 0.55f),
              ("quilt",   new Color(0.72f, 0.64f, 0.50f), 0f, 0.06f),
              ("fur",     new Color(0.58f, 0.42f, 0.27f), 0f, 0.05f),
              ("wood",    new Color(0.44f, 0.33f, 0.22f), 0f, 0.15f) },
            { ("leather", new Color(0.40f, 0.46f, 0.54f), 0f, 0.30f),
              ("leather", new Color(0.22f, 0.21f, 0.21f), 0f, 0.30f),
              ("metal",   new Color(0.76f, 0.50f, 0.26f), 0.85f, 0.50f),
              ("quilt",   new Color(0.34f, 0.40f, 0.26f), 0f, 0.06f),
              ("fur",     new Color(0.34f, 0.37f, 0.42f), 0f, 0.05f),
              ("metal",   new Color(0.72f, 0.47f, 0.24f), 0.85f, 0.50f) },
            { ("leather", new Color(0.33f, 0.22f, 0.14f), 0f, 0.30f),
              ("leather", new Color(0.19f, 0.13f, 0.09f), 0f, 0.30f),
              ("metal",   new Color(0.52f, 0.52f, 0.54f), 0.75f, 0.42f),
              ("quilt",   new Color(0.50f, 0.15f, 0.11f), 0f, 0.08f),
              ("fur",     new Color(0.46f, 0.33f, 0.22f), 0f, 0.05f),
              ("metal",   new Color(0.55f, 0.55f, 0.57f), 0.80f, 0.45f) },
            { ("leather", new Color(0.52f, 0.50f, 0.48f), 0f, 0.28f),
              ("leather", new Color(0.26f, 0.25f, 0.25f), 0f, 0.30f),
              ("metal",   new Color(0.86f, 0.88f, 0.92f), 0.90f, 0.68f),
              ("quilt",   new Color(0.36f, 0.46f, 0.62f), 0f, 0.06f),
              ("fur",     new Color(0.88f, 0.88f, 0.90f), 0f, 0.05f),
              ("metal",   new Color(0.82f, 0.84f, 0.88f), 0.90f, 0.65f) },
            { ("leather", new Color(0.28f, 0.23f, 0.20f), 0f, 0.35f),
              ("leather", new Color(0.19f, 0.15f, 0.13f), 0f, 0.35f),
              ("metal",   new Color(0.26f, 0.28f, 0.31f), 0.85f, 0.55f),
              ("quilt",   new Color(0.80f, 0.74f, 0.60f), 0f, 0.06f),
              ("fur",     new Color(0.50f, 0.36f, 0.22f), 0f, 0.05f),
              ("metal",   new Color(0.24f, 0.26f, 0.29f), 0.85f, 0.55f) },
            { ("scales",  new Color(0.42f, 0.48f, 0.50f), 0.10f, 0.40f),
              ("leather", new Color(0.20f, 0.22f, 0.25f), 0f, 0.35f),
              ("metal",   new Color(0.30f, 0.46f, 0.55f), 0.50f, 0.70f),
              ("quilt",   new Color(0.22f, 0.33f, 0.55f), 0f, 0.08f),
              ("fur",     new Color(0.24f, 0.26f, 0.30f), 0f, 0.05f),
              ("chitin",  new Color(0.16f, 0.20f, 0.28f), 0.25f, 0.82f) },
            { ("scales",  new Color(0.58f, 0.26f, 0.15f), 0.05f, 0.35f),
              ("leather", new Color(0.24f, 0.13f, 0.09f), 0f, 0.30f),
              ("metal",   new Color(0.92f, 0.62f, 0.30f), 0.90f, 0.62f),
              ("quilt",   new Color(0.16f, 0.14f, 0.14f), 0f, 0.06f),
              ("fur",     new Color(0.62f, 0.30f, 0.14f), 0f, 0.05f),
              ("metal",   new Color(0.85f, 0.55f, 0.26f), 0.90f, 0.60f) },
        };
        /// <summary>
        /// This order must match the Spec columns and the field order assigned in For, since both
        /// are read by the same index r.
        /// </summary>
        private static readonly string[] Roles = { "Leather", "Strap", "Metal", "Cloth", "Pelt", "Plate" };

        public static TierMats For(int quality)
        {
            // The quality is clamped, then made zero-based. Quality 0 gives index 0, quality 9
            // gives index 6, and quality 3 gives index 2.
            int i = Mathf.Clamp(quality, 1, 7) - 1;
            if (Tiers[i] != null) return Tiers[i];
            var m = new Material[Roles.Length];
            for (int r = 0; r < Roles.Length; r++)
            {
                var s = Spec[i, r];
                // Names come out like PigRiding_Metal3 for role Metal at quality 3. PartSet.Emit
                // strips the prefix to name its child objects.
                m[r] = Make($"PigRiding_{Roles[r]}{i + 1}", s.Tex, s.Base, s.Metallic, s.Gloss);
            }
            Tiers[i] = new TierMats
            {
                Leather = m[0], Strap = m[1], Metal = m[2], Cloth = m[3], Pelt = m[4], Plate = m[5],
            };
            return Tiers[i];
        }

        private static Material Make(string name, string tex, Color c, float metallic, float gloss)
        {
            // The fallback is used when the Standard shader cannot be found.
            Material m = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            {
                name = name,
                hideFlags = HideFlags.DontUnloadUnusedAsset,   // Survives unused-asset unloading.
                color = c,
            };
            // These guards let the fallback shader, which may lack the metallic and gloss
            // properties, skip those values.
            if (m.HasProperty(MetallicId)) m.SetFloat(MetallicId, metallic);
            if (m.HasProperty(GlossId)) m.SetFloat(GlossId, gloss);
            // Texture files are named from the Spec texture key, so "metal" loads metal_d.png as
            // the diffuse map and metal_n.png as the normal map.
            Texture2D diffuse = Load(tex + "_d.png", false);
            if (diffuse != null) m.mainTexture = diffuse;
            // The normal map is loaded as linear, so its data is not treated as sRGB colour.
            Texture2D normal = Load(tex + "_n.png", true);
            // The keyword switches on the Standard shader's normal-map path; setting the texture
            // alone would not use it.
            if (normal != null && m.HasProperty(BumpId)) { m.SetTexture(BumpId, normal); m.EnableKeyword("_NORMALMAP"); }
            return m;
        }

        // null on a missing or corrupt file, caching that too so a bad asset is not
        // re-opened and re-rejected on every material request; the material then falls
        // back to its flat colour.
        private static Texture2D Load(string file, bool linear)
        {
            // A cached null returns at once, so a file that failed is not read again.
            if (Textures.TryGetValue(file, out Texture2D cached)) return cached;
            Texture2D t = null;
            string path = PigRidingPlugin.AssetPath(file);
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // The 2x2 size is a placeholder that LoadImage resizes to the image. Mipmaps
                    // are on to go with trilinear filtering.
                    Texture2D c = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear)
                    {
                        name = "PigRiding_" + System.IO.Path.GetFileNameWithoutExtension(file),
                    };
                    c.wrapMode = TextureWrapMode.Repeat;
                    c.filterMode = FilterMode.Trilinear;
                    c.anisoLevel = 4;
                    // Only a successful decode is kept; otherwise t stays null and the material
                    // shows its flat colour.
                    if (Jotunn.Utils.AssetUtils.LoadImage(c, System.IO.File.ReadAllBytes(path))) t = c;
                }
            }
            catch (System.Exception e)
            {
                PigRidingPlugin.Log.LogWarning($"Could not load {file}: {e.Message}");
            }
            // The result is stored even when null.
            Textures[file] = t;
            return t;
        }
    }
}
