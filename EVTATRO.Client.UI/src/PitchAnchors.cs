/*
 * Maps position code strings to fixed 2D anchor points and looks them up with a fallback. The
 * coordinates all lie between 12 and 95 on each axis, and several codes share a row, such as FB,
 * CB and WB at y 73.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    public static class PitchAnchors
    {
        public static readonly Dictionary<string, Vector2> Map = new Dictionary<string, Vector2>
        {
            { "CF", new Vector2(33f, 12f) },
            { "ST", new Vector2(67f, 12f) },
            { "WF", new Vector2(12f, 25f) },
            { "SS", new Vector2(50f, 26f) },
            { "WM", new Vector2(88f, 39f) },
            { "AM", new Vector2(50f, 39f) },
            { "CM", new Vector2(50f, 51f) },
            { "LI-M", new Vector2(26f, 61f) },
            { "DM", new Vector2(74f, 61f) },
            { "FB", new Vector2(12f, 73f) },
            { "CB", new Vector2(50f, 73f) },
            { "WB", new Vector2(88f, 73f) },
            { "LI-D", new Vector2(50f, 85f) },
            { "GK", new Vector2(50f, 95f) }
        };

        public static Vector2 Of(string code)
        {
            // Unknown codes get (50, 50) rather than an error, but a null code still throws,
            // because Dictionary.TryGetValue rejects null keys.
            return Map.TryGetValue(code, out Vector2 p) ? p : new Vector2(50f, 50f);
        }
    }
}
