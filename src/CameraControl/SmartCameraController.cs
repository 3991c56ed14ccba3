/*
 * Frames the avatar with named camera presets or manual targets, easing the main camera toward
 * them each frame. ApplyPreset and SetSmooth switch it on and disable the idle and mouse camera
 * controllers; Release switches it off and re-enables them. LateUpdate finds the Vrm10Instance
 * among this object's children and measures head, chest and hip heights from the humanoid bones.
 * It then moves look target, distance, angle and field of view toward their targets and places the
 * camera on a circle around the look target. Presets turn a vertical band of the body into a
 * target distance through FrameRegion. OnModelChanged clears the cached model so it is found and
 * measured again.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UniVRM10;

namespace DigitalHuman.CameraControl
{
    public class SmartCameraController : MonoBehaviour
    {
        [Header("Transition")]
        [SerializeField] private float transitionSpeed = 3f;

        private Camera mainCam;
        private Vrm10Instance vrmInstance;
        private Animator animator;

        /// <summary>
        /// While false, LateUpdate does nothing, leaving the camera to whichever other controller
        /// is enabled.
        /// </summary>
        private bool active = false; // Is smart camera controlling the camera?
        private Vector3 targetLookAt;
        private float targetDistance = 2.5f;
        private float targetFov = 30f;
        private float targetAngle = 0f;
        /// <summary>
        /// Degrees per second added to targetAngle while orbiting.
        /// </summary>
        private float orbitSpeed = 30f;

        // Current smooth values
        private Vector3 currentLookAt;
        private float currentDistance;
        private float currentAngle;
        private float currentFov;

        // Body measurements
        private float modelHeight;
        private float headHeight;
        private float chestHeight;
        private float hipsHeight;
        /// <summary>
        /// Set once measurement has run for the current model. Cleared when a new Vrm10Instance is
        /// picked up or OnModelChanged is called.
        /// </summary>
        private bool measured = false;

        private bool orbiting = false;

        private void Start()
        {
            mainCam = Camera.main;
        }

        private void LateUpdate()
        {
            if (!active) return;
            if (mainCam == null) return;

            // Cache VRM
            if (vrmInstance == null || animator == null)
            {
                // Only children of this object are searched, so the avatar must be parented under
                // it.
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
                if (vrmInstance == null) return;
                animator = vrmInstance.GetComponent<Animator>();
                measured = false;
            }

            // Measure body on first use
            if (!measured && animator != null && animator.isHuman)
            {
                // A non-humanoid model is never measured, and every preset then stops at the
                // warning in ApplyPreset.
                MeasureModel();
                measured = true;
            }

            // Orbit: update target angle for smooth orbiting
            if (orbiting)
            {
                // targetAngle grows without bound. LerpAngle below follows it across the
                // 360-degree wrap, so the camera keeps circling.
                targetAngle += orbitSpeed * Time.deltaTime;
            }

            // Smooth interpolation
            currentLookAt = Vector3.Lerp(currentLookAt, targetLookAt, Time.deltaTime * transitionSpeed);
            // Each value closes a fixed fraction of its gap per frame. At transitionSpeed 3 and 60
            // frames per second that is 5 percent, so the motion slows as it nears the target.
            currentDistance = Mathf.Lerp(currentDistance, targetDistance, Time.deltaTime * transitionSpeed);
            currentAngle = Mathf.LerpAngle(currentAngle, targetAngle, Time.deltaTime * transitionSpeed);
            currentFov = Mathf.Lerp(currentFov, targetFov, Time.deltaTime * transitionSpeed);

            // Apply camera
            float angleRad = currentAngle * Mathf.Deg2Rad;
            // The camera is lifted only while orbiting, by 30 percent of the target distance (0.75
            // at distance 2.5). Otherwise it sits level with the look target, so any earlier pitch
            // is flattened out.
            float heightOffset = orbiting ? targetDistance * 0.3f : 0f;
            Vector3 camPos = currentLookAt + new Vector3(
                Mathf.Sin(angleRad) * currentDistance,
                heightOffset,
                Mathf.Cos(angleRad) * currentDistance
            );

            mainCam.transform.position = camPos;
            mainCam.transform.LookAt(currentLookAt);
            mainCam.fieldOfView = currentFov;
        }

        // ===== MODEL MEASUREMENT =====
        private void MeasureModel()
        {
            if (animator == null) return;

            // Get key bone positions
            Transform head = animator.GetBoneTransform(HumanBodyBones.Head);
            Transform chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
            Transform footL = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            Transform footR = animator.GetBoneTransform(HumanBodyBones.RightFoot);

            // The lower foot gives the floor height. Without both foot bones, the avatar root's
            // height is used instead.
            float footY = 0f;
            if (footL != null && footR != null)
                footY = Mathf.Min(footL.position.y, footR.position.y);
            else if (vrmInstance != null)
                footY = vrmInstance.transform.position.y;
            
            // Missing bones fall back to fixed heights of 1.5, 1.2 and 0.9.
            headHeight = head != null ? head.position.y : 1.5f;
            chestHeight = chest != null ? chest.position.y : 1.2f;
            hipsHeight = hips != null ? hips.position.y : 0.9f;
            // Example: a head bone at 1.5 with feet at 0 gives a model height of 1.65.
            modelHeight = headHeight - footY + 0.15f;

            // Set initial look at chest, unless the view was already seeded from the camera
            if (!measured && currentFov <= 0f)
            {
                // Reached only when nothing has seeded the current values yet, for example after
                // SetSmooth, which does not copy the camera. The view then starts 2.5 units out at
                // chest height with a 30-degree field of view.
                float cx = vrmInstance != null ? vrmInstance.transform.position.x : 0f;
                float cz = vrmInstance != null ? vrmInstance.transform.position.z : 0f;
                currentLookAt = new Vector3(cx, chestHeight, cz);
                currentDistance = 2.5f;
                currentFov = 30f;
            }
            // Setting measured here as well lets ApplyPreset check it straight after the call.
            measured = true;

            Debug.Log($"[SmartCamera] Model measured: height={modelHeight:F2}, head={headHeight:F2}, chest={chestHeight:F2}, hips={hipsHeight:F2}");
        }

        private Vector3 GetBonePos(HumanBodyBones bone)
        {
            // Missing bones give Vector3.zero, so callers see a height of 0.
            if (animator == null) return Vector3.zero;
            var t = animator.GetBoneTransform(bone);
            return t != null ? t.position : Vector3.zero;
        }

        // ===== CAMERA PRESETS =====
        public void ApplyPreset(string presetName)
        {
            // Initialize current values from the actual camera first
            // to avoid jarring jumps to the target
            if (!active && mainCam != null)
            {
                // Seeds the current values from the live camera so easing starts from the present
                // view. For a camera facing -Z, forward is (0, 0, -1), currentDistance becomes 2
                // and the angle is atan2(0, 1) = 0, which matches LateUpdate's placement on +Z.
                currentLookAt = mainCam.transform.position + mainCam.transform.forward * 2f;
                currentDistance = Vector3.Distance(mainCam.transform.position, currentLookAt);
                currentAngle = Mathf.Atan2(-mainCam.transform.forward.x, -mainCam.transform.forward.z) * Mathf.Rad2Deg;
                currentFov = mainCam.fieldOfView;
            }

            // active and the disabling of the other controllers take effect even when the method
            // returns below without a measured model.
            active = true;

            // Disable idle and interactive cameras while smart camera is active
            var idleCam = FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>();
            if (idleCam != null) idleCam.enabled = false;

            var mouseCam = FindFirstObjectByType<DigitalHuman.CameraControl.MouseCameraControl>();
            if (mouseCam != null) mouseCam.enabled = false;

            // Ensure model data is available
            if (vrmInstance == null || animator == null)
            {
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
                if (vrmInstance != null) animator = vrmInstance.GetComponent<Animator>();
            }

            // Measures again on every preset, so bone heights follow the pose at that moment.
            if (animator != null && animator.isHuman)
                MeasureModel();

            if (!measured)
            {
                Debug.LogWarning("[SmartCamera] No model measured yet");
                return;
            }

            // Names are compared in lower case, so "Face" and "FACE" select the same preset.
            switch (presetName.ToLower())
            {
                case "default":
                    // Full body framing
                    FrameRegion(chestHeight, headHeight + 0.1f, 0.4f);
                    targetAngle = 0f;
                    orbiting = false;
                    break;

                case "face_closeup":
                case "closeup":
                case "face":
                    {
                        float neckY = GetBonePos(HumanBodyBones.Neck).y;
                        float headY = GetBonePos(HumanBodyBones.Head).y;
                        // A neck at height 0 or below is treated as missing, and the band then
                        // starts 0.2 below the head.
                        FrameRegion(neckY > 0 ? neckY - 0.05f : headY - 0.2f, headY + 0.15f, 0.15f);
                        targetAngle = 0f;
                        orbiting = false;
                    }
                    break;

                case "upper_body":
                case "upperbody":
                case "bust":
                    FrameRegion(hipsHeight, headHeight + 0.1f, 0.2f);
                    targetAngle = 0f;
                    orbiting = false;
                    break;

                case "full_body":
                case "fullbody":
                    {
                        float bottomY = vrmInstance != null ? vrmInstance.transform.position.y : 0f;
                        FrameRegion(bottomY, headHeight + 0.15f, 0.3f);
                        targetAngle = 0f;
                        orbiting = false;
                    }
                    break;

                case "low_angle":
                    FrameRegion(hipsHeight - 0.3f, headHeight + 0.2f, 0.3f);
                    // Moves the camera by the same amount, since LateUpdate places the camera
                    // relative to the look target.
                    targetLookAt += Vector3.down * 0.3f;
                    targetAngle = 0f;
                    orbiting = false;
                    break;

                case "high_angle":
                    FrameRegion(chestHeight, headHeight + 0.3f, 0.3f);
                    // As with low_angle, this shifts camera and look target together rather than
                    // tilting the view.
                    targetLookAt += Vector3.up * 0.3f;
                    targetAngle = 5f;
                    orbiting = false;
                    break;

                case "side":
                case "profile":
                    FrameRegion(chestHeight, headHeight + 0.1f, 0.3f);
                    // Sixty degrees around from the front; positive angles move the camera toward
                    // +X.
                    targetAngle = 60f;
                    orbiting = false;
                    break;

                case "orbit":
                case "dance":
                    {
                        float bottomY = vrmInstance != null ? vrmInstance.transform.position.y : 0f;
                        FrameRegion(bottomY, headHeight + 0.15f, 0.3f);
                        // targetAngle is not reset, so orbiting starts from the current angle.
                        orbiting = true;
                        orbitSpeed = 30f;
                    }
                    break;

                // An unknown name leaves the targets and the orbit flag unchanged, while the smart
                // camera stays active.
                default:
                    Debug.LogWarning($"[SmartCamera] Unknown preset: {presetName}");
                    return;
            }

            Debug.Log($"[SmartCamera] Preset: {presetName} → lookAt={targetLookAt}, dist={targetDistance:F2}, fov={targetFov:F1}");
        }

        private void FrameRegion(float bottomY, float topY, float padding = 0.2f)
        {
            // Padding is added both above and below the band.
            float visibleHeight = (topY - bottomY) + padding * 2f;
            float centerY = (topY + bottomY) / 2f;

            // Get X from model center
            float cx = vrmInstance != null ? vrmInstance.transform.position.x : 0f;
            float cz = vrmInstance != null ? vrmInstance.transform.position.z : 0f;

            targetLookAt = new Vector3(cx, centerY, cz);
            targetFov = 30f;

            // Calculate distance needed to fit the region
            float halfFovRad = targetFov * 0.5f * Mathf.Deg2Rad;
            // Unity's field of view is vertical, so the band is fitted vertically. Example for the
            // default preset with chest at 1.2 and head at 1.5: the band is 0.4 plus 0.8 padding,
            // 1.2 in all, giving 0.6 / tan 15° ≈ 2.24. The result is then clamped to 0.4 through
            // 5.
            targetDistance = (visibleHeight * 0.5f) / Mathf.Tan(halfFovRad);
            
            // Clamp distance
            targetDistance = Mathf.Clamp(targetDistance, 0.4f, 5f);
        }

        // ===== MANUAL CONTROL =====
        public void SetSmooth(float? distance, float? height, float? angle, float? fov, float? speed)
        {
            // Unlike ApplyPreset, this does not copy the live camera into the current values
            // before taking control.
            active = true;
            var idleCam = FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>();
            if (idleCam != null) idleCam.enabled = false;
            var mouseCam = FindFirstObjectByType<DigitalHuman.CameraControl.MouseCameraControl>();
            if (mouseCam != null) mouseCam.enabled = false;
            // A null argument leaves that target as it was.
            if (distance.HasValue) targetDistance = distance.Value;
            // Only the look target's height changes; x and z stay where the last preset left them.
            if (height.HasValue) targetLookAt = new Vector3(targetLookAt.x, height.Value, targetLookAt.z);
            if (angle.HasValue) targetAngle = angle.Value;
            if (fov.HasValue) targetFov = fov.Value;
            // The new speed stays in effect for later presets as well.
            if (speed.HasValue) transitionSpeed = speed.Value;
        }

        // ===== RELEASE =====
        public void Release()
        {
            // Both other controllers are enabled, whatever their state was before the smart camera
            // took over.
            active = false;
            orbiting = false;
            // Re-enable idle camera
            var idleCam = FindFirstObjectByType<DigitalHuman.CameraControl.IdleCameraController>();
            if (idleCam != null) idleCam.enabled = true;
            var mouseCam = FindFirstObjectByType<DigitalHuman.CameraControl.MouseCameraControl>();
            if (mouseCam != null) mouseCam.enabled = true;
        }

        // ===== MODEL CHANGED =====
        public void OnModelChanged()
        {
            // The next LateUpdate or ApplyPreset searches the children again and measures the new
            // model.
            vrmInstance = null;
            animator = null;
            measured = false;
        }
    }
}
