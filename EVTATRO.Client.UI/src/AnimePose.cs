using UnityEngine;

// A pose for a single-drawing character: the root offset, a lean and a tilt of the body,
// and target positions for each foot and hand. All poses share the same root, with the
// feet standing at Y = 452.
namespace EVTATRO.Client.UI
{
    public struct AnimePose
    {
        /// <summary>
        /// Positions are in drawing pixels with Y growing downward, so the feet stand at 452, the
        /// lowered hands sit near 96 to 105 and a cheer raises them to -500.
        /// </summary>
        public float rootX, rootY, lean, tilt;
        public Vector2 footL, footR, handL, handR; // where each limb will be moved to
        public bool flip;

        // stand: just the body breathing + settling.
        public static AnimePose Idle(float t)
        {
            // The hands ride the same bob, at 4 px against the root's 3, so the arms breathe with
            // the body.
            float bob = Mathf.Sin(t * 2.1f);
            return new AnimePose
            {
                rootY = bob * 3f,
                lean = Mathf.Sin(t * 0.8f) * 0.012f, tilt = Mathf.Sin(t * 0.9f) * 0.02f,
                footL = new Vector2(-64, 452), footR = new Vector2(64, 452),
                handL = new Vector2(-168, 96 + bob * 4f), handR = new Vector2(168, 96 + bob * 4f)
            };
        }

        // Run: each foot lifts in turn while the arms swing against it; the root bobs
        // twice per cycle (rootY = −|cos| amp) and the body leans and tilts with the stride.
        public static AnimePose Run(float ph, float amp = 1f)
        {
            // Each foot lifts only on its own half of the sine: s = 1 lifts footL to (-72, 302),
            // and footR stays planted.
            float s = Mathf.Sin(ph), c = Mathf.Cos(ph);
            // The tilt is not scaled by amp, so Walk tilts as far as Run.
            return new AnimePose
            {
                rootY = -Mathf.Abs(c) * 16f * amp,
                lean = s * 0.05f * amp, tilt = -s * 0.04f,
                footL = new Vector2(-62 - Mathf.Max(0f, s) * 10f, 452 - Mathf.Max(0f, s) * 150f * amp),
                footR = new Vector2(62 + Mathf.Max(0f, -s) * 10f, 452 - Mathf.Max(0f, -s) * 150f * amp),
                handL = new Vector2(-188, 105 + s * 120f * amp),
                handR = new Vector2(188, 105 - s * 120f * amp)
            };
        }

        // Walk: the same step read at a smaller amplitude.
        public static AnimePose Walk(float ph) => Run(ph, 0.45f);

        // Kick: a wind-up, then the strike swinging the right foot up and out toward the ball.
        // `wind`/`strike` are 0..1.
        public static AnimePose Kick(float wind, float strike)
        {
            // With wind = 1 and strike = 0, footR is drawn back to (74, 372). With strike = 1 it
            // always reaches (330, 330), whatever the wind.
            float w = Mathf.Clamp01(wind), k = Mathf.Clamp01(strike);
            return new AnimePose
            {
                rootY = -k * 10f,
                lean = Mathf.Lerp(-0.06f * w, 0.16f, k),
                tilt = -0.05f * k,
                footL = new Vector2(-70, 452),          // plant foot firm and steady
                footR = new Vector2(Mathf.Lerp(64 + 10 * w, 330, k), Mathf.Lerp(452 - 80 * w, 330, k)), // wind-up, then through to the ball
                handL = new Vector2(Mathf.Lerp(-190f, -300f, w), Mathf.Lerp(96f, 20f, w)),             // arm up-and-left to counter
                handR = new Vector2(Mathf.Lerp(190f, -60f, w), Mathf.Lerp(96f, 60f, w) - 20 * k)
            };
        }

        // Cheer: a little bounce with arms up to the sky.
        public static AnimePose Cheer(float ph)
        {
            // Because the bounce takes the absolute value, it repeats every 2π/1.5 of phase. The
            // sway runs twice as fast as the bounce.
            float up = Mathf.Abs(Mathf.Sin(ph * 1.5f)), sw = Mathf.Sin(ph * 3f);
            // At the top of a bounce the right foot lifts 85 px and the left only 70, so the
            // landing is uneven.
            return new AnimePose
            {
                rootY = -up * 75f, lean = sw * 0.04f, tilt = sw * 0.06f,
                footL = new Vector2(-84, 452 - up * 70f), footR = new Vector2(84, 452 - up * 85f),
                handL = new Vector2(-235 + sw * 12f, -500), handR = new Vector2(235 - sw * 12f, -500 - sw * 20f)
            };
        }
    }
}
