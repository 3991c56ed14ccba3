/*
 * Adds idle motion to a VRM model: timed blinks, breathing on the spine, chest and shoulders, and
 * a slow head sway. Update initializes lazily by finding the VRM instance and its humanoid bones,
 * recording their rest poses and the muscle values of the current pose, and turning the arms down
 * once. After that, each frame rebuilds the breathing and sway rotations from the stored rest
 * values. While a DanceController on the same GameObject reports IsDancing, only the blink runs;
 * the head sway also pauses while IsTalking is set and for resumeDelay after it clears.
 * AvatarLoader calls EnsureInitialized after a load so setup can happen outside Update.
 */
using UnityEngine;
using UniVRM10;
using DigitalHuman.CameraControl;

namespace DigitalHuman.Avatar
{
    /// <summary>
    /// Idle motion: blink, breathing, relaxed arms and subtle head movement.
    /// The head sway pauses while talking and resumes after a short delay.
    /// </summary>
    public class IdleAnimator : MonoBehaviour
    {
        [Header("Blink")]
        [SerializeField] private float blinkInterval = 3.5f;
        [SerializeField] private float blinkRandomRange = 2.0f;
        /// <summary>
        /// Reassigned for each blink: about one in five lasts 0.08 s, the rest 0.12 s.
        /// </summary>
        private float blinkDuration = 0.12f;

        [Header("Breathing")]
        [SerializeField] private float breathCycleTime = 4.0f;
        [SerializeField] private float spineBreathAmount = 0.003f;
        [SerializeField] private float shoulderBreathAmount = 0.15f;

        [Header("Head Sway")]
        [SerializeField] private float microSwaySpeed = 0.8f;
        [SerializeField] private float microSwayAmount = 0.30f;

        [Header("Arm Relax")]
        [SerializeField] private float armRelaxAngle = 65f;
        [SerializeField] private float forearmRelaxAngle = -10f;

        [Header("Talk")]
        [SerializeField] private float resumeDelay = 2.0f;
        [SerializeField] private float headResetSpeed = 5f;

        private Vrm10Instance vrmInstance;
        private Animator animator;
        private Transform spine, chest, head;
        private Transform leftUpperArm, rightUpperArm;
        private Transform leftLowerArm, rightLowerArm;
        private Transform leftShoulder, rightShoulder;

        private Quaternion headBase;
        private Quaternion spineBase, chestBase;
        private Quaternion leftShoulderBase, rightShoulderBase;
        private Vector3 spineBasePos;
        private Quaternion leftUpperArmTPose, rightUpperArmTPose;

        /// <summary>
        /// Copy of the humanoid muscle values read at initialization, before RelaxArms turns the
        /// arms; null before then and after Reinitialize.
        /// </summary>
        public float[] TPoseMuscles { get; private set; }
        /// <summary>
        /// Set by other code; while true, the head sway is held.
        /// </summary>
        public bool IsTalking { get; set; }

        private bool initialized;
        private float nextBlinkTime;
        private float blinkTimer;
        private bool isBlinking;
        private bool wasTalking;
        /// <summary>
        /// Time.time after which the sway may run; 0 lets it start right after initialization.
        /// </summary>
        private float resumeSwayTime;

        void Update()
        {
            if (!initialized) { TryInitialize(); return; }
            // If the model is destroyed, Unity's null check becomes true and initialization starts
            // over next frame, finding the new model.
            if (vrmInstance == null || spine == null) { initialized = false; return; }
            var dance = GetComponent<DanceController>();
            // While dancing, the blink still runs, but breathing and sway are left to
            // DanceController.
            if (dance != null && dance.IsDancing)
            {
                UpdateBlink();
                return;
            }
            UpdateBlink();
            UpdateBreathing();

            // Edge detection: the frame in which talking ends sets the resume time, so talking
            // that ends at 10 s resumes the sway at 12 s with the default delay.
            if (IsTalking && !wasTalking) wasTalking = true;
            if (!IsTalking && wasTalking)
            {
                wasTalking = false;
                resumeSwayTime = Time.time + resumeDelay;
            }

            if (!IsTalking && Time.time >= resumeSwayTime)
                UpdateMicroSway();
        }

        private void TryInitialize()
        {
            vrmInstance = GetComponentInChildren<Vrm10Instance>();
            if (vrmInstance == null) return;

            animator = vrmInstance.GetComponent<Animator>();
            if (animator == null) return;

            var spineBone = animator.GetBoneTransform(HumanBodyBones.Spine);
            var chestBone = animator.GetBoneTransform(HumanBodyBones.Chest);
            var headBone = animator.GetBoneTransform(HumanBodyBones.Head);
            var leftUpperArmBone = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var rightUpperArmBone = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            var leftShoulderBone = animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
            var rightShoulderBone = animator.GetBoneTransform(HumanBodyBones.RightShoulder);

            // Spine, chest, head, both upper arms and both shoulders are required; the forearms
            // may be missing because RelaxArms checks them.
            if (spineBone == null || chestBone == null || headBone == null ||
                leftUpperArmBone == null || rightUpperArmBone == null ||
                leftShoulderBone == null || rightShoulderBone == null)
                return;

            spine = spineBone;
            chest = chestBone;
            head = headBone;
            leftUpperArm = leftUpperArmBone;
            rightUpperArm = rightUpperArmBone;
            leftLowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            leftShoulder = leftShoulderBone;
            rightShoulder = rightShoulderBone;

            spineBase = spine.localRotation;
            spineBasePos = spine.localPosition;
            chestBase = chest.localRotation;
            headBase = head.localRotation;

            leftShoulderBase = leftShoulder.localRotation;
            rightShoulderBase = rightShoulder.localRotation;

            // HumanPoseHandler reads the current pose as muscle values; the array is cloned so the
            // stored copy is separate, and the handler is disposed even if reading throws.
            var handler = new HumanPoseHandler(animator.avatar, animator.transform);
            try
            {
                HumanPose tPose = default;
                handler.GetHumanPose(ref tPose);
                TPoseMuscles = (float[])tPose.muscles.Clone();
            }
            finally
            {
                handler.Dispose();
            }

            // The arms are turned relative to their current rotation, once per successful
            // initialization; this class does not rewrite them each frame.
            RelaxArms();

            // The first blink comes between 1 s and blinkInterval after initialization.
            nextBlinkTime = Time.time + Random.Range(1f, blinkInterval);
            resumeSwayTime = 0;
            initialized = true;
        }

        /// <summary>
        /// Synchronously initialize if possible. Safe to call multiple times.
        /// Returns true if already initialized or successfully initialized now.
        /// Returns false if the VRM bones aren't loaded yet (caller should retry).
        /// </summary>
        public bool EnsureInitialized()
        {
            if (initialized) return true;
            TryInitialize();
            return initialized;
        }

        /// <summary>
        /// Force reinitialization on next Update() tick.
        /// Clears cached references from previous avatar.
        /// </summary>
        public void Reinitialize()
        {
            // Bone references stay until TryInitialize replaces them, which Update attempts on the
            // next frame.
            initialized = false;
            vrmInstance = null;
            animator = null;
            TPoseMuscles = null;
            Debug.Log("[IdleAnimator] Reset — will reinitialize on next frame");
        }

        private void RelaxArms()
        {
            if (leftUpperArm != null)
                leftUpperArm.localRotation *= Quaternion.Euler(0, 0, armRelaxAngle);
            if (rightUpperArm != null)
                rightUpperArm.localRotation *= Quaternion.Euler(0, 0, -armRelaxAngle);
            if (leftLowerArm != null)
                leftLowerArm.localRotation *= Quaternion.Euler(0, 0, forearmRelaxAngle);
            if (rightLowerArm != null)
                rightLowerArm.localRotation *= Quaternion.Euler(0, 0, -forearmRelaxAngle);
        }

        private void UpdateBlink()
        {
            if (vrmInstance == null) return;
            if (isBlinking)
            {
                blinkTimer += Time.deltaTime;
                float t = blinkTimer / blinkDuration;
                // Triangle curve over blinkDuration: with 0.12 s, t = 0.25 at 0.03 s gives 0.5,
                // the eye is fully closed (1) at 0.06 s, and it is back to 0.5 at 0.09 s; once t
                // reaches 1, the weight is forced to 0.
                float w = t < 0.5f ? t * 2f : (1f - t) * 2f;
                if (t >= 1f)
                {
                    w = 0f;
                    isBlinking = false;
                    nextBlinkTime = Time.time + blinkInterval + Random.Range(-blinkRandomRange, blinkRandomRange);
                }
                vrmInstance.Runtime.Expression.SetWeight(ExpressionKey.Blink, w);
            }
            else if (Time.time >= nextBlinkTime)
            {
                // The frame in which a blink starts writes no weight; the curve begins on the next
                // frame.
                isBlinking = true;
                blinkTimer = 0f;
                blinkDuration = Random.value < 0.2f ? 0.08f : 0.12f;
            }
        }

        private void UpdateBreathing()
        {
            // One sine period per breathCycleTime (4 s by default); all offsets are rebuilt from
            // rest values, so nothing drifts.
            float phase = Mathf.Sin(Time.time * (2f * Mathf.PI / breathCycleTime));

            // The spine rises and falls by up to spineBreathAmount, the chest pitches ±0.3° with
            // the opposite sign, and the shoulders roll in mirror by shoulderBreathAmount degrees.
            if (spine != null)
                spine.localPosition = spineBasePos + new Vector3(0, phase * spineBreathAmount, 0);

            if (chest != null)
                chest.localRotation = chestBase * Quaternion.Euler(-phase * 0.3f, 0, 0);

            if (leftShoulder != null)
                leftShoulder.localRotation = leftShoulderBase * Quaternion.Euler(0, 0, -phase * shoulderBreathAmount);
            if (rightShoulder != null)
                rightShoulder.localRotation = rightShoulderBase * Quaternion.Euler(0, 0, phase * shoulderBreathAmount);
        }

        private void UpdateMicroSway()
        {
            if (head == null) return;
            float t = Time.time;
            // Three sines at 0.8, 0.5 and 0.3 rad/s (periods of about 7.9, 12.6 and 20.9 s) give a
            // ±18° nod, a ±8° turn and a ±10° tilt, so the combined motion repeats only slowly.
            float nod = Mathf.Sin(t * 0.8f) * 18f;
            float turn = Mathf.Sin(t * 0.5f) * 8f;
            float tilt = Mathf.Sin(t * 0.3f) * 10f;
            head.localRotation = headBase * Quaternion.Euler(nod, turn, tilt);
        }
    }
}
