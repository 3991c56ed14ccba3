// Stand-in for the Unity engine's animation system: Animator with a humanoid bone map (no state
// machine runs), a plain muscle model for HumanPoseHandler, and the legacy Animation component.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot,
        Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal,
        LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal,
        RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal,
        RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    /// <summary>The humanoid description: which transform is which bone (given by the model loader).</summary>
    public class Avatar : Object
    {
        internal readonly Dictionary<HumanBodyBones, Transform> humanBones;

        public Avatar(Dictionary<HumanBodyBones, Transform> humanBones)
        {
            this.humanBones = humanBones;
        }
    }

    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>An animator controller asset, reduced to its parameter list.</summary>
    public class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController(params AnimatorControllerParameter[] parameters)
        {
            this.parameters = parameters;
        }

        public AnimatorControllerParameter[] parameters { get; }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar != null && avatar.humanBones.Count > 0;

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController != null
            ? runtimeAnimatorController.parameters
            : Array.Empty<AnimatorControllerParameter>();

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone)
                throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            return avatar != null && avatar.humanBones.TryGetValue(humanBoneId, out var bone) ? bone : null;
        }

        public void SetTrigger(string name)
        {
            // No state machine runs here, so a trigger has nothing to start.
        }
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    /// <summary>
    /// Muscles x, y, z per HumanBodyBones value: the bone's local Euler offset from its rotation when
    /// the handler was made, over 180 degrees. The body is the hips' local position and rotation.
    /// </summary>
    public class HumanPoseHandler : IDisposable
    {
        private const int MuscleCount = 3 * (int)HumanBodyBones.LastBone;
        private readonly Dictionary<HumanBodyBones, Transform> bones;
        private readonly Dictionary<HumanBodyBones, Quaternion> rest = new Dictionary<HumanBodyBones, Quaternion>();

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            bones = avatar.humanBones;
            foreach (var pair in bones) rest[pair.Key] = pair.Value.localRotation;
        }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles == null || humanPose.muscles.Length != MuscleCount) humanPose.muscles = new float[MuscleCount];
            foreach (var pair in bones)
            {
                Vector3 e = (Quaternion.Inverse(rest[pair.Key]) * pair.Value.localRotation).eulerAngles;
                int i = 3 * (int)pair.Key;
                humanPose.muscles[i] = Signed(e.x) / 180f;
                humanPose.muscles[i + 1] = Signed(e.y) / 180f;
                humanPose.muscles[i + 2] = Signed(e.z) / 180f;
            }
            if (bones.TryGetValue(HumanBodyBones.Hips, out var hips))
            {
                humanPose.bodyPosition = hips.localPosition;
                humanPose.bodyRotation = hips.localRotation;
            }
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            foreach (var pair in bones)
            {
                int i = 3 * (int)pair.Key;
                pair.Value.localRotation = rest[pair.Key] * Quaternion.Euler(
                    humanPose.muscles[i] * 180f, humanPose.muscles[i + 1] * 180f, humanPose.muscles[i + 2] * 180f);
            }
            if (bones.TryGetValue(HumanBodyBones.Hips, out var hips))
            {
                hips.localPosition = humanPose.bodyPosition;
                hips.localRotation = humanPose.bodyRotation;
            }
        }

        private static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;

        public void Dispose()
        {
        }
    }

    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Loop = 2
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    /// <summary>The legacy Animation component: Play() starts its clock; what the clip moves is up to its owner.</summary>
    public class Animation : Behaviour
    {
        private float playedAt = float.NaN;

        public AnimationClip clip { get; set; }

        /// <summary>Seconds into the clip since Play() (NaN before): wrapped for WrapMode.Loop, held at the end otherwise.</summary>
        public float time
        {
            get
            {
                float t = Time.time - playedAt;
                if (clip == null || float.IsNaN(t)) return t;
                return clip.wrapMode == WrapMode.Loop && clip.length > 0f ? t % clip.length : Mathf.Min(t, clip.length);
            }
        }

        public void Play()
        {
            playedAt = Time.time;
        }
    }
}
