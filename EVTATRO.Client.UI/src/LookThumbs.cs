using System.Collections.Generic;
using UnityEngine;

namespace EVTATRO.Client.UI {
    // Превью одежды для селектора: PNG из Resources (EVTATRO/Avatar2/<пол>/<вид>_<номер>, у носков и обуви суффикс _L), загружаются в текстуру и кэшируются по пути; отсутствующий ресурс кэшируется как null.
    public static class LookThumbs {
        static readonly Dictionary<string, Texture2D> Cache = new Dictionary<string, Texture2D>();

        public static Texture2D Get(bool female, string kind, int id) {
            // Only socks and shoes use the _L variant, for example socks_03_L; the id is padded to
            // two digits.
            string sfx = kind == "socks" || kind == "shoes" ? "_L" : "";
            string slug = kind + "_" + id.ToString("00") + sfx;
            string path = "EVTATRO/Avatar2/" + (female ? "female" : "male") + "/" + slug;
            if (Cache.TryGetValue(path, out var t)) return t;
            // The images are stored as TextAsset bytes, so they are loaded from the raw PNG rather
            // than as imported textures.
            var ta = Resources.Load<TextAsset>(path);
            if (ta != null) {
                // The initial 2x2 size is a placeholder; LoadImage resizes the texture to the
                // image.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                t.LoadImage(ta.bytes);
                t.wrapMode = TextureWrapMode.Clamp;
            }
            // Misses are cached as null too, so a missing resource is not loaded again; callers
            // must handle null.
            Cache[path] = t;
            return t;
        }
    }
}
