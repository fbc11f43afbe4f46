using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// A character as cut-out sprite bands — outline, legs, torso, head and hair — over
    /// a ground shadow, fitted to the element, zoomable, and blinking now and then.
    /// </summary>
    public sealed class SpriteRig : VisualElement
    {
        readonly VisualElement _legs, _torso, _head, _hair, _outline, _shadow;
        SpriteSet _set;
        readonly float _phase;
        float _figH;       // the figure's own size on screen — what the ground shadow fits under
        float _torsoH;
        bool _blinking;
        // Scale applied to the whole figure.
        public float Zoom = 1f;
        // Whether the head may swap to its closed-eye texture.
        public bool AllowBlink = true;

        public SpriteRig()
        {
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            // Stretches over the parent; the figure is fitted inside this box in Layout.
            style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;

            _shadow = new VisualElement { pickingMode = PickingMode.Ignore };
            _shadow.style.position = Position.Absolute;
            _shadow.style.backgroundColor = new Color(0, 0, 0, 0.38f);
            _shadow.style.borderTopLeftRadius = _shadow.style.borderTopRightRadius =
                _shadow.style.borderBottomLeftRadius = _shadow.style.borderBottomRightRadius =
                Length.Percent(50f);

            _outline = NewBand(); _legs = NewBand(); _torso = NewBand(); _head = NewBand(); _hair = NewBand();
            // The torso pivots at the hip line, its band's bottom edge.
            _torso.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(100f));
            // Add order is draw order: shadow at the back, hair on top.
            Add(_shadow); Add(_outline); Add(_legs); Add(_torso); Add(_head); Add(_hair);

            // A random start per rig so crowds don't blink in unison.
            _phase = Random.value * 6.28f; // desynchronised blinking
            RegisterCallback<GeometryChangedEvent>(_ => Layout());
            RegisterCallback<AttachToPanelEvent>(_ => { if (_set != null) _set.Users++; });
            RegisterCallback<DetachFromPanelEvent>(_ => { if (_set != null) _set.Users--; });
        }

        VisualElement NewBand()
        {
            return new VisualElement { pickingMode = PickingMode.Ignore,
                style = { position = Position.Absolute, unityBackgroundScaleMode = ScaleMode.StretchToFill } };
        }

        public bool Set(in AvatarAppearance a)
        {
            var set = AvatarSprites.Get(a);
            if (set == null) return false;        // kit missing — the caller draws the painted one
            // A cached set comes back as the same instance, so textures are only reassigned on a
            // real change.
            if (!ReferenceEquals(set, _set))
            {
                if (panel != null) { if (_set != null) _set.Users--; set.Users++; }
                _set = set;
                _blinking = false;
                _head.style.backgroundImage = Background.FromTexture2D(set.Head);
                _hair.style.backgroundImage = Background.FromTexture2D(set.Hair);
                _outline.style.backgroundImage = Background.FromTexture2D(set.Outline);
                _torso.style.backgroundImage = Background.FromTexture2D(set.Torso);
                _legs.style.backgroundImage = Background.FromTexture2D(set.Legs);
                Layout();
            }
            return true;
        }

        void Layout()
        {
            if (_set == null) return;
            var w = contentRect.width;
            var h = contentRect.height;
            // Skips degenerate sizes during initial layout, before the element has real geometry.
            if (w < 4 || h < 4) return;
            // The foot's pixels end near the bottom of the art, with a small margin
            // under them.
            float maxFigH = h * 0.9f;
            // The figure is 90% of the height, or narrower if 96% of the width can't fit that at
            // the art's aspect.
            float figH = Mathf.Min(maxFigH, w * 0.96f / _set.Aspect);
            float figW = figH * _set.Aspect;
            float left = (w - figW) * 0.5f;
            // Bottom-aligned: a 4.5% top margin plus whatever height the width limit left unused.
            float top = h * 0.045f + (maxFigH - figH);
            _figH = figH;
            // Screen pixels per sprite row; every band edge is scaled from sprite rows by this.
            float sc = figH / _set.H;

            Place(_outline, left, top, figW, figH);
            Place(_head,  left, top, figW, sc * _set.NeckY);
            Place(_hair,  left, top, figW, sc * _set.HeadBottom);
            Place(_torso, left, top + sc * _set.NeckY, figW, sc * (_set.HipY - _set.NeckY));
            Place(_legs,  left, top + sc * _set.HipY, figW, sc * (_set.H - _set.HipY));
            _torsoH = sc * (_set.HipY - _set.NeckY);

            // pivot the head about the neck, which sits at the foot of the band
            _head.style.transformOrigin = new TransformOrigin(Length.Percent(50f), Length.Percent(100f));
            _hair.style.transformOrigin = new TransformOrigin(Length.Percent(50f),
                Length.Percent(100f * _set.NeckY / Mathf.Max(1, _set.HeadBottom)));
            float shW = figW * 0.62f, shH = figH * 0.045f;
            // A flat ellipse 62% of the figure wide, set just over the feet.
            Place(_shadow, left + (figW - shW) * 0.5f, top + figH - shH * 0.55f, shW, shH);

            // the zoom pivots on the centre line, a tenth of the way down the figure
            style.transformOrigin = new TransformOrigin(Length.Percent(50f), top + figH * 0.1f);
            style.scale = new Scale(new Vector3(Zoom, Zoom, 1f));
        }

        void Place(VisualElement e, float l, float t, float wd, float ht)
        {
            e.style.left = l; e.style.top = t; e.style.width = wd; e.style.height = ht;
        }

        public void SetZoom(float z)
        {
            // Avoids restyling every frame when the zoom is unchanged.
            if (Mathf.Approximately(z, Zoom)) return;
            Zoom = z;
            style.scale = new Scale(new Vector3(Zoom, Zoom, 1f));
        }

        public void Tick(float t)
        {
            if (_set == null) return;

            if (AllowBlink && _set.HasBlink)
            {
                // A 0.13 s blink every 4.3 s, offset per rig by its phase.
                bool blink = Mathf.Repeat(t + _phase * 2f, 4.3f) < 0.13f;
                // The image is only swapped on a state change, and the closed-eye head is built on
                // first blink.
                if (blink != _blinking)
                {
                    _blinking = blink;
                    _head.style.backgroundImage = Background.FromTexture2D(blink ? AvatarSprites.Blink(_set) : _set.Head);
                }
            }
        }
    }
}
