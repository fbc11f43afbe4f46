using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The condition block that sits at the top of every player card: morale,
    /// fitness, fatigue, stress, form and experience.
    ///
    /// It is one widget rather than six so a player card looks identical
    /// anywhere that shows a person, and so there is exactly one place to
    /// change how condition reads.
    /// </summary>
    public static class ConditionStrip
    {
        public static Color MoraleColor(string id)
        {
            switch (id)
            {
                case "on_fire": return Palette.Hex("#FF7A2F");
                case "high": return Palette.Hex("#00E676");
                case "neutral": return Palette.Hex("#3DA5FF");
                case "low": return Palette.Hex("#F5C451");
                // Any unrecognised id, not only the lowest level, falls through to the red colour.
                default: return Palette.Hex("#FF5C6E");
            }
        }

        public static Color FitnessColor(string id)
        {
            switch (id)
            {
                case "fully_fit": return Palette.Hex("#00E676");
                case "match_ready": return Palette.Hex("#4FD6A0");
                case "managing": return Palette.Hex("#F5C451");
                case "at_risk": return Palette.Hex("#FF9F43");
                // Any unrecognised id falls through to the red colour.
                default: return Palette.Hex("#FF5C6E");
            }
        }

        /// <summary>Fills this into a player card's condition band.</summary>
        /// <param name="host">The .cond-strip element of the card.</param>
        public static void Build(VisualElement host, CharacterDto c)
        {
            host.Clear();

            // An unknown or missing condition id falls back to a middling default so the segmented
            // bar always has one lit segment.
            string morale = PlayerCondition.IsMorale(c.morale) ? c.morale : "high";
            string fitness = PlayerCondition.IsFitness(c.fitness) ? c.fitness : "match_ready";

            // Morale and fitness first and widest: they are the two a coach
            // asks about before anything else, and they read as a word on a
            // segmented bar rather than as a number to interpret.
            host.Add(LevelTile("MORALE", PlayerCondition.MoraleLabel(morale),
                PlayerCondition.MoraleLevels, morale, MoraleColor));
            var fit = LevelTile("FITNESS", PlayerCondition.FitnessLabel(fitness),
                PlayerCondition.FitnessLevels, fitness, FitnessColor);
            if (c.injuryDays > 0)
            {
                // An injury is a second line under the fitness tile rather
                // than another tile: the strip is dense enough already.
                var injury = new Label($"INJURED: {c.injuryDays} {(c.injuryDays == 1 ? "DAY" : "DAYS")} LEFT");
                injury.AddToClassList("cond-injury");
                fit.Add(injury);
            }
            host.Add(fit);

            // Fatigue and stress are on 0 to 100 and form on 0 to 10; each is turned into a 0..1
            // fraction for its bar, so form 7.5 fills 75%.
            host.Add(BarTile("FATIGUE", Mathf.RoundToInt(c.fatigue) + "%", c.fatigue / 100f,
                Palette.Hex("#FF9F43")));
            host.Add(BarTile("STRESS", Mathf.RoundToInt(c.stress) + "%", c.stress / 100f,
                Palette.Hex("#B58CFF")));
            // Form is formatted with the current culture, so the decimal separator follows the
            // device locale.
            host.Add(BarTile("FORM", c.form.ToString("0.0"), c.form / 10f,
                Palette.Hex("#3DA5FF"), "/ 10"));

            // Experience is something the player has earned by playing, so it
            // reads as a progress mark rather than a bar that implies a gauge.
            host.Add(PlainTile("EXPERIENCE", c.experience.ToString("0.#"), "XP"));

            // Zero the last tile's separator margin so the strip ends flush.
            UiUtil.TrimLastMargins(host);
        }

        static VisualElement NewTile(string label, string value, Color valueColor, string unit = null)
        {
            var tile = new VisualElement();
            tile.AddToClassList("cond-tile");

            var l = new Label(label);
            l.AddToClassList("cond-label");
            tile.Add(l);

            var row = new VisualElement();
            row.AddToClassList("cond-value-row");
            var v = new Label(value);
            v.AddToClassList("cond-value");
            v.style.color = valueColor;
            row.Add(v);
            if (!string.IsNullOrEmpty(unit))
            {
                var u = new Label(unit);
                u.AddToClassList("cond-unit");
                row.Add(u);
            }
            tile.Add(row);
            return tile;
        }

        static VisualElement LevelTile(string label, string value, string[] levels, string current,
            System.Func<string, Color> colorOf)
        {
            // The value text takes the current level's colour, matching the lit segment.
            var color = colorOf(current);
            var tile = NewTile(label, value, color);
            tile.AddToClassList("cond-tile-wide");

            var segs = new VisualElement();
            segs.AddToClassList("cond-segs");
            for (int i = 0; i < levels.Length; i++)
            {
                var seg = new VisualElement();
                seg.AddToClassList("cond-seg");
                // Exactly one segment is lit when current is one of levels; otherwise none is.
                if (levels[i] == current)
                {
                    seg.style.backgroundColor = colorOf(levels[i]);
                    seg.AddToClassList("cond-seg-on");
                }
                else
                {
                    // Toned-down version of its own level colour, so the row of
                    // segments keeps the hue it has when filled.
                    var c = colorOf(levels[i]);
                    seg.style.backgroundColor = new Color(c.r, c.g, c.b, 0.22f);
                }
                segs.Add(seg);
            }
            tile.Add(segs);
            return tile;
        }

        static VisualElement BarTile(string label, string value, float fraction, Color color, string unit = null)
        {
            var tile = NewTile(label, value, Color.white, unit);

            var track = new VisualElement();
            track.AddToClassList("cond-track");
            var fill = new VisualElement();
            fill.AddToClassList("cond-fill");
            fill.style.backgroundColor = color;
            fill.style.width = Length.Percent(0);
            track.Add(fill);
            tile.Add(track);

            // Bars grow in shortly after being built, so every bar in the
            // strip eases in together.
            float pct = Mathf.Clamp01(fraction) * 100f;
            // The fixed 80 ms delay is the same for every bar in the strip, which is why they move
            // together.
            fill.schedule.Execute(() => fill.style.width = Length.Percent(pct)).ExecuteLater(80);
            return tile;
        }

        /// <summary>A tile with no bar, for values that have nothing to reach for.</summary>
        static VisualElement PlainTile(string label, string value, string unit)
        {
            var tile = NewTile(label, value, Palette.Hex("#F5C451"), unit);
            var hint = new Label("Earned by playing");
            hint.AddToClassList("cond-hint");
            tile.Add(hint);
            return tile;
        }
    }
}
