// Stand-in for the Unity engine's audio (the sound device is a stand-in): clips hold samples or
// pull them from a reader callback, and an AudioSource plays in step with the frame clock.
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        private float[] data;
        private PCMReaderCallback reader;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return Create(name, lengthSamples, channels, frequency, stream, null);
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                reader = pcmreadercallback,
                data = pcmreadercallback == null ? new float[lengthSamples * channels] : null,
            };
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (this.data == null) return false;
            int start = offsetSamples * channels;
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data == null) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        /// <summary>Asks a streaming clip's reader for the next frames, as the sound device would.</summary>
        internal void Pull(int frames)
        {
            reader?.Invoke(new float[frames * channels]);
        }
    }

    public class AudioSource : Behaviour
    {
        private double position;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public int timeSamples { get; set; }

        public void Play()
        {
            if (clip == null) return;
            position = 0;
            timeSamples = 0;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            position = 0;
            timeSamples = 0;
        }

        /// <summary>Moves playback on by dt, pulling a streaming clip's frames; stops at the end of a clip that does not loop.</summary>
        internal void Tick(float dt)
        {
            if (!isPlaying || clip == null) return;
            double next = position + dt * (double)clip.frequency;
            int frames = (int)next - (int)position;
            if (frames > 0) clip.Pull(frames);
            position = next;
            if (position >= clip.samples)
            {
                if (loop) position %= clip.samples;
                else
                {
                    Stop();
                    return;
                }
            }
            timeSamples = (int)position;
        }
    }
}
