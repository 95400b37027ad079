// Stand-in for the Unity engine (no Unity on these machines): audio clips and sources, written from
// the way src/ calls them. No sound is made; a source's play state and time follow the unscaled
// clock, so music runs on while the game is paused.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        AudioClip() { }

        public float length { get; private set; }

        // A silent clip standing in for a missing sound file.
        public static AudioClip Blank(string name, float length) => new AudioClip { name = name, length = length };
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip clipValue;
        bool playing;
        float startedAt, from;
        readonly List<float> oneShotsUntil = new List<float>();

        static float Now => Time.unscaledTime;

        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;

        float volumeValue = 1f;
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }

        // Another clip stops the one playing (one-shots play on).
        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (ReferenceEquals(value, clipValue)) return;
                playing = false;
                from = 0f;
                clipValue = value;
            }
        }

        float Length => clipValue != null ? clipValue.length : 0f;
        float Position => from + (Now - startedAt) * pitch;

        // Ends a non-looping clip once its length has passed, and forgets finished one-shots; a
        // source whose object was switched off has stopped.
        void Settle()
        {
            if (!isActiveAndEnabled) { Stop(); return; }
            if (playing && (clipValue == null || (!loop && Position >= Length))) { playing = false; from = 0f; }
            oneShotsUntil.RemoveAll(until => Now >= until);
        }

        public bool isPlaying
        {
            get
            {
                Settle();
                return playing || oneShotsUntil.Count > 0;
            }
        }

        public float time
        {
            get
            {
                Settle();
                if (!playing) return from;
                float p = Position;
                return loop && Length > 0f ? p % Length : Math.Min(p, Length);
            }
            set
            {
                from = Mathf.Clamp(value, 0f, Length);
                startedAt = Now;
            }
        }

        // Starts from `time` when stopped, from the beginning when already playing.
        public void Play()
        {
            if (clipValue == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            Settle();
            if (playing) from = 0f;
            playing = true;
            startedAt = Now;
        }

        public void Stop()
        {
            playing = false;
            from = 0f;
            oneShotsUntil.Clear();
        }

        // Plays over whatever else the source plays; counts toward isPlaying until the clip ends.
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            oneShotsUntil.Add(Now + clip.length / Math.Max(Math.Abs(pitch), 1e-6f));
        }
    }
}
