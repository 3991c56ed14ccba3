/*
 * Lets the mouse orbit, pan and zoom the main camera around a look target, using the Input System.
 * Each LateUpdate reads scroll, right-drag and left-drag into the distance, the two angles and the
 * look target. ApplyCamera then turns these into a position on a sphere around the target.
 * Left-drag pan is skipped while an AvatarDragController reports a drag, so dragging the avatar
 * does not also pan the view. SmartCameraController disables this component while it controls the
 * camera.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace DigitalHuman.CameraControl
{
    public class MouseCameraControl : MonoBehaviour
    {
        [Header("Zoom")]
        [SerializeField] private float zoomSpeed = 0.5f;
        [SerializeField] private float minDistance = 1.5f;
        [SerializeField] private float maxDistance = 30f;

        [Header("Orbit")]
        [SerializeField] private float orbitSpeed = 0.3f;
        [SerializeField] private float minVerticalAngle = -30f;
        [SerializeField] private float maxVerticalAngle = 60f;

        private Camera cam;
        private float distance = 5f;
        private float horizontalAngle = 0f;
        private float verticalAngle = 0f;
        /// <summary>
        /// Starts one unit above the origin. Zooming and panning move it; orbiting does not.
        /// </summary>
        private Vector3 lookTarget = new Vector3(0f, 1f, 0f);
        private bool initialized = false;

        private void Start()
        {
            cam = Camera.main;
            // With the initial field values, the camera starts at (0, 1, 5) facing the target.
            ApplyCamera();
            Debug.Log($"[MouseCamera] Started, distance={distance}");
        }

        private void LateUpdate()
        {
            if (cam == null) return;

            var mouse = Mouse.current;
            if (mouse == null) return;

            // Scroll to zoom, zoom toward mouse position
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f)
            {
                float oldDist = distance;
                // With the default zoomSpeed the scroll is scaled by 0.075, so a scroll of 10
                // moves the camera 0.75 units closer before clamping.
                distance -= scroll * zoomSpeed * 0.15f;
                distance = Mathf.Clamp(distance, minDistance, maxDistance);
                
                // Shift look target toward mouse position when zooming in
                float actualDelta = oldDist - distance;
                // Testing the clamped change means that scrolling against a distance limit shifts
                // nothing.
                if (Mathf.Abs(actualDelta) > 0.001f)
                {
                    Vector3 mouseScreen = new Vector3(
                        mouse.position.ReadValue().x,
                        mouse.position.ReadValue().y,
                        oldDist);
                    // The cursor is projected at depth oldDist, which is the plane through the
                    // look target facing the camera.
                    Vector3 mouseWorld = cam.ScreenToWorldPoint(mouseScreen);
                    
                    // Blend look target toward mouse position proportionally to zoom
                    float blendFactor = actualDelta / oldDist;
                    // Example: zooming from 5 to 4.25 gives a factor of 0.15, moving the target
                    // 15% of the way toward the point under the cursor. Zooming out gives a
                    // negative factor, which Vector3.Lerp clamps to 0, so the target stays where
                    // it is.
                    lookTarget = Vector3.Lerp(lookTarget, mouseWorld, blendFactor);
                }
            }

            // Right-drag orbit (always allowed)
            if (mouse.rightButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                if (delta.sqrMagnitude > 0.1f)
                {
                    horizontalAngle += delta.x * orbitSpeed;
                    // Dragging upward lowers the vertical angle. At the default speed, 100 pixels
                    // turns 30 degrees.
                    verticalAngle -= delta.y * orbitSpeed;
                    verticalAngle = Mathf.Clamp(verticalAngle, minVerticalAngle, maxVerticalAngle);
                }
            }

            // Left-drag pan (only if not dragging avatar)
            var dragger = FindFirstObjectByType<DigitalHuman.Interaction.AvatarDragController>();
            bool isDraggingAvatar = dragger != null && dragger.IsDragging;
            
            if (mouse.leftButton.isPressed && !isDraggingAvatar)
            {
                Vector2 delta = mouse.delta.ReadValue();
                if (delta.sqrMagnitude > 0.1f)
                {
                    Vector3 right = cam.transform.right;
                    Vector3 up = cam.transform.up;
                    // Pan scales with distance: at distance 5, a 100-pixel drag moves the target
                    // 0.5 units against the drag, so the scene follows the cursor.
                    float panFactor = distance * 0.001f;
                    lookTarget += (-right * delta.x + -up * delta.y) * panFactor;
                }
            }

            ApplyCamera();
        }

        private void ApplyCamera()
        {
            if (cam == null) return;

            float hRad = horizontalAngle * Mathf.Deg2Rad;
            float vRad = verticalAngle * Mathf.Deg2Rad;

            // With both angles at 0, the camera sits distance units along +Z from the target. A
            // vertical angle of 30 raises it by half the distance.
            Vector3 camPos = lookTarget + new Vector3(
                Mathf.Sin(hRad) * Mathf.Cos(vRad) * distance,
                Mathf.Sin(vRad) * distance,
                Mathf.Cos(hRad) * Mathf.Cos(vRad) * distance
            );

            cam.transform.position = camPos;
            cam.transform.LookAt(lookTarget);
        }
    }
}
