using System;

namespace Game.Contracts
{
    // The body and foot traits applied to a new player's start stats, and the
    // starting overall those stats give at a position.
    public static class BodyRules
    {
        // A copy of the start stats with each trait's attribute mods added by stat key,
        // capped at the max stat. Null traits and unknown keys are skipped.
        public static int[] ApplyMods(int[] startStats, int[] maxStats, string[] statKeys, TraitDto[] traits)
        {
            int[] stats = (int[])startStats.Clone();
            foreach (TraitDto t in traits)
            {
                if (t == null || t.attributeMods == null) continue;
                foreach (AttributeModDto m in t.attributeMods)
                {
                    int i = Array.IndexOf(statKeys, m.key);
                    if (i < 0) continue;
                    stats[i] = Math.Min(stats[i] + m.value, maxStats[i]);
                }
            }
            return stats;
        }

        // startOverall at the position's start stats, maxOverall at its max stats, and
        // linear in the stats' sum in between; kept within 0..maxOverall.
        public static int OverallFor(PositionDto pos, double[] stats)
        {
            double start = 0, max = 0, sum = 0;
            for (int i = 0; i < pos.startStats.Length; i++) { start += pos.startStats[i]; max += pos.maxStats[i]; }
            foreach (double v in stats) sum += v;
            if (max <= start) return pos.startOverall;
            double overall = pos.startOverall + (pos.maxOverall - pos.startOverall) * (sum - start) / (max - start);
            return Math.Clamp((int)Math.Round(overall), 0, pos.maxOverall);
        }
    }
}
