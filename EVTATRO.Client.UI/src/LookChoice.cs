/*
 * Holds one avatar look and converts it to and from a single protocol string. Slots fixes the
 * index order shared by Style, A and B. From starts from the defaults and overwrites only the
 * entries it can parse.
 */
using System;
using System.Collections.Generic;

namespace EVTATRO.Client.UI {
    // Выбор внешности: причёска, лицо и для каждого слота одежды — стиль и два цвета (A, B). В протоколе — строка `hair=..;face=..;слот=стиль,цвет_A,цвет_B` через ';'.
    public sealed class LookChoice {
        public static readonly string[] Slots = { "shirt", "pants", "socks", "shoes" };
        public int Hair = 1;
        public int Face = 1;
        /// <summary>
        /// Styles default to 0 for every slot.
        /// </summary>
        public int[] Style = new int[4];
        public string[] A = { "#1E3FD9", "#121218", "#1E3FD9", "#1E3FD9" };
        public string[] B = { "#121218", "#1E3FD9", "#121218", "#121218" };

        public string ToLook() {
            var parts = new List<string> { "hair=" + Hair, "face=" + Face };
            // With the defaults, the output starts "hair=1;face=1;shirt=0,#1E3FD9,#121218".
            for (int i = 0; i < Slots.Length; i++) parts.Add(Slots[i] + "=" + Style[i] + "," + A[i] + "," + B[i]);
            return string.Join(";", parts);
        }

        public static LookChoice From(string look) {
            var o = new LookChoice();
            if (string.IsNullOrEmpty(look)) return o;
            foreach (string piece in look.Split(';')) {
                int eq = piece.IndexOf('=');
                // This skips pieces with no '=' or with an empty key. Later duplicate keys
                // overwrite earlier ones.
                if (eq <= 0) continue;
                string key = piece.Substring(0, eq);
                var v = piece.Substring(eq + 1).Split(',');
                // Entries whose first value is not an integer are ignored, including hair and
                // face.
                if (!int.TryParse(v[0], out int style)) continue;
                if (key == "hair") o.Hair = style;
                else if (key == "face") o.Face = style;
                else {
                    int i = Array.IndexOf(Slots, key);
                    // Unknown slots, and slots with fewer than three values, keep their defaults;
                    // values beyond the third are ignored.
                    if (i < 0 || v.Length < 3) continue;
                    o.Style[i] = style;
                    o.A[i] = v[1];
                    o.B[i] = v[2];
                }
            }
            return o;
        }
    }
}
