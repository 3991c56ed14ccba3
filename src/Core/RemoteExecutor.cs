/*
 * Drives a VRM avatar from outside calls. LateUpdate finds the model, then caches its Animator, a
 * face mesh and its bones, and the public methods set blend shapes, VRM expressions, bone
 * rotations and the camera through that cache. A keyframe animation arrives as JSON and is parsed
 * with JsonUtility. A coroutine then interpolates between its keyframes, eases each touched bone
 * and blend shape back to the value captured before playback, and re-enables IdleAnimator. A
 * snapshot of the humanoid bones is taken a few frames after a model is detected and is used by
 * ResetToInitialPose. OnModelSwap clears all cached state so that LateUpdate picks up the next
 * model.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UniVRM10;

namespace DigitalHuman.Core
{
    public class RemoteExecutor : MonoBehaviour
    {
        /// <summary>
        /// JsonUtility fills these public fields by matching JSON key names, so renaming a field
        /// changes the JSON format that is accepted.
        /// </summary>
        [Serializable] public class KeyframeAnimation { public float duration; public bool loop; public Keyframe[] keyframes; }
        /// <summary>
        /// time is compared with the seconds elapsed since the start of the current playback pass.
        /// </summary>
        [Serializable] public class Keyframe { public float time; public BoneData[] bones; public BlendShapeData[] blendshapes; }
        /// <summary>
        /// x, y and z are Euler angles in degrees, applied as a local rotation through
        /// Quaternion.Euler. name is resolved by GetBone, as a HumanBodyBones name or as a child
        /// transform name.
        /// </summary>
        [Serializable] public class BoneData { public string name; public float x, y, z; }
        /// <summary>
        /// weight goes straight to SetBlendShapeWeight on the face mesh, looked up by name.
        /// </summary>
        [Serializable] public class BlendShapeData { public string name; public float weight; }

        private UniVRM10.Vrm10Instance vrmInstance;
        private Animator animator;
        private SkinnedMeshRenderer faceMesh;
        private Camera mainCam;
        /// <summary>
        /// Keys are names exactly as requested, so "spine" and "Spine" get separate entries. Only
        /// bones that were found are stored.
        /// </summary>
        private Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        private Coroutine animationCoroutine;
        /// <summary>
        /// Holds the ease-back coroutine started at the end of a non-looping playback.
        /// </summary>
        private Coroutine restoreCoroutine;
        /// <summary>
        /// Captured by SaveInitialState for the bones one animation references, and used as the
        /// targets when restoring.
        /// </summary>
        private Dictionary<string, Quaternion> savedBoneRotations = new Dictionary<string, Quaternion>();
        private Dictionary<string, float> savedBlendShapes = new Dictionary<string, float>();
        
        void Start()
        {
            // Find components
            mainCam = Camera.main;
        }
        
        void LateUpdate()
        {
            // Auto-initialize if VRM is loaded (no external caller needed)
            // Re-check each frame in case model was swapped
            if (vrmInstance == null)
            {
                // GetComponentInChildren also checks this GameObject itself, so the component may
                // sit here or on any descendant.
                vrmInstance = GetComponentInChildren<UniVRM10.Vrm10Instance>();
                if (vrmInstance != null)
                {
                    animator = vrmInstance.GetComponent<Animator>();
                    boneCache.Clear();
                    // The first renderer whose shared mesh has more than 50 blend shapes becomes
                    // the face mesh. If none qualifies, this loop leaves faceMesh unassigned.
                    foreach (var r in vrmInstance.GetComponentsInChildren<SkinnedMeshRenderer>())
                        if (r.sharedMesh != null && r.sharedMesh.blendShapeCount > 50) { faceMesh = r; break; }
                    // Restarting the counter and the flag makes LateUpdate take a fresh pose
                    // snapshot for the newly detected model.
                    framesSinceInit = 0;
                    initialPoseSaved = false;
                    UnityEngine.Debug.Log("[RemoteExecutor] Initialized (new model detected)");
                }
            }
            
            // Save initial pose with delay after VRM load
            if (vrmInstance != null && !initialPoseSaved)
            {
                framesSinceInit++;
                // The counter reaches 1 on the detection frame itself, so the snapshot is taken on
                // the eleventh LateUpdate counting that frame.
                if (framesSinceInit > 10)
                {
                    SaveInitialPose();
                    initialPoseSaved = true;
                }
            }
        }
        
        /// <summary>
        /// Keyed by the HumanBodyBones name string. ResetToInitialPose parses each key back into
        /// the enum.
        /// </summary>
        private Dictionary<string, Quaternion> initialBoneRotations = new Dictionary<string, Quaternion>();
        private bool initialPoseSaved = false;
        private int framesSinceInit = 0;
        
        
        private void SaveInitialPose()
        {
            // LateUpdate marks the pose as saved even after this early return, so with no Animator
            // the snapshot stays empty until the next model is detected.
            if (animator == null) return;
            
            initialBoneRotations.Clear();
            foreach (HumanBodyBones bone in Enum.GetValues(typeof(HumanBodyBones)))
            {
                // LastBone marks the end of the enum and is not a real bone, so it is not passed
                // to GetBoneTransform.
                if (bone == HumanBodyBones.LastBone) continue;
                var t = animator.GetBoneTransform(bone);
                if (t != null)
                {
                    initialBoneRotations[bone.ToString()] = t.localRotation;
                }
            }
            UnityEngine.Debug.Log($"[RemoteExecutor] Saved initial pose: {initialBoneRotations.Count} bones");
        }
        
        /// <summary>Stop animation and re-enable IdleAnimator</summary>
        public void StopAnimation()
        {
            // The animation coroutine clears itself only after the ease-back finishes, so this
            // branch also catches a playback that is in its restore phase.
            if (animationCoroutine != null)
            {
                StopCoroutine(animationCoroutine);
                animationCoroutine = null;
                if (restoreCoroutine != null) StopCoroutine(restoreCoroutine);
            }
            // IdleAnimator is re-enabled even when no animation was running.
            var idle = GetComponent<DigitalHuman.Avatar.IdleAnimator>();
            if (idle != null) idle.enabled = true;
        }
        
        /// <summary>Called when VRM model is swapped — full reset</summary>
        public void OnModelSwap()
        {
            // Stop any running animation
            if (animationCoroutine != null)
            {
                StopCoroutine(animationCoroutine);
                animationCoroutine = null;
                if (restoreCoroutine != null) StopCoroutine(restoreCoroutine);
            }
            
            // Reset cached references (will re-init on next LateUpdate)
            vrmInstance = null;
            animator = null;
            faceMesh = null;
            boneCache.Clear();
            initialBoneRotations.Clear();
            initialPoseSaved = false;
            savedBoneRotations.Clear();
            savedBlendShapes.Clear();
            framesSinceInit = 0;
            
            UnityEngine.Debug.Log("[RemoteExecutor] Full reset for model swap");
        }
        
        /// <summary>Reset pose immediately to saved initial pose</summary>
        public void ResetToInitialPose()
        {
            // Stop any running animation
            if (animationCoroutine != null)
            {
                StopCoroutine(animationCoroutine);
                animationCoroutine = null;
                if (restoreCoroutine != null) StopCoroutine(restoreCoroutine);
            }
            
            if (animator != null)
            {
                // Only bones present in the snapshot are restored. Before the snapshot exists,
                // during the first frames after detection, no bone changes.
                foreach (var kv in initialBoneRotations)
                {
                    HumanBodyBones bone;
                    if (Enum.TryParse<HumanBodyBones>(kv.Key, out bone))
                    {
                        var t = animator.GetBoneTransform(bone);
                        if (t != null) t.localRotation = kv.Value;
                    }
                }
            }
            
            // Reset blendshapes
            if (faceMesh != null && faceMesh.sharedMesh != null)
            {
                // Every weight is set to 0 rather than to a captured value, so expressions set
                // through the mesh are cleared as well.
                for (int i = 0; i < faceMesh.sharedMesh.blendShapeCount; i++)
                    faceMesh.SetBlendShapeWeight(i, 0);
            }
            
            UnityEngine.Debug.Log("[RemoteExecutor] Reset to initial pose");
        }
        
        public void SetBlendShape(string name, float weight)
        {
            if (faceMesh == null || faceMesh.sharedMesh == null) return;
            // GetBlendShapeIndex returns -1 for an unknown name, and the call then does nothing.
            int idx = faceMesh.sharedMesh.GetBlendShapeIndex(name);
            if (idx >= 0) faceMesh.SetBlendShapeWeight(idx, weight);
        }
        
        public void SetExpression(string name, float weight)
        {
            if (vrmInstance == null) return;
            // Matching is case-sensitive. Any other name, "Happy" included, falls through to
            // Neutral.
            var e = name switch {
                "happy" or "joy" => ExpressionKey.Happy,
                "angry" => ExpressionKey.Angry,
                "sad" or "sorrow" => ExpressionKey.Sad,
                "surprised" => ExpressionKey.Surprised,
                "relaxed" => ExpressionKey.Relaxed,
                "blink" => ExpressionKey.Blink,
                "aa" or "a" => ExpressionKey.Aa,
                "ih" or "i" => ExpressionKey.Ih,
                "ou" or "u" => ExpressionKey.Ou,
                "ee" or "e" => ExpressionKey.Ee,
                "oh" or "o" => ExpressionKey.Oh,
                _ => ExpressionKey.Neutral
            };
            // The weight goes through the VRM expression system, which is separate from the direct
            // mesh weights that SetBlendShape writes.
            vrmInstance.Runtime.Expression.SetWeight(e, weight);
        }
        
        public string[] GetBlendShapeNames()
        {
            if (faceMesh == null || faceMesh.sharedMesh == null) return Array.Empty<string>();
            var mesh = faceMesh.sharedMesh;
            var names = new string[mesh.blendShapeCount];
            // Position i in the array is blend-shape index i, the same index SetBlendShapeWeight
            // takes.
            for (int i = 0; i < mesh.blendShapeCount; i++) names[i] = mesh.GetBlendShapeName(i);
            return names;
        }
        
        public void SetBoneRotation(string boneName, Vector3 euler)
        {
            var bone = GetBone(boneName);
            if (bone != null) bone.localRotation = Quaternion.Euler(euler);
        }
        
        public void SetBoneRotationSmooth(string boneName, Vector3 euler, float speed = 5f)
        {
            var bone = GetBone(boneName);
            // The coroutine is not stored, so StopAnimation, OnModelSwap and ResetToInitialPose do
            // not stop it. Two calls on the same bone both keep running.
            if (bone != null) StartCoroutine(SmoothRotateBone(bone, Quaternion.Euler(euler), speed));
        }
        
        private System.Collections.IEnumerator SmoothRotateBone(Transform bone, Quaternion target, float speed)
        {
            // Each frame moves by the fraction deltaTime*speed of the remaining angle. At 60 fps
            // with speed 5 that is about 8%, so a 90° turn drops below 0.5° after about 60 frames,
            // roughly one second, and then snaps to the target.
            while (Quaternion.Angle(bone.localRotation, target) > 0.5f)
            {
                bone.localRotation = Quaternion.Slerp(bone.localRotation, target, Time.deltaTime * speed);
                yield return null;
            }
            bone.localRotation = target;
        }
        
        /// <summary>
        /// The lookup order is the cache, then a case-insensitive HumanBodyBones parse through the
        /// Animator, then a depth-first search by exact name under the model.
        /// </summary>
        private Transform GetBone(string name)
        {
            if (animator == null) return null;
            
            if (boneCache.TryGetValue(name, out var cached)) return cached;
            
            // When the name parses as a humanoid bone that the model lacks, this returns null
            // without trying the child-name search.
            if (Enum.TryParse<HumanBodyBones>(name, true, out var humanBone))
            {
                var t = animator.GetBoneTransform(humanBone);
                if (t != null) boneCache[name] = t;
                return t;
            }
            
            // With no VRM instance, the search yields null and nothing is cached.
            var customBone = vrmInstance?.transform.FindInChildren(name);
            if (customBone != null) boneCache[name] = customBone;
            return customBone;
        }
        
        public void SetCamera(float? distance, float? angle, float? height, float? fov)
        {
            if (mainCam == null || vrmInstance == null) return;
            
            // The camera aims at a point one metre above the model root.
            Vector3 target = vrmInstance.transform.position + Vector3.up * 1f;
            float dist = distance ?? 2.5f;
            float rad = (angle ?? 0) * Mathf.Deg2Rad;
            float h = height ?? 1f;
            
            // The camera orbits on the horizontal plane, with angle 0 on the +Z side, and height
            // is measured from the model root. For example, distance 2.5, angle 90 and height 1.5
            // give root + (2.5, 1.5, 0).
            Vector3 pos = target + new Vector3(Mathf.Sin(rad) * dist, h - 1f, Mathf.Cos(rad) * dist);
            mainCam.transform.position = pos;
            mainCam.transform.LookAt(target);
            
            // Only the field of view is left unchanged when it is omitted. Each omitted position
            // argument falls back to its default.
            if (fov.HasValue) mainCam.fieldOfView = fov.Value;
        }
        
        public void PlayKeyframeAnimation(string json)
        {
            // Any running playback and any restore are stopped before parsing, even when the new
            // JSON proves to be invalid or has no keyframes.
            if (animationCoroutine != null) StopCoroutine(animationCoroutine);
            if (restoreCoroutine != null) StopCoroutine(restoreCoroutine);
            
            try
            {
                var anim = UnityEngine.JsonUtility.FromJson<KeyframeAnimation>(json);
                // A JSON with a missing or empty keyframes array starts nothing.
                if (anim != null && anim.keyframes != null && anim.keyframes.Length > 0)
                {
                    var spine = GetBone("Spine");
                    UnityEngine.Debug.Log($"[RemoteExecutor] PlayKeyframe: {anim.keyframes.Length} kf, animator={animator != null}, Spine={spine != null}, Spine.localRot={spine?.localRotation.eulerAngles}");
                    var idle = GetComponent<DigitalHuman.Avatar.IdleAnimator>();
                    if (idle != null) idle.enabled = false;
                    // IdleAnimator stays disabled until the coroutine completes its ease-back or
                    // StopAnimation runs.
                    animationCoroutine = StartCoroutine(ExecuteKeyframeAnimation(anim));
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[RemoteExecutor] Failed to parse animation: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Runs one pass per loop iteration. A looping animation never reaches the restore step and
        /// ends only when it is stopped from outside.
        /// </summary>
        private IEnumerator ExecuteKeyframeAnimation(KeyframeAnimation anim)
        {
            // Save initial state
            SaveInitialState(anim);
            
            do
            {
                float startTime = Time.time;
                int currentFrame = 0;
                
                // With a single keyframe this loop is skipped, and that keyframe is applied at
                // once.
                while (currentFrame < anim.keyframes.Length - 1)
                {
                    float elapsed = Time.time - startTime;
                    var kf = anim.keyframes[currentFrame];
                    var nextKf = anim.keyframes[currentFrame + 1];
                    
                    // Advancing without yielding lets one long frame skip several keyframes whose
                    // times have already passed.
                    if (elapsed >= nextKf.time)
                    {
                        currentFrame++;
                        continue;
                    }
                    
                    // Interpolate between keyframes
                    float t = Mathf.InverseLerp(kf.time, nextKf.time, elapsed);
                    // InverseLerp clamps to the range 0 to 1, so the pose of the first keyframe
                    // holds until its time is reached.
                    InterpolateKeyframe(kf, nextKf, t);
                    yield return null;
                }
                
                // Final keyframe
                if (anim.keyframes.Length > 0)
                    ApplyKeyframe(anim.keyframes[anim.keyframes.Length - 1]);
                
                // When every keyframe time is 0 or less, a pass never yields. This extra frame
                // keeps a looping animation from spinning forever inside one frame.
                if (anim.loop)
                    yield return null;
                    
            } while (anim.loop);
            
            // Smooth restore to initial pose
            yield return restoreCoroutine = StartCoroutine(RestoreInitialState(0.5f));
            
            // Reached only after the ease-back, because yielding a Coroutine waits for it to
            // finish.
            var idle = GetComponent<DigitalHuman.Avatar.IdleAnimator>();
            if (idle != null) idle.enabled = true;
            animationCoroutine = null;
        }
        
        /// <summary>
        /// Captures the current values of each bone and blend shape named anywhere in the
        /// animation. A name that resolves to nothing is not captured and is therefore never
        /// restored.
        /// </summary>
        private void SaveInitialState(KeyframeAnimation anim)
        {
            savedBoneRotations.Clear();
            savedBlendShapes.Clear();
            
            // Save current bone states from keyframes
            foreach (var kf in anim.keyframes)
            {
                if (kf.bones != null)
                {
                    foreach (var bone in kf.bones)
                    {
                        // Only the first occurrence is captured, so later keyframes naming the
                        // same bone do not overwrite the value from before playback.
                        if (!savedBoneRotations.ContainsKey(bone.name))
                        {
                            var t = GetBone(bone.name);
                            if (t != null)
                                savedBoneRotations[bone.name] = t.localRotation;
                        }
                    }
                }
                
                if (kf.blendshapes != null)
                {
                    foreach (var bs in kf.blendshapes)
                    {
                        if (!savedBlendShapes.ContainsKey(bs.name) && faceMesh != null)
                        {
                            int idx = faceMesh.sharedMesh.GetBlendShapeIndex(bs.name);
                            if (idx >= 0)
                                savedBlendShapes[bs.name] = faceMesh.GetBlendShapeWeight(idx);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Records the values the animation left behind, then blends from them to the saved values
        /// over duration seconds.
        /// </summary>
        private IEnumerator RestoreInitialState(float duration)
        {
            float elapsed = 0f;
            
            // Get current values
            var currentBones = new Dictionary<string, Quaternion>();
            foreach (var kv in savedBoneRotations)
            {
                var t = GetBone(kv.Key);
                if (t != null)
                    currentBones[kv.Key] = t.localRotation;
            }
            
            var currentBS = new Dictionary<string, float>();
            foreach (var kv in savedBlendShapes)
            {
                if (faceMesh != null)
                {
                    int idx = faceMesh.sharedMesh.GetBlendShapeIndex(kv.Key);
                    if (idx >= 0)
                        currentBS[kv.Key] = faceMesh.GetBlendShapeWeight(idx);
                }
            }
            
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Smoothstep example with duration 0.5: an elapsed time of 0.125 gives a linear
                // 0.25, which eases to 0.156. On the last frame t can pass 1, and the exact pass
                // below corrects the result.
                float t = elapsed / duration;
                // SmoothStep
                t = t * t * (3f - 2f * t);
                
                foreach (var kv in savedBoneRotations)
                {
                    var bone = GetBone(kv.Key);
                    if (bone != null && currentBones.TryGetValue(kv.Key, out var from))
                        bone.localRotation = Quaternion.Slerp(from, kv.Value, t);
                }
                
                foreach (var kv in savedBlendShapes)
                {
                    if (currentBS.TryGetValue(kv.Key, out var from))
                        SetBlendShape(kv.Key, Mathf.Lerp(from, kv.Value, t));
                }
                
                yield return null;
            }
            
            // Ensure exact restoration
            foreach (var kv in savedBoneRotations)
            {
                var bone = GetBone(kv.Key);
                if (bone != null) bone.localRotation = kv.Value;
            }
            foreach (var kv in savedBlendShapes)
            {
                SetBlendShape(kv.Key, kv.Value);
            }
        }
        
        /// <summary>
        /// Entries are paired by array index, not by name, so both keyframes must list their bones
        /// and blend shapes in the same order. Entries beyond the shorter array are skipped, and
        /// the bone is taken from the from-keyframe.
        /// </summary>
        private void InterpolateKeyframe(Keyframe from, Keyframe to, float t)
        {
            // Bones
            if (from.bones != null && to.bones != null)
            {
                for (int i = 0; i < from.bones.Length && i < to.bones.Length; i++)
                {
                    var bone = GetBone(from.bones[i].name);
                    if (bone == null) continue;
                    
                    var fromEuler = new Vector3(from.bones[i].x, from.bones[i].y, from.bones[i].z);
                    var toEuler = new Vector3(to.bones[i].x, to.bones[i].y, to.bones[i].z);
                    // Slerp takes the shortest arc, so going from 0° to 270° on one axis turns
                    // through -90° rather than +270°.
                    bone.localRotation = Quaternion.Slerp(
                        Quaternion.Euler(fromEuler), 
                        Quaternion.Euler(toEuler), t);
                }
            }
            
            // BlendShapes
            if (from.blendshapes != null && to.blendshapes != null)
            {
                for (int i = 0; i < from.blendshapes.Length && i < to.blendshapes.Length; i++)
                {
                    // The blend is linear. For example, from 0 to 100 at t 0.25 gives 25.
                    float w = Mathf.Lerp(from.blendshapes[i].weight, to.blendshapes[i].weight, t);
                    SetBlendShape(from.blendshapes[i].name, w);
                }
            }
        }
        
        /// <summary>
        /// Sets every entry of the last keyframe exactly, including any entries that the index
        /// pairing of the interpolation skipped.
        /// </summary>
        private void ApplyKeyframe(Keyframe kf)
        {
            if (kf.bones != null)
            {
                foreach (var bone in kf.bones)
                {
                    var t = GetBone(bone.name);
                    if (t != null)
                        t.localRotation = Quaternion.Euler(bone.x, bone.y, bone.z);
                }
            }
            
            if (kf.blendshapes != null)
            {
                foreach (var bs in kf.blendshapes)
                    SetBlendShape(bs.name, bs.weight);
            }
        }
    }
    
    public static class TransformExtensions
    {
        /// <summary>
        /// Searches depth-first with an exact, case-sensitive name match and returns the first
        /// match found. The parent itself is never compared.
        /// </summary>
        public static Transform FindInChildren(this Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name) return child;
                var found = child.FindInChildren(name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
