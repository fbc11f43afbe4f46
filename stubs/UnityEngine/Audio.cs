// A plain stand-in for the Unity engine, written from how this project's code uses it.
using System;

namespace UnityEngine
{
    /// <summary>Sample data held in memory (interleaved by channel).</summary>
    public class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        /// <summary>Seconds.</summary>
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels],
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > _data.Length) return false;
            Array.Copy(_data, start, data, 0, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    /// <summary>No sound device: what would play is reported through <see cref="Played"/>.</summary>
    public class AudioSource : Behaviour
    {
        private bool _playing;
        private double _endsAt;

        /// <summary>Raised for each sound started: the source, the clip and the volume it plays at.</summary>
        public static event Action<AudioSource, AudioClip, float> Played;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>True after Play until Stop, or until a clip that does not loop has run out.</summary>
        public bool isPlaying => _playing && (loop || Time.realtimeSinceStartupAsDouble < _endsAt);

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _endsAt = Time.realtimeSinceStartupAsDouble + clip.length / Math.Max(Math.Abs(pitch), 0.01f);
            Played?.Invoke(this, clip, volume);
        }

        public void Stop() => _playing = false;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip != null) Played?.Invoke(this, clip, volume * volumeScale);
        }
    }

    public static class AudioListener
    {
        /// <summary>Master volume, 0..1.</summary>
        public static float volume { get; set; } = 1f;
    }
}
