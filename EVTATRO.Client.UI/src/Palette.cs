/*
 * Colour helpers for the character creator and trait displays. The display-name arrays pair with
 * colour arrays that are exposed through AvatarPainter. GroupColor maps a position or trait-group
 * name to a colour parsed from a hex string by Hex.
 */
using System;
using UnityEngine;
namespace EVTATRO.Client.UI
{
    /// <summary>Character-creator palette names and shades, and trait group colours.</summary>
    public static class Palette
    {
        /// <summary>
        /// Parses a 24-bit RGB hex string with an optional '#' and always returns alpha 1. For
        /// example "#3DA5FF" gives r 61/255≈0.24, g 165/255≈0.65 and b 1. Only the low 24 bits are
        /// used, so alpha digits are ignored. A null string throws, and non-hex text makes Convert
        /// throw.
        /// </summary>
        public static Color Hex(string hex)
        {
            var h = hex.TrimStart('#');
            var v = Convert.ToInt32(h, 16);
            return new Color(((v >> 16) & 255) / 255f, ((v >> 8) & 255) / 255f, (v & 255) / 255f, 1f);
        }

        public static readonly string[] SkinNames = { "Fair", "Light", "Tan", "Bronze", "Brown", "Deep","Porcelain", "Rosy", "Golden", "Olive", "Cocoa", "Ebony" };
        /// <summary>
        /// Returns AvatarPainter's array directly; no copy is made here.
        /// </summary>
        public static Color[] SkinTones => AvatarPainter.SkinTones;

        public static readonly string[] EyeNames    = { "Brown", "Dark", "Hazel", "Amber", "Green", "Teal", "Blue", "Sky", "Grey", "Violet" };
        public static Color[] EyeColors => AvatarPainter.EyeColors;

        public static readonly string[] HairColorNames = { "Black", "Dark Brown", "Brown", "Chestnut", "Blonde","Platinum", "Ginger", "Red", "Silver", "Blue", "Purple", "Pink" };
        public static Color[] HairColors => AvatarPainter.HairColors;

        public static readonly string[] MaleHairNames = { "Bald", "Style 1", "Style 2", "Style 3", "Style 4",
                                                          "Style 5", "Style 6", "Style 7", "Style 8", "Style 9","Style 10","Style 11","Style 12","Style 13","Style 14"
                                                         ,"Style 15","Style 16","Style 17","Style 18","Style 19"
                                                         ,"Style 20"};
        public static string[] HairStyleNames(bool female) => MaleHairNames;

        /// <summary>Colour for one trait group (FWD/MID/DEF/GK or physical/technical/cognitive).</summary>
        public static Color GroupColor(string group) => group switch
        {
            // position groups
            "FWD" => Hex("#FF6B7A"),
            "MID" => Hex("#3DA5FF"),
            "DEF" => Hex("#F5C451"),
            "GK"  => Hex("#B58CFF"),
            "physical"  => Hex("#FF8A5B"),   // orange
            "technical" => Hex("#00E676"),   // green
            "cognitive" => Hex("#3DA5FF"),   // blue
            _           => Color.white,
        };

        /// <summary>
        /// Parses the hex string again on every access.
        /// </summary>
        public static Color Accent => Hex("#00E676");
    }
}
