// Stands in for the engine's audio (UnityEngine): generated clips and sources; Play adds a line to
// StandIn.Sounds ("<clip name> <length>s") instead of making sound.
// A plain stand-in written for the mod's stand-in; it is not the real engine.
using System;
using System.Globalization;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            AudioClip clip = new AudioClip { samples = lengthSamples, channels = channels, frequency = frequency };
            clip.name = name;
            clip.data = new float[Math.Max(0, lengthSamples * channels)];
            return clip;
        }
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, Math.Min(start, this.data.Length), Math.Max(0, Math.Min(data.Length, this.data.Length - start)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioClip clip { get; set; }
        public void Play()
        {
            if (clip == null) return;
            StandIn.Sounds.Add(clip.name + " " + clip.length.ToString("0.00", CultureInfo.InvariantCulture) + "s");
        }
    }
}
