/*
 * Lets the user grab the avatar with the left mouse button, move it across the screen, and release
 * it to fall back to a ground line. A press counts as on the avatar if a physics ray from the
 * cursor hits any collider, or, failing that, if the cursor is within 120 pixels of the avatar's
 * projected pivot. A drag starts only after the press has lasted long enough and moved far enough.
 * Until then the press is only pending, but IsDragging already reports it. On release above the
 * ground line, StartDrop gives AvatarPositioner a ground target. One second later the avatar is
 * snapped there and an avatar_dropped message goes out through WebSocketClient. A release below
 * the line sends that message at once. DropToGround and CancelDrop let other code start or stop
 * the same drop.
 */
using UnityEngine;
using DigitalHuman.Core;
using DigitalHuman.Network;

namespace DigitalHuman.Interaction
{
    public class AvatarDragController : MonoBehaviour
    {
        [SerializeField] private float holdThreshold = 0.15f;
        [SerializeField] private float dragPixelThreshold = 5f;
        [SerializeField] private float dockHeight = 70f;
        [SerializeField] private float groundMarginRight = 100f;
        [SerializeField] private float dropSpeed = 8f;

        private Camera mainCam;
        private AvatarPositioner positioner;

        private bool mouseDownOnAvatar;
        private float mouseDownTime;
        private Vector2 mouseDownPos;

        private bool isDragging;
        private bool dropping;
        private float dropTimer;
        private bool dropNotified;

        private Vector3 dragWorldOffset;
        private float avatarDepth;

        /// <summary>
        /// Also true while a press is pending and the thresholds are not yet met, so callers treat
        /// the press as a drag from its first frame.
        /// </summary>
        public bool IsDragging => isDragging || mouseDownOnAvatar;

        void Start()
        {
            mainCam = Camera.main;
        }

        void Update()
        {
            // Camera.main can still be null at Start, so the lookup is retried every frame, and
            // the whole frame is skipped until a camera exists.
            if (mainCam == null) mainCam = Camera.main;
            if (mainCam == null) return;
            // Looked up lazily and may remain null, in which case the screen-distance fallback
            // below is not tried.
            if (positioner == null)
                positioner = FindFirstObjectByType<AvatarPositioner>();

            // --- Detect mouse-down on avatar ---
            if (!isDragging && !mouseDownOnAvatar && InputHelper.GetMouseButtonDown(0))
            {
                bool hit = false;

                // Method 1: Physics raycast (works when camera ray hits VRM collider)
                RaycastHit rh;
                if (Physics.Raycast(mainCam.ScreenPointToRay(InputHelper.mousePosition3), out rh))
                {
                    hit = true;
                }
                // Method 2: Fallback — check if click is within screen-space distance of avatar
                else if (positioner != null)
                {
                    Vector3 avatarScreen = mainCam.WorldToScreenPoint(positioner.transform.position);
                    float screenDist = Vector2.Distance(InputHelper.mousePosition, new Vector2(avatarScreen.x, avatarScreen.y));
                    // The radius is measured from the avatar's pivot projected to the screen. For
                    // example, a pivot at (400,300) and a click at (470,380) give about 106 px,
                    // which is accepted.
                    if (screenDist < 120f)
                    {
                        hit = true;
                        Debug.Log($"[AvatarDrag] Raycast missed but screen distance {screenDist:F0}px — accepting as hit");
                    }
                }

                if (hit)
                {
                    mouseDownOnAvatar = true;
                    mouseDownTime = Time.time;
                    mouseDownPos = InputHelper.mousePosition;
                    Debug.Log("[AvatarDrag] Mouse down on avatar");
                }
            }

            // --- Check for drag start: held long enough AND moved enough ---
            if (mouseDownOnAvatar && !isDragging && InputHelper.GetMouseButton(0))
            {
                // Both held time and distance are measured from the press. With the defaults,
                // moving 10 px within 0.1 s does not start a drag yet. The drag starts on the
                // first frame at or after 0.15 s where the cursor is still at least 5 px from the
                // press point.
                float heldDuration = Time.time - mouseDownTime;
                float movedDist = Vector2.Distance(InputHelper.mousePosition, mouseDownPos);

                if (heldDuration >= holdThreshold && movedDist >= dragPixelThreshold)
                {
                    isDragging = true;
                    // Cancels a drop in progress, so its timer cannot snap the avatar back while
                    // it is held.
                    dropping = false;

                    // Lock drag plane at avatar's current screen Z
                    avatarDepth = mainCam.WorldToScreenPoint(positioner.transform.position).z;

                    // Pin avatar to cursor: keep offset from click point to avatar position
                    Vector3 clickWorld = mainCam.ScreenToWorldPoint(new Vector3(
                        InputHelper.mousePosition.x, InputHelper.mousePosition.y, avatarDepth));
                    // The offset keeps the grabbed point under the cursor. Without it, the
                    // avatar's pivot would jump to the cursor when the drag starts.
                    dragWorldOffset = positioner.transform.position - clickWorld;

                    Debug.Log($"[AvatarDrag] Drag started, worldOffset={dragWorldOffset}, depth={avatarDepth:F2}");
                }
            }

            // If mouse released within hold threshold without dragging -> it was a click
            if (mouseDownOnAvatar && !isDragging && InputHelper.GetMouseButtonUp(0))
            {
                // A release before the drag started only clears the pending press. Nothing else
                // happens here.
                mouseDownOnAvatar = false;
            }

            // --- Active dragging ---
            if (isDragging && InputHelper.GetMouseButton(0) && positioner != null)
            {
                Vector3 screenPos = new Vector3(
                    InputHelper.mousePosition.x,
                    InputHelper.mousePosition.y,
                    avatarDepth
                );
                Vector3 worldPos = mainCam.ScreenToWorldPoint(screenPos) + dragWorldOffset;
                // The avatar is kept on the z=0 plane, the same plane StartDrop targets.
                worldPos.z = 0f;
                positioner.SetWorldPositionImmediate(worldPos);
            }

            // --- End drag ---
            if (isDragging)
            {
                // The drag ends on any frame where the button is not held, even if no release
                // event was seen that frame.
                if (InputHelper.GetMouseButtonUp(0) || !InputHelper.GetMouseButton(0))
                {
                    isDragging = false;
                    mouseDownOnAvatar = false;

                    Vector3 avatarScreen = mainCam.WorldToScreenPoint(positioner.transform.position);
                    // The ground line is in screen pixels. With dockHeight 70 it lies at y=134. A
                    // pivot projected below it stays where it was released, with no drop
                    // animation.
                    float groundScreenY = dockHeight + 64f; // dock + avatar half height
                    if (avatarScreen.y < groundScreenY)
                    {
                        Debug.Log("[AvatarDrag] Released below ground — no snap-back");
                        // Setting dropNotified stops the drop-animation block from running.
                        dropNotified = true;
                        var wsBelow = FindFirstObjectByType<WebSocketClient>();
                        if (wsBelow != null) wsBelow.SendRaw("{\"type\":\"avatar_dropped\",\"payload\":{},\"ts\":0}");
                    }
                    else
                    {
                        StartDrop();
                    }
                }
            }

            // --- Drop animation ---
            if (dropping && !dropNotified)
            {
                // The drop always lasts a fixed 1 second, whatever the distance.
                dropTimer += Time.deltaTime;
                if (dropTimer > 1.0f)
                {
                    dropping = false;
                    dropNotified = true;

                    // Snaps to the positioner's target, so the avatar ends exactly on the ground
                    // point wherever its motion had reached.
                    if (positioner != null)
                        positioner.SetWorldPositionImmediate(positioner.TargetWorldPos);

                    var ws = FindFirstObjectByType<WebSocketClient>();
                    if (ws != null) ws.SendRaw("{\"type\":\"avatar_dropped\",\"payload\":{},\"ts\":0}");
                    Debug.Log("[AvatarDrag] Dropped to ground");
                }
            }
        }

        /// <summary>
        /// Clears every state flag. Because dropNotified is set, no snap and no avatar_dropped
        /// message follow.
        /// </summary>
        public void CancelDrop()
        {
            dropping = false;
            dropNotified = true;
            isDragging = false;
            mouseDownOnAvatar = false;
        }

        /// <summary>
        /// Public method for double-click drop trigger.
        /// Same effect as releasing the avatar via drag.
        /// </summary>
        public void DropToGround()
        {
            // Repeats Update's lazy lookups, because this may be called before Update has run. The
            // drop then starts from the current position.
            if (mainCam == null) mainCam = Camera.main;
            if (mainCam == null) return;
            if (positioner == null)
                positioner = FindFirstObjectByType<AvatarPositioner>();
            StartDrop();
        }

        /// <summary>
        /// Resets the one-second timer, stops any muscle animation, turns the avatar to facing 0,
        /// and sends the positioner toward a ground point directly below its current screen x.
        /// </summary>
        private void StartDrop()
        {
            dropping = true;
            dropTimer = 0f;
            dropNotified = false;

            var muscleAnim = FindFirstObjectByType<MuscleAnimPlayer>();
            if (muscleAnim != null) muscleAnim.Stop();

            if (positioner != null)
            {
                positioner.SetFacing(0f);
                Vector3 avatarScreen = mainCam.WorldToScreenPoint(positioner.transform.position);
                // The target reuses the avatar's current depth, so it lies at the same distance
                // from the camera.
                float depth = avatarScreen.z;

                // Feet offset: center-to-feet screen distance
                float feetOffset = 0f;
                // feetOffset is the screen distance from the pivot down to the left foot. It makes
                // the feet, rather than the pivot, land on the ground line. For a non-humanoid or
                // footless model it stays 0.
                var anim = GetComponentInChildren<Animator>();
                if (anim != null && anim.isHuman)
                {
                    Transform foot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                    if (foot != null)
                    {
                        float footScreenY = mainCam.WorldToScreenPoint(foot.position).y;
                        feetOffset = avatarScreen.y - footScreenY;
                    }
                }

                // Ground position below the avatar
                float targetScreenX = avatarScreen.x;
                // Example: pivot at y=500 and foot at y=380 give feetOffset 120. The target is
                // then 70+120+64=254, so the foot ends near y=134.
                float targetScreenY = dockHeight + feetOffset + 64f;
                Vector3 groundWorld = mainCam.ScreenToWorldPoint(
                    new Vector3(targetScreenX, targetScreenY, depth));
                groundWorld.z = 0f;

                // Scale is reset to 1 on every drop.
                positioner.targetScale = 1f;
                positioner.SetWorldTarget(groundWorld);
                Debug.Log($"[AvatarDrag] Dropping to world={groundWorld}, screen=({targetScreenX:F0},{targetScreenY:F0})");
            }
        }
    }
}
