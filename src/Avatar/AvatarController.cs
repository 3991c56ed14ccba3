/*
 * Drives a VRM avatar's speech playback and passes expression, gesture and loading requests on to
 * sibling components. Speech arrives in one of two ways: as a single base64 WAV in StartTalking,
 * or as a PCM stream that BeginTalkingStream opens, AppendStreamingAudio feeds and
 * EndTalkingStream closes. Each start path sets isTalking, tells the idle animator and notifies
 * the idle camera that interaction began. Update then polls every frame; once the clip or stream
 * finishes, it tears the state down, resets the mouth and raises OnTalkingFinished. The
 * streamingClip field records which of the two paths is active and is shared by all speech
 * methods.
 */
using System;
using UnityEngine;

namespace DigitalHuman.Avatar
{
    public class AvatarController : MonoBehaviour
    {
        [Header("Components")]
        [SerializeField] private AvatarLoader avatarLoader;
        [SerializeField] private LipSyncController lipSyncController;
        [SerializeField] private ExpressionController expressionController;
        [SerializeField] private GestureController gestureController;
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private IdleAnimator idleAnimator;
        [SerializeField] private DigitalHuman.Interaction.EmotionParticles emotionParticles;

        [Header("State")]
        [SerializeField] private bool isTalking = false;
        /// <summary>
        /// Raised once per talk, from Update, after the idle animator, mouth and camera have been
        /// reset.
        /// </summary>
        public event Action OnTalkingFinished;

        /// <summary>
        /// Non-null only while a streamed talk is open or finishing. Its presence switches Update's
        /// finish test from the AudioSource to the stream's own IsFinished flag.
        /// </summary>
        private StreamingAudioClip streamingClip;

        private void Update()
        {
            if (!isTalking) return;

            // For a stream, the end is read from streamingClip.IsFinished rather than from the
            // AudioSource. For a decoded WAV clip, the end is the moment the AudioSource stops
            // playing.
            if (streamingClip != null ? streamingClip.IsFinished : !audioSource.isPlaying)
            {
                isTalking = false;
                // A finished stream is stopped and detached from both the AudioSource and lip
                // sync, so the next talk starts from an empty source.
                if (streamingClip != null)
                {
                    audioSource.Stop();
                    audioSource.clip = null;
                    lipSyncController?.SetStreamingSource(null);
                    streamingClip = null;
                }
#pragma warning disable CS0618
                // CS0618 is the obsolete-member warning, and it is silenced around this assignment
                // only.
                if (idleAnimator != null) idleAnimator.IsTalking = false;
#pragma warning restore CS0618
                lipSyncController?.ResetMouth();
                FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>()?.OnInteractionEnd();
                OnTalkingFinished?.Invoke();
                Debug.Log("[Avatar] Finished talking");
            }
        }

        public void StartTalking(DigitalHuman.App.StartTalkingPayload payload)
        {
            // An empty or missing audio_b64 only logs a warning and leaves the talking state
            // unchanged.
            if (!string.IsNullOrEmpty(payload.audio_b64))
            {
                Debug.Log($"[Avatar] audio_b64 length: {payload.audio_b64.Length}");
                try
                {
                    // Any failure in this block, such as invalid base64, is caught below and only
                    // logged, so isTalking keeps its previous value.
                    byte[] wavBytes = Convert.FromBase64String(payload.audio_b64);
                    Debug.Log($"[Avatar] WAV bytes: {wavBytes.Length}");
                    // A null result from ToAudioClip is treated as a failed decode: nothing is
                    // played and talking does not start.
                    AudioClip clip = WavUtility.ToAudioClip(wavBytes, "tts_clip");
                    if (clip != null)
                    {
                        Debug.Log($"[Avatar] Clip: {clip.length}s, {clip.frequency}Hz, {clip.channels}ch, {clip.samples} samples");
                        audioSource.clip = clip;
                        // Replaces any clip in progress, a stream included, so that Update ends
                        // talking on this clip.
                        if (streamingClip != null)
                        {
                            lipSyncController?.SetStreamingSource(null);
                            streamingClip = null;
                        }
                        audioSource.Play();
                        isTalking = true;
                        if (idleAnimator != null) idleAnimator.IsTalking = true;
                        FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>()?.OnInteractionStart();
                    }
                    else
                    {
                        Debug.LogError("[Avatar] WavUtility returned null clip");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[Avatar] Audio decode error: {e.Message}");
                }
            }
            else
            {
                Debug.LogWarning("[Avatar] No audio_b64 in payload");
            }
            Debug.Log($"[Avatar] Start talking: {payload.text}");
        }

        public void StopTalking()
        {
            // Stops without raising OnTalkingFinished, unlike a natural finish in Update; the idle
            // animator and camera are reset as there.
            if (isTalking)
            {
                if (idleAnimator != null) idleAnimator.IsTalking = false;
                FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>()?.OnInteractionEnd();
            }
            audioSource.Stop();
            audioSource.clip = null;
            if (streamingClip != null)
            {
                lipSyncController?.SetStreamingSource(null);
                streamingClip = null;
            }
            isTalking = false;
            lipSyncController?.ResetMouth();
        }

        public void BeginTalkingStream(int sampleRate, int channels, string text)
        {
            // Cancel any existing streaming clip
            if (streamingClip != null)
            {
                // StopTalking ends the previous stream without raising OnTalkingFinished. A
                // non-streamed clip that is still playing is not stopped here; the clip assignment
                // below simply replaces it.
                StopTalking();
            }

            streamingClip = new StreamingAudioClip(sampleRate, channels, 30);
            audioSource.clip = streamingClip.Clip;
            audioSource.loop = false;
            audioSource.Play();

            // Feed lip sync from same streaming buffer
            lipSyncController?.SetStreamingSource(streamingClip);

            isTalking = true;
            if (idleAnimator != null) idleAnimator.IsTalking = true;
            FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>()?.OnInteractionStart();
            Debug.Log($"[Avatar] Begin streaming: {sampleRate}Hz {channels}ch — {text}");
        }

        public void AppendStreamingAudio(byte[] pcmBytes)
        {
            // Bytes that arrive with no open stream are dropped by the null-conditional call.
            streamingClip?.AppendPcm16(pcmBytes);
        }

        public void EndTalkingStream()
        {
            // Only marks the stream as ended; talking continues until Update sees IsFinished. Does
            // nothing when no stream is open.
            streamingClip?.MarkEnded();
        }

        public void SetExpression(string expressionName, float weight, float duration)
        {
            expressionController?.SetExpression(expressionName, weight, duration);
            // The expression name also goes to the particle effect, whether or not an expression
            // controller is assigned.
            emotionParticles?.OnEmotionChanged(expressionName);
        }

        public void PlayAnimation(string animationName)
        {
            gestureController?.PlayGesture(animationName);
        }

        /// <summary>
        /// Because this is async void, callers cannot await the load, and an exception from LoadVRM
        /// is not returned to them.
        /// </summary>
        public async void LoadAvatar(string vrmPath)
        {
            await avatarLoader.LoadVRM(vrmPath);
        }

        public async void LoadAvatarFromBytes(byte[] vrmBytes)
        {
            await avatarLoader.LoadVRMFromBytes(vrmBytes);
        }

        public void ClearAvatar()
        {
            avatarLoader.ClearAvatar();
        }
    }
}
