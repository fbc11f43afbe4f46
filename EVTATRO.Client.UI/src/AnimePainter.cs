using UnityEngine;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The painted avatar, drawn when the sprite kit is absent: plain shapes for legs, torso,
    /// arms, head and hair in the look's kit colours, posed by AnimePose over time. Drawing
    /// units follow AnimePose: feet stand at Y = 452, Y grows downward, X is centred.
    /// </summary>
    public static class AnimePainter
    {
        const float HipY = 150f, WaistY = 110f, ShoulderY = -120f, NeckY = -150f, HeadY = -265f, Feet = 452f;
        static readonly Color Ink = new Color(0.06f, 0.06f, 0.08f);

        // Maps drawing units into the rect: bottom-aligned, centred, with room for raised hands.
        struct View
        {
            public float K, Cx, Bottom, Sv;
            public Vector2 Map(Vector2 p) => new Vector2(Cx + p.x * K, Bottom - (Feet - p.y) * Sv * K);
        }

        public static void Draw(IVectorCanvas cv, Rect r, in AvatarSpec s, float t)
        {
            var look = s.Look ?? AvatarLook.None;
            Color skin = Pick(AvatarPainter.SkinTones, s.Skin);
            Color hair = look.HasTint ? look.Tint : Pick(AvatarPainter.HairColors, s.HairColor);
            Color eyes = Pick(AvatarPainter.EyeColors, s.Eyes);
            Color shirt = look.HasShirt ? look.Shirt : look.ShirtStyle >= 0 ? look.ShirtA : new Color(0.12f, 0.25f, 0.85f);
            Color trim = look.HasShirt ? look.ShirtTrim : look.ShirtStyle >= 0 ? look.ShirtB : Ink;
            Color shorts = look.HasPants ? look.Pants : look.ShortsStyle >= 0 ? look.ShortsA : Ink;
            Color socks = look.HasSocks ? look.Socks : look.SocksStyle >= 0 ? look.SocksA : shirt;
            Color shoes = look.HasShoes ? look.Shoes : look.ShoesStyle >= 0 ? look.ShoesA : Ink;

            // Build: height stretches the figure, weight (by BMI) widens the trunk.
            float m = s.HeightCm > 0 ? s.HeightCm / 100f : 1.78f;
            float bmi = s.WeightKg > 0 ? s.WeightKg / (m * m) : 22.7f;
            float wide = Mathf.Clamp(bmi / 22.7f, 0.85f, 1.25f);
            float head = look.HasModel ? look.HeadScale / 1.2f : 1f;
            float sh = (look.HasModel ? look.Shoulders : 1f) * wide, wa = (look.HasModel ? look.Waist : 1f) * wide;
            float hp = (look.HasModel ? look.Hips : 1f) * wide;

            // Pose: a cheer while popping, a kick every six seconds with the ball, else idle.
            float cyc = Mathf.Repeat(t, 6f);
            var p = s.Pop > 0.3f ? AnimePose.Cheer(t * 4f)
                  : s.Ball && cyc > 5f ? AnimePose.Kick((cyc - 5f) / 0.5f, (cyc - 5.5f) / 0.3f)
                  : AnimePose.Idle(t);
            float fx = p.flip ? -1f : 1f;

            float pop = 1f + 0.08f * Mathf.Clamp01(s.Pop);
            var v = new View
            {
                K = Mathf.Min(r.height / 980f, r.width / 620f) * pop,
                Cx = r.center.x, Bottom = r.yMax - r.height * 0.03f,
                Sv = Mathf.Clamp(m / 1.78f, 0.9f, 1.1f)
            };
            var hip = new Vector2(p.rootX, HipY + p.rootY);
            // Upper-body points lean about the hips and ride the root.
            Vector2 U(float x, float y) => v.Map(Rot(new Vector2(p.rootX + x * fx, y + p.rootY), hip, p.lean * fx));
            Vector2 L(Vector2 q) => v.Map(new Vector2(q.x * fx, q.y));

            // Ground shadow, and the HUD ring under the feet.
            Ellipse(cv, v.Map(new Vector2(0, Feet + 6)), 150 * v.K, 22 * v.K, new Color(0, 0, 0, 0.3f));
            if (s.Hud) { Ellipse(cv, v.Map(new Vector2(0, Feet + 6)), 190 * v.K, 30 * v.K, default); cv.Stroke(new Color(0.35f, 0.85f, 1f, 0.8f), 3f); }

            // Legs: skin, socks over the shin, a shoe at the foot.
            foreach (var (side, foot) in new[] { (-1f, p.footL), (1f, p.footR) })
            {
                var top = U(side * 40f * hp, HipY - 10f);
                var f = L(foot);
                var knee = (top + f) * 0.5f + new Vector2(side * 14f * v.K, 0);
                Limb(cv, top, knee, f, skin, 44f * v.K);
                Limb(cv, knee, (knee + f) * 0.5f, f, socks, 46f * v.K);
                Ellipse(cv, f + new Vector2(side * fx * 14f * v.K, 6f * v.K), 38f * v.K, 18f * v.K, shoes);
            }

            // Shorts, then the shirt over the trunk with its trim at the collar and hem.
            Poly(cv, shorts, U(-78 * wa, WaistY), U(78 * wa, WaistY), U(92 * hp, HipY + 70), U(6, HipY + 70), U(-6, HipY + 70), U(-92 * hp, HipY + 70));
            Limb(cv, U(0, NeckY - 10), U(0, NeckY + 20), U(0, ShoulderY + 20), skin, 44f * v.K);
            Poly(cv, shirt, U(-110 * sh, ShoulderY), U(110 * sh, ShoulderY), U(80 * wa, WaistY + 20), U(-80 * wa, WaistY + 20));
            Limb(cv, U(-80 * wa, WaistY + 14), U(0, WaistY + 18), U(80 * wa, WaistY + 14), trim, 10f * v.K);
            Limb(cv, U(-34, ShoulderY), U(0, ShoulderY + 24), U(34, ShoulderY), trim, 10f * v.K);

            // Arms: a sleeve from the shoulder, then the bare arm to the hand.
            foreach (var (side, hand) in new[] { (-1f, p.handL), (1f, p.handR) })
            {
                var sho = U(side * 100f * sh, ShoulderY + 12f);
                var h = L(hand);
                var elbow = Vector2.Lerp(sho, h, 0.5f) + new Vector2(side * fx * 16f * v.K, 0);
                Limb(cv, sho, elbow, h, skin, 30f * v.K);
                Limb(cv, sho, Vector2.Lerp(sho, elbow, 0.5f), Vector2.Lerp(sho, elbow, 0.8f), shirt, 38f * v.K);
                Ellipse(cv, h, 18f * v.K, 18f * v.K, skin);
            }

            // Head, tilted about the neck.
            var neck = new Vector2(p.rootX, NeckY + p.rootY);
            Vector2 Hd(float x, float y) => v.Map(Rot(Rot(new Vector2(p.rootX + x * head * fx, HeadY + p.rootY + (y - HeadY) * head), hip, p.lean * fx), neck, p.tilt * fx));
            bool longHair = s.Female || s.HairStyle % 3 == 2;
            if (longHair) Poly(cv, hair, Hd(-96, -300), Hd(96, -300), Hd(104, -150), Hd(-104, -150));
            Ellipse(cv, Hd(0, HeadY), 88f * head * v.K, 100f * head * v.K, skin);
            bool shut = s.Blink || Mathf.Repeat(t, 4.3f) < 0.13f;
            foreach (float ex in new[] { -34f, 34f })
                Ellipse(cv, Hd(ex, -258), 12f * head * v.K, (shut ? 2f : 16f) * head * v.K, shut ? Ink : eyes);
            Limb(cv, Hd(-18, -205), Hd(0, -198), Hd(18, -205), Ink, 4f * v.K);

            // Hair: a cap over the crown, spiked for every third style.
            cv.Begin();
            cv.Move(Hd(-92, -262));
            if (s.HairStyle % 3 == 1)
                for (int i = 0; i <= 6; i++)
                {
                    float a = Mathf.PI * (1f - i / 6f);
                    cv.Line(Hd(Mathf.Cos(a) * 96f, HeadY - Mathf.Sin(a) * 104f - (i % 2 == 1 ? 34f : 0f)));
                }
            else cv.Cubic(Hd(-104, -400), Hd(104, -400), Hd(92, -262));
            cv.Quad(Hd(40, -330), Hd(-92, -262));
            cv.Close();
            cv.Fill(hair);

            if (s.Ball && cyc <= 5.6f)
            {
                var b = L(new Vector2(150, Feet - 22));
                Ellipse(cv, b, 22f * v.K, 22f * v.K, Color.white);
                cv.Stroke(Ink, 2f);
            }
        }

        static Color Pick(Color[] c, int i) => c[Mathf.Clamp(i, 0, c.Length - 1)];

        static Vector2 Rot(Vector2 q, Vector2 c, float a)
        {
            float cs = Mathf.Cos(a), sn = Mathf.Sin(a);
            var d = q - c;
            return c + new Vector2(d.x * cs - d.y * sn, d.x * sn + d.y * cs);
        }

        static void Limb(IVectorCanvas cv, Vector2 a, Vector2 ctrl, Vector2 b, Color c, float width)
        {
            cv.Begin();
            cv.Move(a);
            cv.Quad(ctrl, b);
            cv.Stroke(c, width);
        }

        static void Poly(IVectorCanvas cv, Color c, params Vector2[] pts)
        {
            cv.Begin();
            cv.Move(pts[0]);
            for (int i = 1; i < pts.Length; i++) cv.Line(pts[i]);
            cv.Close();
            cv.Fill(c);
        }

        // Four cubic quarter arcs; a clear colour leaves the path unfilled for a stroke.
        static void Ellipse(IVectorCanvas cv, Vector2 c, float rx, float ry, Color fill)
        {
            const float k = 0.5523f;
            cv.Begin();
            cv.Move(c + new Vector2(rx, 0));
            cv.Cubic(c + new Vector2(rx, ry * k), c + new Vector2(rx * k, ry), c + new Vector2(0, ry));
            cv.Cubic(c + new Vector2(-rx * k, ry), c + new Vector2(-rx, ry * k), c + new Vector2(-rx, 0));
            cv.Cubic(c + new Vector2(-rx, -ry * k), c + new Vector2(-rx * k, -ry), c + new Vector2(0, -ry));
            cv.Cubic(c + new Vector2(rx * k, -ry), c + new Vector2(rx, -ry * k), c + new Vector2(rx, 0));
            if (fill.a > 0f) cv.Fill(fill);
        }
    }
}
