/*
 * Holds fixed skin, hair and eye palettes, built once from hex strings when the class initialises,
 * and forwards drawing to AnimePainter. AvatarSprites.SpecFor clamps an appearance's indices into
 * these arrays, so an out-of-range pick lands on the first or last entry.
 */
using System;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The avatar as drawn art, and the palettes the sprite kit takes its skin, hair
    /// and eye colours from.
    /// </summary>
    public static class AvatarPainter
    {
        /// <summary>
        /// Reads the hex digits after any leading '#' as one integer and splits it into 8-bit red,
        /// green and blue. For example, '#FF0000' gives 0xFF0000, so red is 255/255 = 1 and green
        /// and blue are 0; alpha stays 1.
        /// </summary>
        static Color Hex(string h)
        {
            var v = Convert.ToInt32(h.TrimStart('#'), 16);
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f);
        }

        // ---- palettes ----------------------------------------------------------------
        public static readonly Color[] HairColors = {
            Hex("#14110F"),Hex("#3B2415"),Hex("#6B4423"),Hex("#8B4A2B"),Hex("#D8B25A"),Hex("#EDE1B8"),
            Hex("#B5522A"),Hex("#A3262F"),Hex("#B8BEC7"),Hex("#2D6FD6"),Hex("#7B4FD0"),Hex("#E86FA8")};
        public static readonly Color[] EyeColors = {
            Hex("#5B3A1E"),Hex("#2B1B10"),Hex("#8A6A2F"),Hex("#C28A2B"),Hex("#3E8E5B"),
            Hex("#2AA6A0"),Hex("#3D7FD6"),Hex("#6CB8F0"),Hex("#7D8A99"),Hex("#8E5FD4")};
        public static readonly Color[] SkinTones = {
            Hex("#FFDFC4"),Hex("#F0C8A0"),Hex("#D9A066"),Hex("#B87A4B"),Hex("#8D5524"),Hex("#5C3A1E"),
            Hex("#FCEBDD"),Hex("#F3BFA5"),Hex("#E0B07A"),Hex("#C69C6D"),Hex("#6F4A2B"),Hex("#3E2615")};

        // ---- drawing -----------------------------------------------------------------

        public static void Draw(IVectorCanvas cv, Rect r, in AvatarSpec s, float t)
            => AnimePainter.Draw(cv, r, s, t);
    }
}
