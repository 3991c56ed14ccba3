using UnityEngine;

namespace DigitalHuman.Avatar
{
    /// <summary>
    /// Byte-oriented streaming audio ring buffer. Receives raw int16 PCM bytes
    /// over arbitrary byte boundaries, converts to float32,
    /// and serves them to Unity's AudioClip
    /// pcmReadCallback loop. Uses a circular float buffer sized for bufferSeconds
    /// of audio with a lock for
    /// thread safety between the callback and the writer.
    ///
    /// Also keeps a recent-samples window so LipSync can read amplitude without racing
    /// the AudioClip callback.
    /// </summary>
    public class StreamingAudioClip
    {
        public AudioClip Clip { get; private set; }
        public int SampleRate { get; }
        public int Channels { get; }

        private readonly float[] ring;

        private int writePos;
        private int readPos;
        private int available;
        private readonly object lockObj = new object();
        private bool ended;
        private const float DrainTailSeconds = 0.7f; // allow pending read chunks + AudioSource output buffer to finish playback
        private float drainedAt = -1f;

        // Recent-samples ring for amplitude queries (LipSync).
        private readonly float[] recent;
        private int recentWrite;

        // The low byte of a sample split across two appends, or -1.
        private int pendingByte = -1;

        public StreamingAudioClip(int sampleRate, int channels, int bufferSeconds = 30)
        {
            SampleRate = sampleRate;
            Channels = channels;

            // Holds bufferSeconds of interleaved audio, e.g. 24000 Hz mono for 30 s is 720000
            // floats.
            ring = new float[sampleRate * channels * bufferSeconds];
            // One second of interleaved samples; windows from GetRecentSamples are capped at this
            // length.
            recent = new float[sampleRate * channels]; // ~1s ring for RMS window

            // The clip length only bounds how long Unity keeps calling OnRead; 30 minutes at the
            // given rate.
            int totalSamples = sampleRate * 60 * 30; // 30 minutes — effectively unending
            Clip = AudioClip.Create(
                "StreamingTTS",
                totalSamples,
                channels,
                sampleRate,
                stream: true,
                pcmreadercallback: OnRead
            );
        }

        /// <summary>
        /// Append raw little-endian int16 PCM bytes (as received from the TTS stream)
        /// into the ring. Overflow silently overwrites the oldest unread samples.
        /// </summary>
        public void AppendPcm16(byte[] pcmBytes)
        {
            // An odd trailing byte is kept and joined to the first byte of the next append.
            if (pendingByte >= 0)
            {
                var joined = new byte[pcmBytes.Length + 1];
                joined[0] = (byte)pendingByte;
                System.Buffer.BlockCopy(pcmBytes, 0, joined, 1, pcmBytes.Length);
                pcmBytes = joined;
            }
            int sampleCount = pcmBytes.Length / 2;
            pendingByte = pcmBytes.Length % 2 == 1 ? pcmBytes[pcmBytes.Length - 1] : -1;
            lock (lockObj)
            {
                for (int i = 0; i < sampleCount; i++)
                {
                    // Little-endian int16, low byte first; dividing by 32768 maps it into -1..just
                    // under 1.
                    short s = (short)(pcmBytes[i * 2] | (pcmBytes[i * 2 + 1] << 8));
                    float f = s / 32768f;
                    ring[writePos] = f;
                    writePos = (writePos + 1) % ring.Length;
                    if (available < ring.Length)
                    {
                        available++;
                    }
                    else
                    {
                        // When full, the read position moves with the write so the oldest unread
                        // sample is discarded.
                        readPos = (readPos + 1) % ring.Length;
                    }
                }
            }
        }

        public void MarkEnded()
        {
            // Pad with ~500ms trailing silence so the AudioClip reader drains cleanly
            // instead of stopping right at the last real sample (which the speaker
            // cuts off mid-word).
            int padSamples = (SampleRate / 2) * Channels;
            lock (lockObj)
            {
                for (int i = 0; i < padSamples; i++)
                {
                    ring[writePos] = 0f;
                    writePos = (writePos + 1) % ring.Length;
                    if (available < ring.Length) available++;
                    else readPos = (readPos + 1) % ring.Length;
                }
                // Set under the lock after the padding so IsFinished cannot report finished before
                // the silence is queued.
                ended = true;
            }
        }

        public bool IsFinished
        {
            get
            {
                lock (lockObj)
                {
                    if (!ended || available > 0) return false;
                    // The drain timer starts at the first query that finds the ring empty after
                    // the end mark, so finishing is seen only if this is polled.
                    if (drainedAt < 0f) drainedAt = Time.realtimeSinceStartup;
                    return Time.realtimeSinceStartup - drainedAt >= DrainTailSeconds;
                }
            }
        }

        public int Available
        {
            get { lock (lockObj) return available; }
        }

        // ── Recent-sample window for LipSync ──

        public int RecentLength => recent.Length;

        /// <summary>
        /// Copy the most recent consumed samples into <paramref name="dest"/> (must be ≤ RecentLength).
        /// Oldest first, newest last. Non-blocking.
        /// </summary>
        public void GetRecentSamples(float[] dest)
        {
            lock (lockObj)
            {
                int n = Mathf.Min(dest.Length, recent.Length);
                // Start is n samples behind the write index, wrapped, so output runs oldest to
                // newest.
                int start = (recentWrite - n + recent.Length) % recent.Length;
                for (int i = 0; i < n; i++)
                {
                    dest[i] = recent[(start + i) % recent.Length];
                }
            }
        }

        private void OnRead(float[] data)
        {
            lock (lockObj)
            {
                int i = 0;
                // Every sample given to Unity is also copied into the recent ring for lip sync.
                while (i < data.Length && available > 0)
                {
                    float s = ring[readPos];
                    data[i++] = s;
                    recent[recentWrite] = s;
                    recentWrite = (recentWrite + 1) % recent.Length;
                    readPos = (readPos + 1) % ring.Length;
                    available--;
                }
                // Underrun is filled with silence so the stream keeps playing without stale data;
                // the silence goes to the recent ring too.
                while (i < data.Length)
                {
                    data[i++] = 0f;
                    recent[recentWrite] = 0f;
                    recentWrite = (recentWrite + 1) % recent.Length;
                }
            }
        }
    }
}
