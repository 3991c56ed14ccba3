/*
 * Converts a complete 16-bit PCM WAV byte array into a non-streaming Unity AudioClip. The fmt and
 * data chunks are found by scanning for their four-byte tags from offset 12. Format fields are
 * read with BitConverter at fixed offsets inside the fmt chunk, and the data bytes are scaled to
 * floats in the range -1 to 1. Any failed check or exception is logged and returns null instead of
 * throwing.
 */
using System;
using System.IO;
using UnityEngine;

namespace DigitalHuman.Avatar
{
    public static class WavUtility
    {
        public static AudioClip ToAudioClip(byte[] wavData, string clipName = "tts_clip")
        {
            // Anything shorter than the 44-byte minimal canonical header is rejected before any
            // offsets are read.
            if (wavData == null || wavData.Length < 44)
            {
                Debug.LogError("[WavUtility] Invalid WAV data");
                return null;
            }

            try
            {
                // Find "fmt " chunk (not always at offset 12)
                int fmtPos = FindChunk(wavData, "fmt ", 12);
                // The scan starts at 12, just past the RIFF header and WAVE tag, so extra chunks
                // placed before fmt are tolerated.
                if (fmtPos < 0)
                {
                    Debug.LogError("[WavUtility] fmt chunk not found");
                    return null;
                }

                int fmtDataStart = fmtPos + 8;
                // Offsets within the fmt body are channels at +2, sample rate at +4 and bits per
                // sample at +14; the format code at +0 is not checked.
                int channels = BitConverter.ToInt16(wavData, fmtDataStart + 2);
                int sampleRate = BitConverter.ToInt32(wavData, fmtDataStart + 4);
                int bitsPerSample = BitConverter.ToInt16(wavData, fmtDataStart + 14);

                if (bitsPerSample != 16)
                {
                    Debug.LogError($"[WavUtility] Unsupported bits per sample: {bitsPerSample}");
                    return null;
                }

                // Find "data" chunk
                int dataPos = FindChunk(wavData, "data", 12);
                if (dataPos < 0)
                {
                    Debug.LogError("[WavUtility] data chunk not found");
                    return null;
                }

                int dataStart = dataPos + 8;
                // The size field sits 4 bytes after the tag, and samples begin 8 bytes after it.
                int declaredSize = BitConverter.ToInt32(wavData, dataPos + 4);
                int availableBytes = wavData.Length - dataStart;
                Debug.Log($"[WavUtility] data chunk at offset {dataPos}, declared size: {declaredSize}, available: {availableBytes}");

                // Some TTS engines write 0 as data chunk size. Fall back to remaining bytes.
                if (declaredSize <= 0 || declaredSize > availableBytes)
                {
                    declaredSize = availableBytes;
                    Debug.Log($"[WavUtility] Using available bytes as data size: {declaredSize}");
                }
                // The size is still zero or less when the file ends right at the data header.
                if (declaredSize <= 0)
                {
                    Debug.LogError("[WavUtility] data chunk is empty");
                    return null;
                }

                int bytesPerSample = bitsPerSample / 8;
                // For example, 96000 bytes of 16-bit stereo give 48000 interleaved values.
                int sampleCount = declaredSize / bytesPerSample;
                float[] samples = new float[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    int pos = dataStart + (i * bytesPerSample);
                    // The loop stops early if a sample's second byte would fall past the array,
                    // leaving the remaining values at 0.
                    if (pos + 1 >= wavData.Length) break;
                    short pcmValue = BitConverter.ToInt16(wavData, pos);
                    samples[i] = pcmValue / 32768f;
                }

                // Frames per channel: the 48000 stereo values from the example above become 24000
                // frames, which is 0.5 s at 48000 Hz.
                int totalSamples = sampleCount / channels;
                AudioClip clip = AudioClip.Create(clipName, totalSamples, channels, sampleRate, false);
                clip.SetData(samples, 0);

                Debug.Log($"[WavUtility] Created clip: {totalSamples} samples, {sampleRate}Hz, {channels}ch, {(float)totalSamples / sampleRate:F2}s");
                return clip;
            }
            catch (Exception e)
            {
                Debug.LogError($"[WavUtility] Failed to parse WAV: {e.Message}");
                return null;
            }
        }

        private static int FindChunk(byte[] data, string chunkId, int startOffset)
        {
            byte[] target = System.Text.Encoding.ASCII.GetBytes(chunkId);
            // Stopping 8 bytes before the end ensures the 4-byte tag and the size field after it
            // can both be read.
            for (int i = startOffset; i < data.Length - 8; i++)
            {
                // Only the four tag bytes are compared, so the same bytes appearing inside sample
                // data or another chunk also count as a match.
                if (data[i] == target[0] && data[i + 1] == target[1] &&
                    data[i + 2] == target[2] && data[i + 3] == target[3])
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
