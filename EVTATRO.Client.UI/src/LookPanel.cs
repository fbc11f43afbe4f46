/*
 * Builds the avatar designer's tabbed editor over a CreateCharacterRequest. The constructor reads
 * the request's look into a LookChoice, forces it into the offered options and writes it straight
 * back, then builds a tab strip and a scrolling body. Each tab click or gender switch calls
 * Rebuild, which re-reads the choice from the request and refills the body with thumbnail grids
 * and swatch rows for that tab. Each pick in those rows writes into the working choice or directly
 * into the request's colour indices, then calls Commit, which serialises the choice into the
 * request and raises Changed.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The avatar designer's controls: tabs (hair, face, skin, shirt, shorts,
    /// socks, shoes) with design thumbnails and colour pickers.
    /// </summary>
    public sealed class LookPanel : VisualElement
    {
        /// <summary>
        /// The request is shared with the caller and is the lasting store: hair, eye and skin
        /// indices are written onto it directly, and its look string is rewritten from _c on each
        /// Commit.
        /// </summary>
        private readonly CreateCharacterRequest _d;
        private readonly LookOptionsDto _opts;
        /// <summary>
        /// Working copy of the look; Rebuild replaces it from _d.look, so edits made here and not
        /// committed before the next rebuild are lost.
        /// </summary>
        private LookChoice _c;
        private bool _female;
        /// <summary>
        /// Index into TabNames and Kinds; tabs 3 to 6 map to clothing slots 0 to 3 of LookChoice's
        /// Style, A and B arrays.
        /// </summary>
        private int _tab;

        private readonly List<Button> _tabs = new List<Button>();
        private readonly ScrollView _body = new ScrollView(ScrollViewMode.Vertical);

        private static readonly string[] TabNames =
        {
            "HAIR", "FACE", "SKIN", "SHIRT", "SHORTS", "SOCKS", "SHOES",
        };

        /// <summary>The tabs' asset stems, in the same order.</summary>
        private static readonly string[] Kinds = { "hair", "face", "", "shirt", "shorts", "socks", "shoes" };

        /// <summary>Kit colours.</summary>
        public static readonly string[] Palette16 =
        {
            "#1E3FD9", "#121218", "#F7FAFF", "#D7263D", "#00A85A", "#F4C20D",
            "#14213D", "#7B4FD0", "#FF8A00", "#E86FA8", "#2EC4F1", "#8B8FA3",
            "#7A0019", "#0B6E4F", "#B8860B", "#5A3A22",
        };

        /// <summary>
        /// Raised after each pick, once the request already holds the new look.
        /// </summary>
        public event Action Changed;

        public LookChoice Choice => _c;

        public LookPanel(CreateCharacterRequest d, LookOptionsDto opts = null)
        {
            _d = d;
            _opts = opts;
            // Sanitizing before the first write means the request never keeps a kit colour outside
            // Colors, or a hair or face id missing from a non-empty options list, even if the user
            // picks nothing.
            _c = LookChoice.From(d.look);
            Sanitize(_c);
            _d.look = _c.ToLook();

            AddToClassList("look-panel");

            var strip = new VisualElement();
            strip.AddToClassList("look-tabs");
            for (var i = 0; i < TabNames.Length; i++)
            {
                // Copies the loop counter so each click handler keeps its own tab index rather
                // than the final value of i.
                var idx = i;
                var b = new Button { text = TabNames[i] };
                b.AddToClassList("look-tab");
                b.clicked += () => { _tab = idx; Rebuild(); };
                strip.Add(b);
                _tabs.Add(b);
            }
            Add(strip);

            _body.AddToClassList("look-body");
            _body.verticalScrollerVisibility = ScrollerVisibility.Auto;
            Add(_body);

            Rebuild();
        }

        /// <summary>Switches the thumbnails between the male and female sets.</summary>
        public void SetGender(bool female)
        {
            // Skipping an unchanged value avoids clearing and rebuilding the body for nothing.
            if (_female == female)
            {
                return;
            }
            _female = female;
            Rebuild();
        }

        private void Commit()
        {
            // The look is written before Changed fires so handlers read the updated request.
            _d.look = _c.ToLook();
            Changed?.Invoke();
        }

        /// <summary>
        /// An options palette with at least one entry replaces Palette16 entirely; a null or empty
        /// one falls back to it.
        /// </summary>
        private string[] Colors => _opts?.palette is { Length: > 0 } p ? p : Palette16;

        /// <summary>
        /// Rewrites c in place. Hair and face reset to the first offered id only when the options
        /// list them and omit the current value; with no list, any id stands.
        /// </summary>
        private void Sanitize(LookChoice c)
        {
            if (_opts?.hair is { Length: > 0 } h && Array.IndexOf(h, c.Hair) < 0)
            {
                c.Hair = h[0];
            }
            if (_opts?.face is { Length: > 0 } f && Array.IndexOf(f, c.Face) < 0)
            {
                c.Face = f[0];
            }
            // Each of the four kit slots gets design 0, and any colour not found in Colors by a
            // case-insensitive match gets a default: main falls to Colors[0], detail to Colors[1].
            for (var i = 0; i < 4; i++)
            {
                c.Style[i] = 0;
                if (Array.FindIndex(Colors, x => string.Equals(x, c.A[i], StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    c.A[i] = Colors[0];
                }
                if (Array.FindIndex(Colors, x => string.Equals(x, c.B[i], StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    // Math.Min keeps the index in range: a one-colour palette gives Min(1, 0) = 0,
                    // so detail then uses the same colour as main.
                    c.B[i] = Colors[Math.Min(1, Colors.Length - 1)];
                }
            }
        }

        public void Rebuild()
        {
            // The choice is re-derived from the request, so the body always shows what has been
            // committed.
            _c = LookChoice.From(_d.look);
            for (var i = 0; i < _tabs.Count; i++)
            {
                _tabs[i].EnableInClassList("look-tab-on", i == _tab);
            }
            // Clearing drops the old rows and their click handlers before the selected tab's
            // controls are added.
            _body.Clear();

            // For the skin tab this is an empty stem, but that case builds no thumbnails, so it
            // goes unused.
            var kind = Kinds[_tab];
            switch (_tab)
            {
                case 0:
                    StoreNote("More hairstyles are sold in the Store.");
                    // Without options, hair and face fall back to ids 1 to 3; the chosen id lives
                    // in _c and reaches the request only through Commit.
                    Designs(kind, _opts?.hair ?? new[] { 1, 2, 3 }, () => _c.Hair, v => _c.Hair = v);
                    // Hair, eye and skin colours are indices into the painter's colour arrays,
                    // stored straight on the request rather than in the look string.
                    Colours("HAIR COLOUR", AvatarPainter.HairColors, () => _d.hairColor, v => _d.hairColor = v);
                    break;
                case 1:
                    StoreNote("More faces are sold in the Store.");
                    Designs(kind, _opts?.face ?? new[] { 1, 2, 3 }, () => _c.Face, v => _c.Face = v);
                    Colours("EYE COLOUR", AvatarPainter.EyeColors, () => _d.eyeColor, v => _d.eyeColor = v);
                    break;
                case 2:
                    Colours("SKIN TONE", AvatarPainter.SkinTones, () => _d.skinTone, v => _d.skinTone = v);
                    break;
                default:
                    // Tabs 3 to 6 give slots 0 to 3; for example SOCKS is tab 5, so slot 2.
                    var slot = _tab - 3;
                    // The design is set to 0 in the working choice and reaches the request only
                    // when a colour pick commits.
                    _c.Style[slot] = 0;
                    // Only the shirt and shorts slots show the Store note.
                    if (slot < 2)
                    {
                        StoreNote("More designs are sold in the Store.");
                    }
                    Palette("MAIN COLOUR", () => _c.A[slot], v => _c.A[slot] = v);
                    Palette("DETAIL COLOUR", () => _c.B[slot], v => _c.B[slot] = v);
                    break;
            }
        }

        /// <summary>
        /// Adds one grid with a thumbnail button per id and marks the one equal to get(); a click
        /// calls set, moves the highlight within this grid only and commits.
        /// </summary>
        private void Designs(string kind, int[] ids, Func<int> get, Action<int> set)
        {
            var row = new VisualElement();
            row.AddToClassList("look-grid2");

            var buttons = new List<Button>();
            foreach (var id in ids)
            {
                var idv = id;
                var b = new Button();
                b.AddToClassList("look-thumb");

                // For hair, id 0 means no hair art at all, so only the head skin, or a BALD label,
                // is shown.
                var baldCap = id == 0 && kind == "hair";
                var png = baldCap ? null : LookThumbs.Get(_female, kind, id);

                if (kind == "hair")
                {
                    // Hair thumbnails stack two images: the head-skin picture as the button
                    // background and the hair picture laid over it.
                    var skin = LookThumbs.Get(_female, "headskin", id == 0 ? 0 : id);
                    if (skin != null)
                    {
                        b.style.backgroundImage = new StyleBackground(skin);
                    }
                    if (png != null)
                    {
                        var art = new Image
                        {
                            image = png,
                            scaleMode = ScaleMode.ScaleToFit,
                            pickingMode = PickingMode.Ignore,
                        };
                        // Absolute position with all four edges at zero makes the hair art cover
                        // the whole button on top of the skin.
                        art.style.position = Position.Absolute;
                        art.style.left = 0;
                        art.style.right = 0;
                        art.style.top = 0;
                        art.style.bottom = 0;
                        b.Add(art);
                    }
                    else if (skin == null)
                    {
                        b.Add(new Label("BALD") { pickingMode = PickingMode.Ignore });
                    }
                }
                else if (png != null)
                {
                    b.style.backgroundImage = new StyleBackground(png);
                }
                else
                {
                    // A design without a thumbnail image falls back to a text label.
                    var t = new Label(kind == "hair" ? "BALD" : "PLAIN") { pickingMode = PickingMode.Ignore };
                    t.AddToClassList("look-thumb-text");
                    b.Add(t);
                }

                // The numeric id is shown on every thumbnail, whether or not an image was found.
                var caption = new Label(id.ToString()) { pickingMode = PickingMode.Ignore };
                caption.AddToClassList("look-thumb-num");
                b.Add(caption);

                b.EnableInClassList("look-thumb-on", get() == id);
                b.clicked += () =>
                {
                    set(idv);
                    // buttons is filled as the loop runs, so by the time any click fires it holds
                    // every button of this grid.
                    foreach (var other in buttons)
                    {
                        other.RemoveFromClassList("look-thumb-on");
                    }
                    b.AddToClassList("look-thumb-on");
                    Commit();
                };
                row.Add(b);
                buttons.Add(b);
            }
            _body.Add(row);
        }

        /// <summary>
        /// Builds a swatch row from a fixed Color array where the selection is the array index; a
        /// get() value outside the array leaves no swatch marked.
        /// </summary>
        private void Colours(string title, Color[] colours, Func<int> get, Action<int> set)
        {
            AddTitle(title);
            var row = new VisualElement();
            row.AddToClassList("look-colors");
            var sw = new List<Button>();
            for (var i = 0; i < colours.Length; i++)
            {
                var idx = i;
                var b = new Button();
                b.AddToClassList("look-color");
                b.style.backgroundColor = colours[i];
                b.EnableInClassList("look-color-on", get() == idx);
                b.clicked += () =>
                {
                    set(idx);
                    foreach (var o in sw)
                    {
                        o.RemoveFromClassList("look-color-on");
                    }
                    b.AddToClassList("look-color-on");
                    Commit();
                };
                row.Add(b);
                sw.Add(b);
            }
            _body.Add(row);
        }

        /// <summary>Picks a colour from the hex palette.</summary>
        private void Palette(string title, Func<string> get, Action<string> set)
        {
            // Swatches come from Colors and the stored value is the hex string itself, compared
            // case-insensitively as in Sanitize, so a stored lower-case code still shows as
            // selected.
            AddTitle(title);
            var row = new VisualElement();
            row.AddToClassList("look-colors");
            var sw = new List<Button>();
            foreach (var code in Colors)
            {
                var hex = code;
                var b = new Button();
                b.AddToClassList("look-color");
                // The hex code is turned into a Color only for display; the string is what gets
                // stored.
                ColorUtility.TryParseHtmlString(hex, out var c);
                b.style.backgroundColor = c;
                b.EnableInClassList("look-color-on", string.Equals(get(), hex, StringComparison.OrdinalIgnoreCase));
                b.clicked += () =>
                {
                    set(hex);
                    foreach (var o in sw)
                    {
                        o.RemoveFromClassList("look-color-on");
                    }
                    b.AddToClassList("look-color-on");
                    Commit();
                };
                row.Add(b);
                sw.Add(b);
            }
            _body.Add(row);
        }

        private void StoreNote(string text)
        {
            // Notes ignore pointer picking so they never catch clicks meant for the controls
            // around them.
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList("look-label2");
            _body.Add(l);
        }

        private void AddTitle(string t)
        {
            var l = new Label(t);
            l.AddToClassList("look-label2");
            _body.Add(l);
        }
    }
}
