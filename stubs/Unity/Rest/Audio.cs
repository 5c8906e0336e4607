// Stand-in for the Unity engine's audio: clips and sources. Nothing is heard; a source records
// what it was asked to play (PlayOneShot calls, Play/Stop of its clip).
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic,
        Linear,
        Custom,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff,
    }

    public class AnimationCurve { }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        // Stand-in: one recorded PlayOneShot.
        public struct OneShot
        {
            public AudioClip clip;
            public float volume;
            // The source's own volume when it played (heard at volume * sourceVolume).
            public float sourceVolume;
            public float pitch;
            public float time;
        }

        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public float spread;
        public AudioMixerGroup outputAudioMixerGroup;
        // Playback position in seconds of the playing clip.
        public float time;

        [SerializeField] AnimationCurve customRolloff;
        [System.NonSerialized] float playStarted = -1f;

        // Stand-in: every PlayOneShot this source was asked to play, in order.
        [System.NonSerialized] public readonly List<OneShot> OneShots = new List<OneShot>();

        // A looping clip plays until stopped; otherwise until its remaining length has passed at this pitch.
        public bool isPlaying
        {
            get
            {
                if (playStarted < 0f || clip == null) return false;
                if (loop) return true;
                float rate = Mathf.Abs(pitch) > 0f ? Mathf.Abs(pitch) : 1f;
                return Time.time - playStarted < (clip.length - time) / rate;
            }
        }

        void Awake()
        {
            if (playOnAwake && clip != null) Play();
        }

        public void Play()
        {
            playStarted = Time.time;
        }

        public void Stop()
        {
            playStarted = -1f;
            time = 0f;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            OneShots.Add(new OneShot { clip = clip, volume = volumeScale, sourceVolume = volume, pitch = pitch, time = Time.time });
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            if (type == AudioSourceCurveType.CustomRolloff) customRolloff = curve;
        }

        public AnimationCurve GetCustomCurve(AudioSourceCurveType type)
        {
            return type == AudioSourceCurveType.CustomRolloff ? customRolloff : null;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
