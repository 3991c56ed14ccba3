/*
 * Holds the main camera at a fixed front view of a world point and tracks whether the user is
 * interacting. Start and LateUpdate both place the camera at targetOffset plus defaultDistance
 * along +Z, looking back at targetOffset; with the defaults that is (0, 1, 20) aimed at (0, 1, 0).
 * AvatarController calls OnInteractionStart and OnInteractionEnd around speech; starting an
 * interaction resets the idle timer and clears cinematic mode. PickNewShot writes a random target
 * distance, height, orbit angle and shot timer, but LateUpdate places the camera from
 * defaultDistance and targetOffset alone. SmartCameraController disables this component while it
 * owns the camera.
 */
using UnityEngine;

namespace DigitalHuman.CameraControl
{
    public class IdleCameraController : MonoBehaviour
    {
        [Header("Default View")]
        [SerializeField] private float defaultAngle = 0f;           // Direct front
        [SerializeField] private float defaultDistance = 20f;       // Very far away
        [SerializeField] private float defaultHeight = 1f;          // Eye level
        
        [Header("Target")]
        [SerializeField] private Vector3 targetOffset = new Vector3(0f, 1f, 0f);

        [Header("Gentle Orbit")]
        [SerializeField] private float gentleOrbitSpeed = 0.3f;     // Slow, subtle movement
        [SerializeField] private float gentleOrbitRange = 8f;       // Degrees each direction

        [Header("Idle Camera Movement")]
        [SerializeField] private float idleStartDelay = 15f;        // Seconds before cinematic motion starts
        [SerializeField] private float orbitSpeed = 1f;             // Degrees per second
        [SerializeField] private float transitionSpeed = 0.6f;      // Camera interpolation speed
        [SerializeField] private float shotDuration = 12f;          // Seconds per shot

        [Header("Shot Variety")]
        [SerializeField] private float minDistance = 2f;
        [SerializeField] private float maxDistance = 3f;
        [SerializeField] private float minHeight = 0.7f;
        [SerializeField] private float maxHeight = 1.4f;
        [SerializeField] private float maxOrbitAngle = 15f;         // Max degrees from front

        /// <summary>
        /// Reports cinematic mode, which LateUpdate clears as soon as an interaction is in
        /// progress.
        /// </summary>
        public bool IsCinematic => isCinematic;
        
        private Camera cam;
        private Transform avatarRoot;
        private float idleTimer;
        private bool isCinematic;
        private float shotTimer;

        private bool isInteracting = false;
        private float currentOrbitAngle;
        private float orbitDirection = 1f;
        private float currentDistance;
        private float currentHeight;
        private float targetOrbitAngle;
        private float targetDistance;
        private float targetHeight;

        /// <summary>
        /// idleTimer is reset here as well as in LateUpdate, so idle time restarts even on frames
        /// where LateUpdate returns early because no avatar exists yet.
        /// </summary>
        public void OnInteractionStart() { isInteracting = true; idleTimer = 0f; }
        public void OnInteractionEnd() { isInteracting = false; }

        private void Start()
        {
            cam = Camera.main;
            // Override prefab settings with very far default
            defaultDistance = 20f;
            currentOrbitAngle = defaultAngle;
            currentDistance = defaultDistance;
            currentHeight = defaultHeight;
            targetOrbitAngle = defaultAngle;
            targetDistance = defaultDistance;
            targetHeight = defaultHeight;
            
            if (cam != null)
            {
                Vector3 lookTarget = targetOffset;
                cam.transform.position = lookTarget + new Vector3(0f, 0f, defaultDistance);
                cam.transform.LookAt(lookTarget);
                Debug.Log($"[IdleCamera] Forced camera to distance {defaultDistance}");
            }
        }

        private void LateUpdate()
        {
            // Cache avatar root
            if (avatarRoot == null)
            {
                // The search repeats each frame until a Vrm10Instance exists. Until then
                // LateUpdate returns here, and the camera keeps the pose set in Start.
                var vrm = FindFirstObjectByType<UniVRM10.Vrm10Instance>();
                if (vrm != null) avatarRoot = vrm.transform;
                else return;
            }

            // Track idle time
            if (isInteracting)
            {
                idleTimer = 0f;
                // Leaving cinematic mode points the target distance, height and angle back at the
                // default view.
                if (isCinematic)
                {
                    isCinematic = false;
                    targetOrbitAngle = defaultAngle;
                    targetDistance = defaultDistance;
                    targetHeight = defaultHeight;
                }
            }
            else
            {
                idleTimer += Time.deltaTime;
            }

            // Static camera — no movement at all
            Vector3 lookTarget = targetOffset;
            // Rewritten on every LateUpdate, so any camera movement made during Update is
            // overwritten for as long as an avatar exists.
            Vector3 camPos = lookTarget + new Vector3(0f, 0f, defaultDistance);
            cam.transform.position = camPos;
            cam.transform.LookAt(lookTarget);
        }

        private void PickNewShot()
        {
            // With shotDuration at 12, the timer lands between 10 and 16 seconds.
            shotTimer = shotDuration + Random.Range(-2f, 4f);

            // Choose shot type
            int shotType = Random.Range(0, 4);
            // Random.Range with int arguments excludes the upper bound, so shotType is 0, 1, 2 or
            // 3.
            switch (shotType)
            {
                case 0: // Close front
                    targetDistance = 2.2f;
                    targetHeight = 1.05f;
                    targetOrbitAngle = Random.Range(-8f, 8f);
                    break;
                case 1: // Medium front/side
                    targetDistance = 2.5f;
                    targetHeight = 1.0f;
                    targetOrbitAngle = Random.Range(-12f, 12f);
                    break;
                case 2: // Wide
                    targetDistance = 2.8f;
                    targetHeight = 1.1f;
                    targetOrbitAngle = Random.Range(-15f, 15f);
                    break;
                case 3: // Slight low angle
                    targetDistance = 2.5f;
                    targetHeight = 1.2f;
                    targetOrbitAngle = Random.Range(-10f, 10f);
                    break;
				case 4: // Low angle heroic
					targetDistance = 2.5f;
					targetHeight = minHeight;
					targetOrbitAngle = Random.Range(-15f, 15f);
					break;
            }

            // Random.value lies between 0 and 1, so each direction is picked about half the time.
            orbitDirection = Random.value > 0.5f ? 1f : -1f;
            Debug.Log($"[IdleCamera] New shot: type={shotType}, dist={targetDistance:F1}, h={targetHeight:F1}, angle={targetOrbitAngle:F0}");
        }
    }
}
