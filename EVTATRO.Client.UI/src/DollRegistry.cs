/*
 * Reads a plain-text manifest into per-gender doll measurements and garment/hair item placements.
 * Parse fills one Gender per "G" line, attaches each following "I" line to the gender it names,
 * then pads any gender whose items rise above the canvas. DollSpec records one character's choices
 * and colours, and DollPixels holds sizes and byte buffers for a rendered doll.
 */
using System;
using System.Collections.Generic;

namespace EVTATRO.Client.UI
{
    // The clothing/hair size manifest: one block of lines per gender, shown as
    // "G <name> <charW> <charH> <neckY> <hipY> <headX> <headY> <headW> <headH>"
    // followed by "I <male|female> <kind> <id> <side> <file> <x> <y> <w> <h>" for every item.
    public sealed class DollRegistry
    {
        public sealed class Item
        {
            public string Kind, File;
            public int Id, X, Y, W, H;
            public char Side; // ' ' = centred
        }

        public sealed class Gender
        {
            public string Name;
            /// <summary>
            /// Pad is zero unless Parse shifted the canvas; H, NeckY, HipY, HeadY and item Y values
            /// already include it.
            /// </summary>
            public int W, H, NeckY, HipY, HeadX, HeadY, HeadW, HeadH, Pad;
            public readonly List<Item> Items = new List<Item>();

            public IEnumerable<Item> Find(string kind, int id)
            {
                foreach (var it in Items)
                    if (it.Kind == kind && it.Id == id)
                        yield return it;
            }

            /// <summary>
            /// Returns the highest Id seen for the kind, not the number of items: ids 1, 2 and 5
            /// give 5, and no matching items give 0.
            /// </summary>
            public int Count(string kind)
            {
                int n = 0;
                foreach (var it in Items)
                    if (it.Kind == kind && it.Id > n) n = it.Id;
                return n;
            }
        }

        public Gender Male, Female;

        /// <summary>
        /// Returns null for a gender that no "G" line declared.
        /// </summary>
        public Gender Of(bool female) => female ? Female : Male;

        public static DollRegistry Parse(string text)
        {
            var reg = new DollRegistry();
            Gender cur = null;
            // Invariant culture keeps integer parsing independent of the machine's locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (string line in text.Split('\n'))
            {
                string l = line.Trim();
                if (l.Length == 0) continue;
                // Columns must be separated by exactly one space, since an extra space yields an
                // empty token that shifts every later index.
                string[] t = l.Split(' ');
                if (t[0] == "G")
                {
                    cur = new Gender
                    {
                        Name = t[1], W = int.Parse(t[2], inv), H = int.Parse(t[3], inv),
                        NeckY = int.Parse(t[4], inv), HipY = int.Parse(t[5], inv),
                        HeadX = int.Parse(t[6], inv), HeadY = int.Parse(t[7], inv),
                        HeadW = int.Parse(t[8], inv), HeadH = int.Parse(t[9], inv)
                    };
                    // Any name other than "male" is stored as Female, and a repeated "G" line for
                    // a gender replaces the earlier one.
                    if (t[1] == "male") reg.Male = cur; else reg.Female = cur;
                }
                else if (t[0] == "I")
                {
                    // An "I" line can only attach to a gender whose "G" line came earlier in the
                    // text.
                    var g = t[1] == "male" ? reg.Male : reg.Female;
                    // A "-" in the side column becomes ' ' (centred); otherwise only the first
                    // character of that column is kept.
                    g.Items.Add(new Item
                    {
                        Kind = t[2], Id = int.Parse(t[3], inv), Side = t[4][0] == '-' ? ' ' : t[4][0],
                        File = t[5], X = int.Parse(t[6], inv), Y = int.Parse(t[7], inv),
                        W = int.Parse(t[8], inv), H = int.Parse(t[9], inv)
                    });
                }
            }
            // When an item pokes above the canvas, everything is shifted down and the
            // canvas grows, so the frame does not crop it.
            foreach (var g in new[] { reg.Male, reg.Female })
            {
                int top = 0;
                foreach (var it in g.Items)
                    if (it.Y < top) top = it.Y;
                // With the highest item at Y = -30, Pad = 30 + 14 = 44, so every item moves down
                // 44 and the canvas grows by 44; when no item has Y below 0, Pad stays 0.
                g.Pad = top < 0 ? -top + 14 : 0;
                if (g.Pad != 0)
                {
                    foreach (var it in g.Items) it.Y += g.Pad;
                    g.H += g.Pad; g.NeckY += g.Pad; g.HipY += g.Pad; g.HeadY += g.Pad;
                }
            }
            return reg;
        }
    }

    // A garment by registry id with its two colours, A and B.
    public sealed class DollGarment
    {
        public int Id;
        public float[] A, B;
        public DollGarment(int id, float[] a, float[] b) { Id = id; A = a; B = b; }
    }

    public sealed class DollSpec
    {
        public bool Female;
        public int Hair = 1, Face = 1;
        public DollGarment Shirt, Shorts, Socks, Shoes;
        public float[] Skin = { 0.93f, 0.72f, 0.55f }, HairColor = { 0.20f, 0.12f, 0.08f }, Iris = { 0.45f, 0.24f, 0.10f };

        // The default kit: blue and black, garment id 0 for every piece.
        public static readonly float[] Blue = { 0.12f, 0.25f, 0.85f }, Black = { 0.07f, 0.07f, 0.09f };

        /// <summary>
        /// Returns the same instance for chaining. Every garment references the shared static Blue
        /// and Black arrays rather than copies, so editing one element changes every default kit.
        /// </summary>
        public DollSpec WithDefaultKit()
        {
            Shirt = new DollGarment(0, Blue, Black);
            Shorts = new DollGarment(0, Black, Blue);
            Socks = new DollGarment(0, Blue, Black);
            Shoes = new DollGarment(0, Blue, Black);
            return this;
        }
    }

    public sealed class DollPixels
    {
        public int W, H, NeckY, HipY, HeadBottom;
        public byte[] Body, HeadTop, HairTop, Outline, HeadTopBlink;
    }
}
