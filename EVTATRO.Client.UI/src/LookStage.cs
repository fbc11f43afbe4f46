/*
 * Draws a stage's optional look layers with Painter2D: LookBackdrop paints a vertical gradient
 * plus a faint line pattern, LookFrame strokes a border in one of several styles, and
 * LookStage.Apply parses a look string and installs the layers it needs. Both layers fill their
 * parent absolutely, ignore pointer picking, and repaint whenever their size changes or Set gives
 * them a new look. Apply removes earlier layers first, so calling it again on the same stage swaps
 * the look rather than stacking layers. It also shows or hides the stage's PitchBackdrop and
 * HudBrackets children to match.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Bottom layer of a stage: the look's background gradient and pattern,
    /// drawn with the painter, not art files.
    /// </summary>
    public sealed class LookBackdrop : VisualElement
    {
        /// <summary>
        /// Until Set is called, Draw works from AvatarLook.None.
        /// </summary>
        private AvatarLook _look = AvatarLook.None;

        public LookBackdrop()
        {
            name = "look-bg";
            // Ignoring picking keeps the layer from taking pointer events meant for the stage.
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
            generateVisualContent += Draw;
            // The drawing is sized from contentRect, so any resize needs a repaint or the old mesh
            // would stay at the old size.
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        public void Set(AvatarLook look)
        {
            _look = look;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Rects under 8 units on either side, and looks without a background, draw nothing.
            if (r.width < 8f || r.height < 8f || !_look.HasBackground)
            {
                return;
            }
            var p = mgc.painter2D;

            // A soft gradient is a stack of flat bands.
            const int bands = 24;
            // Each of the 24 bands takes its colour at its own midpoint: band 0 uses t = 0.5/24,
            // about 0.02, and the last uses 23.5/24, about 0.98.
            for (var i = 0; i < bands; i++)
            {
                var y0 = r.yMin + r.height * i / bands;
                // The extra unit makes each band overlap the next, so no seam shows between them.
                var y1 = r.yMin + r.height * (i + 1) / bands + 1f;
                p.fillColor = Color.Lerp(_look.BgTop, _look.BgBottom, (i + 0.5f) / bands);
                p.BeginPath();
                p.MoveTo(new Vector2(r.xMin, y0));
                p.LineTo(new Vector2(r.xMax, y0));
                p.LineTo(new Vector2(r.xMax, y1));
                p.LineTo(new Vector2(r.xMin, y1));
                p.ClosePath();
                p.Fill();
            }

            // The pattern uses white at 9% alpha for both lines and dots, so it only tints the
            // gradient; an unknown pattern name draws nothing beyond the gradient.
            p.strokeColor = new Color(1f, 1f, 1f, 0.09f);
            p.fillColor = new Color(1f, 1f, 1f, 0.09f);
            p.lineWidth = 2f;
            var c = r.center;

            switch (_look.BgPattern)
            {
                case "pitch":
                    // Pitch markings: an outline inset 6% from the sides and 7% from top and
                    // bottom, a halfway line across the same width, and a centre circle with
                    // radius 20% of the width.
                    Box(p, new Rect(r.xMin + r.width * 0.06f, r.yMin + r.height * 0.07f,
                        r.width * 0.88f, r.height * 0.86f));
                    Line(p, new Vector2(r.xMin + r.width * 0.06f, c.y),
                        new Vector2(r.xMax - r.width * 0.06f, c.y));
                    Circle(p, c, r.width * 0.20f);
                    break;
                case "rays":
                    // Thirteen lines fan out from the bottom centre to the top edge, spaced 22% of
                    // the width apart; the outer ones end beyond the rect's sides.
                    for (var k = -6; k <= 6; k++)
                    {
                        Line(p, new Vector2(c.x, r.yMax), new Vector2(c.x + k * r.width * 0.22f, r.yMin));
                    }
                    break;
                case "grid":
                    // Seven interior lines each way split the area into an 8 by 8 grid; the outer
                    // edges themselves are not drawn.
                    for (var i = 1; i < 8; i++)
                    {
                        Line(p, new Vector2(r.xMin + r.width * i / 8f, r.yMin),
                            new Vector2(r.xMin + r.width * i / 8f, r.yMax));
                        Line(p, new Vector2(r.xMin, r.yMin + r.height * i / 8f),
                            new Vector2(r.xMax, r.yMin + r.height * i / 8f));
                    }
                    break;
                case "waves":
                    // Six wavy lines at sevenths of the height, each made of 16 straight segments;
                    // row shifts the sine phase so rows do not line up, and the swing is 2% of the
                    // height.
                    for (var row = 1; row < 7; row++)
                    {
                        p.BeginPath();
                        var y = r.yMin + r.height * row / 7f;
                        p.MoveTo(new Vector2(r.xMin, y));
                        for (var i = 1; i <= 16; i++)
                        {
                            p.LineTo(new Vector2(r.xMin + r.width * i / 16f,
                                y + Mathf.Sin(i * 0.9f + row) * r.height * 0.02f));
                        }
                        p.Stroke();
                    }
                    break;
                case "dots":
                    // Forty-six dots placed by the fractional parts of i times fixed constants, so
                    // the scatter is identical on every repaint and scales with the rect; radius
                    // cycles through 1.2, 2.2 and 3.2.
                    for (var i = 0; i < 46; i++)
                    {
                        var x = Frac(i * 0.6180339f) * r.width;
                        var y = Frac(i * 0.7548776f + 0.3f) * r.height;
                        p.BeginPath();
                        p.Arc(new Vector2(r.xMin + x, r.yMin + y), 1.2f + i % 3, Angle.Degrees(0f), Angle.Degrees(360f));
                        p.Fill();
                    }
                    break;
                case "stripes":
                    // Sixteen parallel diagonals, each rising from i/8 of the width at the bottom
                    // to (i+4)/8 at the top; starting at i = -4 lets lines that begin left of the
                    // rect still cover its left side.
                    for (var i = -4; i < 12; i++)
                    {
                        Line(p, new Vector2(r.xMin + r.width * i / 8f, r.yMax),
                            new Vector2(r.xMin + r.width * (i + 4) / 8f, r.yMin));
                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps only the part of v after the integer, in [0, 1) for finite v, so dot positions
        /// land inside the rect.
        /// </summary>
        private static float Frac(float v) => v - Mathf.Floor(v);

        /// <summary>
        /// Each helper starts its own path and strokes with the painter's current colour and width,
        /// so Draw sets those first.
        /// </summary>
        private static void Line(Painter2D p, Vector2 a, Vector2 b)
        {
            p.BeginPath();
            p.MoveTo(a);
            p.LineTo(b);
            p.Stroke();
        }

        private static void Circle(Painter2D p, Vector2 c, float rad)
        {
            p.BeginPath();
            p.Arc(c, rad, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
        }

        /// <summary>
        /// Outline only; the fill colour set in Draw is used just by the dots.
        /// </summary>
        private static void Box(Painter2D p, Rect r)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMin));
            p.LineTo(new Vector2(r.xMax, r.yMax));
            p.LineTo(new Vector2(r.xMin, r.yMax));
            p.ClosePath();
            p.Stroke();
        }
    }

    /// <summary>
    /// Top layer of a stage: the frame the look asks for.
    /// </summary>
    public sealed class LookFrame : VisualElement
    {
        private AvatarLook _look = AvatarLook.None;
        /// <summary>
        /// Arm length of each bracket in the corners style, in the element's units; a change shows
        /// on the next repaint.
        /// </summary>
        public float CornerSize = 18f;

        public LookFrame()
        {
            name = "look-frame";
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.right = 0;
            style.bottom = 0;
            generateVisualContent += Draw;
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        public void Set(AvatarLook look)
        {
            _look = look;
            MarkDirtyRepaint();
        }

        private void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Only width is checked here, unlike the backdrop; looks without a frame, or with an
            // unknown FrameStyle, draw nothing.
            if (r.width < 8f || !_look.HasFrame)
            {
                return;
            }
            var p = mgc.painter2D;
            var c = _look.Frame;
            // Miter joins keep the box corners sharp.
            p.lineJoin = LineJoin.Miter;

            switch (_look.FrameStyle)
            {
                case "corners":
                    p.strokeColor = c;
                    p.lineWidth = 3f;
                    // Brackets sit 5 units inside each edge, and the signs of the arm lengths
                    // point both arms inward: the top-right call runs from (right - s, t) to
                    // (right, t) to (right, t + s).
                    var l = r.xMin + 5f;
                    var t = r.yMin + 5f;
                    var right = r.xMax - 5f;
                    var bottom = r.yMax - 5f;
                    var s = CornerSize;
                    Corner(p, l, t, s, s);
                    Corner(p, right, t, -s, s);
                    Corner(p, l, bottom, s, -s);
                    Corner(p, right, bottom, -s, -s);
                    break;
                case "line":
                    Box(p, r, 3f, c, 2f);
                    break;
                case "double":
                    Box(p, r, 3f, c, 2f);
                    // The inner line sits at an 8 unit inset, with the frame colour's alpha
                    // replaced by 0.6.
                    Box(p, r, 8f, new Color(c.r, c.g, c.b, 0.6f), 1.5f);
                    break;
                case "thick":
                    Box(p, r, 3f, c, 6f);
                    break;
                case "glow":
                    // Three halos from widest and faintest inward: i = 3 gives width 11 at alpha
                    // 0.1, then 8 at 0.2, then 5 at 0.3, all on a 4 unit inset, before a solid 2
                    // unit line on top.
                    for (var i = 3; i >= 1; i--)
                    {
                        Box(p, r, 4f, new Color(c.r, c.g, c.b, 0.10f * (4 - i)), 2f + i * 3f);
                    }
                    Box(p, r, 4f, c, 2f);
                    break;
            }
        }

        /// <summary>
        /// Sets the stroke colour and width itself, then outlines r pulled in by inset on every
        /// side.
        /// </summary>
        private static void Box(Painter2D p, Rect r, float inset, Color c, float w)
        {
            p.strokeColor = c;
            p.lineWidth = w;
            p.BeginPath();
            p.MoveTo(new Vector2(r.xMin + inset, r.yMin + inset));
            p.LineTo(new Vector2(r.xMax - inset, r.yMin + inset));
            p.LineTo(new Vector2(r.xMax - inset, r.yMax - inset));
            p.LineTo(new Vector2(r.xMin + inset, r.yMax - inset));
            p.ClosePath();
            p.Stroke();
        }

        /// <summary>
        /// Draws an L with its bend at (x, y): one arm dx along the horizontal, the other dy along
        /// the vertical.
        /// </summary>
        private static void Corner(Painter2D p, float x, float y, float dx, float dy)
        {
            p.BeginPath();
            p.MoveTo(new Vector2(x + dx, y));
            p.LineTo(new Vector2(x, y));
            p.LineTo(new Vector2(x, y + dy));
            p.Stroke();
        }
    }

    /// <summary>
    /// Hooks both layers into a stage, replacing any earlier ones.
    /// </summary>
    public static class LookStage
    {
        /// <summary>
        /// A null stage is ignored; which layers are added depends only on the parsed look's
        /// HasBackground and HasFrame.
        /// </summary>
        public static void Apply(VisualElement stage, string look)
        {
            if (stage == null)
            {
                return;
            }
            var l = AvatarLook.Parse(look);

            // Old layers are found by both type and the names their constructors set, and removed
            // before new ones go in.
            var oldBg = stage.Q<LookBackdrop>("look-bg");
            var oldFrame = stage.Q<LookFrame>("look-frame");
            oldBg?.RemoveFromHierarchy();
            oldFrame?.RemoveFromHierarchy();

            // Only direct children are checked: the stage's own PitchBackdrop is shown when the
            // look has a background and HudBrackets when it has a frame, and each is hidden
            // otherwise.
            foreach (var child in stage.Children())
            {
                if (child is PitchBackdrop)
                {
                    child.style.display = l.HasBackground ? DisplayStyle.Flex : DisplayStyle.None;
                }
                else if (child is HudBrackets)
                {
                    child.style.display = l.HasFrame ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }

            if (l.HasBackground)
            {
                var bg = new LookBackdrop();
                bg.Set(l);
                // Inserting at index 0 puts the backdrop under every other child, since later
                // children draw on top.
                stage.Insert(0, bg);
            }
            if (l.HasFrame)
            {
                var frame = new LookFrame();
                // The look is set before the layer joins the stage, so its first paint already
                // uses it.
                frame.Set(l);
                // Added last so the frame draws over everything already on the stage.
                stage.Add(frame);
            }
        }
    }
}
