// Stand-in for the Unity engine: audio clips and sources, animation curves. Playing prints a line.
using System;
using System.Globalization;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { }
    public enum AudioSourceCurveType { CustomRolloff }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        // The samples are not kept (nothing reads them back): true when they fit.
        public bool SetData(float[] data, int offsetSamples) =>
            data != null && offsetSamples >= 0 && offsetSamples * channels + data.Length <= samples * channels;
    }

    public class AudioSource : Behaviour
    {
        AnimationCurve rolloff;
        float playStart = float.NegativeInfinity;
        public AudioClip clip;
        public bool playOnAwake = true, mute;
        public float volume = 1, spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// Nothing is heard: this is true from Play until the clip's length has passed on
        /// Time.time, where Unity reports the real playback state.
        /// </summary>
        public bool isPlaying => clip && Time.time < playStart + clip.length;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloff;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;
        public void Stop() => playStart = float.NegativeInfinity;
        public void Play()
        {
            if (!clip) return;
            playStart = Time.time;
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "audio: {0} plays '{1}' {2:0.00}s volume {3:0.00}", name, clip.name, clip.length, volume));
        }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        // Linear between keys, held beyond the ends.
        public float Evaluate(float time)
        {
            // Key tangents are ignored here, while Unity's curves interpolate with them.
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[^1].value;
        }
    }
}
