// Stand-in for Unity's ImageConversion.LoadImage (UnityEngine): decodes 8-bit, non-interlaced PNG files.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static partial class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// markNonReadable is ignored here, so the texture stays readable, unlike Unity, where true
        /// frees the CPU copy after loading.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only PNG data is decoded; JPEG data, which Unity's LoadImage also accepts, makes
            // this return false and leaves the texture unchanged.
            if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P') return false;
            int w = 0, h = 0, depth = 0, type = 0, interlace = 0;
            byte[] palette = new byte[0], alpha = new byte[0];
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                int body = p + 8;
                if (kind == "IHDR")
                {
                    w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                    h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                    depth = data[body + 8];
                    type = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (kind == "PLTE") palette = Slice(data, body, len);
                else if (kind == "tRNS") alpha = Slice(data, body, len);
                else if (kind == "IDAT") idat.Write(data, body, len);
                else if (kind == "IEND") break;
                p = body + len + 4;
            }
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0 || channels == 0) return false;
            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 2;
            using (var z = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }
            var pixels = new Color32[w * h];
            var prev = new byte[stride];
            var row = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[y * (stride + 1) + 1 + i];
                    int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int pred = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                    row[i] = (byte)(x + pred);
                }
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    Color32 px;
                    if (type == 3)
                    {
                        int k = row[o];
                        px = new Color32(palette[k * 3], palette[k * 3 + 1], palette[k * 3 + 2], k < alpha.Length ? alpha[k] : (byte)255);
                    }
                    else if (channels <= 2) px = new Color32(row[o], row[o], row[o], channels == 2 ? row[o + 1] : (byte)255);
                    else px = new Color32(row[o], row[o + 1], row[o + 2], channels == 4 ? row[o + 3] : (byte)255);
                    // PNG rows run top down; a texture's row 0 is the bottom one.
                    pixels[(h - 1 - y) * w + x] = px;
                }
                byte[] t = prev;
                prev = row;
                row = t;
            }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            return true;
        }

        private static byte[] Slice(byte[] data, int start, int length)
        {
            var r = new byte[length];
            Array.Copy(data, start, r, 0, length);
            return r;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
