using EVTATRO.Client.Audio;
using Game.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI;

/// <summary>
/// Professional pitch diagram drawn with the UIElements Painter2D (Unity's
/// vector API): mowed-grass stripes end to end, faint crisp markings (touch
/// lines, halfway line, centre circle, both penalty boxes and six-yard boxes),
/// then the selected formation material — the coverage area a position
/// occupies, doubled to the mirrored wing — plus an optional overlap preview
/// ring for the player being dragged. Positions are given in percent of the
/// pitch; the mirrored zone is reflected at x = 50.
/// </summary>
internal sealed class LineupPitch : VisualElement
{
    /// <summary>
    /// Null means no zone is drawn; ShowZone sets it and HideZone clears it.
    /// </summary>
    private PositionZoneDto? _zone;
    private bool _hasPreview;
    private bool _previewOk;
    private Vector2 _preview; // percent
    private Color _zoneColor = Color.white;

    public LineupPitch()
    {
        AddToClassList("ln-pitch");
        // Draw runs on each repaint, so every setter below ends with MarkDirtyRepaint to redraw.
        generateVisualContent += Draw; // now this element has the painted box
        // The painting depends on contentRect, so a resize has to trigger a repaint or the old
        // geometry stays.
        RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
    }

    public void ShowZone(PositionZoneDto z, Color color)
    {
        _zone = z;
        _zoneColor = color;
        // A new zone drops any drag preview ring left from before.
        _hasPreview = false;
        MarkDirtyRepaint();
    }

    public void HideZone()
    {
        _zone = null;
        _hasPreview = false;
        MarkDirtyRepaint();
    }

    public void SetPreview(bool has, Vector2 percent, bool ok)
    {
        _hasPreview = has;
        _preview = percent;
        _previewOk = ok;
        MarkDirtyRepaint();
    }

    /// <summary>
    /// Maps percent of the whole content box to pixels, for example 50%, 25% in a 200×400 rect at
    /// the origin gives (100, 100). It uses r and not the inset field, so zones line up with the
    /// stripes and not with the touch lines.
    /// </summary>
    private Vector2 ToPx(Rect r, float xPercent, float yPercent)
        => new(r.xMin + (xPercent / 100f) * r.width, r.yMin + (yPercent / 100f) * r.height);

    private void Draw(MeshGenerationContext mgc)
    {
        var r = contentRect;
        // Below 30 px the 6 px insets and the boxes would collapse or invert, so nothing is
        // painted.
        if (r.width < 30f || r.height < 30f) { return; }
        var p = mgc.painter2D;

        // Mowed stripes end to end (alternating shade is the readability aid).
        const int stripes = 10;
        var stripeH = r.height / stripes;
        for (var i = 0; i < stripes; i++)
        {
            p.fillColor = i % 2 == 0
                ? new Color(0.045f, 0.20f, 0.14f)
                : new Color(0.055f, 0.235f, 0.16f);
            // The extra half pixel overlaps the next stripe so no hairline gap shows between
            // bands.
            Rect(p, new Rect(r.xMin, r.yMin + i * stripeH, r.width, stripeH + 0.5f), fill: true);
        }

        // Pitch markings — subtle so the coverage material reads first.
        p.strokeColor = new Color(1f, 1f, 1f, 0.34f);
        p.lineWidth = 2f;
        p.lineJoin = LineJoin.Round;

        // The markings are inset 6 px on each side so the 2 px stroke is not clipped at the
        // element edge.
        var field = new Rect(r.xMin + 6f, r.yMin + 6f, r.width - 12f, r.height - 12f);
        Rect(p, field, fill: false);                                  // touch lines

        p.BeginPath();                                                // halfway line
        p.MoveTo(new Vector2(field.xMin, field.center.y));
        p.LineTo(new Vector2(field.xMax, field.center.y));
        p.Stroke();
        p.BeginPath();                                                // centre circle (9.15 m)
        // The radius scales with width only, so the circle stays round however tall the pitch is.
        p.Arc(field.center, field.width * 0.14f, Angle.Degrees(0), Angle.Degrees(360));
        p.Stroke();

        // Penalty boxes (16.5 m deep, 40.3 m wide) + 6-yard boxes (5.5 × 18.3).
        var boxW = field.width * 0.6f;
        var boxH = field.height * 0.16f;
        Rect(p, new Rect(field.center.x - boxW / 2f, field.yMin, boxW, boxH), fill: false);
        Rect(p, new Rect(field.center.x - boxW / 2f, field.yMax - boxH, boxW, boxH), fill: false);

        var sixW = field.width * 0.28f;
        var sixH = field.height * 0.06f;
        Rect(p, new Rect(field.center.x - sixW / 2f, field.yMin, sixW, sixH), fill: false);
        Rect(p, new Rect(field.center.x - sixW / 2f, field.yMax - sixH, sixW, sixH), fill: false);

        // ── Coverage material: soft zone fill + crisp outline, then the
        //    mirrored wing companion zone (left-flankers stand on the right).
        if (_zone is { } z)
        {
            p.fillColor = new Color(_zoneColor.r, _zoneColor.g, _zoneColor.b, 0.20f);
            p.strokeColor = new Color(_zoneColor.r, _zoneColor.g, _zoneColor.b, 0.85f);
            p.lineWidth = 2f;
            DrawZone(p, r, z.minX, z.maxX, z.minY, z.maxY);
            // The mirror is skipped when the zone spans nearly the full width (minX ≤ 0.5 and maxX
            // ≥ 99.5), because its reflection would cover the same area.
            if (z.mirrored && (z.minX > 0.5f || z.maxX < 99.5f))
            {
                // Reflecting at x = 50 swaps the bounds, so minX 10 and maxX 30 become 70 and 90.
                DrawZone(p, r, 100f - z.maxX, 100f - z.minX, z.minY, z.maxY);
            }
        }

        // ── Drag overlap preview ring.
        if (_hasPreview)
        {
            var px = ToPx(r, _preview.x, _preview.y);
            p.strokeColor = _previewOk
                ? new Color(0.20f, 1f, 0.55f, 0.95f)
                : new Color(1f, 0.36f, 0.43f, 0.95f);
            p.lineWidth = 2.5f;
            p.BeginPath();
            // The ring radius is a fixed 20 px and does not scale with the pitch.
            p.Arc(px, 20f, Angle.Degrees(0), Angle.Degrees(360));
            p.Stroke();
        }
    }

    private void DrawZone(Painter2D p, Rect r, float minX, float maxX, float minY, float maxY)
    {
        var a = ToPx(r, minX, minY);
        var b = ToPx(r, maxX, maxY);
        // This assumes max ≥ min. Swapped bounds give a negative width or height.
        var zr = new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
        // Fill goes before outline so the stroke sits on top of the translucent fill.
        Rect(p, zr, fill: true);
        Rect(p, zr, fill: false);
    }

    private static void Rect(Painter2D p, Rect r, bool fill)
    {
        p.BeginPath();
        p.MoveTo(new Vector2(r.xMin, r.yMin));
        p.LineTo(new Vector2(r.xMax, r.yMin));
        p.LineTo(new Vector2(r.xMax, r.yMax));
        p.LineTo(new Vector2(r.xMin, r.yMax));
        p.ClosePath();
        // Callers set the fill or stroke colour and the line width before calling, because this
        // only builds the path.
        if (fill) { p.Fill(); } else { p.Stroke(); }
    }
}
