using System;
using System.Collections.Generic;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The doll-kit compositor: lays the registry's items for one spec onto the gender's canvas
    /// as RGBA (rows top-down), split into the layers the sprite rig cuts into bands.
    /// Kit art is drawn as masks: red carries the shade of an item's first colour, green the
    /// shade of its second, and blue a plain grey for lines and whites.
    /// </summary>
    public sealed class Doll
    {
        readonly DollRegistry _reg;
        readonly Func<string, string, Decoded> _decode;
        // Decoded art per gender and file; the kit does not change while the game runs.
        readonly Dictionary<string, Decoded> _art = new Dictionary<string, Decoded>();

        public Doll(DollRegistry reg, Func<string, string, Decoded> decode)
        {
            _reg = reg;
            _decode = decode;
        }

        public DollPixels Build(DollSpec spec, bool blink)
        {
            var g = _reg.Of(spec.Female);
            string gender = spec.Female ? "female" : "male";
            var px = new DollPixels { W = g.W, H = g.H, NeckY = g.NeckY, HipY = g.HipY };
            int n = g.W * g.H * 4;
            px.Body = new byte[n]; px.HeadTop = new byte[n]; px.HairTop = new byte[n];

            // Back to front: skin, then socks and shoes, shorts, and the shirt over them.
            Lay(px.Body, g, gender, "body", 0, spec.Skin, spec.Skin);
            Wear(px.Body, g, gender, "socks", spec.Socks);
            Wear(px.Body, g, gender, "shoes", spec.Shoes);
            Wear(px.Body, g, gender, "shorts", spec.Shorts);
            Wear(px.Body, g, gender, "shirt", spec.Shirt);
            // The head skin goes with the hairstyle, so the hairline meets the hair.
            Lay(px.HeadTop, g, gender, "headskin", spec.Hair, spec.Skin, spec.Skin);
            if (blink && g.Count("blink") > 0)
            {
                px.HeadTopBlink = (byte[])px.HeadTop.Clone();
                Lay(px.HeadTopBlink, g, gender, "blink", spec.Face, spec.Skin, spec.Iris);
            }
            Lay(px.HeadTop, g, gender, "face", spec.Face, spec.Skin, spec.Iris);
            int hairBottom = Lay(px.HairTop, g, gender, "hair", spec.Hair, spec.HairColor, spec.HairColor);
            px.HeadBottom = Math.Min(g.H, Math.Max(g.HeadY + g.HeadH, hairBottom));
            px.Outline = Outline(g.W, g.H, px.Body, px.HeadTop, px.HairTop);
            return px;
        }

        /// <summary>The head layer, rows 0..NeckY; the closed-eye one when asked and built.</summary>
        public byte[] HeadBand(DollPixels px, bool blink)
            => Rows(blink && px.HeadTopBlink != null ? px.HeadTopBlink : px.HeadTop, px.W, 0, px.NeckY);

        /// <summary>The hair layer, rows 0..HeadBottom.</summary>
        public byte[] HairBand(DollPixels px) => Rows(px.HairTop, px.W, 0, px.HeadBottom);

        /// <summary>The body layer, rows fromY..toY.</summary>
        public byte[] BodyBand(DollPixels px, int fromY, int toY) => Rows(px.Body, px.W, fromY, toY);

        void Wear(byte[] dst, DollRegistry.Gender g, string gender, string kind, DollGarment gar)
        {
            if (gar != null) Lay(dst, g, gender, kind, gar.Id, gar.A, gar.B);
        }

        static byte[] Rows(byte[] src, int w, int fromY, int toY)
        {
            var r = new byte[w * Math.Max(0, toY - fromY) * 4];
            Array.Copy(src, w * fromY * 4, r, 0, r.Length);
            return r;
        }

        /// <summary>Draws every item of the kind and id (each side is its own item) into its
        /// rect, tinted with the two colours. Returns the lowest row drawn, 0 when none.</summary>
        int Lay(byte[] dst, DollRegistry.Gender g, string gender, string kind, int id, float[] a, float[] b)
        {
            int bottom = 0;
            foreach (var it in g.Find(kind, id))
            {
                var art = Art(gender, it.File);
                for (int y = 0; y < it.H; y++)
                {
                    int cy = it.Y + y;
                    if (cy < 0 || cy >= g.H) continue;
                    // The art is stretched to the item's rect when their sizes differ.
                    int sy = y * art.H / it.H;
                    for (int x = 0; x < it.W; x++)
                    {
                        int cx = it.X + x;
                        if (cx < 0 || cx >= g.W) continue;
                        int s = (sy * art.W + x * art.W / it.W) * 4;
                        float al = art.Rgba[s + 3] / 255f;
                        if (al <= 0f) continue;
                        float r = art.Rgba[s] / 255f, gr = art.Rgba[s + 1] / 255f, bl = art.Rgba[s + 2] / 255f;
                        int o = (cy * g.W + cx) * 4;
                        for (int c = 0; c < 3; c++)
                        {
                            float v = Math.Min(1f, a[c] * r + b[c] * gr + bl);
                            dst[o + c] = (byte)(dst[o + c] + (v * 255f - dst[o + c]) * al);
                        }
                        dst[o + 3] = (byte)(dst[o + 3] + (255 - dst[o + 3]) * al);
                        if (cy + 1 > bottom) bottom = cy + 1;
                    }
                }
            }
            return bottom;
        }

        Decoded Art(string gender, string file)
        {
            string key = gender + "/" + file;
            if (!_art.TryGetValue(key, out var d)) _art[key] = d = _decode(gender, file);
            return d;
        }

        // A dark rim two pixels wide around everything drawn, shown behind the bands.
        static byte[] Outline(int w, int h, params byte[][] layers)
        {
            var solid = new bool[w * h];
            foreach (var l in layers)
                for (int i = 0; i < solid.Length; i++) solid[i] |= l[i * 4 + 3] > 127;
            var o = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool hit = false;
                    for (int ny = Math.Max(0, y - 2); ny <= Math.Min(h - 1, y + 2) && !hit; ny++)
                        for (int nx = Math.Max(0, x - 2); nx <= Math.Min(w - 1, x + 2) && !hit; nx++)
                            hit = solid[ny * w + nx];
                    if (hit) { int i = (y * w + x) * 4; o[i] = o[i + 1] = o[i + 2] = 16; o[i + 3] = 255; }
                }
            return o;
        }
    }
}
