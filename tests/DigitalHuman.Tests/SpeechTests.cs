/*
 * Drives the avatar's speech from shell commands and checks the mouth weights, the talking state,
 * the AudioSource, the log and the done_talking messages that result. Three tests load a model
 * first: one speaks a whole base64 WAV, one stops a clip early and then sends bad or missing
 * audio, and one streams PCM between talking_begin, audio_chunk and talking_end. Two tests
 * exercise WavUtility and StreamingAudioClip directly, while the base class still builds the scene
 * for them.
 */
using System;
using System.Linq;
using DigitalHuman.Avatar;
using UnityEngine;
using Xunit;

namespace DigitalHuman.Tests
{
    public class SpeechTests : PlayerTest
    {
        /// <summary>
        /// Base64 of a whole WAV file, header included.
        /// </summary>
        private static string Audio(float seconds) => Convert.ToBase64String(TestFiles.Wav(seconds));

        [Fact]
        public void SpeaksAWavMovesTheMouthAndSendsDoneTalking()
        {
            Load();
            Send("talking_begin", """{"sample_rate":16000,"channels":1,"text":"stream"}""");
            Send("start_talking", $$"""{"audio_b64":"{{Audio(0.5f)}}","text":"hi"}""");
            var idle = Find<IdleAnimator>();
            Assert.True(idle.IsTalking);
            // 0.2 s is 12 frames, well inside the 0.5 s clip.
            Step(0.2f);
            Assert.True(Mouth() > 0.5f);
            Step(0.4f);
            // 0.6 s have been stepped against a 0.5 s clip; Until keeps the clock standing while
            // done_talking comes through.
            Until(() => Sent("done_talking"));
            Assert.False(idle.IsTalking);
            Step(0.1f);
            Assert.Equal(0f, Mouth());
        }

        [Fact]
        public void StopTalkingBadWavAndNoAudio()
        {
            Load();
            Send("start_talking", $$"""{"audio_b64":"{{Audio(1f)}}"}""");
            Step(0.2f);
            Send("stop_talking");
            // 1.2 s is more than the 0.8 s left of the clip, so a finish log would have appeared
            // had the clip kept playing.
            Step(1.2f);
            Assert.False(Find<AudioSource>().isPlaying);
            Assert.Equal(0f, Mouth());
            Assert.False(Logged("[Avatar] Finished talking"));

            // Sixty zero bytes carry no fmt chunk.
            Send("start_talking", $$"""{"audio_b64":"{{Convert.ToBase64String(new byte[60])}}"}""");
            Assert.True(Logged("[WavUtility] fmt chunk not found"));
            Assert.True(Logged("[Avatar] WavUtility returned null clip"));
            Send("start_talking", """{"audio_b64":"not base64!"}""");
            Assert.True(Logged("[Avatar] Audio decode error"));
            Send("start_talking", """{"text":"silent"}""");
            Assert.True(Logged("[Avatar] No audio_b64 in payload"));
            Assert.False(Find<AudioSource>().isPlaying);
        }

        [Fact]
        public void SpeaksAStreamAndFinishesAfterTheBufferDrains()
        {
            Load();
            Send("talking_begin", """{"sample_rate":16000,"channels":1,"text":"stream"}""");
            byte[] wav = TestFiles.Wav(0.5f);
            // Skips the 44-byte WAV header, so the chunk holds only the 8000 16-bit samples.
            Send("audio_chunk", $$"""{"pcm_b64":"{{Convert.ToBase64String(wav, 44, wav.Length - 44)}}"}""");
            Send("talking_end");
            Step(0.3f);
            Assert.True(Mouth() > 0.3f);
            // 0.5 s of speech and 0.5 s of padding drain, then 0.7 s of tail.
            Step(1.3f);
            Assert.False(Logged("[Avatar] Finished talking"));
            // The 1.6 s stepped so far falls short of the 1.7 s; another 0.5 s passes it.
            Step(0.5f);
            Until(() => Sent("done_talking"));
            Assert.Null(Find<AudioSource>().clip);
        }

        [Fact]
        public void WavUtilityReadsChannelsAndFallsBackOnAZeroDataSize()
        {
            byte[] wav = TestFiles.Wav(0.25f, 8000, 2);
            // Offset 40 is the data size; with it zeroed, the clip still has 2000 samples per
            // channel, which is 0.25 s at 8000 Hz.
            BitConverter.GetBytes(0).CopyTo(wav, 40);
            var clip = WavUtility.ToAudioClip(wav);
            Assert.Equal(2, clip.channels);
            Assert.Equal(8000, clip.frequency);
            Assert.Equal(2000, clip.samples);

            // Offset 34 is bits per sample; 8 in place of 16 yields no clip.
            BitConverter.GetBytes((short)8).CopyTo(wav, 34);
            Assert.Null(WavUtility.ToAudioClip(wav));
            // 43 bytes, one short of the 44-byte header.
            Assert.Null(WavUtility.ToAudioClip(new byte[43]));
        }

        [Fact]
        public void StreamingClipDropsTheOldestOnOverflowAndJoinsASampleSplitAcrossChunks()
        {
            // In this test it holds at most ten samples, as Available shows after twelve are
            // written.
            var stream = new StreamingAudioClip(10, 1, 1);
            // Twelve 16-bit samples, 1000 to 12000, in 24 bytes.
            byte[] pcm = Enumerable.Range(1, 12).SelectMany(i => BitConverter.GetBytes((short)(i * 1000))).ToArray();
            // 13 bytes and then 11: the seventh sample's two bytes are split between the calls.
            stream.AppendPcm16(pcm.Take(13).ToArray());
            stream.AppendPcm16(pcm.Skip(13).ToArray());
            Assert.Equal(10, stream.Available);

            var source = new GameObject("speaker").AddComponent<AudioSource>();
            source.clip = stream.Clip;
            source.Play();
            Step(0.5f, 0.1f);
            var recent = new float[5];
            stream.GetRecentSamples(recent);
            // 1000 and 2000 were dropped, so the samples start at 3000, and 7000 shows the split
            // sample was rejoined; floats are scaled back by 32768.
            Assert.Equal(new[] { 3000, 4000, 5000, 6000, 7000 }, recent.Select(f => (int)Math.Round(f * 32768)));
            Assert.False(stream.IsFinished);
        }
    }
}
