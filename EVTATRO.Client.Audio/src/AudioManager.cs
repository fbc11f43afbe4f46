using System;
using System.Collections.Generic;
using UnityEngine;

namespace EVTATRO.Client.Audio
{
    /// <summary>
    /// Plays Synth's sounds: one-shot effects, the music loop, match stings and the crowd bed.
    /// Nothing else creates it, so it makes its own hidden host GameObject on first use.
    /// </summary>
    public static class AudioManager
    {
        // Enough voices for a goal's overlapping one-shots plus UI clicks.
        private const int Voices = 8;

        private static GameObject _host;
        private static AudioSource[] _sfx;
        private static AudioSource _music, _sting, _crowd, _roar;
        private static int _nextVoice;

        // Synth is deterministic, so each clip is built once.
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        private static MusicId _track;
        private static float _crowdLevel, _cheer;
        private static float _musicVolume = 1f, _crowdVolume = 1f;
        private static bool _musicOn = true, _crowdOn = true;

        public static float SfxVolume { get; set; } = 1f;
        public static bool SfxOn { get; set; } = true;

        public static float MusicVolume { get => _musicVolume; set { _musicVolume = value; UpdateLoops(); } }
        public static bool MusicOn { get => _musicOn; set { _musicOn = value; UpdateLoops(); } }
        public static float CrowdVolume { get => _crowdVolume; set { _crowdVolume = value; UpdateLoops(); } }
        public static bool CrowdOn { get => _crowdOn; set { _crowdOn = value; UpdateLoops(); } }

        public static void Play(Sfx id, float volume = 1f, float pitch = 1f)
        {
            if (!SfxOn) return;
            EnsureHost();
            // Voices are taken in turn, so overlapping sounds each keep their own pitch.
            var s = _sfx[_nextVoice];
            _nextVoice = (_nextVoice + 1) % Voices;
            s.clip = Clip("Sfx." + id, () => Synth.Make(id));
            s.volume = volume * SfxVolume;
            s.pitch = pitch;
            s.Play();
        }

        /// <summary>Loops the track; None stops the music.</summary>
        public static void Music(MusicId id)
        {
            _track = id;
            UpdateLoops();
        }

        /// <summary>The crowd bed loops at level, with the roar loop mixed in by cheer.</summary>
        public static void Crowd(float level, float cheer)
        {
            _crowdLevel = level;
            _cheer = cheer;
            UpdateLoops();
        }

        /// <summary>Stings are music, so they follow the music volume and switch.</summary>
        public static void Sting(StingId id, float volume)
        {
            if (!_musicOn) return;
            EnsureHost();
            _sting.clip = Clip("Sting." + id, () => Synth.MakeSting(id));
            _sting.volume = volume * _musicVolume;
            _sting.Play();
        }

        private static void EnsureHost()
        {
            // Unity's == also holds for a destroyed host, which is then made again.
            if (_host != null) return;
            _host = new GameObject("AudioManager");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _sfx = new AudioSource[Voices];
            for (int i = 0; i < Voices; i++) _sfx[i] = NewSource(false);
            _music = NewSource(true);
            _sting = NewSource(false);
            _crowd = NewSource(true);
            _roar = NewSource(true);
            // A remade host picks the running loops back up.
            UpdateLoops();
        }

        private static AudioSource NewSource(bool loop)
        {
            var s = _host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = loop;
            return s;
        }

        // Applies the track, crowd state, volumes and switches to the loop sources at once.
        private static void UpdateLoops()
        {
            if (_host == null) { EnsureHost(); return; }
            Loop(_music, _musicOn && _track != MusicId.None ? Clip("Music." + _track, () => Synth.MakeMusic(_track)) : null, _musicVolume);
            Loop(_crowd, _crowdOn && _crowdLevel > 0f ? Clip("CrowdBase", Synth.CrowdBase) : null, _crowdLevel * _crowdVolume);
            Loop(_roar, _crowdOn && _cheer > 0f ? Clip("CrowdRoar", Synth.CrowdRoar) : null, _cheer * _crowdVolume);
        }

        // Keeps s looping clip at volume, or stops it when there is no clip.
        private static void Loop(AudioSource s, AudioClip clip, float volume)
        {
            if (clip == null) { s.Stop(); return; }
            s.volume = volume;
            if (s.clip != clip || !s.isPlaying) { s.clip = clip; s.Play(); }
        }

        private static AudioClip Clip(string name, Func<float[]> make)
        {
            if (_clips.TryGetValue(name, out var clip)) return clip;
            float[] data = make();
            clip = AudioClip.Create(name, data.Length, 1, Synth.SR, false);
            clip.SetData(data, 0);
            return _clips[name] = clip;
        }
    }
}
