/*
 * Tests that AudioManager plays clips built by Synth and scales each by its category's volume
 * setting, and that the on/off switches hold playback back. A handler on the static
 * AudioSource.Played event records every source, clip and volume in _played. The constructor
 * resets the static settings before subscribing, and Dispose unsubscribes before resetting, so the
 * reset's own Music and Crowd calls are never recorded. AudioManager's state is static and shared,
 * so the class sits in the "Engine" collection, which xUnit runs one test at a time.
 */
using System;
using System.Collections.Generic;
using EVTATRO.Client.Audio;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Engine")]
    public class AudioTests : IDisposable
    {
        /// <summary>
        /// Every play the handler sees, in call order. Tests assert on it with Assert.Single or by
        /// count.
        /// </summary>
        private readonly List<(AudioSource src, AudioClip clip, float volume)> _played = new List<(AudioSource, AudioClip, float)>();

        public AudioTests()
        {
            Reset();
            AudioSource.Played += OnPlayed;
        }

        public void Dispose()
        {
            AudioSource.Played -= OnPlayed;
            Reset();
        }

        private void OnPlayed(AudioSource src, AudioClip clip, float volume) => _played.Add((src, clip, volume));

        private static void Reset()
        {
            // Chained assignment sets all three volumes to 1, and the next line turns all three
            // switches on.
            AudioManager.SfxVolume = AudioManager.MusicVolume = AudioManager.CrowdVolume = 1f;
            AudioManager.SfxOn = AudioManager.MusicOn = AudioManager.CrowdOn = true;
            AudioManager.Music(MusicId.None);
            AudioManager.Crowd(0f, 0f);
        }

        /// <summary>
        /// Copies the clip's data into an array sized by clip.samples, so it can be compared with
        /// what Synth returns.
        /// </summary>
        private static float[] Samples(AudioClip clip)
        {
            var data = new float[clip.samples];
            clip.GetData(data, 0);
            return data;
        }

        [Fact]
        public void PlayUsesSynthSamplesScaledBySfxVolume()
        {
            AudioManager.SfxVolume = 0.5f;
            AudioManager.Play(Sfx.WhistleShort, 0.8f);
            var p = Assert.Single(_played);
            Assert.Equal(Synth.Make(Sfx.WhistleShort), Samples(p.clip));
            // The expected volume is the call's 0.8 times SfxVolume 0.5, which gives 0.4.
            Assert.Equal(0.4f, p.volume, 3);
        }

        [Fact]
        public void MusicLoopsTheTrackFollowsItsVolumeAndNoneStopsIt()
        {
            AudioManager.MusicVolume = 0.6f;
            AudioManager.Music(MusicId.Menu);
            var p = Assert.Single(_played);
            Assert.Equal(Synth.MakeMusic(MusicId.Menu), Samples(p.clip));
            Assert.Equal(0.6f, p.volume, 3);
            Assert.True(p.src.loop && p.src.isPlaying);

            AudioManager.MusicVolume = 0.3f;
            // Changing the setting retunes the source that is already playing; no new play is
            // recorded.
            Assert.Equal(0.3f, p.src.volume, 3);

            AudioManager.Music(MusicId.None);
            Assert.False(p.src.isPlaying);
        }

        [Fact]
        public void StingUsesSynthSamplesScaledByMusicVolume()
        {
            AudioManager.MusicVolume = 0.5f;
            AudioManager.Sting(StingId.Goal, 0.9f);
            var p = Assert.Single(_played);
            Assert.Equal(Synth.MakeSting(StingId.Goal), Samples(p.clip));
            // The expected volume is 0.9 times MusicVolume 0.5, which gives 0.45.
            Assert.Equal(0.45f, p.volume, 3);
        }

        [Fact]
        public void CrowdLoopsBedAtLevelAndRoarByCheerUntilSwitchedOff()
        {
            AudioManager.CrowdVolume = 0.5f;
            AudioManager.Crowd(0.6f, 0.4f);
            Assert.Equal(2, _played.Count);
            // The two crowd plays are told apart by their samples, so the test does not depend on
            // play order. The bed's expected 0.3 is 0.6 times 0.5, and the roar's 0.2 is 0.4 times
            // 0.5.
            var bed = _played.Find(p => Samples(p.clip).AsSpan().SequenceEqual(Synth.CrowdBase()));
            var roar = _played.Find(p => Samples(p.clip).AsSpan().SequenceEqual(Synth.CrowdRoar()));
            Assert.Equal(0.3f, bed.volume, 3);
            Assert.Equal(0.2f, roar.volume, 3);

            AudioManager.CrowdOn = false;
            Assert.False(bed.src.isPlaying || roar.src.isPlaying);
        }

        [Fact]
        public void SwitchesOffHoldBackEffectsMusicAndStings()
        {
            AudioManager.SfxOn = false;
            AudioManager.MusicOn = false;
            AudioManager.Play(Sfx.UiClick);
            AudioManager.Music(MusicId.Hub);
            AudioManager.Sting(StingId.Half, 1f);
            Assert.Empty(_played);

            // Switching music back on starts Hub, the track requested while it was off. The sting
            // is not replayed, so exactly one play is recorded.
            AudioManager.MusicOn = true;
            Assert.Equal(Synth.MakeMusic(MusicId.Hub), Samples(Assert.Single(_played).clip));
        }

        [Fact]
        public void SynthIsDeterministicPerId()
        {
            Assert.Equal(Synth.Make(Sfx.Gasp), Synth.Make(Sfx.Gasp));
            Assert.NotEqual(Synth.Make(Sfx.Gasp), Synth.Make(Sfx.Boo));
            Assert.Equal(Synth.MakeSting(StingId.Card), Synth.MakeSting(StingId.Card));
        }
    }
}
