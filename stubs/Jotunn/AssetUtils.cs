// Stand-in for Jotunn's asset helpers (Jotunn.Utils.AssetUtils).
using UnityEngine;

namespace Jotunn.Utils
{
    public static partial class AssetUtils
    {
        /// <summary>Decodes image file bytes into the texture; false when they cannot be read.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            return tex.LoadImage(data);
        }
    }
}
