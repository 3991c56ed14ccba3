/*
 * Drives the VRM mouth each frame from audio loudness. A StreamingAudioClip set through
 * SetStreamingSource is read through its recent-samples window and reduced to RMS. Otherwise the
 * AudioSource's playing clip is copied once into a cache and sampled around the playhead. Loudness
 * times sensitivity becomes a target opening, and the current opening eases toward it at separate
 * rates for opening and closing. A vowel chosen by loudness changes at random intervals, and each
 * frame all five vowel weights are cleared before only the current one is set.
 */
using UnityEngine;
using UniVRM10;

namespace DigitalHuman.Avatar
{
    /// <summary>
    /// Controls VRM blendShape mouth movement (あ い う え お) driven by audio amplitude.
    /// </summary>
    public class LipSyncController : MonoBehaviour
    {
        [SerializeField] private AudioSource audioSource;
        /// <summary>
        /// Multiplier from RMS to mouth opening; at 8, an RMS of 0.125 or more opens the mouth
        /// fully.
        /// </summary>
        [SerializeField] private float sensitivity = 8f;
        /// <summary>
        /// Lerp rates per second, smoothUp while opening and smoothDown while closing, so the mouth
        /// opens faster than it closes.
        /// </summary>
        [SerializeField] private float smoothUp = 25f;
        [SerializeField] private float smoothDown = 15f;

        private UniVRM10.Vrm10Instance vrmInstance;
        private float[] clipData;
        private int clipChannels;
        private int clipFrequency;
        private StreamingAudioClip streamingSource;
        private float[] streamingWindow;

        // Current lip shape
        private float currentOpen;
        private int currentVowel;
        /// <summary>
        /// Time.time value after which a new vowel may be picked.
        /// </summary>
        private float nextVowelTime;

        // Vowel expression keys in order: あ い う え お
        private static readonly UniVRM10.ExpressionKey[] vowels = new[]
        {
            UniVRM10.ExpressionKey.Aa,
            UniVRM10.ExpressionKey.Ih,
            UniVRM10.ExpressionKey.Ou,
            UniVRM10.ExpressionKey.Ee,
            UniVRM10.ExpressionKey.Oh
        };

        public void SetStreamingSource(StreamingAudioClip src)
        {
            streamingSource = src;
            if (src != null)
            {
                // The window holds about 1/33 s of interleaved samples; for example, 24000 Hz mono
                // gives 727 samples.
                int n = Mathf.Max(1, src.SampleRate / 33) * src.Channels;
                streamingWindow = new float[n];
            }
            else
            {
                streamingWindow = null;
            }
            // Clearing the clip cache means a later fallback to the AudioSource clip copies fresh
            // samples.
            clipData = null; // restart with fresh sample cache path
        }

        private void LateUpdate()
        {
            if (vrmInstance == null)
            {
                // The lookup repeats every frame until a VRM instance exists under this object, so
                // the model can be loaded after this component starts.
                vrmInstance = GetComponentInChildren<UniVRM10.Vrm10Instance>();
                if (vrmInstance == null) return;
            }

            if (audioSource == null) return;

            float targetOpen = 0f;

            // A streaming source takes priority over the AudioSource's clip whenever it is set,
            // even while it is silent.
            if (streamingSource != null)
            {
                streamingSource.GetRecentSamples(streamingWindow);
                float rms = RmsOf(streamingWindow);
                targetOpen = Mathf.Clamp01(rms * sensitivity);
                // A vowel changes only while the target is above 0.05, and no sooner than 60 to
                // 150 ms after the last change.
                if (Time.time >= nextVowelTime && targetOpen > 0.05f)
                {
                    PickVowel(targetOpen);
                    nextVowelTime = Time.time + Random.Range(0.06f, 0.15f);
                }
            }
            else if (audioSource.isPlaying && audioSource.clip != null)
            {
                // Cache clip samples on first use
                if (clipData == null)
                {
                    clipChannels = audioSource.clip.channels;
                    clipFrequency = audioSource.clip.frequency;
                    // The clip's samples count is per channel, so the interleaved cache is
                    // multiplied by channels.
                    clipData = new float[audioSource.clip.samples * clipChannels];
                    audioSource.clip.GetData(clipData, 0);
                }

                float rawAmplitude = GetAmplitude();
                targetOpen = Mathf.Clamp01(rawAmplitude * sensitivity);
                if (Time.time >= nextVowelTime && targetOpen > 0.05f)
                {
                    PickVowel(targetOpen);
                    nextVowelTime = Time.time + Random.Range(0.06f, 0.15f);
                }
            }
            else
            {
                // Reset cache so next playback rebuilds it
                if (clipData != null) clipData = null;
            }

            // Smooth toward target (ease-out)
            float speed = targetOpen > currentOpen ? smoothUp : smoothDown;
            // The ease depends on frame rate: at 60 fps, opening covers 25/60, about 42% of the
            // remaining gap per frame, and closing covers 15/60, which is 25%.
            currentOpen = Mathf.Lerp(currentOpen, targetOpen, Time.deltaTime * speed);

            // Apply: reset all vowels then set only the current one
            for (int i = 0; i < vowels.Length; i++)
                vrmInstance.Runtime.Expression.SetWeight(vowels[i], 0f);

            // Below 0.01 the mouth stays fully closed instead of holding a tiny residual weight.
            if (currentOpen > 0.01f)
            {
                vrmInstance.Runtime.Expression.SetWeight(vowels[currentVowel], currentOpen);
            }
        }

        private static float RmsOf(float[] buf)
        {
            if (buf == null || buf.Length == 0) return 0f;
            float sum = 0f;
            for (int i = 0; i < buf.Length; i++) sum += buf[i] * buf[i];
            // RMS is the square root of the mean squared sample, taken over all interleaved values
            // in the window.
            return Mathf.Sqrt(sum / buf.Length);
        }

        private float GetAmplitude()
        {
            if (clipData == null) return 0f;

            // timeSamples is the playhead in per-channel samples, matching the totalSamples
            // computed next.
            int currentSample = audioSource.timeSamples;
            int totalSamples = clipData.Length / clipChannels;
            if (currentSample < 0 || currentSample >= totalSamples)
                return 0f;

            // Average amplitude over a small window
            int windowSize = Mathf.Max(1, clipFrequency / 100); // ~10ms window
            // The window spans windowSize samples on each side of the playhead, clamped to the
            // clip; at 48000 Hz windowSize is 480, giving up to 961 samples.
            int start = Mathf.Max(0, currentSample - windowSize);
            int end = Mathf.Min(totalSamples - 1, currentSample + windowSize);

            float sum = 0f;
            for (int i = start; i <= end; i++)
            {
                // Index i * clipChannels picks the first channel of frame i in the interleaved
                // cache.
                float sample = clipData[i * clipChannels]; // use first channel
                sum += sample * sample;
            }
            return Mathf.Sqrt(sum / (end - start + 1));
        }

        /// <summary>
        /// Indices follow the vowels array: 0 Aa, 1 Ih, 2 Ou, 3 Ee, 4 Oh.
        /// </summary>
        private void PickVowel(float amplitude)
        {
            // Louder amplitude → open mouth more distinctly
            if (amplitude > 0.5f)
                currentVowel = Random.value > 0.4f ? 0 : 4; // あ or お (most common)
            else if (amplitude > 0.2f)
                currentVowel = Random.Range(0, 5); // any vowel
            else
                currentVowel = Random.value > 0.5f ? 1 : 2; // い or う (smaller mouth shapes)
        }

        public void ResetMouth()
        {
            currentOpen = 0f;
            // Clearing the cache makes the next clip playback copy its samples again.
            clipData = null; // Reset cache so next play rebuilds it
        }
    }
}
