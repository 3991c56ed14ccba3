using System;
using System.Collections;
using System.IO;
using UnityEngine;
using UniVRM10;
using UniGLTF;

namespace DigitalHuman.Core
{
    /// <summary>
    /// Plays VRMA files by loading them as a separate GameObject and handing the animation instance
    /// to the VRM runtime. Only one VRMA is kept live at a time.
    /// </summary>
    public class VrmaPlayer : MonoBehaviour
    {
        private Vrm10Instance vrmInstance;
        private Vrm10AnimationInstance currentVrma;
        private GameObject currentVrmaObj;
        private Coroutine playCoroutine;
        private Vector3 prePlayPosition;
        private bool reinitializedForSwap;

        private void EnsureVrm()
        {
            if (vrmInstance == null)
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
        }

        /// <summary>
        /// Play a VRMA animation file. Loads it via ImporterContext, then applies
        /// the resulting animation to the loaded VRM.
        /// </summary>
        public async void PlayVrma(string path, bool loop = false)
        {
            EnsureVrm();
            if (vrmInstance == null)
            {
                Debug.LogError("[VrmaPlayer] No Vrm10Instance found — cannot play VRMA");
                return;
            }
            if (!File.Exists(path))
            {
                Debug.LogError($"[VrmaPlayer] VRMA file not found: {path}");
                return;
            }

            // Save current position before playing, unless a playing VRMA has already moved it
            if (currentVrmaObj == null) prePlayPosition = vrmInstance.transform.position;

            StopVrma();
            reinitializedForSwap = false;

            try
            {
                Debug.Log($"[VrmaPlayer] Loading VRMA: {path}");
                byte[] bytes = File.ReadAllBytes(path);
                var glbData = new global::UniGLTF.GlbLowLevelParser(path, bytes).Parse();
                var vrmaData = new VrmAnimationData(glbData);

                using (var loader = new VrmAnimationImporter(
                    vrmaData,
                    null,
                    null,
                    null))
                {
                    // Lets the importer yield to the frame loop when a step exceeds the given time
                    // budget, keeping loading from stalling the frame.
                    var awaiter = new RuntimeOnlyAwaitCaller(0.001f);
                    var instance = await loader.LoadAsync(awaiter, null);
                    // A play call made while this one was loading may have finished first; its
                    // VRMA is stopped and destroyed before this one takes its place.
                    if (currentVrmaObj != null) StopVrma();

                    currentVrmaObj = instance.gameObject;
                    currentVrma = instance.GetComponent<Vrm10AnimationInstance>();

                    if (currentVrma == null)
                    {
                        Debug.LogError("[VrmaPlayer] Loaded VRMA has no Vrm10AnimationInstance component");
                        UnityEngine.Object.Destroy(currentVrmaObj);
                        currentVrmaObj = null;
                        return;
                    }

                    // Hide box-man debug visualization
                    currentVrma.ShowBoxMan(false);

                    // Assign to the VRM instance (this is what actually drives the model)
                    vrmInstance.Runtime.VrmAnimation = currentVrma;

                    // Play the animation
                    var anim = currentVrmaObj.GetComponent<UnityEngine.Animation>();
                    if (anim != null && anim.clip != null)
                    {
                        // A looping clip gets no stop timer, so it plays until StopVrma or another
                        // PlayVrma.
                        anim.clip.wrapMode = loop ? WrapMode.Loop : WrapMode.Once;
                        anim.Play();

                        float duration = anim.clip.length;
                        Debug.Log($"[VrmaPlayer] Playing VRMA: duration={duration:F2}s, loop={loop}");

                        if (!loop)
                        {
                            // Uses the clip length rather than Animation events. The extra 0.1 s
                            // in StopAfter lets the last frame be shown before teardown.
                            playCoroutine = StartCoroutine(StopAfter(duration));
                        }
                    }
                    else
                    {
                        Debug.LogWarning("[VrmaPlayer] VRMA loaded but no Animation/clip found — pose may be static");
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[VrmaPlayer] Failed to load VRMA: {ex.GetType().Name}: {ex.Message}");
                Debug.LogError($"[VrmaPlayer] Stack: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Stop currently playing VRMA animation.
        /// Clears VrmAnimation on the VRM instance and destroys the VRMA GameObject.
        /// </summary>
        public void StopVrma()
        {
            if (playCoroutine != null)
            {
                StopCoroutine(playCoroutine);
                playCoroutine = null;
            }

            if (vrmInstance != null && vrmInstance.Runtime != null)
            {
                vrmInstance.Runtime.VrmAnimation = null;
            }

            if (currentVrmaObj != null)
            {
                UnityEngine.Object.Destroy(currentVrmaObj);
                currentVrmaObj = null;
                currentVrma = null;
            }

            // Restore VRM position
            if (vrmInstance != null)
            {
                vrmInstance.transform.position = prePlayPosition;
            }

            // Reset muscle animation offset so IdleAnimator can take over cleanly
            var muscleAnim = GetComponent<MuscleAnimPlayer>();
            if (muscleAnim != null)
            {
                muscleAnim.SmoothReset(0.4f);
            }
        }

        private IEnumerator StopAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds + 0.1f);
            Debug.Log("[VrmaPlayer] VRMA playback finished");
            StopVrma();
        }

        /// <summary>
        /// Called after model swap to clear stale GameObject references.
        /// </summary>
        public void Reinitialize()
        {
            if (playCoroutine != null)
            {
                StopCoroutine(playCoroutine);
                playCoroutine = null;
            }
            if (currentVrmaObj != null)
            {
                UnityEngine.Object.Destroy(currentVrmaObj);
                currentVrmaObj = null;
                currentVrma = null;
            }
            vrmInstance = null;
            // Marks that cleanup already happened for the swap, so OnDestroy skips StopVrma until a
            // new VRMA is played. That call would otherwise write prePlayPosition onto a model
            // reference that is no longer valid.
            reinitializedForSwap = true;
        }

        private void OnDestroy()
        {
            if (reinitializedForSwap) return;
            StopVrma();
        }
    }
}
