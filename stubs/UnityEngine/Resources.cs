// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    /// <summary>Loads assets from the build output's Resources/ folder by path without extension; missing is null.</summary>
    public static class Resources
    {
        // Set by the UIElements part: (requested type, path without extension) → asset or null.
        internal static Func<Type, string, object> UiAssetLoader;

        public static T Load<T>(string path) where T : Object
        {
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            if (typeof(T) == typeof(TextAsset))
            {
                string dir = Path.GetDirectoryName(full), file = Path.GetFileName(full);
                var found = Directory.Exists(dir)
                    ? Directory.EnumerateFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == file)
                    : null;
                return found == null ? null : (T)(Object)new TextAsset(File.ReadAllBytes(found)) { name = file };
            }
            if (typeof(T) == typeof(Texture2D))
            {
                if (!File.Exists(full + ".png")) return null;
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = Path.GetFileName(full) };
                return tex.LoadImage(File.ReadAllBytes(full + ".png")) ? (T)(Object)tex : null;
            }
            return UiAssetLoader?.Invoke(typeof(T), path) as T;
        }
    }

    public class TextAsset : Object
    {
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }

        public byte[] bytes { get; }
        public string text => Encoding.UTF8.GetString(bytes);
    }
}
