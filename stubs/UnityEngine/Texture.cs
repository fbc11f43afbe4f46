// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Holds its pixels in memory, rows bottom-up.</summary>
    public class Texture2D : Texture
    {
        private Color32[] _pixels;

        /// <summary>
        /// textureFormat and mipChain are ignored here: pixels are always kept as Color32 with no
        /// mip levels, whereas Unity's Texture2D uses the requested format and builds a mip chain
        /// when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            _pixels = new Color32[w * h];
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);

        // Nothing to upload: there is no graphics device.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal void Put(int x, int y, Color32 c) => _pixels[y * width + x] = c;
    }

    public static class ImageConversion
    {
        /// <summary>Decodes an 8-bit RGB or RGBA, non-interlaced PNG into the texture, resizing it.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data gets past this check, so JPG bytes return false here, whereas Unity's
            // LoadImage also decodes JPG.
            if (data == null || data.Length < 8 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = 0, h = 0, channels = 0;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= data.Length;)
            {
                int len = BigEndian(data, p);
                string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                if (type == "IHDR")
                {
                    w = BigEndian(data, p + 8);
                    h = BigEndian(data, p + 12);
                    byte depth = data[p + 16], colorType = data[p + 17], interlace = data[p + 20];
                    // Grayscale, palette and 16-bit PNGs return false here, while Unity's
                    // LoadImage reads them.
                    channels = colorType == 6 ? 4 : colorType == 2 ? 3 : 0;
                    if (depth != 8 || channels == 0 || interlace != 0) return false;
                }
                else if (type == "IDAT") idat.Write(data, p + 8, len);
                else if (type == "IEND") break;
                p += len + 12;
            }
            if (w <= 0 || h <= 0) return false;

            int stride = w * channels;
            var raw = new byte[(stride + 1) * h];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }

            tex.Resize(w, h);
            var prev = new byte[stride];
            var row = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Buffer.BlockCopy(raw, y * (stride + 1) + 1, row, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int left = i >= channels ? row[i - channels] : 0, up = prev[i], upLeft = i >= channels ? prev[i - channels] : 0;
                    int pred = filter switch
                    {
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        4 => Paeth(left, up, upLeft),
                        _ => 0,
                    };
                    row[i] = (byte)(row[i] + pred);
                }
                for (int x = 0; x < w; x++)
                {
                    int o = x * channels;
                    // PNG rows run top-down; the texture keeps them bottom-up.
                    tex.Put(x, h - 1 - y, new Color32(row[o], row[o + 1], row[o + 2], channels == 4 ? row[o + 3] : (byte)255));
                }
                (prev, row) = (row, prev);
            }
            return true;
        }

        private static int BigEndian(byte[] d, int p) => d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3];

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
