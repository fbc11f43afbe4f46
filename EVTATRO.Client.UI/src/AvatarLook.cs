/*
 * Decodes a semicolon-separated look string into flat per-slot fields, and edits such strings one
 * slot at a time. Parse splits each key=value pair and offers it first to ParseDoll, which claims
 * the slot when its first value is an integer; any other pair fills the fields through the switch.
 * Decoded results are cached by the exact raw string, so With, which rebuilds the string, produces
 * a new cache key whenever the text changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// One cosmetic back from the shop, decoded straight off the wire string:
    /// <code>model=1.4,1.22,1.0,1.25;hair=3,#3B2415;face=2,1,1;shirt=#C2392B,#F2EFE6,#0B1026,horizontal;pants=#0B1026,#0B1026,vertical;hat=sweep,#C2392B,#F2EFE6;frame=#FBBF24,corners;background=#16553A,#0B3520,pitch</code>
    /// Every key is optional — a character only gets what it has bought.
    /// </summary>
    public sealed class AvatarLook
    {
        /// <summary>
        /// Shared result for a null or empty look: every Has flag is false and every doll slot is
        /// -1.
        /// </summary>
        public static readonly AvatarLook None = new AvatarLook();

        /// <summary>
        /// The exact string Parse was given, empty on None; AvatarSprites builds its cache key from
        /// it, so two looks that differ only in key order build separate sprite sets.
        /// </summary>
        public string Raw = "";

        public bool HasModel;
        /// <summary>
        /// Defaults when no model key appears; a model value that fails to parse falls back to
        /// these same numbers through F.
        /// </summary>
        public float HeadScale = 1.2f;
        public float Shoulders = 1f, Waist = 1f, Hips = 1f;

        public bool HasHair;         public int HairStyle;      public bool HasTint; public Color Tint;
        public bool HasFace;         public int Brow, Mouth, Extra;
        public bool HasShirt;        public Color Shirt, Shirt2, ShirtTrim; public string Pattern = "solid";
        public bool HasPants;        public Color Pants, PantsTrim;         public string PantsPattern = "solid";
        public bool HasHat;          public string HatShape = "";           public Color Hat, Hat2;
        public bool HasSocks;        public Color Socks, SocksStripe;       public string SocksPattern = "solid";
        public bool HasShoes;        public Color Shoes, ShoesAccent;       public string ShoesPattern = "solid";
        public bool HasGloves;       public Color Gloves, GlovesCuff;
        public bool HasAccessory;    public string Accessory = "";          public Color AccessoryColor;
        public bool HasFrame;        public Color Frame;                    public string FrameStyle = "corners";
        public bool HasBackground;   public Color BgTop, BgBottom;          public string BgPattern = "pitch";
        /// <summary>Doll picks: a numeric style for hair, face and each garment, with the
        /// garment's two colours. -1 on a slot means the look did not say, and the doll keeps
        /// its own default.</summary>
        public int DHair = -1, DFace = -1;
        public int ShirtStyle = -1, ShortsStyle = -1, SocksStyle = -1, ShoesStyle = -1;
        /// <summary>
        /// Garment colours default to white, which is also what ParseDoll uses when a colour is
        /// absent and what C returns for an unparseable one.
        /// </summary>
        public Color ShirtA = Color.white, ShirtB = Color.white;
        public Color ShortsA = Color.white, ShortsB = Color.white;
        public Color SocksA = Color.white, SocksB = Color.white;
        public Color ShoesA = Color.white, ShoesB = Color.white;

        /// <summary>Decoded looks keyed by their raw string; cleared once it grows past 400.</summary>
        static readonly Dictionary<string, AvatarLook> Cache = new Dictionary<string, AvatarLook>();

        /// <summary>
        /// Any text that TryParseHtmlString rejects becomes white instead of failing, so a bad
        /// colour never drops the rest of its key.
        /// </summary>
        static Color C(string s) => ColorUtility.TryParseHtmlString(s.Trim(), out var c) ? c : Color.white;
        /// <summary>
        /// The invariant culture keeps '1.4' parsing as one point four on machines whose locale
        /// uses a comma as the decimal separator.
        /// </summary>
        static float F(string s, float d) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : d;
        /// <summary>
        /// Non-integer text yields the default d instead of throwing.
        /// </summary>
        static int I(string s, int d) => int.TryParse(s, out var i) ? i : d;

        public static AvatarLook Parse(string look)
        {
            if (string.IsNullOrEmpty(look)) return None;
            // A hit returns the same instance that earlier callers received, so repeated strings
            // are decoded only once.
            if (Cache.TryGetValue(look, out var hit)) return hit;
            var a = new AvatarLook { Raw = look };
            foreach (var part in look.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Skips parts that have no '=' and parts whose key is empty, such as '=5'.
                if (eq <= 0) continue;
                var key = part.Substring(0, eq);
                var v = part.Substring(eq + 1).Split(',');
                // A short value list indexes past the end of v and throws. The catch below
                // abandons only this key, but flags and fields set before the short index stay
                // set: 'shirt=#fff' leaves HasShirt true with Shirt filled and Shirt2 unset.
                try
                {
                    // A numeric first value takes the doll path and skips the switch, so
                    // 'hair=3,#3B2415' sets DHair and Tint but never HasHair or HairStyle.
                    if (ParseDoll(a, key, v)) continue;
                    switch (key)
                    {
                        case "model":      a.HasModel = true;
                                           a.HeadScale = F(v[0], 1.2f); a.Shoulders = F(v[1], 1f);
                                           a.Waist = F(v[2], 1f); a.Hips = F(v[3], 1f); break;
                        case "hair":       a.HasHair = true; a.HairStyle = I(v[0], 0);
                                           // The tint is taken only when the second value starts
                                           // with '#'; any other text leaves HasTint false.
                                           if (v.Length > 1 && v[1].StartsWith("#")) { a.HasTint = true; a.Tint = C(v[1]); } break;
                        case "face":       a.HasFace = true; a.Brow = I(v[0], 0); a.Mouth = I(v[1], 1); a.Extra = I(v[2], 0); break;
                        case "shirt":      a.HasShirt = true; a.Shirt = C(v[0]); a.Shirt2 = C(v[1]); a.ShirtTrim = C(v[2]); a.Pattern = v[3].Trim(); break;
                        case "pants":      a.HasPants = true; a.Pants = C(v[0]); a.PantsTrim = C(v[1]); if (v.Length > 2) a.PantsPattern = v[2].Trim(); break;
                        case "hat":        a.HasHat = true; a.HatShape = v[0].Trim(); a.Hat = C(v[1]); a.Hat2 = C(v[2]); break;
                        case "socks":      a.HasSocks = true; a.Socks = C(v[0]); a.SocksStripe = C(v[1]); if (v.Length > 2) a.SocksPattern = v[2].Trim(); break;
                        case "shoes":      a.HasShoes = true; a.Shoes = C(v[0]); a.ShoesAccent = C(v[1]); if (v.Length > 2) a.ShoesPattern = v[2].Trim(); break;
                        case "gloves":     a.HasGloves = true; a.Gloves = C(v[0]); a.GlovesCuff = C(v[1]); break;
                        case "accessory":  a.HasAccessory = true; a.Accessory = v[0].Trim(); a.AccessoryColor = C(v[1]); break;
                        case "frame":      a.HasFrame = true; a.Frame = C(v[0]); a.FrameStyle = v[1].Trim(); break;
                        case "background": a.HasBackground = true; a.BgTop = C(v[0]); a.BgBottom = C(v[1]); a.BgPattern = v[2].Trim(); break;
                    }
                }
                catch (IndexOutOfRangeException) { /* malformed key — skip it, keep the rest */ }
            }
            // Clears the whole cache once it holds more than 400 entries, then stores this look,
            // so the cache tops out at 401.
            if (Cache.Count > 400) Cache.Clear();
            Cache[look] = a;
            return a;
        }

        // doll slots — numeric picks, not hex
        static bool Num(string s, out int n) => int.TryParse(s.Trim(), out n);

        static bool ParseDoll(AvatarLook l, string slot, string[] v)
        {
            // An empty list or a non-integer first value returns false, so Parse falls through to
            // the switch.
            if (v.Length == 0 || !Num(v[0], out var id)) return false;
            // Both colours are read before the slot is known, and each defaults to white when the
            // value list is too short.
            var a = v.Length > 1 ? C(v[1]) : Color.white;
            var b = v.Length > 2 ? C(v[2]) : Color.white;
            switch (slot)
            {
                case "hair":  l.DHair = id; if (v.Length > 1 && v[1].StartsWith("#")) { l.HasTint = true; l.Tint = a; } return true;
                case "face":  l.DFace = id; return true;
                case "shirt": l.ShirtStyle = id; l.ShirtA = a; l.ShirtB = b; return true;
                // The pants key fills the Shorts fields.
                case "pants": l.ShortsStyle = id; l.ShortsA = a; l.ShortsB = b; return true;
                case "socks": l.SocksStyle = id; l.SocksA = a; l.SocksB = b; return true;
                case "shoes": l.ShoesStyle = id; l.ShoesA = a; l.ShoesB = b; return true;
            }
            // Numeric values on slots not listed here, such as hat, also reach the switch in
            // Parse.
            return false;
        }

        /// <summary>The same string, with one slot replaced — one slot is one equipped item.
        /// Every other key is kept as it stands; an empty value removes the slot.</summary>
        public static string With(string look, string slot, string value)
        {
            // Parts matching slot plus '=' are dropped wherever they sit, and the new part goes at
            // the end, so With("hair=3;face=2", "hair", "5") gives "face=2;hair=5". Empty parts
            // from a doubled ';' are dropped too.
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(look))
                foreach (var p in look.Split(';')) if (p.Length > 0 && !p.StartsWith(slot + "=")) parts.Add(p);
            if (!string.IsNullOrEmpty(value)) parts.Add(slot + "=" + value);
            return string.Join(";", parts);
        }
    }
}
