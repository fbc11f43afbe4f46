/*
 * Validates the fields of a new player character and derives body descriptors from height and
 * weight. Each check is independent and stateless. String checks compare exact, case-sensitive
 * values, and numeric checks accept inclusive ranges. HeightType buckets height directly, while
 * WeightType first computes Bmi and then buckets that.
 */
using System;
using System.Text.RegularExpressions;

namespace Game.Core
{
    // Validation + derivation for the player's body: ages 18-40, bounded
    // heights and weights, football position abbreviations and appearance
    // palette indices.
    public static class CharacterRules
    {
        public const int MinAge = 18;
        public const int MaxAge = 40;
        public const int DefaultAge = 22;

        public const int MinHeightCm = 150;
        public const int MaxHeightCm = 210;
        public const int DefaultHeightCm = 178;

        public const int MinWeightKg = 50;
        public const int MaxWeightKg = 120;
        public const int DefaultWeightKg = 72;

        public const int SkinToneCount = 12;
        public const int EyeColorCount = 10;
        public const int HairStyleCount = 5;
        public const int HairColorCount = 12;

        public const string Male = "male";
        public const string Female = "female";
        public const string FootRight = "right";
        public const string FootLeft = "left";
        public const string FootBoth = "both";

        // The 14 playable position abbreviations.
        public static readonly string[] PositionCodes = new[]
        {
            "ST", "WF", "SS", "CF",
            "DM", "CM", "AM", "WM", "LI-M",
            "CB", "FB", "WB", "LI-D",
            "GK"
        };

        /// <summary>
        /// Requires a leading letter followed by 1-23 letters, spaces, apostrophes or hyphens, so a
        /// name is 2-24 characters long after trimming.
        /// </summary>
        private static readonly Regex NameRx =
            new Regex(@"^\p{L}[\p{L} '\-]{1,23}$", RegexOptions.Compiled);
        /// <summary>
        /// Allows 2-16 characters, starting with a letter or digit, with underscore also allowed
        /// after the first character.
        /// </summary>
        private static readonly Regex NickRx =
            new Regex(@"^[\p{L}\p{N}][\p{L}\p{N} '\-_]{1,15}$", RegexOptions.Compiled);

        /// <summary>
        /// Trimming before the match lets leading and trailing spaces through, so " Ana " is
        /// checked as "Ana"; inner spaces still count toward the length.
        /// </summary>
        public static bool IsValidName(string v) { return v != null && NameRx.IsMatch(v.Trim()); }
        public static bool IsValidNickname(string v) { return v != null && NickRx.IsMatch(v.Trim()); }
        public static bool IsValidGender(string v) { return v == Male || v == Female; }

        public static bool IsValidAge(int v) { return v >= MinAge && v <= MaxAge; }
        public static bool IsValidHeight(int v) { return v >= MinHeightCm && v <= MaxHeightCm; }
        public static bool IsValidWeight(int v) { return v >= MinWeightKg && v <= MaxWeightKg; }
        public static bool IsValidFoot(string v)
        {
            return v == FootRight || v == FootLeft || v == FootBoth;
        }

        public static bool IsValidPosition(string v)
        {
            // Matching is exact, so "st" fails, and null also fails because the array holds no
            // null entry.
            return Array.IndexOf(PositionCodes, v) >= 0;
        }

        public static bool IsValidAppearance(int skin, int eyes, int hairStyle, int hairColor)
        {
            // Indices are zero-based with exclusive upper bounds; for example, skin tone runs from
            // 0 to 11.
            return skin >= 0 && skin < SkinToneCount
                && eyes >= 0 && eyes < EyeColorCount
                && hairStyle >= 0 && hairStyle < HairStyleCount
                && hairColor >= 0 && hairColor < HairColorCount;
        }

        /// <summary>
        /// Thresholds: below 170 is Short, 170-184 is Normal, and 185 or more is Tall. The input is
        /// not checked against the valid height range.
        /// </summary>
        public static string HeightType(int heightCm)
        {
            if (heightCm < 170) return "Short";
            if (heightCm < 185) return "Normal";
            return "Tall";
        }

        public static float Bmi(int heightCm, int weightKg)
        {
            // The height is converted to metres in float arithmetic: at the defaults of 178 cm and
            // 72 kg, m is 1.78 and the BMI is 72 / 3.1684 ≈ 22.7.
            float m = heightCm / 100f;
            return weightKg / (m * m);
        }

        public static string WeightType(int heightCm, int weightKg)
        {
            float bmi = Bmi(heightCm, weightKg);
            // The bands are checked in ascending order, so the default BMI of about 22.7 falls
            // into Average (20 to under 23.5).
            if (bmi < 20f) return "Slim";
            if (bmi < 23.5f) return "Average";
            if (bmi < 26.5f) return "Athletic";
            return "Stocky";
        }
    }
}
