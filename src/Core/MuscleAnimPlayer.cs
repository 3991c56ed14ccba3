/*
 * Drives a Humanoid rig's muscle values from keyframed animation JSON through a HumanPoseHandler,
 * then eases the rig back to a captured rest pose. TryInitialize builds the handler on the first
 * play or reset and captures the rest pose and a base muscle array that every applied frame starts
 * from. PlayMuscleAnimation parses the text, sets the loop counters, disables the sibling
 * IdleAnimator and starts ExecuteAnimation, which interpolates keyframes each frame and then runs
 * BlendToRest. Stop, SmoothReset and Reinitialize cancel stored coroutines and hand control back
 * to IdleAnimator; Reinitialize is needed after a model swap so the handler is rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DigitalHuman.Core
{
    /// <summary>
    /// 肌肉动画播放器 - 通过 HumanPoseHandler 控制 Humanoid 肌肉值
    /// </summary>
    public class MuscleAnimPlayer : MonoBehaviour
    {
        /// <summary>
        /// Set by TryInitialize to the first child Animator that is human and has an avatar;
        /// cleared by Reinitialize.
        /// </summary>
        private Animator animator;
        private HumanPoseHandler poseHandler;
        /// <summary>
        /// Scratch pose reused by every read-modify-write of the rig, so no new HumanPose is
        /// created per frame.
        /// </summary>
        private HumanPose currentPose;
        /// <summary>
        /// Read from the rig when the handler is created; every reset and blend targets its
        /// muscles, body position and body rotation.
        /// </summary>
        private HumanPose restPose;       // 初始化时捕获的静态姿势
        /// <summary>
        /// Copied into the pose before each keyframe is applied, so muscles a keyframe does not
        /// list fall back to these values.
        /// </summary>
        private float[] tposeMuscles;     // 动画的基础肌肉值
        private bool initialized;

        private UnityEngine.Coroutine playCoroutine;
        private UnityEngine.Coroutine blendCoroutine;
        private UnityEngine.Coroutine resetCoroutine;
        /// <summary>
        /// Loops left to play: -1 plays forever, a positive count drops by one after each pass, and
        /// ExecuteAnimation ends its loop at 0.
        /// </summary>
        private int remainingLoops;
        /// <summary>
        /// Together with hasFixedLoopCount this decides whether StopIfLooping may cut the
        /// animation: only the pair (true, false), open-ended looping, is stopped.
        /// </summary>
        private bool currentIsLooping;
        private bool hasFixedLoopCount;

        private void TryInitialize()
        {
            // A failed Animator search leaves initialized false, so the next call searches again.
            if (initialized) return;

            // 必须找到带 Avatar 的 Humanoid Animator
            Animator found = null;
            foreach (var anim in GetComponentsInChildren<Animator>())
            {
                // Takes the first match in GetComponentsInChildren order, which includes this
                // GameObject itself.
                if (anim.isHuman && anim.avatar != null) { found = anim; break; }
            }
            if (found == null) return;
            animator = found;

            var idleAnim = GetComponent<DigitalHuman.Avatar.IdleAnimator>();
            // Called before the handler is built and the rest pose is read, and before
            // TPoseMuscles is checked below.
            if (idleAnim != null) idleAnim.EnsureInitialized();

            poseHandler = new HumanPoseHandler(animator.avatar, animator.transform);
            currentPose = new HumanPose();
            restPose = new HumanPose();
            poseHandler.GetHumanPose(ref restPose);

            // 优先用 IdleAnimator 缓存的肌肉值
            if (idleAnim != null && idleAnim.TPoseMuscles != null
                && idleAnim.TPoseMuscles.Length == restPose.muscles.Length)
            {
                // Used only when the cached array matches the avatar's muscle count, because
                // Array.Copy later copies tposeMuscles.Length values into the pose's muscle array.
                tposeMuscles = idleAnim.TPoseMuscles;
            }
            else
            {
                // The clone keeps the base array separate from restPose.muscles.
                tposeMuscles = (float[])restPose.muscles.Clone();
            }

            initialized = true;
            Debug.Log($"[MuscleAnim] Initialized with {restPose.muscles.Length} muscles");
        }

        /// <summary>停止正在播放的肌肉动画（如果它正在循环）</summary>
        public void StopIfLooping()
        {
            // Example: loopCount -1 gives (true, false) and is stopped; loopCount 3 gives (true,
            // true) and runs until its three passes end; a file with loop false gives
            // currentIsLooping false and is left alone.
            if (currentIsLooping && !hasFixedLoopCount)
            {
                Stop();
            }
        }

        /// <summary>停止当前动画并恢复 IdleAnimator</summary>
        public void Stop()
        {
            // The rest pose is applied only when a play coroutine was running, while IdleAnimator
            // is re-enabled in every case. The blend is stopped too because ExecuteAnimation may
            // be waiting on it.
            if (playCoroutine != null)
            {
                StopCoroutine(playCoroutine);
                playCoroutine = null;
                if (blendCoroutine != null) StopCoroutine(blendCoroutine);

                // 恢复到静态姿势
                if (initialized && poseHandler != null)
                    poseHandler.SetHumanPose(ref restPose);
            }

            var idle = GetComponent<Avatar.IdleAnimator>();
            if (idle != null) idle.enabled = true;
        }

        /// <summary>
        /// 平滑归位：从当前实际肌肉值缓动到静态姿势。
        /// 返回过程中 IdleAnimator 保持禁用；到位后恢复 IdleAnimator 接管。
        /// </summary>
        public void SmoothReset(float duration = 0.4f)
        {
            TryInitialize();
            if (!initialized || poseHandler == null) return;

            // Snapshot of the current muscles, taken before IdleAnimator is disabled; the
            // coroutine clones it as its start values on its first step, which runs inside
            // StartCoroutine.
            poseHandler.GetHumanPose(ref currentPose);
            var idle = GetComponent<Avatar.IdleAnimator>();
            if (idle != null) idle.enabled = false;

            // Kept in resetCoroutine so that a new reset, Reinitialize or a newly started animation
            // cancels it.
            if (resetCoroutine != null) StopCoroutine(resetCoroutine);
            resetCoroutine = StartCoroutine(SmoothResetCoroutine(duration));
        }

        private IEnumerator SmoothResetCoroutine(float duration)
        {
            var startMuscles = (float[])currentPose.muscles.Clone();
            float elapsed = 0f;
            while (elapsed < duration)
            {
                if (poseHandler == null) yield break;      // 对象被销毁退出
                elapsed += Time.deltaTime;
                // Example: duration 0.4 and a first frame delta of 0.1 give a ratio of 0.25 and t
                // = 0.15625 after SmoothStep's ease-in-out. With duration 0 the loop never runs
                // and the pose snaps straight to rest.
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
                for (int i = 0; i < currentPose.muscles.Length; i++)
                    currentPose.muscles[i] = Mathf.Lerp(startMuscles[i], restPose.muscles[i], t);
                // Body position and rotation are pinned to the rest values each frame so only the
                // limbs move.
                currentPose.bodyPosition = restPose.bodyPosition;
                currentPose.bodyRotation = restPose.bodyRotation;
                poseHandler.SetHumanPose(ref currentPose);
                yield return null;
            }

            if (poseHandler == null) yield break;
            poseHandler.SetHumanPose(ref restPose);

            // 不清除 tposeMuscles
            var idle = GetComponent<Avatar.IdleAnimator>();
            // Control returns to IdleAnimator only after the rest pose is set.
            if (idle != null) idle.enabled = true;
        }

        /// <summary>
        /// 销毁旧 PoseHandler 并下次 TryInitialize 时重新创建（换模型后调用）。
        /// </summary>
        public void Reinitialize()
        {
            // Coroutines are stopped before the handler is disposed so none of them uses it
            // afterwards.
            if (playCoroutine != null)
            {
                StopCoroutine(playCoroutine);
                playCoroutine = null;
                if (blendCoroutine != null) StopCoroutine(blendCoroutine);
            }
            if (resetCoroutine != null) StopCoroutine(resetCoroutine);
            if (poseHandler != null)
            {
                poseHandler.Dispose();
                poseHandler = null;
            }
            var idle = GetComponent<Avatar.IdleAnimator>();
            if (idle != null) idle.enabled = true;
            // Clearing these makes the next TryInitialize search the children again and re-read
            // the rest pose and base muscles from the current model.
            initialized = false;
            animator = null;
            tposeMuscles = null;
            Debug.Log("[MuscleAnim] Disposed and reset for model switch");
        }

        /// <summary>
        /// 播放肌肉动画
        /// </summary>
        /// <param name="json">动画 JSON</param>
        /// <param name="loopCount">循环次数（0=使用文件中的 loop 设置, -1=无限循环, N=循环N次）</param>
        public void PlayMuscleAnimation(string json, int loopCount = 0)
        {
            TryInitialize();
            if (!initialized) { Debug.LogWarning("[MuscleAnim] Not initialized"); return; }

            // 停止当前动画
            if (playCoroutine != null)
            {
                StopCoroutine(playCoroutine);
                playCoroutine = null;
                if (blendCoroutine != null) StopCoroutine(blendCoroutine);
                // The old animation is cut and the rig set to rest before parsing, so a parse
                // error or an animation with no keyframes leaves the rig at rest with nothing
                // playing.
                poseHandler.SetHumanPose(ref restPose);
            }

            try
            {
                var anim = ParseAnimation(json);
                Debug.Log($"[MuscleAnim] Parsed: {anim?.duration}s, {anim?.keyframes?.Length ?? 0} keyframes");
                if (anim != null && anim.keyframes != null && anim.keyframes.Length > 0)
                {
                    // 设置循环次数
                    if (loopCount != 0)
                    {
                        // Example: loopCount 3 plays three passes and StopIfLooping leaves it
                        // running; loopCount -1 plays until stopped and StopIfLooping may stop it.
                        remainingLoops = loopCount; // -1=无限, N=循环N次
                        currentIsLooping = true;
                        hasFixedLoopCount = (loopCount > 0);
                    }
                    else
                    {
                        // loopCount 0 defers to the file: "loop":true repeats indefinitely,
                        // otherwise remainingLoops 1 gives a single pass.
                        remainingLoops = anim.loop ? -1 : 1;
                        currentIsLooping = anim.loop;
                        hasFixedLoopCount = false;
                    }
                    Debug.Log($"[MuscleAnim] Playing: {anim.keyframes.Length} keyframes, duration={anim.duration}s, loops={remainingLoops}");

                    // 禁用 IdleAnimator 覆盖
                    var idle = GetComponent<Avatar.IdleAnimator>();
                    if (idle != null) idle.enabled = false;

                    // A pending smooth reset is cancelled so it cannot write the rest pose over
                    // the first animation frames.
                    if (resetCoroutine != null) StopCoroutine(resetCoroutine);
                    playCoroutine = StartCoroutine(ExecuteAnimation(anim));
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MuscleAnim] Parse error: {ex.Message}");
            }
        }

        private IEnumerator ExecuteAnimation(MuscleAnimation anim)
        {
            while (remainingLoops != 0)
            {
                // Each pass is timed from its own start in scaled game time, so keyframe times are
                // seconds since the pass began.
                float startTime = Time.time;
                int frame = 0;

                // The continue skips segments already finished without yielding, so a long frame
                // hitch jumps keyframes rather than slowing playback. With a single keyframe this
                // loop is skipped and only the last-frame step runs.
                while (frame < anim.keyframes.Length - 1)
                {
                    float elapsed = Time.time - startTime;
                    var from = anim.keyframes[frame];
                    var to = anim.keyframes[frame + 1];

                    if (elapsed >= to.time)
                    {
                        frame++;
                        continue;
                    }

                    // Example: from.time 0.5, to.time 1.0 and elapsed 0.75 give t = 0.5;
                    // InverseLerp clamps, so elapsed before from.time gives 0.
                    float t = Mathf.InverseLerp(from.time, to.time, elapsed);
                    ApplyInterpolatedMuscles(from, to, t);

                    yield return null;
                }

                // 应用最后一帧
                if (anim.keyframes.Length > 0)
                {
                    // The inner loop exits without sampling t = 1, so the exact last keyframe is
                    // applied here.
                    var lastFrame = anim.keyframes[anim.keyframes.Length - 1];
                    ApplyMuscleFrame(lastFrame);
                }

                // 循环控制
                if (remainingLoops > 0)
                    remainingLoops--;

                // This yield also keeps an infinite loop over a single keyframe from spinning
                // within one frame.
                yield return null;
            }

            // 平滑回到静态姿势
            yield return blendCoroutine = StartCoroutine(BlendToRest(0.4f));

            // 恢复 IdleAnimator
            var idle = GetComponent<Avatar.IdleAnimator>();
            // Runs only after the blend finishes, since yielding a Coroutine waits for it to
            // complete.
            if (idle != null) idle.enabled = true;

            // Cleared only after the blend and idle restore, so Stop during the blend still finds
            // the coroutine and cancels it with its blend.
            playCoroutine = null;
        }

        /// <summary>
        /// 在两个帧之间插值肌肉值
        /// </summary>
        private void ApplyInterpolatedMuscles(MuscleKeyframe from, MuscleKeyframe to, float t)
        {
            // The read fills currentPose's body fields and muscle array; its muscles are then
            // overwritten by the base copy.
            poseHandler.GetHumanPose(ref currentPose);
            // 以 T-pose 为基础
            System.Array.Copy(tposeMuscles, currentPose.muscles, tposeMuscles.Length);

            // If either keyframe has no muscle list, the pose is just the base muscles.
            if (from.muscleIndices != null && to.muscleIndices != null)
            {
                // 先构建 "to" 的查找表
                var toDict = new Dictionary<int, float>();
                // A repeated index in to keeps its last value. This relies on muscleValues being
                // the same length as muscleIndices, which ParseKeyframe ensures.
                for (int i = 0; i < to.muscleIndices.Length; i++)
                    toDict[to.muscleIndices[i]] = to.muscleValues[i];

                // from 中的肌肉：插值到 to 中相同肌肉的值，不在 to 中的保持 from 值
                for (int i = 0; i < from.muscleIndices.Length; i++)
                {
                    int idx = from.muscleIndices[i];
                    // Indices outside the avatar's muscle range are ignored.
                    if (idx >= 0 && idx < currentPose.muscles.Length)
                    {
                        float fromVal = from.muscleValues[i];
                        // Muscles only in from hold their from value across the segment. Example:
                        // index 3 at 0.2 in from and 0.6 in to with t = 0.5 becomes 0.4.
                        float toVal = toDict.TryGetValue(idx, out float tv) ? tv : fromVal;
                        currentPose.muscles[idx] = Mathf.Lerp(fromVal, toVal, t);
                    }
                }

                // to 中独有的肌肉：从 T-pose 插值到目标值
                foreach (var kvp in toDict)
                {
                    // A linear scan per to-entry, so the cost per frame grows with from-count
                    // times to-count.
                    bool inFrom = false;
                    for (int i = 0; i < from.muscleIndices.Length; i++)
                    {
                        if (from.muscleIndices[i] == kvp.Key) { inFrom = true; break; }
                    }
                    if (!inFrom && kvp.Key >= 0 && kvp.Key < currentPose.muscles.Length)
                    {
                        // Muscles only in to ease in from their base value rather than jumping at
                        // the start of the segment.
                        currentPose.muscles[kvp.Key] = Mathf.Lerp(tposeMuscles[kvp.Key], kvp.Value, t);
                    }
                }
            }

            // 保持位置/旋转稳定
            currentPose.bodyPosition = restPose.bodyPosition;
            currentPose.bodyRotation = restPose.bodyRotation;

            poseHandler.SetHumanPose(ref currentPose);
        }

        /// <summary>
        /// 以 T-pose 为基础直接应用关键帧的肌肉值
        /// </summary>
        private void ApplyMuscleFrame(MuscleKeyframe frame)
        {
            // Same base-then-override as ApplyInterpolatedMuscles but without blending: listed
            // muscles take their keyframe values exactly.
            poseHandler.GetHumanPose(ref currentPose);
            // 重置为 T-pose
            System.Array.Copy(tposeMuscles, currentPose.muscles, tposeMuscles.Length);

            // 应用关键帧中的值
            if (frame.muscleIndices != null)
            {
                for (int i = 0; i < frame.muscleIndices.Length; i++)
                {
                    int idx = frame.muscleIndices[i];
                    if (idx >= 0 && idx < currentPose.muscles.Length)
                        currentPose.muscles[idx] = frame.muscleValues[i];
                }
            }

            // 保持位置/旋转稳定
            currentPose.bodyPosition = restPose.bodyPosition;
            currentPose.bodyRotation = restPose.bodyRotation;

            poseHandler.SetHumanPose(ref currentPose);
        }

        /// <summary>
        /// 平滑过渡回静态姿态
        /// </summary>
        private IEnumerator BlendToRest(float duration)
        {
            // Starts from whatever the rig currently shows, normally the last keyframe just
            // applied.
            poseHandler.GetHumanPose(ref currentPose);
            var startMuscles = (float[])currentPose.muscles.Clone();

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // Same ease-in-out as SmoothResetCoroutine, ending on t = 1 once elapsed reaches
                // duration.
                float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);

                for (int i = 0; i < currentPose.muscles.Length; i++)
                    currentPose.muscles[i] = Mathf.Lerp(startMuscles[i], restPose.muscles[i], t);

                // 保持 bodyPosition 和 bodyRotation 稳定
                currentPose.bodyPosition = restPose.bodyPosition;
                currentPose.bodyRotation = restPose.bodyRotation;

                poseHandler.SetHumanPose(ref currentPose);
                yield return null;
            }

            poseHandler.SetHumanPose(ref restPose);
        }

        // ============== JSON 解析 ==============

        public static MuscleAnimation ParseAnimation(string json)
        {
            // Duration and loop come from the first matching key text anywhere in the string; loop
            // is true only for the exact spelling "loop":true with no space.
            var anim = new MuscleAnimation();
            anim.format = "muscles";
            anim.duration = ExtractFloat(json, "\"duration\":");
            anim.loop = json.Contains("\"loop\":true");

            // 提取 keyframes
            int kfStart = json.IndexOf("\"keyframes\":[");
            // Without the array, keyframes stays null, which PlayMuscleAnimation treats as nothing
            // to play.
            if (kfStart < 0) return anim;
            kfStart += "\"keyframes\":[".Length;

            var frames = new List<MuscleKeyframe>();
            // Depth 0 to 1 marks a keyframe's start, the nested muscles object reaches 2, and a
            // return to 0 closes the keyframe. Example: [{"time":0,"muscles":{"5":0.1}}] yields
            // one substring from the first brace to its matching close.
            int braceDepth = 0;
            int frameStart = -1;

            for (int i = kfStart; i < json.Length; i++)
            {
                if (json[i] == '{')
                {
                    if (braceDepth == 0) frameStart = i;
                    braceDepth++;
                }
                else if (json[i] == '}')
                {
                    braceDepth--;
                    if (braceDepth == 0 && frameStart >= 0)
                    {
                        var frame = ParseKeyframe(json.Substring(frameStart, i - frameStart + 1));
                        frames.Add(frame);
                        frameStart = -1;
                    }
                }
                else if (json[i] == ']' && braceDepth == 0)
                {
                    // A closing bracket at depth 0 ends the array; brackets inside a keyframe are
                    // ignored.
                    break;
                }
            }

            anim.keyframes = frames.ToArray();
            return anim;
        }

        private static MuscleKeyframe ParseKeyframe(string json)
        {
            var kf = new MuscleKeyframe();
            kf.time = ExtractFloat(json, "\"time\":");

            // 提取 muscles 对象
            int mStart = json.IndexOf("\"muscles\":{");
            if (mStart >= 0)
            {
                mStart += "\"muscles\":{".Length;
                // The muscles object ends at the first closing brace after it, so it cannot hold
                // nested objects.
                int mEnd = json.IndexOf("}", mStart);
                if (mEnd > mStart)
                {
                    string mJson = json.Substring(mStart, mEnd - mStart);
                    var indices = new List<int>();
                    var values = new List<float>();

                    // Each "index":value pair is split on ',' then ':'; pairs whose key is not an
                    // integer or whose value is not an invariant-culture float are dropped, and
                    // index and value are added together so the two arrays stay equal in length.
                    foreach (string pair in mJson.Split(','))
                    {
                        var parts = pair.Split(':');
                        if (parts.Length == 2 &&
                            int.TryParse(parts[0].Trim().Trim('"'), out int idx) &&
                            float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out float val))
                        {
                            indices.Add(idx);
                            values.Add(val);
                        }
                    }

                    // A keyframe without a muscles object keeps both arrays null.
                    kf.muscleIndices = indices.ToArray();
                    kf.muscleValues = values.ToArray();
                }
            }

            return kf;
        }

        private static float ExtractFloat(string json, string key)
        {
            int idx = json.IndexOf(key);
            if (idx < 0) return 0;
            idx += key.Length;
            // Scans only digits, '.' and '-' directly after the key, so "duration":2.5 gives 2.5
            // while a space after the colon gives an empty span and 0.
            int end = idx;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '.' || json[end] == '-')) end++;
            if (float.TryParse(json.Substring(idx, end - idx), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float val)) return val;
            return 0;
        }
    }

    /// <summary>
    /// 肌肉动画数据
    /// </summary>
    [Serializable]
    public class MuscleAnimation
    {
        public string format;
        /// <summary>
        /// Only logged; playback timing comes from the keyframe times.
        /// </summary>
        public float duration;
        public bool loop;
        public MuscleKeyframe[] keyframes;
    }

    [Serializable]
    public class MuscleKeyframe
    {
        /// <summary>
        /// Compared with the seconds elapsed in the current pass; keyframes are visited in array
        /// order.
        /// </summary>
        public float time;
        /// <summary>
        /// Positions in HumanPose.muscles, paired by position with muscleValues.
        /// </summary>
        public int[] muscleIndices;
        public float[] muscleValues;
    }
}
