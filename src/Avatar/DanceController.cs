/*
 * Drives a beat-synchronised dance by overwriting bone poses in LateUpdate, after the Animator has
 * posed the model. TryInit finds the VRM instance among the children, caches the hips, spine, head
 * and arm bones, and records their rest rotations and the hips position. Each frame, the Apply
 * methods rebuild every pose from those stored values plus a sine of the beat phase, so offsets do
 * not build up over time. StartDance and StopDance switch the effect on and off, and IdleAnimator
 * on the same GameObject limits itself to blinking while IsDancing is true.
 */
using UnityEngine;
using UniVRM10;

namespace DigitalHuman.Avatar
{
    /// <summary>
    /// Applies rhythmic body animation to synchronize dancing with music BPM.
    /// Bounce, sway, arm movements, and head nods follow the beat.
    /// </summary>
    public class DanceController : MonoBehaviour
    {
        [Header("Dance Settings")]
        [SerializeField] private float bpm = 120f;
        [SerializeField] private float bounceAmount = 0.02f;
        [SerializeField] private float swayAmount = 8f;
        [SerializeField] private float armSwingAmount = 15f;
        [SerializeField] private float headBobAmount = 5f;
        /// <summary>
        /// Amplitude in degrees of the hips' slow back-and-forth turn, not a rate.
        /// </summary>
        [SerializeField] private float spinSpeed = 45f;

        private Vrm10Instance vrmInstance;
        private Animator animator;
        private Transform hips, spine, head;
        private Transform leftUpperArm, rightUpperArm;
        private Transform leftLowerArm, rightLowerArm;

        /// <summary>
        /// Rest rotations captured once by TryInit; every Apply method composes its offset onto
        /// these.
        /// </summary>
        private Quaternion hipsBase, spineBase, headBase;
        private Quaternion leftArmBase, rightArmBase, leftForearmBase, rightForearmBase;
        private Vector3 hipsBasePos;

        private bool isDancing;
        private bool initialized;
        private float danceTime;

        public bool IsDancing => isDancing;

        /// <summary>
        /// A non-positive newBpm keeps the current tempo; danceTime restarts, so the 16-beat spin
        /// cycle begins again from zero.
        /// </summary>
        public void StartDance(float newBpm = 0)
        {
            if (newBpm > 0) bpm = newBpm;
            isDancing = true;
            danceTime = 0;
            Debug.Log($"[Dance] Started at {bpm} BPM");
        }

        public void StopDance()
        {
            // Happy is reset only if a dance was running, which undoes the weight ApplyExpression
            // sets each frame.
            if (isDancing && vrmInstance != null) vrmInstance.Runtime.Expression.SetWeight(ExpressionKey.Happy, 0f);
            isDancing = false;
            Debug.Log("[Dance] Stopped");
        }

        void LateUpdate()
        {
            // Initialization is retried every frame until a VRM instance with an Animator exists;
            // dancing waits until then.
            if (!initialized) { TryInit(); return; }
            if (!isDancing) return;

            danceTime += Time.deltaTime;
            // Beat phase in radians: at 120 BPM there are two beats per second, so after 1 s beat
            // equals 4π.
            float beat = danceTime * (bpm / 60f) * Mathf.PI * 2f;

            ApplyBounce(beat);
            ApplySway(beat);
            ApplyArmSwing(beat);
            ApplyHeadBob(beat);
            ApplySpin(beat);
            ApplyExpression(beat);
        }

        private void TryInit()
        {
            vrmInstance = GetComponentInChildren<Vrm10Instance>();
            if (vrmInstance == null) return;
            animator = vrmInstance.GetComponent<Animator>();
            if (animator == null) return;

            hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            leftUpperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            leftLowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);

            // Missing bones are allowed, because each Apply method skips a null bone.
            if (hips != null) { hipsBase = hips.localRotation; hipsBasePos = hips.localPosition; }
            if (spine != null) spineBase = spine.localRotation;
            if (head != null) headBase = head.localRotation;
            if (leftUpperArm != null) leftArmBase = leftUpperArm.localRotation;
            if (rightUpperArm != null) rightArmBase = rightUpperArm.localRotation;
            if (leftLowerArm != null) leftForearmBase = leftLowerArm.localRotation;
            if (rightLowerArm != null) rightForearmBase = rightLowerArm.localRotation;

            initialized = true;
        }

        private void ApplyBounce(float beat)
        {
            if (hips == null) return;
            // |sin| peaks twice per sine period, so the hips dip twice per beat, by up to
            // bounceAmount (0.02 by default).
            float bounce = Mathf.Abs(Mathf.Sin(beat)) * bounceAmount;
            hips.localPosition = hipsBasePos + new Vector3(0, -bounce, 0);
        }

        private void ApplySway(float beat)
        {
            if (spine == null) return;
            // At half speed, one full side-to-side lean around Z spans two beats, up to
            // ±swayAmount degrees.
            float sway = Mathf.Sin(beat * 0.5f) * swayAmount;
            spine.localRotation = spineBase * Quaternion.Euler(0, 0, sway);
        }

        private void ApplyArmSwing(float beat)
        {
            if (leftUpperArm == null || rightUpperArm == null) return;
            float swing = Mathf.Sin(beat) * armSwingAmount;

            // The arms swing in opposite directions around X; the forearm bend peaks at 20° twice
            // per beat, mirrored around Z.
            leftUpperArm.localRotation = leftArmBase * Quaternion.Euler(swing, 0, 0);
            rightUpperArm.localRotation = rightArmBase * Quaternion.Euler(-swing, 0, 0);

            if (leftLowerArm != null && rightLowerArm != null)
            {
                float bend = Mathf.Abs(Mathf.Sin(beat)) * 20f;
                leftLowerArm.localRotation = leftForearmBase * Quaternion.Euler(0, 0, -bend);
                rightLowerArm.localRotation = rightForearmBase * Quaternion.Euler(0, 0, bend);
            }
        }

        private void ApplyHeadBob(float beat)
        {
            if (head == null) return;
            float nod = Mathf.Sin(beat) * headBobAmount;
            // Tilt runs at half the nod rate with half its amplitude, so 2.5° for the default 5.
            float tilt = Mathf.Sin(beat * 0.5f) * headBobAmount * 0.5f;
            head.localRotation = headBase * Quaternion.Euler(nod, 0, tilt);
        }

        private void ApplySpin(float beat)
        {
            if (hips == null) return;
            // The sine turn spans four beats. cyclePos counts beats modulo 16, and during beats 14
            // to 16 bigSpin climbs to 360°; for example, cyclePos 15 gives (15 − 14) / 2 × 360 =
            // 180°. This rotation is written after ApplyBounce set the hips position.
            float spin = Mathf.Sin(beat * 0.25f) * spinSpeed;
            float bigSpin = 0f;
            float cyclePos = (danceTime * bpm / 60f) % 16f;
            if (cyclePos > 14f)
                bigSpin = ((cyclePos - 14f) / 2f) * 360f;

            hips.localRotation = hipsBase * Quaternion.Euler(0, spin + bigSpin, 0);
        }

        private void ApplyExpression(float beat)
        {
            if (vrmInstance == null) return;
            var expression = vrmInstance.Runtime.Expression;
            // The weight is set every frame while dancing and is cleared on StopDance.
            expression.SetWeight(ExpressionKey.Happy, 0.6f);
        }
    }
}
