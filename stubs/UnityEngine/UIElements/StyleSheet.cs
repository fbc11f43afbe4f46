// A plain stand-in for the Unity engine: style sheets (a small USS reader) and computed styles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
        // Rules indexed by one part of their selector: ".class", "#name", "Type".
        internal readonly Dictionary<string, List<StyleRule>> Index = new Dictionary<string, List<StyleRule>>();

        private static readonly Regex Compound = new Regex(@"^([A-Za-z_][\w-]*)?((?:[.#][\w-]+)*)$");

        // Reads rules whose selectors are a type, class or name (or a compound of these); others are skipped.
        internal static T Read<T>(string path) where T : StyleSheet
        {
            var sheet = ScriptableObject.CreateInstance<T>();
            var text = Regex.Replace(File.ReadAllText(path), @"/\*.*?\*/", "", RegexOptions.Singleline);
            var order = 0;
            foreach (var block in text.Split('}'))
            {
                var brace = block.IndexOf('{');
                if (brace < 0) continue;
                var head = block.Substring(0, brace);
                head = head.Substring(head.LastIndexOf(';') + 1);
                var values = new Dictionary<string, object>();
                foreach (var decl in block.Substring(brace + 1).Split(';'))
                {
                    var colon = decl.IndexOf(':');
                    if (colon > 0) StyleValues.Add(values, decl.Substring(0, colon), decl.Substring(colon + 1));
                }
                foreach (var sel in head.Split(','))
                {
                    var m = Compound.Match(sel.Trim());
                    // A selector with a descendant or child combinator, a pseudo-class such as
                    // :hover, or the universal * fails this match, so its rule is dropped. Unity's
                    // USS applies such selectors.
                    if (!m.Success || sel.Trim().Length == 0) continue;
                    var rule = new StyleRule { Type = m.Groups[1].Value, Values = values, Order = order++ };
                    foreach (Match part in Regex.Matches(m.Groups[2].Value, @"[.#][\w-]+"))
                    {
                        if (part.Value[0] == '#') rule.Name = part.Value.Substring(1);
                        else rule.Classes.Add(part.Value.Substring(1));
                    }
                    rule.Specificity = (rule.Name != null ? 100 : 0) + rule.Classes.Count * 10 + (rule.Type.Length > 0 ? 1 : 0);
                    var key = rule.Classes.Count > 0 ? "." + rule.Classes[0] : rule.Name != null ? "#" + rule.Name : rule.Type;
                    if (!sheet.Index.TryGetValue(key, out var list)) sheet.Index[key] = list = new List<StyleRule>();
                    list.Add(rule);
                }
            }
            return sheet;
        }
    }

    public class ThemeStyleSheet : StyleSheet
    {
    }

    internal sealed class StyleRule
    {
        internal string Type;
        internal string Name;
        internal readonly List<string> Classes = new List<string>();
        internal Dictionary<string, object> Values;
        internal int Order;
        internal int Specificity;

        internal bool Matches(VisualElement e) =>
            (Type.Length == 0 || e.GetType().Name == Type) &&
            (Name == null || e.name == Name) &&
            Classes.All(e.ClassListContains);
    }

    // Turns USS declarations into the typed values IStyle uses, keyed by IStyle property name.
    internal static class StyleValues
    {
        private static readonly Dictionary<string, Type> Types =
            typeof(IStyle).GetProperties().ToDictionary(p => p.Name, p => p.PropertyType);

        internal static void Add(Dictionary<string, object> values, string prop, string raw)
        {
            prop = prop.Trim();
            raw = raw.Trim();
            switch (prop)
            {
                case "margin":
                case "padding":
                    Box(values, raw, prop + "Top", prop + "Right", prop + "Bottom", prop + "Left");
                    return;
                case "border-width":
                    Box(values, raw, "borderTopWidth", "borderRightWidth", "borderBottomWidth", "borderLeftWidth");
                    return;
                case "border-color":
                    Box(values, raw, "borderTopColor", "borderRightColor", "borderBottomColor", "borderLeftColor");
                    return;
                case "border-radius":
                    Box(values, raw, "borderTopLeftRadius", "borderTopRightRadius", "borderBottomRightRadius", "borderBottomLeftRadius");
                    return;
                // Only the first value is kept, and it goes to flexGrow. Unity's flex shorthand
                // also sets flex-shrink and flex-basis from the later values.
                case "flex":
                    Set(values, "flexGrow", Tokens(raw).FirstOrDefault() ?? "");
                    return;
                case "-unity-font-style":
                    Set(values, "unityFontStyleAndWeight", raw);
                    return;
            }
            var parts = prop.TrimStart('-').Split('-');
            Set(values, parts[0] + string.Concat(parts.Skip(1).Select(p => p.Length > 0 ? char.ToUpperInvariant(p[0]) + p.Substring(1) : p)), raw);
        }

        // Parses raw as the type of the named IStyle property; unknown names and values are dropped.
        internal static void Set(Dictionary<string, object> values, string name, string raw)
        {
            if (!Types.TryGetValue(name, out var t)) return;
            var v = Parse(t, raw.Trim());
            if (v != null) values[name] = v;
        }

        private static void Box(Dictionary<string, object> values, string raw, string top, string right, string bottom, string left)
        {
            var t = Tokens(raw);
            if (t.Count == 0) return;
            Set(values, top, t[0]);
            Set(values, right, t[t.Count > 1 ? 1 : 0]);
            Set(values, bottom, t[t.Count > 2 ? 2 : 0]);
            Set(values, left, t[t.Count > 3 ? 3 : t.Count > 1 ? 1 : 0]);
        }

        // Splits on spaces outside parentheses, so rgb(1, 2, 3) stays one token.
        private static List<string> Tokens(string raw) =>
            Regex.Matches(raw, @"(?:[^\s(]+|\([^)]*\))+").Select(m => m.Value).ToList();

        /// <summary>
        /// Only length, float, color and enum style values are read, and the only keyword
        /// recognised is auto. Other style types, and keywords such as initial, come out null here
        /// and the declaration is dropped, whereas Unity parses them.
        /// </summary>
        private static object Parse(Type t, string raw)
        {
            if (t == typeof(StyleLength))
            {
                if (raw == "auto") return new StyleLength(StyleKeyword.Auto);
                var pct = raw.EndsWith("%");
                return TryFloat(pct ? raw.TrimEnd('%') : raw, out var f)
                    ? new StyleLength(new Length(f, pct ? LengthUnit.Percent : LengthUnit.Pixel)) : null;
            }
            if (t == typeof(StyleFloat)) return TryFloat(raw, out var g) ? new StyleFloat(g) : null;
            if (t == typeof(StyleColor)) return TryColor(raw, out var c) ? new StyleColor(c) : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                var enumType = t.GetGenericArguments()[0];
                return Enum.TryParse(enumType, raw.Replace("-", ""), true, out var e) ? Activator.CreateInstance(t, e) : null;
            }
            return null;
        }

        private static bool TryFloat(string raw, out float f) =>
            float.TryParse(raw.EndsWith("px") ? raw.Substring(0, raw.Length - 2) : raw,
                NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        internal static bool TryColor(string raw, out Color c)
        {
            c = default;
            raw = raw.Trim().ToLowerInvariant();
            // Only these color keywords are known in this stub. Unity accepts the full set of CSS
            // named colors.
            switch (raw)
            {
                case "white": c = new Color(1f, 1f, 1f, 1f); return true;
                case "black": c = new Color(0f, 0f, 0f, 1f); return true;
                case "red": c = new Color(1f, 0f, 0f, 1f); return true;
                case "green": c = new Color(0f, 0.5f, 0f, 1f); return true;
                case "blue": c = new Color(0f, 0f, 1f, 1f); return true;
                case "yellow": c = new Color(1f, 1f, 0f, 1f); return true;
                case "gray":
                case "grey": c = new Color(0.5f, 0.5f, 0.5f, 1f); return true;
                case "transparent":
                case "clear": c = new Color(0f, 0f, 0f, 0f); return true;
            }
            if (raw.StartsWith("#"))
            {
                var h = raw.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(h.Select(ch => new string(ch, 2)));
                if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)) return false;
                if (h.Length == 6) n = (n << 8) | 0xFF;
                c = new Color((n >> 24 & 0xFF) / 255f, (n >> 16 & 0xFF) / 255f, (n >> 8 & 0xFF) / 255f, (n & 0xFF) / 255f);
                return true;
            }
            var m = Regex.Match(raw, @"^rgba?\(([^)]*)\)$");
            if (!m.Success) return false;
            var p = m.Groups[1].Value.Split(',').Select(s => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : float.NaN).ToArray();
            if (p.Length < 3 || p.Any(float.IsNaN)) return false;
            c = new Color(p[0] / 255f, p[1] / 255f, p[2] / 255f, p.Length > 3 ? p[3] : 1f);
            return true;
        }
    }

    // An element's style after USS rules (by specificity, then order) and inline values.
    internal sealed class ComputedStyle
    {
        internal Dictionary<string, object> Values = new Dictionary<string, object>();
        internal List<StyleSheet> Sheets;
        internal Color color;
        internal float fontSize;
        internal Visibility visibility;

        internal static ComputedStyle Compute(VisualElement e)
        {
            var parent = e.parent?.computedStyle;
            var cs = new ComputedStyle { Sheets = parent?.Sheets ?? new List<StyleSheet>() };
            if (e.ownSheets.Count > 0) cs.Sheets = cs.Sheets.Concat(e.ownSheets).ToList();
            var matches = new List<(int spec, int sheet, int order, StyleRule rule)>();
            var keys = new List<string> { e.GetType().Name };
            if (!string.IsNullOrEmpty(e.name)) keys.Add("#" + e.name);
            keys.AddRange(e.classes.Select(c => "." + c));
            for (var s = 0; s < cs.Sheets.Count; s++)
                foreach (var key in keys)
                    if (cs.Sheets[s].Index.TryGetValue(key, out var rules))
                        foreach (var r in rules)
                            if (r.Matches(e)) matches.Add((r.Specificity, s, r.Order, r));
            foreach (var m in matches.OrderBy(m => m.spec).ThenBy(m => m.sheet).ThenBy(m => m.order))
                foreach (var kv in m.rule.Values) cs.Values[kv.Key] = kv.Value;
            foreach (var kv in e.inlineStyle.Values) cs.Values[kv.Key] = kv.Value;

            // color, font-size and visibility are inherited.
            cs.color = cs.Color("color", parent?.color ?? new Color(0f, 0f, 0f, 1f));
            // Only color, font size and visibility carry over from the parent in this stub. Unity
            // also inherits other text properties, such as the font and text alignment.
            var fs = cs.Len("fontSize");
            cs.fontSize = fs.keyword == StyleKeyword.Undefined && fs.value.unit == LengthUnit.Pixel ? fs.value.value : parent?.fontSize ?? 14f;
            cs.visibility = cs.Enum("visibility", parent?.visibility ?? Visibility.Visible);

            // What the layout pass reads, looked up once.
            cs.display = cs.Enum("display", DisplayStyle.Flex);
            cs.position = cs.Enum("position", Position.Relative);
            cs.row = cs.Enum("flexDirection", FlexDirection.Column) is FlexDirection.Row or FlexDirection.RowReverse;
            cs.alignItems = cs.Enum("alignItems", Align.Stretch);
            cs.flexGrow = cs.Float("flexGrow", 0f);
            (cs.width, cs.height) = (cs.Len("width"), cs.Len("height"));
            (cs.left, cs.top, cs.right, cs.bottom) = (cs.Len("left"), cs.Len("top"), cs.Len("right"), cs.Len("bottom"));
            (cs.marginLeft, cs.marginTop, cs.marginRight, cs.marginBottom) =
                (cs.Len("marginLeft"), cs.Len("marginTop"), cs.Len("marginRight"), cs.Len("marginBottom"));
            (cs.paddingLeft, cs.paddingTop, cs.paddingRight, cs.paddingBottom) =
                (cs.Len("paddingLeft"), cs.Len("paddingTop"), cs.Len("paddingRight"), cs.Len("paddingBottom"));
            (cs.borderLeft, cs.borderTop, cs.borderRight, cs.borderBottom) = (cs.Float("borderLeftWidth", 0f),
                cs.Float("borderTopWidth", 0f), cs.Float("borderRightWidth", 0f), cs.Float("borderBottomWidth", 0f));
            return cs;
        }

        internal DisplayStyle display;
        internal Position position;
        internal bool row;
        internal Align alignItems;
        internal float flexGrow;
        internal StyleLength width, height, left, top, right, bottom;
        internal StyleLength marginLeft, marginTop, marginRight, marginBottom;
        internal StyleLength paddingLeft, paddingTop, paddingRight, paddingBottom;
        internal float borderLeft, borderTop, borderRight, borderBottom;

        internal T Enum<T>(string name, T def) where T : struct, IConvertible =>
            Values.TryGetValue(name, out var v) && v is StyleEnum<T> s && s.keyword == StyleKeyword.Undefined ? s.value : def;

        internal float Float(string name, float def) =>
            Values.TryGetValue(name, out var v) && v is StyleFloat s && s.keyword == StyleKeyword.Undefined ? s.value : def;

        internal Color Color(string name, Color def) =>
            Values.TryGetValue(name, out var v) && v is StyleColor s && s.keyword == StyleKeyword.Undefined ? s.value : def;

        internal StyleLength Len(string name) =>
            Values.TryGetValue(name, out var v) && v is StyleLength s ? s : default;
    }
}
