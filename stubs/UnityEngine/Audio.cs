// Stand-in for the Unity engine's audio: clips hold real sample data; a source's playback time
// follows Time.time. Nothing is heard: each clip that plays is kept in AudioSource.Played.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        float[] _data;

        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return samples / (float)frequency; } }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;
        /// <summary>
        /// Settable here, whereas Unity's AudioClip.loadType is read-only and comes from the clip's
        /// import settings.
        /// </summary>
        public AudioClipLoadType loadType { get; set; }
        public bool preloadAudioData { get; set; } = true;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels],
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
            };
        }

        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
        public bool UnloadAudioData() { loadState = AudioDataLoadState.Unloaded; return true; }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (loadState != AudioDataLoadState.Loaded) return false;
            int from = offsetSamples * channels;
            Array.Copy(_data, from, data, 0, Math.Min(data.Length, _data.Length - from));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int to = offsetSamples * channels;
            Array.Copy(data, 0, _data, to, Math.Min(data.Length, _data.Length - to));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        // Names of the clips that played, for the host to print.
        public static readonly List<string> Played = new List<string>();

        bool _playing;
        float _start, _pos;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        float Elapsed { get { return (Time.time - _start) * pitch; } }
        public bool isPlaying { get { return _playing && (loop || Elapsed < clip.length); } }

        public float time
        {
            get
            {
                if (!_playing) return _pos;
                return loop ? Elapsed % clip.length : Math.Min(Elapsed, clip.length);
            }
            set { if (_playing) _start = Time.time - value / pitch; else _pos = value; }
        }

        public int timeSamples
        {
            get { return (int)(time * clip.frequency); }
            set { time = value / (float)clip.frequency; }
        }

        // Starts from the time set before the call. A clip that is not loaded plays nothing.
        public void Play()
        {
            if (clip == null || clip.loadState != AudioDataLoadState.Loaded) return;
            _start = Time.time - _pos / pitch;
            _pos = 0f;
            _playing = true;
            Played.Add(clip.name);
        }

        public void Stop() { _playing = false; _pos = 0f; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            // An unloaded clip is skipped here, whereas Unity loads a clip's audio data when it is
            // played.
            if (clip != null && clip.loadState == AudioDataLoadState.Loaded) Played.Add(clip.name);
        }
    }
}
