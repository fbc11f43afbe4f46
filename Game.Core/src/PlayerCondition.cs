/*
 * Defines string ids for the morale and fitness levels, maps 0-100 point values onto them, and
 * turns ids into display labels. Each level array is paired with a label array in the same
 * best-to-worst order. The label lookups depend on index i in one array matching index i in the
 * other. The point mappings test descending thresholds in sequence.
 */
using System;

namespace Game.Core
{
    // The starting state and level ladders for the player's condition on a
    // 0-100 point scale, with display labels for each level.
    public static class PlayerCondition
    {
        public const string MoraleOnFire = "on_fire";
        public const string MoraleHigh = "high";
        public const string MoraleNeutral = "neutral";
        public const string MoraleLow = "low";
        public const string MoraleBroken = "broken";

        public const string FitnessFullyFit = "fully_fit";
        public const string FitnessMatchReady = "match_ready";
        public const string FitnessManaging = "managing";
        public const string FitnessAtRisk = "at_risk";
        public const string FitnessCompromised = "compromised";

        public const int MinPercent = 0;
        public const int MaxPercent = 100;
        public const float MinForm = 0f;
        public const float MaxForm = 10f;

        // Starting state of a new save: fatigue 0, stress 0, morale High,
        // fitness Match Ready, form 0, no experience, 70 morale points and
        // 80 fitness points.
        public const int StartFatigue = 0;
        public const int StartStress = 0;
        public const float StartForm = 0f;
        /// <summary>
        /// These agree with the point values: MoraleFromPoints(70) gives High (60 ≤ 70 &lt; 85),
        /// and FitnessFromPoints(80) gives Match Ready (70 ≤ 80 &lt; 90).
        /// </summary>
        public const string StartMorale = MoraleHigh;
        public const string StartFitness = FitnessMatchReady;
        public const int StartExperience = 0;
        public const float StartMoralePoints = 70f;
        public const float StartFitnessPoints = 80f;

        /// <summary>
        /// The order must match MoraleLabels entry for entry, because MoraleLabel reads the label
        /// at the same index.
        /// </summary>
        public static readonly string[] MoraleLevels = new[]
        {
            MoraleOnFire, MoraleHigh, MoraleNeutral, MoraleLow, MoraleBroken
        };

        public static readonly string[] MoraleLabels = new[]
        {
            "On Fire", "High", "Neutral", "Low", "Broken"
        };

        /// <summary>
        /// The order must stay aligned with FitnessLabels for the same reason as the morale arrays.
        /// </summary>
        public static readonly string[] FitnessLevels = new[]
        {
            FitnessFullyFit, FitnessMatchReady, FitnessManaging,
            FitnessAtRisk, FitnessCompromised
        };

        public static readonly string[] FitnessLabels = new[]
        {
            "Fully Fit", "Match Ready", "Managing", "At Risk", "Compromised"
        };

        // Boundaries on 0-100; a point value belongs to the step whose band it
        // reaches.
        public static string MoraleFromPoints(float p)
        {
            // Points are not clamped: values above 100 still return On Fire, negative values
            // return Broken, and 59.9 lands in Neutral.
            if (p >= 85f) return MoraleOnFire;
            if (p >= 60f) return MoraleHigh;
            if (p >= 40f) return MoraleNeutral;
            if (p >= 20f) return MoraleLow;
            return MoraleBroken;
        }

        public static string FitnessFromPoints(float p)
        {
            // Each threshold is inclusive at its lower edge, so 90 is Fully Fit and 89.9 is Match
            // Ready.
            if (p >= 90f) return FitnessFullyFit;
            if (p >= 70f) return FitnessMatchReady;
            if (p >= 50f) return FitnessManaging;
            if (p >= 30f) return FitnessAtRisk;
            return FitnessCompromised;
        }

        public static bool IsMorale(string id) { return Array.IndexOf(MoraleLevels, id) >= 0; }
        public static bool IsFitness(string id) { return Array.IndexOf(FitnessLevels, id) >= 0; }

        public static string MoraleLabel(string id)
        {
            int i = Array.IndexOf(MoraleLevels, id);
            // Unknown ids, including null, are returned unchanged rather than mapped to a label.
            return i < 0 ? id : MoraleLabels[i];
        }

        public static string FitnessLabel(string id)
        {
            int i = Array.IndexOf(FitnessLevels, id);
            return i < 0 ? id : FitnessLabels[i];
        }
    }
}
