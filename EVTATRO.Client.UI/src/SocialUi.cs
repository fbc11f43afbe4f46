/*
 * Formats values for the social feed: reaction codes to labels, timestamps to local clock time or
 * a relative age, and names to an initial. Both timestamp helpers parse with RoundtripKind and
 * return "" for unparseable input.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    /// <summary>Formatting and palette pieces shared by the club home ticker, wall page and profile timeline.</summary>
    internal static class SocialUi
    {
        /// <summary>
        /// The reaction codes, each with its own label in ReactionLabel.
        /// </summary>
        public static readonly string[] ReactionCodes = { "like", "love", "goal", "fire", "laugh", "wow" };

        public static string ReactionLabel(string code)
        {
            switch (code)
            {
                case "like": return "LIKE";
                case "love": return "LOVE";
                case "goal": return "GOAL";
                case "fire": return "FIRE";
                case "laugh": return "LOL";
                case "wow": return "WOW";
                // Codes without a case are shown uppercased as they are.
                default: return code.ToUpperInvariant();
            }
        }

        public static string TimeOnly(string iso)
        {
            DateTime t;
            if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out t))
                return "";
            return t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public static string Ago(string iso)
        {
            DateTime t;
            if (!DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out t))
                return "";
            // Both times are compared in UTC. Under 45 s reads "just now"; under an hour, whole
            // minutes, truncated, so 90 s gives "1 min ago"; under a day, whole hours, so 150 min
            // gives "2 h ago". Anything older shows the local date. A future time makes the span
            // negative and reads "just now".
            var span = DateTime.UtcNow - t.ToUniversalTime();
            if (span.TotalSeconds < 45) return "just now";
            if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + " min ago";
            if (span.TotalHours < 24) return ((int)span.TotalHours) + " h ago";
            return t.ToLocalTime().ToString("dd MMM", CultureInfo.InvariantCulture);
        }

        public static string Initial(string name)
        {
            // Takes the first character uppercased; null or empty gives "?".
            return string.IsNullOrEmpty(name) ? "?" : name.Substring(0, 1).ToUpperInvariant();
        }
    }
}
