using EVTATRO.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace EVTATRO.Client.UI {
    /// <summary>
    /// A drawn avatar: the illustrated sprite rig when it is available, otherwise a vector figure
    /// painted by <see cref="AvatarPainter"/>. This element supplies the animation clock.
    /// </summary>
    public sealed class AvatarView : VisualElement {
        readonly PainterCanvas _canvas = new PainterCanvas();
        public bool ShowHud;
        public int HeightCm { get; private set; } = 178;
        public int WeightKg { get; private set; } = 72;

        public bool ShowBall = true;
        public bool Animated = true;
        /// <summary>When false, the vector avatar is always painted instead of the sprite rig.</summary>
        public bool AllowSprite = true;
        SpriteRig _rig;
        public bool Female { get; private set; }
        public int Skin { get; private set; }
        public int Eyes { get; private set; }
        public int HairStyle { get; private set; }
        public int HairColor { get; private set; }
        /// <summary>Equipped look, parsed from its string form.</summary>
        public AvatarLook Look { get; private set; } = AvatarLook.None;
        /// <summary>Static portrait: no blink and no idle repaint.</summary>
        public bool Still;
        /// <summary>Zoom factor applied to the rig and to the painted rect.</summary>
        public float Zoom = 1f;
        float _pop;
        IVisualElementScheduledItem _tick;

        public AvatarView() {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
            RegisterCallback<AttachToPanelEvent>(_ => {
                _tick?.Pause();
                // The previous schedule is paused before a new one is made, so attaching again
                // never leaves two clocks running.
                _tick = schedule.Execute(OnTick).Every(33);
            }); // ~30fps
            RegisterCallback<DetachFromPanelEvent>(_ => _tick?.Pause());
            RegisterCallback<GeometryChangedEvent>(_ => MarkDirtyRepaint());
        }

        void OnTick() {
            // While the rig is visible it owns animation and zoom; the vector pop decay and
            // repaint are skipped. A non-animated rig is held at the fixed time 0.4.
            if (_rig != null && _rig.style.display != DisplayStyle.None) { _rig.SetZoom(Zoom); _rig.Tick(Animated ? Time.realtimeSinceStartup : 0.4f); return; }
            // Pop decays by 0.07 per tick, so a full pop of 1 fades out in about 15 ticks, roughly
            // half a second at 33 ms.
            if (_pop > 0f) _pop = Mathf.Max(0f, _pop - 0.07f);
            else if (Still) return; // static portrait
            MarkDirtyRepaint();
        }

        /// <summary>Full visual spec of the drawn avatar.</summary>
        public void SetAppearance(bool female, int skin, int eyes, int hairStyle, int hairColor) {
            // Only a change of sex or hair style triggers the pop; skin, eyes or hair colour alone
            // repaint without it.
            bool pop = Female != female || HairStyle != hairStyle;
            Female = female; Skin = skin; Eyes = eyes; HairStyle = hairStyle; HairColor = hairColor;
            if (pop) _pop = 1f;
            RefreshMode();
            MarkDirtyRepaint();
        }

        bool HasItems => false;

        void RefreshMode() {
            // The rig is created lazily and kept once made; later it is only hidden, never
            // removed.
            bool want = AllowSprite && !HasItems;
            if (want) {
                if (_rig == null) { _rig = new SpriteRig(); Insert(0, _rig); }
                _rig.AllowBlink = Animated && !Still;
                // The rig's Set result decides the mode: false hides the rig and the vector
                // painter takes over.
                want = _rig.Set(new AvatarAppearance { Female = Female, Skin = Skin, Eyes = Eyes,
                    HairColor = HairColor, HairStyle = HairStyle, Look = Look,
                    Small = Still });
                _rig.SetZoom(Zoom);
            }
            // The display style here is the single switch read by both OnTick and Draw to choose
            // between rig and vector drawing.
            if (_rig != null) _rig.style.display = want ? DisplayStyle.Flex : DisplayStyle.None; // rig shown, or vector fallback
            MarkDirtyRepaint();
        }

        /// <summary>Applies a look string; only a changed look pops.</summary>
        public void SetLook(string look) {
            var l = AvatarLook.Parse(look); if (l == Look) return;
            Look = l; _pop = 1f; RefreshMode(); MarkDirtyRepaint();
        }

        public void SetBody(int heightCm, int weightKg) { HeightCm = heightCm; WeightKg = weightKg; MarkDirtyRepaint(); }

        public void Pop() { _pop = 1f; }

        void Draw(MeshGenerationContext mgc) {
            // Drawing nothing while the rig is shown keeps the vector figure from appearing behind
            // it.
            if (_rig != null && _rig.style.display != DisplayStyle.None) return; // the illustrated rig covers it
            var r = contentRect;
            // Rects under 20 px on either side are skipped entirely.
            if (r.width < 20f || r.height < 20f) return;
            _canvas.P = mgc.painter2D;
            var spec = new AvatarSpec {
                Female = Female, Skin = Skin, Eyes = Eyes,
                HairStyle = Look.HasHair ? Look.HairStyle : HairStyle, HairColor = HairColor,
                Look = Look,
                HeightCm = HeightCm, WeightKg = WeightKg, Ball = ShowBall, Hud = ShowHud, Pop = _pop,
            };
            // Zoom widens the rect around its horizontal centre and grows it downward from a 2%
            // top offset. For example, width 100 at zoom 1.5 gives x - 25 and width 150.
            if (Zoom > 1.01f) r = new Rect(r.x - r.width * (Zoom - 1f) * 0.5f, r.y + r.height * 0.02f, r.width * Zoom, r.height * Zoom);
            AvatarPainter.Draw(_canvas, r, spec, Animated ? Time.realtimeSinceStartup : 0.4f);
        }
    }

    /// <summary>IVectorCanvas over a UIElements Painter2D (bezier cubics for our quads, per-command colour).</summary>
    public sealed class PainterCanvas : IVectorCanvas {
        public UnityEngine.UIElements.Painter2D P;
        Vector2 _cur, _start;

        public void Begin() { P.BeginPath(); }
        public void Move(Vector2 p) { P.MoveTo(p); _cur = _start = p; }
        public void Line(Vector2 p) { P.LineTo(p); _cur = p; }
        public void Quad(Vector2 control, Vector2 end) {
            // A quadratic is raised to a cubic with controls two thirds of the way toward the quad
            // control from each end. This needs _cur to hold the last end point.
            var c1 = _cur + (control - _cur) * (2f / 3f);
            var c2 = end + (control - end) * (2f / 3f);
            P.BezierCurveTo(c1, c2, end);
            _cur = end;
        }
        public void Cubic(Vector2 c1, Vector2 c2, Vector2 end) { P.BezierCurveTo(c1, c2, end); _cur = end; }
        /// <summary>
        /// Close draws an explicit line back to the Move point rather than calling ClosePath.
        /// </summary>
        public void Close() { P.LineTo(_start); _cur = _start; }
        public void Fill(Color c) { P.fillColor = c; P.Fill(); }
        public void Stroke(Color c, float width) {
            // Widths below 1 are clamped up to 1.
            P.strokeColor = c; P.lineWidth = Mathf.Max(1f, width);
            P.lineJoin = LineJoin.Miter; P.lineCap = LineCap.Butt; P.Stroke();
        }
    }
}
