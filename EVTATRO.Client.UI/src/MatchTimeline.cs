using System;
using System.Collections.Generic;
using Game.Contracts;

namespace EVTATRO.Client.UI
{
    /// <summary>
    /// The live match as a buffer of server ticks: polled feed segments are appended, and a
    /// render clock plays them back a little behind the newest one, interpolating the pose
    /// between ticks so the pitch keeps moving between network packets.
    /// </summary>
    public sealed class MatchTimeline
    {
        /// <summary>One rendered moment: the nearest tick's match state.</summary>
        public struct Frame
        {
            public int Tick;
            public float Clock;
            public string ClockText, PhaseName, CrowdText, StageText;
            public int ScoreA, ScoreB, Holder, Added, RefIcon, RefDir, Countdown;
            public int[] Flags, SlotPart;
        }

        // Rate assumed until two segments have been timed, in ticks per real second.
        const double DefaultRate = 10;
        // How far playback stays behind the newest tick, in seconds.
        const double Delay = 0.6;

        readonly List<MatchStateDto> _frames = new List<MatchStateDto>();
        int _latest = -1;
        double _render, _rate = DefaultRate, _lastMid;
        bool _started;

        /// <summary>The newest buffered tick, -1 while nothing is buffered.</summary>
        public int LatestTick => _latest;

        /// <summary>Where playback is, in fractional ticks.</summary>
        public double RenderTick => _render;

        public void Reset()
        {
            _frames.Clear();
            _latest = -1;
            _render = 0; _rate = DefaultRate; _lastMid = 0;
            _started = false;
        }

        /// <summary>Appends the segment's ticks newer than the buffer, and times the segment
        /// (the middle of the request) to learn how fast the server produces ticks.</summary>
        public void Ingest(MatchFeedDto seg, double sentAt, double receivedAt)
        {
            MatchStateDto[] frames = seg?.frames;
            if (frames == null) return;
            int before = _latest;
            foreach (var f in frames)
                if (f != null && f.tick > _latest) { _frames.Add(f); _latest = f.tick; }
            if (_latest == before) return;
            double mid = (sentAt + receivedAt) * 0.5;
            // A long gap (a pause, a stalled poll) says nothing about the tick rate.
            if (before >= 0 && mid > _lastMid && mid - _lastMid < 1.5)
                _rate = _rate * 0.8 + (_latest - before) / (mid - _lastMid) * 0.2;
            _lastMid = mid;
        }

        /// <summary>Moves the render clock by dt at the tick rate, easing toward a point Delay
        /// seconds behind where the server is now, and never past the newest tick.</summary>
        public void Advance(double now, double dt)
        {
            if (_frames.Count == 0) return;
            if (!_started)
            {
                _started = true;
                _render = Math.Max(_frames[0].tick, _latest - Delay * _rate);
                return;
            }
            double target = _latest + (now - _lastMid - Delay) * _rate;
            _render += dt * _rate + (target - _render) * Math.Min(1.0, dt * 2.0);
            _render = Math.Max(_frames[0].tick, Math.Min(_latest, _render));
            // Ticks fully played are dropped, keeping the one under the render clock.
            int gone = 0;
            while (gone + 1 < _frames.Count && _frames[gone + 1].tick <= _render) gone++;
            _frames.RemoveRange(0, gone);
        }

        /// <summary>Fills pose with the interpolated positions at the render clock and d with the
        /// nearest tick; false before the first segment and once playback has reached the
        /// newest tick.</summary>
        public bool Pose(float[] pose, out Frame d)
        {
            d = default;
            if (!_started || _frames.Count == 0 || _render >= _latest) return false;
            int i = 0;
            while (i + 1 < _frames.Count && _frames[i + 1].tick <= _render) i++;
            var a = _frames[i];
            var b = i + 1 < _frames.Count ? _frames[i + 1] : a;
            float u = b.tick > a.tick ? (float)((_render - a.tick) / (b.tick - a.tick)) : 0f;
            if (a.snap != null && b.snap != null)
            {
                int n = Math.Min(pose.Length, Math.Min(a.snap.Length, b.snap.Length));
                for (int k = 0; k < n; k++) pose[k] = a.snap[k] + (b.snap[k] - a.snap[k]) * u;
            }
            var s = u >= 0.5f ? b : a;
            d = new Frame
            {
                Tick = s.tick, Clock = s.clock, ClockText = s.clockText, PhaseName = s.phase,
                ScoreA = s.scoreA, ScoreB = s.scoreB, Flags = Fit(s.flags), SlotPart = Fit(s.slotPart),
                Holder = s.holder, CrowdText = s.crowd, Added = s.addedMinutes, RefIcon = s.refIcon,
                RefDir = s.refDir, Countdown = s.countdown, StageText = s.stage
            };
            return true;
        }

        // The caller reads 22 entries, one per player of both elevens.
        static int[] Fit(int[] a)
        {
            if (a != null && a.Length >= 22) return a;
            var r = new int[22];
            if (a != null) Array.Copy(a, r, a.Length);
            return r;
        }
    }
}
