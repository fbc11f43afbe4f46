/*
 * Keeps the player's display mode and resolution in PlayerPrefs and turns them into
 * Screen.SetResolution calls. Set stores all three values, saves them, then applies them, and
 * Apply also runs once before the first scene loads. Enforce compares the live window with the
 * stored mode and applies again on a mismatch, but holds off for three seconds after any Apply.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    public static class DisplayPrefs
    {
        public enum Mode { Borderless = 0, Fullscreen = 1, Windowed = 2 }

        public static readonly string[] ModeNames = { "Borderless full screen", "Full screen", "Windowed" };

        const string ModeKey = "evtatro.display.mode";
        const string WidthKey = "evtatro.display.w";
        const string HeightKey = "evtatro.display.h";

        public static Mode Current
        {
            // The clamp stops a stored number outside 0..2 from becoming an undefined mode; a
            // stored 7 reads as Windowed.
            get => (Mode)Mathf.Clamp(PlayerPrefs.GetInt(ModeKey, (int)Mode.Borderless), 0, 2);
            private set => PlayerPrefs.SetInt(ModeKey, (int)value);
        }

        /// The size used for Full screen / Windowed; 0x0 means "native".
        public static Vector2Int Size
        {
            get
            {
                var native = Screen.mainWindowDisplayInfo;
                int w = PlayerPrefs.GetInt(WidthKey, native.width);
                int h = PlayerPrefs.GetInt(HeightKey, native.height);
                // When the keys are missing, both default to the native size. A stored 800x300
                // fails the height check, so the native size is returned instead.
                if (w < 640 || h < 360) return new Vector2Int(native.width, native.height); // stale junk
                return new Vector2Int(w, h);
            }
        }

        /// Resolutions offered in the settings dropdown: everything the monitor supports, plus native.
        public static List<Vector2Int> Sizes()
        {
            var native = Screen.mainWindowDisplayInfo;
            // Distinct merges entries that differ only in refresh rate, and the filter drops
            // anything below 1024x576.
            var list = Screen.resolutions
                .Select(r => new Vector2Int(r.width, r.height))
                .Where(s => s.x >= 1024 && s.y >= 576)
                .Distinct()
                .ToList();

            var nativeSize = new Vector2Int(native.width, native.height);
            // Native is always offered, even when the monitor list omits it or the filter dropped
            // it.
            if (!list.Contains(nativeSize)) list.Add(nativeSize);
            // Sorts largest first: by width descending, then height descending, e.g. 1920x1200,
            // 1920x1080, 1600x900.
            list.Sort((a, b) => b.x == a.x ? b.y.CompareTo(a.y) : b.x.CompareTo(a.x));
            return list;
        }

        public static string Label(Vector2Int s) => $"{s.x} x {s.y}";

        public static void Set(Mode mode, Vector2Int size)
        {
            Current = mode;
            PlayerPrefs.SetInt(WidthKey, size.x);
            PlayerPrefs.SetInt(HeightKey, size.y);
            PlayerPrefs.Save();
            Apply();
        }

        /// <summary>
        /// Starts far enough back that Enforce is not held off before the first Apply.
        /// </summary>
        static float _lastApply = -10f;

        public static void Apply()
        {
            // Stamped before the switch so that Enforce leaves the window alone while the change
            // settles.
            _lastApply = Time.realtimeSinceStartup;
            var native = Screen.mainWindowDisplayInfo;
            switch (Current)
            {
                case Mode.Borderless:
                    // Borderless ignores the stored size and always uses the native size.
                    Screen.SetResolution(native.width, native.height, FullScreenMode.FullScreenWindow);
                    break;
                case Mode.Fullscreen:
                    var f = Size;
                    Screen.SetResolution(f.x, f.y, FullScreenMode.ExclusiveFullScreen);
                    break;
                default:
                    var s = Size;
                    // Each axis is capped at native, so 2560x1440 on a 1920x1080 display becomes
                    // 1920x1080.
                    Screen.SetResolution(Mathf.Min(s.x, native.width), Mathf.Min(s.y, native.height), FullScreenMode.Windowed);
                    break;
            }
        }

        /// Re-asserts the user's choice when something else has pushed the window off it.
        public static void Enforce()
        {
            if (Time.realtimeSinceStartup - _lastApply < 3f) return;
            var native = Screen.mainWindowDisplayInfo;
            bool ok = Current switch
            {
                Mode.Borderless => Screen.fullScreenMode == FullScreenMode.FullScreenWindow
                                   && Screen.width == native.width && Screen.height == native.height,
                Mode.Fullscreen => Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen,
                _ => Screen.fullScreenMode == FullScreenMode.Windowed,
            };
            if (!ok) Apply();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void OnStart() => Apply();
    }
}
