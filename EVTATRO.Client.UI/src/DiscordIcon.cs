using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The Discord mark, drawn as a vector rather than dropped in as an image.
    ///
    /// The body is drawn in its own 22 by 16.5 coordinate space and scaled to
    /// fit, centred, in the content box.
    ///
    /// This draws in generateVisualContent, so the icon needs an explicit size
    /// to draw - give the element a width and height.
    /// </summary>
    public sealed class DiscordIcon : VisualElement
    {
        // The outline of the body. The two eyes are drawn over it afterwards.
        static readonly Vector2[] Body =
        {
            new Vector2(2.2f, 14.2f), new Vector2(0.8f, 9f), new Vector2(3.8f, 3f),
            new Vector2(8f, 1.4f), new Vector2(9.2f, 3.1f), new Vector2(12.8f, 3.1f),
            new Vector2(14f, 1.4f), new Vector2(18.2f, 3f), new Vector2(21.2f, 9f),
            new Vector2(19.8f, 14.2f), new Vector2(16.2f, 15.6f), new Vector2(14.8f, 13.7f),
            new Vector2(7.2f, 13.7f), new Vector2(5.8f, 15.6f),
        };

        public DiscordIcon()
        {
            // The icon ignores the pointer so clicks and hover fall through to the button around
            // it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("discord-icon");
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext mgc)
        {
            var r = contentRect;
            // Below 4 pixels on either side nothing is drawn, including the zero-size first layout
            // pass.
            if (r.width < 4f || r.height < 4f) return;

            // One uniform scale keeps the 22 by 16.5 aspect ratio; the leftover space on the
            // longer side is split evenly to centre it.
            float s = Mathf.Min(r.width / 22f, r.height / 16.5f);
            var o = new Vector2(r.xMin + (r.width - 22f * s) * 0.5f, r.yMin + (r.height - 16.5f * s) * 0.5f);

            var p = mgc.painter2D;
            // The body follows the element's resolved text colour, so USS can restyle it.
            var c = resolvedStyle.color;
            p.fillColor = c;
            p.BeginPath();
            p.MoveTo(o + Body[0] * s);
            for (int i = 1; i < Body.Length; i++) p.LineTo(o + Body[i] * s);
            p.ClosePath();
            p.Fill();

            // The eyes. Drawn in a fixed indigo rather than the button colour
            // behind them, because a button's background changes on hover and
            // these should not.
            p.fillColor = new Color(0.345f, 0.396f, 0.949f);
            foreach (var eye in new[] { new Vector2(7.6f, 8.6f), new Vector2(14.4f, 8.6f) })
            {
                p.BeginPath();
                // Eye radius scales with the body, staying 1.9 units in its own space.
                p.Arc(o + eye * s, 1.9f * s, Angle.Degrees(0), Angle.Degrees(360));
                p.Fill();
            }
        }
    }
}
