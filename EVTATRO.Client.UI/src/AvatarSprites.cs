using System.Collections.Generic;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    /// <summary>The cut-out bands of one character — head, hair, torso and legs — with
    /// its outline and, once asked for, its closed-eye head.</summary>
    public sealed class SpriteSet
    {
        public Texture2D Head, Hair, Torso, Legs, Outline, HeadBlink;
        /// <summary>
        /// The cut bands keep the full kit width, so every band shares this width.
        /// </summary>
        public int W, H;              // output pixels, after the downsample
        public int NeckY, HipY;       // output rows where the torso and legs start
        public int HeadBottom;        // output row where the hair band ends
        public DollSpec Spec;
        public bool HasBlink = true;
        public int Users;             // rigs on a panel that show this set; the cache keeps it
        /// <summary>
        /// Also the downsample factor passed to ToTexture, and reused when the blink head is built
        /// later.
        /// </summary>
        public int Scale = 1;         // 1 = natural, 2 = small (halved)
        public float Aspect => (float)W / H;
    }

    /// <summary>
    /// Characters composited from the doll kit (registry and PNGs) in Resources. One
    /// sprite set is cached per appearance; past 48 the oldest that no rig on screen shows
    /// are dropped and their textures destroyed.
    /// </summary>
    public static class AvatarSprites
    {
        static Doll _doll;
        static readonly Dictionary<string, SpriteSet> Cache = new Dictionary<string, SpriteSet>();
        static readonly Queue<string> Order = new Queue<string>();

        /// <summary>null when the kit is missing — the caller falls back to the painted one.</summary>
        public static Doll Doll
        {
            get
            {
                // Cached once found; a missing registry is looked up again on every call.
                if (_doll != null) return _doll;
                var reg = Resources.Load<TextAsset>("EVTATRO/Avatar2/registry");
                if (reg == null) return null;
                return _doll = new Doll(DollRegistry.Parse(reg.text), Decode);
            }
        }

        /// <summary>One kit PNG as RGBA with rows top-down; a missing file is a single
        /// clear pixel.</summary>
        static Decoded Decode(string gender, string file)
        {
            var ta = Resources.Load<TextAsset>("EVTATRO/Avatar2/" + gender + "/" + file);
            if (ta == null) return new Decoded { Rgba = new byte[4], W = 1, H = 1 };
            var png = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(png, ta.bytes);
            int w = png.width, h = png.height, hh = h;
            var cols = png.GetPixels32();
            var buf = new byte[w * hh * 4];
            for (int y = 0; y < hh; y++)
                for (int x = 0; x < w; x++)
                {
                    // Flips to top-down so rows match the kit's band offsets.
                    var c = cols[(hh - 1 - y) * w + x]; // GetPixels32 is bottom-up
                    int o = (y * w + x) * 4;
                    buf[o] = c.r; buf[o + 1] = c.g; buf[o + 2] = c.b; buf[o + 3] = c.a;
                }
            // The staging texture is only needed for its pixels and is freed here.
            Object.Destroy(png);
            return new Decoded { Rgba = buf, W = w, H = hh };
        }

        static float[] Rgb(Color c) => new[] { c.r, c.g, c.b };
        static DollGarment Garment(int style, Color a, Color b, DollGarment fallback)
            => style < 0 ? fallback : new DollGarment(style, Rgb(a), Rgb(b));

        /// <summary>The kit bought for one look string. Anything a token did not say keeps
        /// the doll's own default.</summary>
        public static DollSpec SpecFor(in AvatarAppearance a)
        {
            var l = a.Look ?? AvatarLook.None;
            var spec = new DollSpec { Female = a.Female }.WithDefaultKit();
            // Out-of-range palette indices are clamped, so a bad stored number still gives a valid
            // colour.
            spec.Skin = Rgb(AvatarPainter.SkinTones[Mathf.Clamp(a.Skin, 0, AvatarPainter.SkinTones.Length - 1)]);
            spec.HairColor = Rgb(AvatarPainter.HairColors[Mathf.Clamp(a.HairColor, 0, AvatarPainter.HairColors.Length - 1)]);
            spec.Iris = Rgb(AvatarPainter.EyeColors[Mathf.Clamp(a.Eyes, 0, AvatarPainter.EyeColors.Length - 1)]);
            if (l.DHair >= 0) spec.Hair = l.DHair;
            if (l.HasTint) spec.HairColor = Rgb(l.Tint);
            if (l.DFace >= 0) spec.Face = l.DFace;
            spec.Shirt = Garment(l.ShirtStyle, l.ShirtA, l.ShirtB, spec.Shirt);
            spec.Shorts = Garment(l.ShortsStyle, l.ShortsA, l.ShortsB, spec.Shorts);
            spec.Socks = Garment(l.SocksStyle, l.SocksA, l.SocksB, spec.Socks);
            spec.Shoes = Garment(l.ShoesStyle, l.ShoesA, l.ShoesB, spec.Shoes);
            // Sock and shoe style ids are forced to 0 whatever the look picked; only their colours
            // carry through.
            spec.Socks.Id = 0;
            spec.Shoes.Id = 0;
            return spec;
        }

        static string KeyOf(in AvatarAppearance a)
        {
            var l = a.Look ?? AvatarLook.None;
            // Everything that changes the built pixels goes into the key; two looks differing only
            // in raw text ordering build separate sets.
            return (a.Small ? "s" : "") + (a.Female ? "f" : "m")
                 + a.Skin + "_" + a.Eyes + "_" + a.HairColor + "|" + l.Raw;
        }

        /// <summary>RGBA, rows top-down, at w x rows, shrunk by sc into a texture: each
        /// output pixel is the alpha-weighted mean colour of the source pixels it covers,
        /// its alpha their mean coverage.</summary>
        static Texture2D ToTexture(byte[] rgba, int w, int rows, int sc)
        {
            // Trailing source rows or columns not filling a whole sc block are cut off; at least
            // 1x1 is produced.
            int ow = Mathf.Max(1, w / sc), oh = Mathf.Max(1, rows / sc);
            var t = new Texture2D(ow, oh, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var cols = new Color32[ow * oh];
            for (int oy = 0; oy < oh; oy++)
                for (int ox = 0; ox < ow; ox++)
                {
                    float sr = 0, sg = 0, sb = 0, sa = 0;
                    for (int dy = 0; dy < sc; dy++)
                        for (int dx = 0; dx < sc; dx++)
                        {
                            // Output row 0 is the texture's bottom, so sampling walks the top-down
                            // source from its last block upward.
                            int y = rows - sc * (oy + 1) + dy, x = ox * sc + dx;
                            if (y < 0 || y >= rows || x >= w) continue;
                            int o = (y * w + x) * 4;
                            float A = rgba[o + 3] / 255f;
                            // Colour is weighted by alpha so transparent edge pixels don't darken
                            // or tint the mean.
                            sr += rgba[o] * A; sg += rgba[o + 1] * A; sb += rgba[o + 2] * A;
                            sa += A;
                        }
                    // Near-empty blocks become fully clear rather than dividing by almost zero.
                    cols[oy * ow + ox] = sa <= 0.001f
                        ? new Color32(0, 0, 0, 0)
                        : new Color32((byte)(sr / sa), (byte)(sg / sa), (byte)(sb / sa),
                                      (byte)(255f * sa / (sc * sc)));
                }
            t.SetPixels32(cols);
            // Apply with makeNoLongerReadable frees the CPU copy; the pixels can't be read back
            // afterwards.
            t.Apply(false, true);
            return t;
        }

        public static SpriteSet Get(in AvatarAppearance a)
        {
            var key = KeyOf(a);
            if (Cache.TryGetValue(key, out var hit)) return hit;
            var doll = Doll;
            if (doll == null) return null; // kit missing — the caller draws the painted one
            var spec = SpecFor(a);
            var px = doll.Build(spec, false);
            int sc = a.Small ? 2 : 1;
            // Band edges are rounded to whole sc blocks; the hair edge rounds up so it isn't
            // cropped.
            int neck = px.NeckY / sc * sc, hip = px.HipY / sc * sc;
            int hb = (px.HeadBottom + sc - 1) / sc * sc, half = px.H / sc * sc;
            var set = new SpriteSet
            {
                W = px.W / sc, H = half / sc, NeckY = neck / sc, HipY = hip / sc,
                HeadBottom = hb / sc, Scale = sc, Spec = spec,
                Head = ToTexture(Doll.HeadBand(px, false), px.W, px.NeckY, sc),
                Hair = ToTexture(Doll.HairBand(px), px.W, px.HeadBottom, sc),
                Outline = ToTexture(px.Outline, px.W, px.H, sc),
                Torso = ToTexture(Doll.BodyBand(px, px.NeckY, px.HipY), px.W, px.HipY - px.NeckY, sc),
                Legs = ToTexture(Doll.BodyBand(px, px.HipY, px.H), px.W, px.H - px.HipY, sc)
            };
            // Overwrites the rounded values from the initialiser with plain integer division, so
            // layout uses these.
            set.NeckY = px.NeckY / sc; set.HipY = px.HipY / sc;
            set.HeadBottom = px.HeadBottom / sc; set.H = px.H / sc;
            Cache[key] = set;
            Order.Enqueue(key);
            // Oldest-first eviction; a set still shown by a SpriteRig on a panel goes to the back
            // and keeps its textures.
            for (int n = Order.Count - 48; n > 0; n--)
            {
                var old = Order.Dequeue();
                if (Cache.TryGetValue(old, out var gone))
                {
                    if (gone.Users > 0) { Order.Enqueue(old); continue; }
                    Cache.Remove(old);
                    Object.Destroy(gone.Head); Object.Destroy(gone.Hair); Object.Destroy(gone.Outline);
                    Object.Destroy(gone.Torso); Object.Destroy(gone.Legs);
                    if (gone.HeadBlink != null) Object.Destroy(gone.HeadBlink);
                }
            }
            return set;
        }

        /// <summary>The same head with its eyes closed, built only when a character is
        /// actually shown blinking.</summary>
        public static Texture2D Blink(SpriteSet set)
        {
            if (set.HeadBlink != null) return set.HeadBlink;
            // Builds through the static kit; needs the kit still loaded, which it is once any set
            // exists.
            var px = Doll.Build(set.Spec, true);
            // A kit with no closed-eye head reuses the open one and turns blinking off for this
            // set.
            if (px.HeadTopBlink == null) { set.HasBlink = false; return set.HeadBlink = set.Head; }
            // Reuses the set's own scale so the blink head matches the open head pixel for pixel.
            return set.HeadBlink = ToTexture(Doll.HeadBand(px, true), px.W, px.NeckY, set.Scale);
        }
    }
}
