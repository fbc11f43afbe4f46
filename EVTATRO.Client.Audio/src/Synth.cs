/*
 * Generates every sound procedurally as an array of mono float samples at SR Hz, built from
 * oscillators, filters and seeded xorshift noise, so a given request yields the same samples every
 * time. The public builders (Make for effects, CrowdBase and CrowdRoar for crowd loops, MakeMusic
 * and MakeSting) assemble their results from two kinds of private helper: generators that return
 * fresh buffers, and helpers that change a buffer in place, such as filters, fades and Norm, which
 * rescales to a target peak. Mix adds one buffer into another at an offset and drops whatever
 * falls outside it. The music voices instead add into a shared buffer with indices wrapped modulo
 * its length, so notes that cross the end continue at the start and the loop has no seam. The
 * class keeps no state between calls: each builder creates its own generators and buffers.
 */
using System;

namespace EVTATRO.Client.Audio {
    /// <summary>
    /// Procedural audio generation (deterministic, seeded): sound effects, crowd loops,
    /// music loops and stings, returned as raw mono samples at SR Hz.
    /// </summary>
    public static class Synth {
        /// <summary>
        /// Sample rate behind every buffer length and every seconds-to-samples conversion, so the
        /// returned arrays must be played at this rate; for example, 0.5 s becomes 11025 samples.
        /// </summary>
        public const int SR = 22050;

        // ---------- buffer primitives ----------
        private const float TwoPi = (float)(System.Math.PI * 2.0);

        /// <summary>
        /// Converts seconds to a zeroed buffer, truncating and never going below one sample: 0.07 s
        /// gives 1543 samples, and 0 or negative seconds give a single sample.
        /// </summary>
        private static float[] Buf(float seconds) => new float[Math.Max(1, (int)(seconds * SR))];

        /// <summary>
        /// Equal-tempered MIDI note to frequency, with note 69 at 440 Hz and every 12 steps
        /// doubling it: 57 gives 220 Hz and 81 gives 880 Hz.
        /// </summary>
        private static float Hz(float midi) => 440f * (float)Math.Pow(2.0, (midi - 69f) / 12.0);

        private static float Exp(float x) => (float)Math.Exp(x);

        private static float Sin(float x) => (float)Math.Sin(x);

        /// <summary>
        /// White noise of Buf length with each sample uniform in [-1, 1). The same seed always
        /// yields the same sequence, so each sound built on a fixed seed comes out identical on
        /// every call.
        /// </summary>
        private static float[] Noise(float seconds, uint seed) {
            var r = new Rng(seed);
            float[] b = Buf(seconds);
            for (int i = 0; i < b.Length; i++) b[i] = r.Signed();
            return b;
        }

        /// <summary>One-pole lowpass (in place).</summary>
        private static void Lowpass(float[] b, float fc) {
            // Feedback coefficient of the one-pole filter. At fc = 700 Hz, a = exp(-2π·700/22050)
            // ≈ 0.819, so each output keeps about 82% of the previous one. Higher cutoffs give a
            // smaller a and follow the input more closely.
            float a = Exp(-TwoPi * fc / SR);
            float y = 0f;
            // The state starts at zero, so the first samples ramp up from silence instead of
            // jumping straight to the input value.
            for (int i = 0; i < b.Length; i++) { y = (1f - a) * b[i] + a * y; b[i] = y; }
        }

        /// <summary>Lowpass with a sweep (cutoff from f0 to f1 over time).</summary>
        private static void SweepLowpass(float[] b, float f0, float f1) {
            float y = 0f;
            for (int i = 0; i < b.Length; i++) {
                // The cutoff is recomputed for every sample by linear interpolation over the
                // index. It starts at f0 and ends just short of f1 on the last sample, and y
                // carries across each change so the sweep has no steps.
                float a = Exp(-TwoPi * (f0 + (f1 - f0) * i / b.Length) / SR);
                y = (1f - a) * b[i] + a * y;
                b[i] = y;
            }
        }

        /// <summary>One-pole highpass (in place).</summary>
        private static void Highpass(float[] b, float fc) {
            float a = Exp(-TwoPi * fc / SR);
            float lp = 0f;
            // Highpass by subtraction: lp tracks the one-pole lowpass of the input, and that is
            // removed from each sample, leaving the content above roughly fc. A constant input
            // therefore decays toward zero.
            for (int i = 0; i < b.Length; i++) { lp = (1f - a) * b[i] + a * lp; b[i] -= lp; }
        }

        /// <summary>Bandpass (biquad RBJ, constant 0 dB peak gain).</summary>
        private static void Bandpass(float[] b, float f, float q) {
            // Normalized angular frequency in radians per sample; 2200 Hz gives about 0.627.
            float w = TwoPi * f / SR;
            // Bandwidth term from Q: a larger q gives a smaller alpha and a narrower band. For
            // example, q = 0.7 at 2200 Hz gives alpha ≈ 0.419.
            float alpha = Sin(w) / (2f * q);
            // b1 is zero and b2 = -b0, so DC and the Nyquist frequency are fully rejected while
            // the gain at f is 1.
            float b0 = alpha, b1 = 0f, b2 = -alpha;
            float a0 = 1f + alpha, a1 = -2f * (float)Math.Cos(w), a2 = 1f - alpha;
            float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
            for (int i = 0; i < b.Length; i++) {
                float x0 = b[i];
                float y0 = (b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2) / a0;
                x2 = x1; x1 = x0; y2 = y1; y1 = y0;
                b[i] = y0;
            }
        }

        /// <summary>Bandpass with a sweep.</summary>
        private static void SweepBandpass(float[] b, float f0, float f1, float q) {
            float x1 = 0f, x2 = 0f, y1 = 0f, y2 = 0f;
            // Coefficients are refreshed once per 256-sample block (about 11.6 ms at SR) rather
            // than per sample, using the frequency at the block's first sample.
            for (int i = 0; i < b.Length; i += 256) {
                float f = f0 + (f1 - f0) * i / b.Length;
                float w = TwoPi * f / SR;
                float alpha = Sin(w) / (2f * q);
                float b0 = alpha, b1 = 0f, b2 = -alpha;
                float a0 = 1f + alpha, a1 = -2f * (float)Math.Cos(w), a2 = 1f - alpha;
                // j is the block end, clipped to the buffer length for the final partial block.
                // The filter history is declared outside the block loop, so it carries across
                // coefficient changes without resetting.
                for (int j = Math.Min(b.Length, i + 256), k = i; k < j; k++) {
                    float x0 = b[k];
                    float y0 = (b0 * x0 + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2) / a0;
                    x2 = x1; x1 = x0; y2 = y1; y1 = y0;
                    b[k] = y0;
                }
            }
        }

        private static void Gain(float[] b, float g) { for (int i = 0; i < b.Length; i++) b[i] *= g; }

        private static void Norm(float[] b, float peak) {
            // The 1e-6 floor keeps a silent buffer from dividing by zero, so it stays all zeros.
            // Otherwise the buffer is scaled so its largest absolute sample equals peak: a buffer
            // peaking at 0.2 and normalized to 0.8 is multiplied by 4.
            float m = 1e-6f;
            for (int i = 0; i < b.Length; i++) m = Math.Max(m, Math.Abs(b[i]));
            Gain(b, peak / m);
        }

        /// <summary>Linear attack + decay of the amplitude (in seconds).</summary>
        private static void Fade(float[] b, float inSec, float outSec) {
            // Ramp lengths in samples, truncated: 0.02 s in and 0.07 s out give 441 and 1543
            // samples.
            int a = (int)(inSec * SR), o = (int)(outSec * SR);
            for (int i = 0; i < b.Length; i++) {
                float g = 1f;
                // Attack gain rises linearly from 0 at the first sample to just under 1 at sample
                // a-1.
                if (i < a) g = (float)i / Math.Max(1, a);
                int fromEnd = b.Length - 1 - i;
                // fromEnd is 0 at the last sample, so whenever the fade-out spans at least one
                // sample the final sample is silenced. Taking the minimum keeps the lower gain
                // where attack and release overlap on a short buffer.
                if (fromEnd < o) g = Math.Min(g, (float)fromEnd / Math.Max(1, o));
                b[i] *= g;
            }
        }

        private static void Mix(float[] dst, float[] src, float atSec, float gain) {
            // Offset in samples, truncated. The loop stops at the end of dst and skips indices
            // below 0, so a source that overruns the destination is cut off rather than wrapped.
            // The result is added to what dst already holds.
            int start = (int)(atSec * SR);
            for (int i = 0; i < src.Length && start + i < dst.Length; i++) if (start + i >= 0) dst[start + i] += src[i] * gain;
        }

        /// <summary>
        /// tanh saturation: small values pass almost unchanged and every output lies strictly
        /// between -1 and 1. For example, 0.5 becomes 0.46 and 2 becomes 0.96.
        /// </summary>
        private static void SoftClip(float[] b) { for (int i = 0; i < b.Length; i++) b[i] = (float)Math.Tanh(b[i]); }

        // ---------- organic amplitude wobble (crowd texture) ----------
        private static float[] Wobble(int n, float rateHz, uint seed) {
            // Slow random amplitude curve made from white noise smoothed by a one-pole lowpass at
            // rateHz, so a lower rateHz gives slower swells.
            var r = new Rng(seed);
            float[] w = new float[n];
            for (int i = 0; i < n; i++) w[i] = r.Signed();
            Lowpass(w, rateHz);
            float m = 1e-6f;
            for (int i = 0; i < n; i++) m = Math.Max(m, Math.Abs(w[i]));
            // Scales by the largest deviation into [-1, 1], then maps that into [0, 1] around 0.5.
            // Callers blend it as, for example, 0.6 + 0.4·w, so their gain moves between 0.6 and
            // 1.
            for (int i = 0; i < n; i++) w[i] = 0.5f + 0.5f * w[i] / m;
            return w;
        }

        // ---------- tonal building blocks ----------
        /// <summary>Exponentially decaying tone with pitch sweep. wave: 0 sine, 1 saw, 2 square, other triangle.</summary>
        private static float[] Tone(float sec, float f0, float f1, float decay, float amp, int wave = 0) {
            float[] b = Buf(sec);
            float phase = 0f;
            for (int i = 0; i < b.Length; i++) {
                float t = (float)i / SR;
                // Frequency glides linearly from f0 at the first sample toward f1; UiBack, for
                // example, falls from 760 to 430 Hz over 0.12 s.
                float f = f0 + (f1 - f0) * i / b.Length;
                // phase counts cycles and is integrated from the instantaneous frequency, so the
                // glide stays continuous. ph keeps only the fractional part, in [0, 1).
                phase += f / SR;
                float ph = phase - (float)Math.Floor(phase);
                float v;
                switch (wave) {
                    case 0: v = Sin(TwoPi * ph); break;                    // sine
                    case 1: v = 2f * ph - 1f; break;                       // saw
                    case 2: v = ph < 0.5f ? 1f : -1f; break;               // square
                    // Triangle built from ph: -1 at ph 0, +1 at ph 0.5, and back toward -1 as ph
                    // nears 1.
                    default: v = 1f - 4f * Math.Abs(ph - 0.5f); break;     // triangle
                }
                // decay is a rate per second. For UiClick, decay 70 over 0.07 s leaves exp(-4.9) ≈
                // 0.7% of amp at the end.
                b[i] = v * Exp(-t * decay) * amp;
            }
            return b;
        }

        /// <summary>Bell-like tone (parallel exponential partials).</summary>
        private static float[] Bell(float freq, float sec, float amp) {
            float[] b = Buf(sec);
            // Four partials at ratios 1, 2, 2.76 and 5.40 of freq, each with its own decay rate
            // per second and level. Higher partials fade faster, so the tone starts bright and
            // settles toward the fundamental. The levels sum to 1.87, so the peak can rise above
            // amp.
            float[] ratio = { 1.0f, 2.0f, 2.76f, 5.40f };
            float[] invDecay = { 5.0f, 7.0f, 9.0f, 14.0f };
            float[] partialAmp = { 1.0f, 0.45f, 0.30f, 0.12f };
            for (int p = 0; p < ratio.Length; p++)
                for (int i = 0; i < b.Length; i++) {
                    float t = (float)i / SR;
                    // Each partial's phase comes directly from t rather than an accumulator,
                    // because its frequency is constant.
                    b[i] += Sin(TwoPi * freq * ratio[p] * t) * Exp(-t * invDecay[p]) * partialAmp[p] * amp;
                }
            // A 2 ms fade-in and a 20 ms fade-out make the buffer start and end at zero.
            Fade(b, 0.002f, 0.02f);
            return b;
        }

        /// <summary>Vowel as two formants driven by a saw with vibrato (grunt/shout).</summary>
        private static float[] Vowel(float sec, float f0a, float f0b, float form1, float form2, float amp, uint seed) {
            float[] b = Buf(sec);
            var jit = new Rng(seed);
            float phase = 0f;
            for (int i = 0; i < b.Length; i++) {
                float t = (float)i / b.Length;
                // Pitch glides linearly from f0a to f0b across the buffer, with up to ±3 Hz of
                // fresh seeded jitter per sample, giving a rough voiced source.
                float f = f0a + (f0b - f0a) * t + 3f * jit.Signed();
                phase += f / SR;
                float ph = phase - (float)Math.Floor(phase);
                // Plain sawtooth in [-1, 1), rich in harmonics for the formant filters to shape.
                b[i] = 2f * ph - 1f;
            }
            // A copy is taken first because Bandpass works in place. b becomes the first formant
            // (q 5) and a the second (q 6).
            float[] a = (float[])b.Clone();
            Bandpass(b, form1, 5f);
            Bandpass(a, form2, 6f);
            // The second formant is added at 0.7 of the first's level, and Norm then sets the
            // final peak to amp.
            for (int i = 0; i < b.Length; i++) b[i] = (b[i] + 0.7f * a[i]) * amp;
            Norm(b, amp);
            for (int i = 0; i < b.Length; i++) {
                float t = (float)i / b.Length;
                // sin(π·t^0.7) is 0 at both ends and peaks where t^0.7 = 0.5, about 37% of the way
                // through, so the vowel swells quickly and dies away more slowly.
                b[i] *= (float)Math.Sin(Math.PI * Math.Pow(t, 0.7)); // swell
            }
            return b;
        }

        /// <summary>Whistle with a fast trill (sine FM) and a soft 2nd harmonic.</summary>
        private static float[] Whistle(float sec, float f, float trillHz, float depth) {
            float[] b = Buf(sec);
            // Fixed seed 77, so every whistle gets the same breath-noise sequence whatever its
            // length or pitch.
            var jit = new Rng(77);
            float phase = 0f;
            for (int i = 0; i < b.Length; i++) {
                float t = (float)i / SR;
                // Instantaneous frequency: 1.2% vibrato at 5.5 Hz plus a trill that swings by
                // depth Hz at trillHz. WhistleShort gives 2850 Hz with about ±34 Hz of vibrato and
                // ±140 Hz of trill at 36 Hz.
                float fi = f * (1f + 0.012f * Sin(TwoPi * 5.5f * t)) + depth * Sin(TwoPi * trillHz * t);
                phase += fi / SR;
                // Doubling the accumulated phase makes the harmonic follow the same vibrato and
                // trill as the fundamental.
                float sine2 = Sin(TwoPi * phase * 2f); // soft 2nd harmonic
                // Amplitude dips by up to 32% in step with the trill: 1 at the trill's low point,
                // 0.68 at its high point.
                float trill = 1f - 0.32f * (0.5f + 0.5f * Sin(TwoPi * trillHz * t));
                b[i] = (Sin(TwoPi * phase) * 0.55f + sine2 * 0.14f + jit.Signed() * 0.05f) * trill;
            }
            // The fade comes before Norm, so the 0.8 peak is measured on the shaped sound.
            Fade(b, 0.02f, 0.07f);
            Norm(b, 0.8f);
            return b;
        }

        /// <summary>Kick drum: fast pitch sweep 175 to 55 Hz plus a beater transient.</summary>
        private static float[] Kick(float strength) {
            // Length grows with strength as 0.09 + 0.14·s seconds: KickSoft (0.15) lasts 0.111 s
            // (2447 samples) and KickHard (1.0) lasts 0.23 s (5071 samples).
            float[] b = Buf(0.09f + 0.14f * strength);
            // Fixed seed, so the beater noise is the same at every strength.
            var n = new Rng(31);
            float phase = 0f;
            for (int i = 0; i < b.Length; i++) {
                float t = (float)i / SR;
                // Pitch starts at 175 Hz and falls exponentially toward 55 Hz; after 20 ms the
                // excess is 120·e^-0.9 ≈ 49 Hz.
                float f = 55f + 120f * Exp(-t * 45f);
                phase += f / SR;
                // The body decays at 32 − 14·s per second, so harder kicks ring longer (18/s at s
                // = 1 versus 29.9/s at s = 0.15). The level scales from 0.6 to 1.
                b[i] = Sin(TwoPi * phase) * Exp(-t * (32f - 14f * strength)) * (0.6f + 0.4f * strength);
                // Beater click: noise only in the first 6 ms (about 132 samples), fading linearly
                // to zero by then.
                if (t < 0.006f) b[i] += n.Signed() * 0.35f * (0.4f + strength) * (1f - t / 0.006f);
            }
            // Harder kicks get a brighter lowpass (2100 Hz at 0.15, 5500 Hz at 1) and a higher
            // peak of 0.55 + 0.35·s.
            Lowpass(b, 1500f + 4000f * strength);
            Norm(b, 0.55f + 0.35f * strength);
            return b;
        }

        // ---------- crowd ----------
        /// <summary>Crowd voice: 3 bandpass layers with organic amplitude, plus optional moaning sweep.</summary>
        private static float[] CrowdVoice(float sec, float center, float swellPeak, float attack, float release,
            float wobbleHz, uint seed, float sweepEnd = 0f) {
            // For any sec of at least one sample, n equals the length Noise produces, so layers,
            // wobble and mix all index alike.
            int n = (int)(sec * SR);
            float[][] layers = new float[3][];
            // Three noise layers are bandpassed at center × 1, 2.5 and 4.2, with falling gains.
            // For CheerSmall (center 650) the bands are 650, 1625 and 2730 Hz.
            float[] muls = { 1f, 2.5f, 4.2f };
            float[] gains = { 1f, 0.6f, 0.35f };
            for (int k = 0; k < 3; k++) {
                // Each layer's seed is offset by 17·k, so the three layers get different noise.
                layers[k] = Noise(sec, seed + (uint)(k * 17));
                // With sweepEnd set, every band glides proportionally from center toward sweepEnd;
                // Gasp's base band, for example, rises from 900 to 2300 Hz.
                if (sweepEnd > 0f) SweepBandpass(layers[k], center * muls[k], sweepEnd * muls[k], 1.6f);
                else Bandpass(layers[k], center * muls[k], 1.6f);
            }
            float[] amp = Wobble(n, wobbleHz, seed + 5);
            float[] mix = new float[n];
            for (int i = 0; i < n; i++) {
                float t = (float)i / SR;
                float env;
                // Linear attack and release. Release begins at sec − release, so CheerBig (4.6 s,
                // release 1.7) holds full level until 2.9 s.
                if (t < attack) env = t / attack;
                else if (t > sec - release) env = Math.Max(0f, (sec - t) / release);
                else env = 1f;
                // Half-sine swell over the whole duration: 0.7 at the ends and up to 0.7 +
                // 0.3·swellPeak in the middle, which is 0.97 for CheerBig.
                float swell = 0.7f + 0.3f * swellPeak * Sin(Math.Min(1f, t / Math.Max(0.1f, sec)) * 3.1416f);
                float basal = layers[0][i] * gains[0] + layers[1][i] * gains[1] + layers[2][i] * gains[2];
                // The wobble moves the level between 60% and 100%.
                mix[i] = basal * env * swell * (0.6f + 0.4f * amp[i]);
            }
            Norm(mix, 0.9f);
            return mix;
        }

        /// <summary>Applause (crackle + density).</summary>
        private static float[] Applause(float sec, float density, uint seed) {
            var r = new Rng(seed);
            float[] b = Buf(sec);
            // The number of clap bursts is duration × density; Applause at 3.2 s and density 80
            // gives 256 bursts.
            int claps = (int)(sec * density);
            for (int c = 0; c < claps; c++) {
                // Start positions stay 600 samples short of the end, so each 360-sample burst
                // fits. This needs a buffer longer than 600 samples (about 27 ms) to keep
                // positions non-negative.
                int pos = (int)(r.Next() * (b.Length - 600));
                // Each burst gets a random pitch between 1200 and 3800 Hz and a level between 0.25
                // and 0.85.
                float f = 1200f + r.Next() * 2600f;
                float g = 0.25f + r.Next() * 0.6f;
                for (int i = 0; i < 360; i++) {
                    float t = (float)i / SR;
                    // Each burst is noise plus a short tone dying at exp(-420 t); after its 360
                    // samples (16 ms) about 0.1% remains.
                    b[pos + i] += (r.Signed() * 0.8f + Sin(TwoPi * f * t) * 0.3f) * Exp(-t * 420f) * g;
                }
            }
            // Overlapping bursts simply add, and a broad 2200 Hz band then shapes the whole
            // texture.
            Bandpass(b, 2200f, 0.7f);
            for (int i = 0; i < b.Length; i++) {
                float t = (float)i / b.Length;
                // sin(π·t^0.6) is silent at both ends, rising fast and peaking about 31% of the
                // way in.
                b[i] *= (float)Math.Sin(Math.PI * Math.Pow(t, 0.6));
            }
            Norm(b, 0.8f);
            return b;
        }

        /// <summary>Loop crossfade: the tail is blended into the beginning of the signal, so looping has no click.</summary>
        private static float[] Loop(float[] raw, float fadeSec) {
            int f = (int)(fadeSec * SR);
            // The output drops the last fadeSec of raw and crossfades those samples into the
            // start. On wrapping, playback goes from raw[keep−1] to outB[0] = raw[keep], which is
            // the next original sample, so the seam is continuous. By sample f the blend has
            // handed over fully to raw's own beginning.
            int keep = raw.Length - f;
            float[] outB = new float[keep];
            Array.Copy(raw, outB, keep);
            for (int i = 0; i < f; i++) {
                float t = (float)i / f;
                // Sine and cosine weights satisfy up² + down² = 1, an equal-power crossfade that
                // keeps loudness steady while blending noise.
                float up = (float)Math.Sin(t * Math.PI * 0.5);
                float down = (float)Math.Cos(t * Math.PI * 0.5);
                outB[i] = outB[i] * up + raw[keep + i] * down;
            }
            return outB;
        }

        // ---------- Sfx dispatcher ----------
        public static float[] Make(Sfx id) {
            // Each case builds a new buffer from the primitives above. Every seed is fixed, so
            // each Sfx always produces the same samples.
            switch (id) {
                case Sfx.UiClick: {
                    float[] b = Tone(0.07f, 1900f, 1500f, 70f, 0.55f);
                    // A 10 ms highpassed noise tick is layered onto the tone's start as the
                    // attack.
                    float[] click = Noise(0.01f, 5); Highpass(click, 3000f); Gain(click, 0.25f); Mix(b, click, 0f, 1f);
                    return b;
                }
                case Sfx.UiHover: return Tone(0.045f, 1100f, 1250f, 80f, 0.22f);
                case Sfx.UiSlide: return Tone(0.03f, 1500f, 1650f, 110f, 0.16f);
                case Sfx.UiSelect: {
                    float[] b = Buf(0.16f);
                    Mix(b, Tone(0.07f, 740f, 760f, 38f, 0.4f), 0f, 1f);
                    // The second, higher tone starts 45 ms in and overlaps the first's tail.
                    Mix(b, Tone(0.09f, 1110f, 1120f, 34f, 0.32f), 0.045f, 1f);
                    return b;
                }
                case Sfx.DragPick: {
                    float[] b = Tone(0.12f, 420f, 900f, 22f, 0.5f);
                    float[] swish = Noise(0.08f, 91); Highpass(swish, 2500f);
                    // Decay at 45/s brings the swish down to about 10% after 50 ms.
                    for (int i = 0; i < swish.Length; i++) swish[i] *= Exp((float)i / SR * -45f) * 0.22f;
                    Mix(b, swish, 0f, 1f);
                    Fade(b, 0.003f, 0.05f);
                    return b;
                }
                case Sfx.DragDrop: {
                    // A low falling thud (190 to 90 Hz), a short high click and 30 ms of lowpassed
                    // noise all start together.
                    float[] b = Tone(0.14f, 190f, 90f, 26f, 0.7f);
                    Mix(b, Tone(0.05f, 1700f, 1300f, 80f, 0.32f), 0f, 1f);
                    float[] thk = Noise(0.03f, 92); Lowpass(thk, 2500f); Gain(thk, 0.3f); Mix(b, thk, 0f, 1f);
                    Fade(b, 0.002f, 0.05f);
                    return b;
                }
                case Sfx.UiTab: {
                    float[] b = Tone(0.09f, 620f, 760f, 40f, 0.45f);
                    Mix(b, Tone(0.08f, 930f, 1000f, 45f, 0.25f), 0.03f, 1f);
                    return b;
                }
                case Sfx.UiBack: return Tone(0.12f, 760f, 430f, 30f, 0.45f);
                case Sfx.UiToggle: return Tone(0.06f, 1400f, 1400f, 70f, 0.4f);
                case Sfx.UiType: return Tone(0.025f, 2300f, 2000f, 160f, 0.18f);
                case Sfx.UiOpen: {
                    float[] b = Tone(0.2f, 380f, 980f, 14f, 0.4f);
                    // An upward noise sweep from 500 to 2400 Hz runs alongside the rising tone.
                    // UiClose uses the mirror image: a falling tone with a falling sweep.
                    float[] air = Noise(0.2f, 9); SweepBandpass(air, 500f, 2400f, 1.2f);
                    Fade(air, 0.02f, 0.12f); Gain(air, 0.35f); Mix(b, air, 0f, 1f);
                    Fade(b, 0.004f, 0.08f);
                    return b;
                }
                case Sfx.UiClose: {
                    float[] b = Tone(0.16f, 900f, 380f, 18f, 0.35f);
                    float[] air = Noise(0.16f, 10); SweepBandpass(air, 2000f, 500f, 1.2f);
                    Fade(air, 0.01f, 0.10f); Gain(air, 0.25f); Mix(b, air, 0f, 1f);
                    Fade(b, 0.004f, 0.06f);
                    return b;
                }
                case Sfx.UiNotify: {
                    float[] b = Buf(0.55f);
                    Mix(b, Bell(988f, 0.40f, 0.40f), 0f, 1f);
                    Mix(b, Bell(1319f, 0.45f, 0.40f), 0.11f, 1f);
                    return b;
                }
                case Sfx.UiSuccess: {
                    float[] b = Buf(0.80f);
                    float[] arp = { 523.25f, 659.25f, 783.99f };
                    // Three bells staggered 90 ms apart; the last starts at 0.18 s and ends at
                    // 0.68 s, inside the 0.80 s buffer.
                    for (int i = 0; i < arp.Length; i++) Mix(b, Bell(arp[i], 0.50f, 0.38f), i * 0.09f, 1f);
                    return b;
                }
                case Sfx.UiError: {
                    float[] b = Buf(0.30f);
                    float[] low = Tone(0.10f, 200f, 170f, 12f, 0.42f, wave: 2); Lowpass(low, 900f);
                    // The same lowpassed 0.10 s square buzz is mixed twice, at 0 and at 0.13 s,
                    // leaving a 30 ms gap.
                    Mix(b, low, 0f, 1f); Mix(b, low, 0.13f, 1f);
                    return b;
                }
                case Sfx.UiCoin: {
                    float[] b = Buf(0.50f);
                    Mix(b, Bell(1318f, 0.30f, 0.40f), 0f, 1f);      // E6
                    Mix(b, Bell(1760f, 0.40f, 0.40f), 0.07f, 1f);   // A6
                    return b;
                }
                case Sfx.UiLevelUp: {
                    float[] b = Buf(1.20f);
                    float[] scale = { 523.25f, 659.25f, 783.99f, 1046.50f, 1318.50f };
                    // Five bells 100 ms apart; the last starts at 0.40 s and ends at 1.00 s of the
                    // 1.20 s buffer.
                    for (int i = 0; i < scale.Length; i++) Mix(b, Bell(scale[i], 0.60f, 0.34f), i * 0.10f, 1f);
                    return b;
                }
                case Sfx.UiWhoosh: {
                    float[] b = Noise(0.28f, 21);
                    SweepBandpass(b, 400f, 2200f, 1.0f);
                    // Half-sine envelope over the whole buffer: zero at both ends and loudest in
                    // the middle.
                    for (int i = 0; i < b.Length; i++) b[i] *= (float)Math.Sin(Math.PI * i / b.Length);
                    Norm(b, 0.3f);
                    return b;
                }
                case Sfx.WhistleShort: return Whistle(0.32f, 2850f, 36f, 140f);
                case Sfx.WhistleLong: return Whistle(0.95f, 2800f, 34f, 150f);
                case Sfx.WhistleDouble: {
                    float[] b = Buf(0.80f);
                    Mix(b, Whistle(0.28f, 2850f, 36f, 140f), 0f, 1f);
                    // Two identical short whistles 0.40 s apart, leaving a 0.12 s gap.
                    Mix(b, Whistle(0.28f, 2850f, 36f, 140f), 0.40f, 1f);
                    return b;
                }
                case Sfx.WhistleFinal: {
                    float[] b = Buf(2.30f);
                    Mix(b, Whistle(0.50f, 2780f, 33f, 150f), 0f, 1f);
                    Mix(b, Whistle(0.50f, 2780f, 33f, 150f), 0.65f, 1f);
                    // Three blasts at 0, 0.65 and 1.30 s. The last, longer one ends at 2.15 s,
                    // inside the 2.30 s buffer.
                    Mix(b, Whistle(0.85f, 2780f, 33f, 150f), 1.30f, 1f);
                    return b;
                }
                case Sfx.KickSoft: return Kick(0.15f);
                case Sfx.KickMed: return Kick(0.5f);
                case Sfx.KickHard: return Kick(1.0f);
                case Sfx.Bounce: {
                    float[] b = Buf(0.28f);
                    Mix(b, Tone(0.09f, 130f, 75f, 40f, 0.55f), 0f, 1f);
                    // Two decaying low thumps 130 ms apart, the second quieter and a little faster
                    // to decay.
                    Mix(b, Tone(0.07f, 130f, 80f, 55f, 0.30f), 0.13f, 1f);
                    return b;
                }
                case Sfx.PostHit: {
                    float[] b = Buf(0.90f);
                    // Four fixed partials at non-integer spacing, each with its own decay rate per
                    // second and level. The lowest, decaying at 5 per second, is down to about 1%
                    // by the end of the 0.9 s buffer.
                    float[] partials = { 620f, 1010f, 1650f, 2480f };
                    float[] invT = { 5f, 7f, 10f, 16f };
                    float[] pa = { 0.5f, 0.35f, 0.22f, 0.12f };
                    for (int p = 0; p < partials.Length; p++)
                        for (int i = 0; i < b.Length; i++) {
                            float t = (float)i / SR;
                            b[i] += Sin(TwoPi * partials[p] * t) * Exp(-t * invT[p]) * pa[p];
                        }
                    // The 10 ms noise click is mixed in before Norm, so the 0.7 peak includes it.
                    var click = Noise(0.01f, 14); Gain(click, 0.5f); Mix(b, click, 0f, 1f);
                    Norm(b, 0.7f);
                    return b;
                }
                case Sfx.Net: {
                    float[] b = Noise(0.75f, 33);
                    // The cutoff falls from 2200 to 350 Hz over the 0.75 s, so the rustle darkens
                    // as it fades.
                    SweepLowpass(b, 2200f, 350f);
                    for (int i = 0; i < b.Length; i++) {
                        float t = (float)i / SR;
                        // Decay exp(-4 t) combined with a 14 Hz flutter between 0.7 and 1.0 of the
                        // level.
                        b[i] *= Exp(-t * 4f) * (0.7f + 0.3f * Sin(TwoPi * 14f * t));
                    }
                    Fade(b, 0.01f, 0.10f);
                    Norm(b, 0.5f);
                    return b;
                }
                case Sfx.Save: {
                    float[] b = Noise(0.10f, 41); Bandpass(b, 1300f, 1.1f);
                    // Bandpassed noise slap decaying at 55/s, with a low thump from 150 to 80 Hz
                    // mixed underneath.
                    for (int i = 0; i < b.Length; i++) b[i] *= Exp((float)i / SR * -55f);
                    Mix(b, Tone(0.12f, 150f, 80f, 30f, 0.6f), 0f, 1f);
                    Norm(b, 0.7f);
                    return b;
                }
                case Sfx.Tackle: {
                    float[] b = Noise(0.16f, 51); Lowpass(b, 700f);
                    // Dark noise (700 Hz lowpass) decaying at 28/s, plus a body tone from 95 to 60
                    // Hz.
                    for (int i = 0; i < b.Length; i++) b[i] *= Exp((float)i / SR * -28f);
                    Mix(b, Tone(0.14f, 95f, 60f, 24f, 0.7f), 0f, 1f);
                    Norm(b, 0.6f);
                    return b;
                }
                // Grunt and Shout differ in pitch glide (125→90 Hz versus 170→150 Hz), formant
                // pair and length, and each has its own jitter seed.
                case Sfx.Grunt: return Vowel(0.24f, 125f, 90f, 680f, 1080f, 0.5f, 61);
                case Sfx.Shout: return Vowel(0.36f, 170f, 150f, 820f, 1300f, 0.5f, 62);
                case Sfx.Card: {
                    float[] b = Noise(0.07f, 71); Highpass(b, 2500f);
                    // Bright noise flick decaying at 60/s, plus a fast falling chirp from 1600 to
                    // 900 Hz.
                    for (int i = 0; i < b.Length; i++) b[i] *= Exp((float)i / SR * -60f);
                    Mix(b, Tone(0.05f, 1600f, 900f, 60f, 0.3f), 0f, 1f);
                    Norm(b, 0.55f);
                    return b;
                }
                case Sfx.Flag: {
                    float[] b = Noise(0.30f, 81);
                    // Same shape as UiWhoosh, but with a wider sweep (500 to 2600 Hz), a different
                    // seed and a slightly higher peak.
                    SweepBandpass(b, 500f, 2600f, 1.1f);
                    for (int i = 0; i < b.Length; i++) b[i] *= (float)Math.Sin(Math.PI * i / b.Length);
                    Norm(b, 0.35f);
                    return b;
                }
                case Sfx.SubBeep: {
                    float[] b = Buf(0.42f);
                    // Square wave (wave 2) at a steady 1000 Hz with a slow decay of 6/s, lowpassed
                    // at 3500 Hz. The same beep is mixed at 0 and at 0.18 s.
                    float[] beep = Tone(0.12f, 1000f, 1000f, 6f, 0.4f, 2); Lowpass(beep, 3500f);
                    Mix(b, beep, 0f, 1f);
                    Mix(b, beep, 0.18f, 1f);
                    return b;
                }
                case Sfx.CheerSmall: return CrowdVoice(1.8f, 650f, 0.5f, 0.20f, 0.8f, 5f, 101);
                case Sfx.CheerBig: {
                    float[] b = CrowdVoice(4.6f, 760f, 0.9f, 0.25f, 1.7f, 7f, 111);
                    float[] ap = Applause(4.2f, 70f, 112);
                    // Applause enters at 0.6 s at 45% gain. It would run to 4.8 s, so Mix drops
                    // the part past the 4.6 s buffer, and Norm then sets the peak of the sum to
                    // 0.9.
                    Mix(b, ap, 0.6f, 0.45f);
                    Norm(b, 0.9f);
                    return b;
                }
                case Sfx.Boo: {
                    // A low crowd band at 300 Hz sagging toward 240 Hz, then darkened further by a
                    // 1100 Hz lowpass.
                    float[] b = CrowdVoice(2.8f, 300f, 0.5f, 0.5f, 1.2f, 4f, 121, sweepEnd: 240f);
                    Lowpass(b, 1100f);
                    // The level pulses at 5 Hz between 50% and 100%.
                    for (int i = 0; i < b.Length; i++) b[i] *= 0.75f + 0.25f * Sin(TwoPi * 5f * i / SR); // organic moan
                    Norm(b, 0.85f);
                    return b;
                }
                // Gasp and Groan reuse CrowdVoice with opposite sweeps: Gasp climbs from 900 to
                // 2300 Hz after a 50 ms attack, while Groan falls from 620 to 380 Hz.
                case Sfx.Gasp: return CrowdVoice(1.0f, 900f, 0.4f, 0.05f, 0.55f, 9f, 131, sweepEnd: 2300f);
                case Sfx.Groan: return CrowdVoice(1.6f, 620f, 0.4f, 0.12f, 0.9f, 4f, 141, sweepEnd: 380f);
                case Sfx.Applause: return Applause(3.2f, 80f, 151);
                case Sfx.ClapPattern: {
                    float[] b = Buf(2.6f);
                    // Clap times in seconds. Each hit is a dense 0.18 s applause burst (density
                    // 400 gives 72 clicks) with its own seed from 160 to 164.
                    float[] hits = { 0f, 0.30f, 0.9f, 1.2f, 1.5f };
                    for (int h = 0; h < hits.Length; h++) {
                        float[] clap = Applause(0.18f, 400f, (uint)(160 + h));
                        // Extra decay at 14/s on top of Applause's own envelope.
                        for (int i = 0; i < clap.Length; i++) clap[i] *= Exp((float)i / SR * -14f);
                        Mix(b, clap, hits[h], 1f);
                    }
                    Norm(b, 0.55f);
                    return b;
                }
                // Any other Sfx value returns 0.05 s of silence (1102 samples) instead of
                // throwing.
                default: return Buf(0.05f);
            }
        }

        // ---------- stadium loops (crowd bed) ----------
        public static float[] CrowdBase() {
            // One 9 s noise source is filtered three ways, so the layers share the same random
            // events: a 700 Hz lowpass body, a wide 420 Hz band and a thinner 1500 Hz band.
            float[] r = Noise(9f, 201), mix;
            float[] a = (float[])r.Clone(); Lowpass(a, 700f);
            float[] b = (float[])r.Clone(); Bandpass(b, 420f, 0.8f);
            float[] c = (float[])r.Clone(); Bandpass(c, 1500f, 0.7f);
            // The 1.4 Hz wobble keeps the level between 55% and 100%.
            float[] wob = Wobble(r.Length, 1.4f, 202);
            mix = new float[r.Length];
            for (int i = 0; i < mix.Length; i++)
                mix[i] = (a[i] * 0.8f + b[i] * 1.2f + c[i] * 0.35f) * (0.55f + 0.45f * wob[i]);
            Norm(mix, 0.5f);
            // Loop trims 1 s and crossfades it into the start, so 198450 raw samples become a
            // seamless 176400-sample (8 s) loop.
            return Loop(mix, 1f);
        }

        public static float[] CrowdRoar() {
            // Brighter and faster-moving than CrowdBase: bands at 520, 1500 and 2800 Hz with a 3.2
            // Hz wobble.
            float[] r = Noise(7f, 211);
            float[] lo = (float[])r.Clone(); Bandpass(lo, 520f, 0.9f);
            float[] mid = (float[])r.Clone(); Bandpass(mid, 1500f, 0.8f);
            float[] hi = (float[])r.Clone(); Bandpass(hi, 2800f, 0.8f);
            float[] wob = Wobble(r.Length, 3.2f, 212);
            float[] mix = new float[r.Length];
            for (int i = 0; i < mix.Length; i++)
                mix[i] = (lo[i] + mid[i] * 0.8f + hi[i] * 0.4f) * (0.6f + 0.4f * wob[i]);
            Norm(mix, 0.7f);
            // 7 s of noise (154350 samples) minus a 0.9 s crossfade (19845) leaves a loop of
            // 134505 samples, about 6.1 s.
            return Loop(mix, 0.9f);
        }

        // ---------- music synthesis ----------
        /// <summary>Osc is accumulative (+=): it lets patterns be superimposed.</summary>
        private static void Osc(float[] buf, float startSec, float durSec, float freq, float amp,
                                int wave, float atk, float rel, float detune = 0f) {
            // All times are truncated to samples. A note sounds for dur samples plus r samples of
            // release, so it lasts longer than durSec.
            int start = (int)(startSec * SR), dur = (int)(durSec * SR), r = (int)(rel * SR), a = (int)(atk * SR);
            int total = dur + r;
            float ph = 0f, ph2 = 0f;
            // step2 offsets the optional second voice by a fraction of freq: detune 0.012 at 220
            // Hz puts it at 222.64 Hz, beating 2.64 times per second against the first.
            float step = freq / SR, step2 = freq * (1f + detune) / SR;
            int len = buf.Length;
            for (int k = 0; k < total; k++) {
                float env = k < a ? (float)k / Math.Max(1, a) : 1f;
                // Envelope: a linear rise over the attack samples, then, once dur has passed, a
                // linear fall to zero over r more samples.
                if (k >= dur) env *= Math.Max(0f, 1f - (float)(k - dur) / Math.Max(1, r));
                ph += step; ph -= (float)Math.Floor(ph);
                float v;
                switch (wave) {
                    case 0: v = Sin(TwoPi * ph); break;
                    case 1: v = 2f * ph - 1f; break;
                    case 2: v = ph < 0.5f ? 1f : -1f; break;
                    default: v = 1f - 4f * Math.Abs(ph - 0.5f); break;
                }
                if (detune != 0f) {
                    ph2 += step2; ph2 -= (float)Math.Floor(ph2);
                    // The second voice is a saw when wave is 1 and a sine otherwise. The two
                    // voices are averaged, so detuning does not raise the level.
                    float v2 = wave == 1 ? (2f * ph2 - 1f) : Sin(TwoPi * ph2);
                    v = 0.5f * (v + v2);
                }
                // The index wraps modulo the buffer length, so a note that runs past the end
                // continues at the start of the loop instead of being cut. Values add to what is
                // already there, which lets patterns stack.
                buf[(start + k) % len] += v * env * amp;
            }
        }

        /// <summary>Plucked string (tone plus harmonics, fast decay).</summary>
        private static void Pluck(float[] buf, float startSec, float freq, float amp, float decay) {
            int start = (int)(startSec * SR);
            // Every pluck lasts a fixed 0.5 s (11025 samples), whatever its decay.
            int dur = (int)(0.5f * SR);
            float ph = 0f;
            float step = freq / SR;
            int len = buf.Length;
            for (int k = 0; k < dur; k++) {
                float t = (float)k / SR;
                ph += step; ph -= (float)Math.Floor(ph);
                // Fundamental plus 2nd and 3rd harmonics at 0.35 and 0.12, sharing one phase and
                // decaying together at decay per second; a decay of 12/s leaves e^-6 ≈ 0.25% at
                // 0.5 s.
                float v = (Sin(TwoPi * ph) + 0.35f * Sin(TwoPi * ph * 2f) + 0.12f * Sin(TwoPi * ph * 3f))
                          * Exp(-t * decay);
                // Min(1, t·400) is a 2.5 ms linear attack that keeps the onset from clicking;
                // indices wrap as in Osc.
                buf[(start + k) % len] += v * amp * Math.Min(1f, t * 400f);
            }
        }

        /// <summary>Kick (deep sine with fast pitch sweep).</summary>
        private static void KickDrum(float[] buf, float startSec, float amp) {
            int start = (int)(startSec * SR);
            // 0.22 s, or 4851 samples, the same length MakeMusic uses for its sidechain duck.
            int dur = (int)(0.22f * SR);
            float ph = 0f;
            int len = buf.Length;
            for (int k = 0; k < dur; k++) {
                float t = (float)k / SR;
                // Pitch drops from 158 Hz toward 48 Hz while the amplitude decays at 15 per
                // second.
                float f = 48f + 110f * Exp(-t * 38f);
                ph += f / SR;
                buf[(start + k) % len] += Sin(TwoPi * ph) * Exp(-t * 15f) * amp;
            }
        }

        /// <summary>Hi-hat (high-passed noise, short decay).</summary>
        private static void Hat(float[] buf, float startSec, float amp, Rng r) {
            int start = (int)(startSec * SR);
            int dur = (int)(0.04f * SR);
            int len = buf.Length;
            float lp = 0f;
            for (int k = 0; k < dur; k++) {
                float t = (float)k / SR;
                float n = r.Signed();
                float hp = n - lp;
                // One-pole highpass in two steps: hp is the input minus the running lowpass, then
                // lp moves 45% of the way toward the input. A coefficient of 0.45 matches
                // Lowpass's (1 − a) with a = 0.55, about 2.1 kHz.
                lp += 0.45f * hp;
                // Decay of 110 per second over 40 ms (882 samples) leaves about 1.2%.
                buf[(start + k) % len] += hp * Exp(-t * 110f) * amp;
            }
        }

        /// <summary>Clap: low-passed noise with a pulsing 90 Hz envelope.</summary>
        private static void Clap(float[] buf, float startSec, float amp, Rng r) {
            int start = (int)(startSec * SR);
            int dur = (int)(0.12f * SR);
            int len = buf.Length;
            float lp = 0f;
            for (int k = 0; k < dur; k++) {
                float t = (float)k / SR;
                float n = r.Signed();
                lp += 0.35f * (n - lp);
                // pulse envelope: impulse bursts
                float pulse = Exp(-t * 38f) * (0.6f + 0.4f * Math.Abs(Sin(TwoPi * 90f * t)));
                buf[(start + k) % len] += lp * pulse * amp;
            }
        }

        /// <summary>Snare: noise with higher cutoff plus a 200 to 110 Hz tone body.</summary>
        private static void Snare(float[] buf, float startSec, float amp, Rng r) {
            int start = (int)(startSec * SR);
            int dur = (int)(0.22f * SR);
            int len = buf.Length;
            float lp = 0f;
            float ph = 0f;
            for (int k = 0; k < dur; k++) {
                float t = (float)k / SR;
                float n = r.Signed();
                lp += 0.45f * (n - lp);
                // lp follows the noise with coefficient 0.45. The noise blend is 70% of the high
                // part (n − lp) and 30% of the low part.
                float noise = (n - lp) * 0.7f + lp * 0.3f;
                // The body pitch falls 400 Hz per second from 200 Hz, with a floor at 110 Hz;
                // within the 0.22 s note it ends near 112 Hz.
                float f = Math.Max(110f, 200f - 400f * t);
                ph += f / SR;
                float tone = Sin(TwoPi * ph) * Exp(-t * 26f);
                // The noise decays at 20/s and the tone at 26/s, so the rattle outlasts the body
                // slightly.
                buf[(start + k) % len] += (noise * Exp(-t * 20f) * 0.9f + tone * 0.55f) * amp;
            }
        }

        /// <summary>Crash: long high-passed noise, slow decay.</summary>
        private static void Crash(float[] buf, float startSec, float amp, Rng r) {
            int start = (int)(startSec * SR);
            // Fixed length of 28664 samples, about 1.3 s at SR; at a decay of 3.2 per second the
            // level is near 1.6% by the end.
            int dur = 28664;
            int len = buf.Length;
            float lp = 0f;
            for (int k = 0; k < dur; k++) {
                float t = (float)k / SR;
                float n = r.Signed();
                // Coefficient 0.25 corresponds to a one-pole lowpass near 1.0 kHz, and subtracting
                // it keeps the hiss above that.
                lp += 0.25f * (n - lp);
                float hp = n - lp;
                buf[(start + k) % len] += hp * Exp(-t * 3.2f) * amp;
            }
        }

        /// <summary>Riser: noise through a one-pole filter with a rising cutoff, plus a quadratic volume ramp.</summary>
        private static void Riser(float[] buf, float startSec, float dur, float amp, Rng r) {
            int start = (int)(startSec * SR);
            int total = (int)(dur * SR);
            int len = buf.Length;
            float lp = 0f;
            for (int k = 0; k < total; k++) {
                // t is progress through the riser from 0 to 1, not seconds.
                float t = (float)k / total;
                float n = r.Signed();
                // The filter coefficient grows quadratically from 0.015 to 0.565, so the noise
                // opens from dark to bright.
                float fr = 0.015f + 0.55f * t * t;
                lp += fr * (n - lp);
                float hp = (n - lp);
                // The highpass part enters in proportion to t, and the whole sum is scaled by t²,
                // so the riser starts silent and peaks at its end; a quarter of the way in it is
                // at 1/16 of full gain.
                buf[(start + k) % len] += (lp * 0.6f + hp * 0.4f * t) * t * t * amp;
            }
        }

        /// <summary>Chord for a bar: root note and quality.</summary>
        private sealed class Chord {
            public int Root;     // root note (MIDI)
            /// <summary>
            /// Selects a minor third (3 semitones) instead of a major third (4) wherever a voicing
            /// or arpeggio includes the third.
            /// </summary>
            public bool Minor;
            public Chord(int root, bool minor) { Root = root; Minor = minor; }
        }

        /// <summary>Adds a short stab (root, fifth, octave) of the given duration.</summary>
        private static void Stab(float[] buf, float startSec, float dur, int rootMidi, float amp) {
            // Root, fifth and octave (0, 7, 12 semitones) with no third, so a stab sounds the same
            // over minor and major chords. Each note is a detuned saw with a 4 ms attack and an 80
            // ms release.
            int[] triad = { 0, 7, 12 };
            foreach (int iv in triad) Osc(buf, startSec, dur, Hz(rootMidi + iv), amp, wave: 1, atk: 0.004f, rel: 0.08f, detune: 0.009f);
        }

        /// <summary>
        /// Synthesizes a full music loop: sustained pad chords + saw/square bass + plucked arpeggio +
        /// chord stabs + syncopated hook + kick/snare/hat drums with sidechain ducking, crash and riser
        /// every 4 bars. Notes wrap around the buffer end so the loop is seamless; soft clip at the end.
        /// </summary>
        public static float[] MakeMusic(MusicId id) {
            // A single generator seeded 777 feeds every drum voice in call order. Adding, removing
            // or reordering any Snare, Hat, Crash or Riser call therefore changes the noise of
            // every later hit.
            var r = new Rng(777);
            // Loop length in bars; the four-chord progression repeats four times within it.
            const int barsPerPhrase = 16;
            int bpm;
            Chord[] progression;
            bool fourOnFloor, dense;
            float gPad, gPluck, gBass, gDrums, gHook, gStab;
            // Each mode sets the tempo, kick pattern, rhythmic density and per-track gains, plus
            // four chords given as MIDI root and quality.
            switch (id) {
                case MusicId.Menu: // calm, brooding, low
                    bpm = 108; fourOnFloor = false; dense = false;
                    gPad = 1f; gPluck = 0.7f; gBass = 0.9f; gDrums = 0.8f; gHook = 0.55f; gStab = 0.5f;
                    progression = new[] { new Chord(48, true), new Chord(44, false), new Chord(51, false), new Chord(46, false) };
                    break;
                case MusicId.Hub: // warm, relaxed
                    bpm = 126; fourOnFloor = true; dense = true;
                    gPad = 0.8f; gPluck = 0.9f; gBass = 1f; gDrums = 0.9f; gHook = 0.75f; gStab = 0.7f;
                    progression = new[] { new Chord(50, true), new Chord(46, false), new Chord(53, false), new Chord(48, false) };
                    break;
                default: // Match: more intense, more melodic and percussive
                    bpm = 140; fourOnFloor = true; dense = true;
                    gPad = 0.7f; gPluck = 1f; gBass = 1.1f; gDrums = 1f; gHook = 0.9f; gStab = 1f;
                    progression = new[] { new Chord(52, true), new Chord(48, false), new Chord(55, false), new Chord(50, false) };
                    break;
            }
            float beat = 60f / bpm;
            float bar = beat * 4f;
            float sixteenth = beat * 0.25f;
            // At 140 bpm (Match) a beat is 0.4286 s, a bar 1.714 s and the 16-bar loop 27.43 s,
            // about 604800 samples; Menu at 108 bpm gives about 35.56 s.
            int n = (int)(bar * barsPerPhrase * SR);
            var bufPad = new float[n];     // sustained chords
            var bufPluck = new float[n];   // arpeggio
            var bufBass = new float[n];    // bass
            var bufStab = new float[n];    // chord stabs
            var bufHook = new float[n];    // hook melody
            var bufD = new float[n];       // drums
            // Sidechain gain per sample, lowered by every kick.
            var sc = new float[n];
            // Every entry starts at unity; kicks only ever lower entries.
            for (int i = 0; i < n; i++) sc[i] = 1f;

            // Duck length, equal to KickDrum's 0.22 s at SR.
            int kickLenSamples = 4851; // 0.22 s

            for (int phr = 0; phr < barsPerPhrase; phr++) {
                // Bar phr uses chord phr mod 4, so bars 0, 4, 8 and 12 share the first chord.
                Chord ch = progression[phr % progression.Length];
                float t0 = phr * bar;

                // Pad: triad one octave up, sustained per bar, soft.
                int rootUp = ch.Root + 12;
                // Triad one octave above the root: the third is +3 for minor or +4 for major, and
                // the fifth is +7.
                int[] voicing = { rootUp, rootUp + (ch.Minor ? 3 : 4), rootUp + 7 };
                // Each chord is held for 98% of the bar with a 0.25 s release, so it overlaps
                // slightly into the next bar.
                foreach (int v in voicing) Osc(bufPad, t0, bar * 0.98f, Hz(v), amp: 0.05f, wave: 1, atk: 0.05f, rel: 0.25f, detune: 0.012f);

                // Bass in 8ths: root alternating with the octave (Menu: root on the beat only).
                for (int i = 0; i < 8; i++) {
                    float tb = t0 + i * beat * 0.5f;
                    // The bass sits an octave below the root, and odd eighths jump up an octave.
                    // Menu skips every odd eighth instead, so it plays the root on the four beats
                    // only.
                    int intv = ch.Root - 12 + (((i % 2 == 1) && id != MusicId.Menu) ? 12 : 0);
                    if (id == MusicId.Menu && i % 2 == 1) continue;
                    // Each bass note layers a saw and a quieter square at the same pitch, lasting
                    // 42% of a beat.
                    Osc(bufBass, tb, beat * 0.42f, Hz(intv), amp: 0.22f, wave: 1, atk: 0.004f, rel: 0.05f);
                    Osc(bufBass, tb, beat * 0.42f, Hz(intv), amp: 0.14f, wave: 2, atk: 0.004f, rel: 0.05f);
                }

                // Melodic pluck: arpeggio over the voicing at 16ths (8ths at Menu), another pattern every 4th bar.
                int[] arpBase = { ch.Root + 24, ch.Root + 24 + (ch.Minor ? 3 : 4), ch.Root + 24 + 7, ch.Root + 36 };
                // Bars 3, 7, 11 and 15 use the alternate pattern. Its values index arpBase, which
                // spans the triad two octaves up plus the root three octaves up.
                int[] pat = (phr % 4 == 3) ? new[] { 0, 1, 2, 3, 2, 1, 2, 3, 0, 1, 2, 3, 3, 2, 1, 0 }
                                           : new[] { 0, 2, 1, 3, 0, 2, 1, 2, 0, 2, 1, 3, 2, 1, 0, 2 };
                // Dense modes play 16 sixteenths per bar; Menu plays 8 eighths and so uses only
                // the first half of each pattern.
                int steps = dense ? 16 : 8;
                for (int i = 0; i < steps; i++) {
                    float t = t0 + i * (dense ? sixteenth : beat * 0.5f);
                    int note = arpBase[pat[i % 16]];
                    Pluck(bufPluck, t, Hz(note), amp: 0.07f, decay: (dense ? 12f : 8f));
                }

                // Stabs (short chord) on certain 8ths (Menu: every other bar only).
                if (id != MusicId.Menu || phr % 2 == 0)
                    foreach (int beatIdx in (id == MusicId.Match) ? new[] { 0, 3, 6 } : new[] { 0, 6 })
                        Stab(bufStab, t0 + beatIdx * beat * 0.5f, beat * 0.4f, ch.Root, amp: 0.06f);

                // Hook every other bar from the third bar on: syncopated phrase on the minor pentatonic.
                if (phr % 2 == 0 && phr >= 2) {
                    // hook: notes at fixed beats per eighth
                    var hook = new (int beatIdx, int ivSel, int durBeats)[] {
                        (0, 0, 2), (3, 1, 1), (4, 2, 2), (7, 3, 1), (8, 4, 2), (11, 3, 1), (12, 2, 2), (14, 1, 1)
                    };
                    // Minor pentatonic intervals, picked by ivSel, so each note is root + 24 +
                    // interval. beatIdx and durBeats count eighths, and the hook plays on bars 2,
                    // 4, …, 14.
                    int[] scaleSel = { 0, 3, 5, 7, 10 }; // pentatonic minor
                    foreach (var hn in hook) {
                        // Outside Match, notes from eighth 8 onward play only on bars 4, 8 and 12,
                        // so bars 2, 6, 10 and 14 carry just the first four notes.
                        if (id != MusicId.Match && hn.beatIdx >= 8 && phr % 4 != 0) continue; // second half only every 4th bar
                        float t = t0 + hn.beatIdx * beat * 0.5f;
                        int note = ch.Root + 24 + scaleSel[hn.ivSel];
                        // Notes last durBeats eighths at 90% to leave space between them; a
                        // 2-eighth note at 140 bpm lasts about 0.386 s before its release.
                        Osc(bufHook, t, hn.durBeats * beat * 0.5f * 0.9f, Hz(note), amp: 0.07f, wave: 1, atk: 0.01f, rel: 0.12f, detune: 0.008f);
                        // A quieter square at the same pitch and timing is layered under the
                        // detuned saw.
                        Osc(bufHook, t, hn.durBeats * beat * 0.5f * 0.9f, Hz(note), amp: 0.04f, wave: 2, atk: 0.01f, rel: 0.12f);
                    }
                }

                // Drums from the second bar on.
                bool drumsOn = phr >= 1;
                // Bar 0 has no drums, so each pass of the loop opens with the tonal tracks alone;
                // the crash at every fourth bar sits outside this block and still hits bar 0.
                if (drumsOn) {
                    // Kick: 4-on-the-floor (Menu: every 2 beats).
                    for (int q = 0; q < 4; q++) {
                        // Without four-on-the-floor (Menu), only beats 1 and 3 get a kick.
                        bool keepKick = fourOnFloor || (q == 0 || q == 2);
                        if (phr % 8 == 7 && q > 0) keepKick = false; // break before phrase
                        if (keepKick) {
                            float t = t0 + q * beat;
                            KickDrum(bufD, t, 0.62f);
                            int start = (int)(t * SR);
                            for (int k = 0; k < kickLenSamples; k++) {
                                // Quadratic recovery: halfway through the duck the gain is 0.28 +
                                // 0.72·0.25 = 0.46.
                                float tt = (float)k / kickLenSamples;
                                float duck = 0.28f + 0.72f * tt * tt; // 28% to 100% in 220 ms
                                int idx = (start + k) % n;
                                // Keeping the minimum means overlapping ducks never raise the gain
                                // back up.
                                if (duck < sc[idx]) sc[idx] = duck;
                            }
                        }
                    }
                    // Snare on beats 2 and 4 (Menu: lighter).
                    for (int q = 0; q < 4; q++) {
                        if (q == 1 || q == 3) {
                            float t = t0 + q * beat;
                            // Menu snares play at 0.32; the other modes at 0.5.
                            if (id == MusicId.Menu) Snare(bufD, t, 0.32f, r);
                            else Snare(bufD, t, 0.5f, r);
                        }
                    }
                    // Closed hat: 16ths (Match/Hub) or 8ths (Menu).
                    int hatDiv = dense ? 16 : 8;
                    for (int k = 0; k < hatDiv; k++) {
                        float t = t0 + k * (bar / hatDiv);
                        // Accents: with 16 steps, every k % 4 == 2 (the offbeat eighth) gets 0.15;
                        // with 8 steps, every odd step does. All other hats get 0.09.
                        float a = dense ? (k % 4 == 2 ? 0.15f : 0.09f) : (k % 2 == 1 ? 0.15f : 0.09f);
                        Hat(bufD, t, a, r);
                    }
                    // Fill/roll on the last beat of every 4th bar.
                    if (phr % 4 == 3) for (int k = 0; k < 4; k++) Snare(bufD, t0 + 3f * beat + k * beat * 0.25f, 0.26f + 0.07f * k, r);
                }
                // Crash at the start of every 4 bars, riser on the 4th bar (Match/Hub).
                if (phr % 4 == 0) Crash(bufD, t0, 0.22f, r);
                // In Hub and Match the riser spans the whole last bar of each 4-bar group and ends
                // on the next group's downbeat crash. For bar 15 that downbeat is bar 0 at the
                // loop start.
                if (phr % 4 == 3 && id != MusicId.Menu) Riser(bufD, t0, bar, 0.18f, r);
            }

            // Tonal track filtering (warm, not harsh):
            Lowpass(bufPad, 2200f);
            // Only the four sustained tonal tracks are lowpassed; the pluck and drum tracks keep
            // their full brightness.
            Lowpass(bufBass, 900f);
            Lowpass(bufStab, 2600f);
            Lowpass(bufHook, 3200f);

            var mix = new float[n];
            for (int i = 0; i < n; i++) {
                float duck = sc[i];
                // Sidechain ducking applies to the tonal tracks only. Drums are added afterwards
                // at gDrums, so each kick stands out while the pad and bass dip.
                mix[i] = (bufPad[i] * gPad + bufPluck[i] * gPluck + bufBass[i] * gBass + bufStab[i] * gStab + bufHook[i] * gHook) * duck + bufD[i] * gDrums;
            }
            // Driving the mix by 2.2 into tanh limits peaks before the final Norm to 0.85; a
            // summed value of 0.5 becomes tanh(1.1) ≈ 0.80.
            for (int i = 0; i < n; i++) mix[i] = (float)Math.Tanh(mix[i] * 2.2f);
            Norm(mix, 0.85f);
            return mix;
        }

        /// <summary>Stings: short moments (goal, half time, full time, card).</summary>
        public static float[] MakeSting(StingId id) {
            // Each case renders into a fixed-length buffer, and every note placed with Osc ends
            // inside its buffer, so nothing wraps back to the start.
            switch (id) {
                case StingId.Goal: {
                    // Fanfare arpeggio + high noise burst + kicks
                    float[] b = Buf(3.6f);
                    // MIDI triads, C major and G major voicings, climbing upward; the last is held
                    // for 1.6 s.
                    int[][] arps = { new[]{60,64,67}, new[]{62,67,71}, new[]{64,67,72}, new[]{67,72,76} };
                    float[] times = { 0f, 0.28f, 0.56f, 0.9f };
                    float[] durs = { 0.22f, 0.22f, 0.28f, 1.6f };
                    for (int s = 0; s < arps.Length; s++)
                        foreach (int note in arps[s]) Osc(b, times[s], durs[s], Hz(note), 0.12f, 1, 0.02f, 0.4f, 0.006f);
                    // A noise burst above 4500 Hz decays slowly at 1.8/s and enters with the held
                    // final chord at 0.9 s.
                    var gasp = Noise(2.4f, 301); Highpass(gasp, 4500f);
                    for (int i = 0; i < gasp.Length; i++) gasp[i] *= Exp((float)i / SR * -1.8f) * 0.25f;
                    Mix(b, gasp, 0.9f, 1f);
                    var kick = new float[b.Length];
                    // Kicks go into their own buffer on the four chord onsets, the last one
                    // louder, and are then added to the main buffer.
                    KickDrum(kick, 0f, 0.7f); KickDrum(kick, 0.28f, 0.7f); KickDrum(kick, 0.56f, 0.7f); KickDrum(kick, 0.9f, 0.9f);
                    for (int i = 0; i < b.Length; i++) b[i] += kick[i];
                    // The processing order is lowpass, saturate, set the peak to 0.8, then fade,
                    // so the last 0.4 s ramps to zero after normalization.
                    Lowpass(b, 3800f);
                    SoftClip(b);
                    Norm(b, 0.8f);
                    Fade(b, 0.002f, 0.4f);
                    return b;
                }
                case StingId.Full: {
                    // Closing sequence of three chords, the last one held.
                    float[] b = Buf(3.2f);
                    // Root, fifth and octave triads in MIDI (G, A, then C), the last held for 1.6
                    // s; its release ends exactly at the 3.2 s buffer end.
                    int[][] ch = { new[]{55,62,67}, new[]{57,64,69}, new[]{60,67,72} };
                    float[] tch = { 0f, 0.5f, 1.0f };
                    for (int c = 0; c < ch.Length; c++)
                        foreach (int note in ch[c]) Osc(b, tch[c], c == 2 ? 1.6f : 0.45f, Hz(note), 0.10f, 1, 0.03f, 0.6f, 0.005f);
                    Lowpass(b, 2600f);
                    SoftClip(b);
                    Norm(b, 0.7f);
                    Fade(b, 0.003f, 0.5f);
                    return b;
                }
                case StingId.Half: {
                    // Short descending sting.
                    float[] b = Buf(2f);
                    int[] notes = { 67, 64, 60 };
                    // Wave 3 falls through to Osc's triangle. G, E and C descend 0.35 s apart,
                    // each lasting 0.4 s plus a 0.5 s release, so they overlap.
                    for (int i = 0; i < notes.Length; i++) Osc(b, i * 0.35f, 0.4f, Hz(notes[i]), 0.14f, 3, 0.02f, 0.5f);
                    Lowpass(b, 2400f);
                    Norm(b, 0.55f);
                    Fade(b, 0.003f, 0.4f);
                    return b;
                }
                case StingId.Card: {
                    // Low dissonant sting.
                    float[] b = Buf(0.9f);
                    // Two saws a semitone apart (MIDI 40 and 41, about 82.4 and 87.3 Hz) beat
                    // roughly 5 times per second, which gives the dissonance.
                    Osc(b, 0f, 0.25f, Hz(40), 0.30f, 1, 0.005f, 0.4f, 0f);
                    Osc(b, 0f, 0.25f, Hz(41), 0.30f, 1, 0.005f, 0.4f, 0f);
                    Lowpass(b, 900f);
                    Norm(b, 0.5f);
                    Fade(b, 0.003f, 0.3f);
                    return b;
                }
                default: {
                    // Neutral chime (general purpose sting).
                    float[] b = Buf(1.6f);
                    int[] notes = { 60, 64, 67, 72 };
                    // C, E, G and high C rise 140 ms apart as detuned saws, each lasting 0.2 s
                    // plus a 0.35 s release.
                    for (int i = 0; i < notes.Length; i++) Osc(b, i * 0.14f, 0.2f, Hz(notes[i]), 0.12f, 1, 0.01f, 0.35f, 0.004f);
                    Lowpass(b, 3000f);
                    Norm(b, 0.55f);
                    Fade(b, 0.003f, 0.35f);
                    return b;
                }
            }
        }

        /// <summary>Xorshift32 generator (deterministic per seed).</summary>
        private sealed class Rng {
            private uint _s;

            /// <summary>
            /// Xorshift has zero as a fixed point and would output 0 forever, so a zero seed is
            /// replaced by a nonzero constant.
            /// </summary>
            public Rng(uint seed) { _s = seed == 0u ? 2463534242u : seed; }

            /// <summary>Uniform value in [0, 1).</summary>
            public float Next() {
                // xorshift32 step with shifts 13, 17 and 5. Each call advances the state, so a
                // value depends on how many draws came before it.
                _s ^= _s << 13;
                _s ^= _s >> 17;
                _s ^= _s << 5;
                // Keeps the low 24 bits and divides by 2^24, giving one of 16777216 evenly spaced
                // values in [0, 1), each exactly representable as a float.
                return (_s & 0xFFFFFFu) / 16777216f;
            }

            /// <summary>Uniform value in [-1, 1).</summary>
            public float Signed() => Next() * 2f - 1f;
        }
    }
}
