using UnityEngine;
using UniVRM10;

namespace DigitalHuman.Avatar
{
    /// <summary>
    /// Controls the right arm pointing gesture to point at screen regions.
    /// </summary>
    public class PointController : MonoBehaviour
    {
        [SerializeField] private float pointDuration = 3f;
        [SerializeField] private float pointSpeed = 5f;

        private Vrm10Instance vrmInstance;
        private Animator animator;

        // Arm bones
        private Transform rightUpperArm;
        private Transform rightLowerArm;
        private Transform rightHand;

        // Base rotations
        private Quaternion rightUpperArmBase;
        private Quaternion rightLowerArmBase;

        private bool isPointing;
        private float pointTimer;
        private Vector3 targetDirection; // (x, y) normalized: -1 to 1 on screen

        private bool initialized;

        private void Update()
        {
            // Bones and their rest rotations are captured once, on the first frame a VRM with an
            // Animator is found; that frame does no pointing.
            if (!initialized)
            {
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
                if (vrmInstance == null) return;

                animator = vrmInstance.GetComponent<Animator>();
                if (animator == null) return;

                rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
                rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
                rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);

                // Rest rotations are the base all pointing offsets multiply onto, so they must be
                // taken before any pointing changes the bones.
                if (rightUpperArm != null)
                    rightUpperArmBase = rightUpperArm.localRotation;
                if (rightLowerArm != null)
                    rightLowerArmBase = rightLowerArm.localRotation;

                initialized = true;
                return;
            }

            if (isPointing)
            {
                pointTimer -= Time.deltaTime;

                // Calculate target arm direction from normalized screen coords
                if (rightUpperArm != null)
                {
                    // At x = 0, y = 0 the arm is raised 70 degrees about z; y = 1 tilts it -60
                    // degrees about x and x = 1 adds another -30 degrees about z.
                    Quaternion upperArmTarget = rightUpperArmBase * Quaternion.Euler(
                        targetDirection.y * -60f,  // x: y positive = up = negative angle
                        0f,                         // y: unchanged
                        -70f + (targetDirection.x * -30f) // z: raise the arm, adjust for target
                    );
                    // Slerp by deltaTime * speed eases toward the target each frame rather than
                    // snapping.
                    rightUpperArm.localRotation = Quaternion.Slerp(
                        rightUpperArm.localRotation, upperArmTarget, Time.deltaTime * pointSpeed);
                }

                // Lower arm: slight fixed bend
                if (rightLowerArm != null)
                {
                    Quaternion lowerArmTarget = rightLowerArmBase * Quaternion.Euler(0f, 0f, 20f);
                    rightLowerArm.localRotation = Quaternion.Slerp(
                        rightLowerArm.localRotation, lowerArmTarget, Time.deltaTime * pointSpeed);
                }

                // When the timer ends the bones return to their rest rotations.
                if (pointTimer <= 0f)
                {
                    isPointing = false;
                    if (rightUpperArm != null) rightUpperArm.localRotation = rightUpperArmBase;
                    if (rightLowerArm != null) rightLowerArm.localRotation = rightLowerArmBase;
                }
            }
        }

        /// <summary>
        /// Point at normalized screen coordinates (-1 to 1, where (0,0) is center).
        /// </summary>
        public void PointAt(float normalizedX, float normalizedY)
        {
            targetDirection = new Vector3(normalizedX, normalizedY, 0f);
            isPointing = true;
            // A new call restarts the full duration even while already pointing.
            pointTimer = pointDuration;
            Debug.Log($"[PointController] Pointing at ({normalizedX:F2}, {normalizedY:F2})");
        }

        /// <summary>
        /// Point at screen pixel coordinates.
        /// </summary>
        public void PointAtScreen(int screenX, int screenY)
        {
            // Pixels of the game screen map to -1..1, e.g. x 0 gives -1 and full width gives 1; y
            // is flipped so the top row gives 1.
            float normX = (screenX / (float)Screen.width) * 2f - 1f;
            float normY = 1f - (screenY / (float)Screen.height) * 2f;
            PointAt(normX, normY);
        }
    }
}
