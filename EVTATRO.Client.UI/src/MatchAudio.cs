using Game.Contracts;
using EVTATRO.Client.Audio;
using EVTATRO.Client.Net;
using UnityEngine;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// Reactive match sound. Pure presentation: it plays the crowd bed and one-shot stings off the match
    /// snapshot the view already receives. There is no second poll and no new server traffic.
    ///
    /// Everything is edge-only: a whistle fires on the transition into that ref call, a crowd one-shot on a
    /// change of crowd state, a match sting on the new event.
    ///
    /// Past 6× match speed every one-shot is muted (the crowd bed still tracks): tens of events per poll
    /// would otherwise stack into overlapping samples and make the game unlistenable.
    /// </summary>
    internal sealed class MatchAudio
    {
        private readonly GameApi _game;
        private int _lastRef;
        private bool _paused;
        private string _matchId = "";
        private string _lastCrowd = "calm:0";
        private float _speed = 1f;

        public MatchAudio(GameApi game) { _game = game; }

        /// <summary>
        /// Strictly above 6: at exactly 6× speed one-shots still play. The crowd bed is never gated
        /// by this.
        /// </summary>
        private bool Quiet => _speed > 6f;

        /// <summary>Swap the menu theme for match mode; the crowd bed follows from the first snapshot.</summary>
        public void Begin(string matchId)
        {
            // Resetting the last crowd state and ref call means the first snapshot of a new match
            // is compared against a blank slate, so a leftover state from the previous match
            // neither suppresses nor repeats a sound.
            _matchId = matchId;
            _lastCrowd = "calm:0";
            _lastRef = 0;
            AudioManager.Music(MusicId.Match);
        }

        /// <summary>Silence the crowd and put the menu theme back — called when the view closes for good.</summary>
        public void End()
        {
            _matchId = "";
            AudioManager.Crowd(0f, 0f);
            AudioManager.Music(MusicId.Menu);
        }

        /// <summary>Come back to mode: clicking back into the match restores the music, nothing else.</summary>
        public void Resume() { AudioManager.Music(MusicId.Match); }

        /// <summary>
        /// Called once per snapshot. The crowd bed is recomputed every time; whistles and crowd
        /// one-shots fire only when a value differs from the previous snapshot.
        /// </summary>
        public void Apply(MatchStateDto s)
        {
            // Speed and pause are cached here because OnEvent and OnBallKick gate on them without
            // receiving the snapshot.
            _speed = s.speed;
            _paused = s.paused;

            string band = "calm"; int intensity = 0;
            // Crowd arrives as "band:intensity". Null or empty counts as calm. A string with no
            // colon, or one starting with a colon, is taken whole as the band and intensity stays
            // 0.
            string crowd = string.IsNullOrEmpty(s.crowd) ? "calm:0" : s.crowd;
            int colon = crowd.IndexOf(':');
            band = colon > 0 ? crowd.Substring(0, colon) : crowd;
            // A non-numeric intensity leaves intensity at 0 because TryParse fails rather than
            // throwing.
            if (colon > 0) int.TryParse(crowd.Substring(colon + 1), out intensity);

            // --- Crowd level: phase sets the floor, the ball near a goal lifts it, the crowd band adjusts it ---
            float level;
            switch (s.phase)
            {
                case "prematch":  level = 0.32f; break;   // walking out = loud already
                case "half_time": level = 0.16f; break;
                case "full_time": level = 0.28f; break;
                default:          level = 0.30f; break;
            }
            // Index 88 is the first value past 44 pairs, and the length check also requires two
            // more after it, so the snapshot must hold at least 91 values before the ball x is
            // read.
            if (s.snap != null && s.snap.Length >= 2 * 44 + 3)
            {
                float bx = s.snap[88];
                // Distance to the nearer goal line on a 105-long pitch, e.g. bx 95 gives nearest
                // 10.
                float nearest = Mathf.Min(bx, 105f - bx);
                // Adds up to 0.26 linearly inside 24 of a goal line, e.g. nearest 10 adds 0.26 ×
                // (1 − 10/24) ≈ 0.15; at 24 or beyond nothing is added.
                if (nearest < 24f) level += 0.26f * (1f - nearest / 24f);
            }
            float cheer = 0f;
            switch (band)
            {
                // Roar overwrites the level rather than adding, so phase and ball position are
                // ignored during a goal.
                case "roar":    cheer = 1.0f; level = 0.50f; break;   // a goal: the level jumps first
                case "cheer":   cheer = 0.35f; level += 0.10f; break;
                case "boo":     cheer = 0.20f; level += 0.15f; break;
                case "anxious": level += 0.15f; break;
                case "gasp":    level += 0.10f; break;
            }
            // Halving happens after the band adjustments, so a roar while paused gives level 0.25
            // and cheer 0.5.
            if (s.paused || s.finished) { level *= 0.5f; cheer *= 0.5f; }   // the whole ground holds its breath
            // Phase, position and band can sum above 1, e.g. 0.32 + 0.26 + 0.15 = 0.73 here but
            // higher combinations are clamped.
            AudioManager.Crowd(Mathf.Clamp01(level), cheer);

            // --- Whistles: once per ref call, and only at speeds where a whistle still means something ---
            if (s.refIcon != _lastRef)
            {
                // The last call is recorded even when muted or zero, so slowing down later does
                // not replay a stale whistle.
                if (s.refIcon != 0 && !Quiet) Whistle(s.refIcon, s.phase);
                _lastRef = s.refIcon;
            }

            // --- Crowd one-shots on a change of crowd state only ---
            if (crowd != _lastCrowd)
            {
                if (!Quiet)
                {
                    switch (band)
                    {
                        case "cheer": AudioManager.Play(Sfx.CheerSmall, 0.55f); break;
                        case "boo":   AudioManager.Play(Sfx.Boo, 0.60f); break;
                        case "gasp":  AudioManager.Play(Sfx.Gasp, 0.70f); break;
                    }
                }
                // Updated even while quiet, so a crowd state reached at high speed is not played
                // once speed drops.
                _lastCrowd = crowd;
            }
        }

        /// <summary>
        /// Icons not listed play nothing. Goal, card and kick-off icons can stack two samples in
        /// one call.
        /// </summary>
        private static void Whistle(int icon, string phase)
        {
            switch (icon)
            {
                case 1:                                              // kick-off / second half
                    // A kick-off icon seen during a break phase plays the long whistle instead of
                    // the double.
                    if (phase == "half_time" || phase == "full_time") AudioManager.Play(Sfx.WhistleLong, 0.90f);
                    else AudioManager.Play(Sfx.WhistleDouble, 0.85f);
                    break;
                case 4:                                              // goal
                    AudioManager.Play(Sfx.WhistleShort, 0.80f);
                    AudioManager.Play(Sfx.Card, 0.50f);
                    break;
                case 5: case 13:                                     // foul / offside
                    AudioManager.Play(Sfx.WhistleShort, 0.80f);
                    break;
                case 8:                                              // throw-in
                    AudioManager.Play(Sfx.WhistleDouble, 0.85f);
                    break;
                case 12:                                             // goal kick
                    AudioManager.Play(Sfx.WhistleFinal, 0.80f);
                    break;
                case 2:                                              // yellow
                    AudioManager.Play(Sfx.WhistleShort, 0.70f);
                    AudioManager.Play(Sfx.Card, 0.80f);
                    break;
                case 3:                                              // red
                    AudioManager.Play(Sfx.WhistleDouble, 0.80f);
                    AudioManager.Play(Sfx.Card, 0.90f);
                    break;
                case 11: case 14:
                    AudioManager.Play(Sfx.Flag, 0.70f);
                    break;
                // every other call stays silent
            }
        }

        /// <summary>
        /// One-shots for this poll's events.
        /// </summary>
        public void OnEvent(MatchEventDto e)
        {
            // Unlike the crowd bed, events are dropped entirely above 6× speed, not queued for
            // later.
            if (Quiet) return;
            switch (e.kind)
            {
                case "goal":
                    AudioManager.Sting(StingId.Goal, 0.90f);
                    AudioManager.Play(Sfx.Applause, 0.80f);
                    AudioManager.Play(Sfx.CheerBig, 1.00f);
                    AudioManager.Play(Sfx.Net, 0.50f);
                    break;
                case "save":
                    AudioManager.Play(Sfx.Save, 0.80f);
                    AudioManager.Play(Sfx.Gasp, 0.50f);
                    break;
                case "woodwork":
                    AudioManager.Play(Sfx.PostHit, 0.90f);
                    AudioManager.Play(Sfx.Gasp, 0.70f);
                    break;
                case "miss":
                    AudioManager.Play(Sfx.Groan, 0.60f);
                    break;
                case "block":
                    AudioManager.Play(Sfx.Tackle, 0.50f);
                    break;
                case "foul":
                    AudioManager.Play(Sfx.Tackle, 0.60f);
                    AudioManager.Play(Sfx.Bounce, 0.50f);
                    break;
                case "red":
                    AudioManager.Sting(StingId.Card, 0.80f);
                    AudioManager.Play(Sfx.Boo, 0.70f);
                    break;
                case "penalty":
                    // Only value 0 makes a sound; other penalty values stay silent.
                    if (e.value == 0) AudioManager.Play(Sfx.Gasp, 0.60f);   // they win the spot: murmur
                    break;
                case "injury":
                    AudioManager.Play(Sfx.Gasp, 0.40f);
                    break;
                case "half_time":
                    AudioManager.Sting(StingId.Half, 0.80f);
                    AudioManager.Play(Sfx.WhistleLong, 0.70f);
                    break;
                case "full_time":
                    AudioManager.Sting(StingId.Full, 0.90f);
                    AudioManager.Play(Sfx.WhistleFinal, 0.90f);
                    break;
                case "kick_off": case "second_half":
                    AudioManager.Sting(StingId.Kickoff, 0.50f);
                    break;
            }
        }

        /// <summary>
        /// The ball itself: a tap on a short touch, a thud on a longer one, a hard kick on a fierce one,
        /// chosen by how far the ball moved.
        /// </summary>
        public void OnBallKick(float change)
        {
            // Thresholds are in the same units as the movement passed in: below 6 taps, 6 up to 14
            // thuds, 14 and above kicks hard.
            if (Quiet || _paused) return;
            if (change < 6f) AudioManager.Play(Sfx.KickSoft, 0.45f);
            else if (change < 14f) AudioManager.Play(Sfx.KickMed, 0.65f);
            else AudioManager.Play(Sfx.KickHard, 0.95f);
        }
    }
}
