/*
 * Keeps a VRM avatar at a requested spot and size on screen by moving and scaling the root it sits
 * under, while the avatar's own transform stays pinned at local zero. Public calls turn screen or
 * window coordinates, given as 0–1 fractions mostly with a top-left origin, into a target world
 * position, scale and facing. LateUpdate then eases the current values toward those targets each
 * frame. Initialization is lazy: it finds the Vrm10Instance among the children, measures the
 * avatar's height once and caches a world-units-per-pixel figure. OnModelChanged clears this state
 * so the next call runs it again, and nothing is written each frame until some placement call sets
 * active.
 */
using UnityEngine;
using UniVRM10;

namespace DigitalHuman.Core
{
    public class AvatarPositioner : MonoBehaviour
    {
        /// <summary>
        /// moveSpeed is used as a per-frame lerp factor multiplied by deltaTime, so each frame
        /// covers that fraction of the remaining gap; at 60 fps and 5 this is about 8%, which gives
        /// an eased approach rather than a fixed speed.
        /// </summary>
        [Header("Transition")]
        [SerializeField] private float moveSpeed = 5f;
        /// <summary>
        /// Public so other code can change the size directly; TryInit resets it to 1, and
        /// LateUpdate eases currentScale toward it.
        /// </summary>
        [HideInInspector] public float targetScale = 1f;
        private float currentScale = 1f;
        // Internal state
        private Camera mainCam;
        private Transform avatarTransform;
        private Vrm10Instance vrmInstance;

        // Target and current values (world-space for root)
        private Vector3 targetWorldPos;
        private float targetYRotation;
        private Vector3 currentWorldPos;
        private float currentYRotation;

        /// <summary>
        /// Set true by the public placement calls once initialized and cleared only by Reset; while
        /// false, LateUpdate leaves the transforms alone.
        /// </summary>
        private bool active;
        private bool initialized;

        private float cachedAvatarHeight; // world units, head→foot 竖向跨度(含 0.15 余量)
        /// <summary>
        /// Set only in TryInit when mainCam is already known; MoveByPixels and both window
        /// placements use it.
        /// </summary>
        private float cachedUpp;          // units per pixel @ distance-to-origin

        private void Start()
        {
            mainCam = Camera.main;
        }

        private void LateUpdate()
        {
            // Retried every frame until a Vrm10Instance appears among the children, so the avatar
            // can load after this component.
            if (!initialized) TryInit();
            if (!initialized) return;
            if (!active) return;

            // Unity's null check is also true once the avatar object is destroyed; clearing
            // initialized makes the next frame search for a new instance.
            if (avatarTransform == null)
            {
                initialized = false;
                return;
            }

            // 1. Root 位置用世界坐标
            currentWorldPos = Vector3.Lerp(currentWorldPos, targetWorldPos, Time.deltaTime * moveSpeed);
            currentScale = Mathf.Lerp(currentScale, targetScale, Time.deltaTime * moveSpeed);
            // LerpAngle takes the shorter way round, so easing from 350 to 10 degrees turns 20
            // degrees through 0 rather than 340 degrees back.
            currentYRotation = Mathf.LerpAngle(currentYRotation, targetYRotation, Time.deltaTime * moveSpeed);

            transform.position = currentWorldPos;
            transform.rotation = Quaternion.Euler(0, currentYRotation, 0);
            // The avatar is re-pinned to the root each frame so only the root carries position and
            // rotation, while the avatar carries the scale.
            avatarTransform.localPosition = Vector3.zero;
            avatarTransform.localScale = Vector3.one * currentScale;
        }

        private void TryInit()
        {
            vrmInstance = GetComponentInChildren<Vrm10Instance>();
            if (vrmInstance == null)
            {
                return;
            }

            avatarTransform = vrmInstance.transform;
            // The targets start at the avatar's current spot, so the first LateUpdate does not
            // move it.
            currentWorldPos = avatarTransform.position;
            targetWorldPos = currentWorldPos;
            currentScale = 1f;
            targetScale = 1f;

            // 用骨骼估算原始身高（world Y 差），只此一次。
            cachedAvatarHeight = 0f;
            Animator anim = vrmInstance.GetComponent<Animator>();
            if (anim != null && anim.isHuman)
            {
                Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
                Transform foot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                // Example: head at 1.45 and foot at 0.08 give 1.37 + 0.15 = 1.52, and anything
                // under 0.5 is raised to 0.5; the result reflects the pose and scale at this
                // moment.
                if (head != null && foot != null)
                    cachedAvatarHeight = Mathf.Max(0.5f, head.position.y - foot.position.y + 0.15f);
            }
            // Also covers a non-humanoid or bone-less model, where no height was measured above.
            if (cachedAvatarHeight <= 0f)
                cachedAvatarHeight = 1.4f; // 经验 fallback

            if (mainCam != null)
            {
                float dist = Vector3.Distance(mainCam.transform.position, Vector3.zero);
                // This is the vertical extent of the view frustum at the camera's distance from
                // the world origin: with distance 10 and a 60° field of view it is 2 × 10 × tan
                // 30° ≈ 11.55, so on a 1080-pixel screen cachedUpp ≈ 0.0107 units per pixel.
                float hWorld = 2f * dist * Mathf.Tan(mainCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                cachedUpp = hWorld / Screen.height;
            }

            initialized = true;
            Debug.Log($"[AvatarPositioner] Initialized. Screen: {Screen.width}x{Screen.height}");
        }

        public void SetScreenPosition(float relX, float relY, float scale)
        {
            if (!initialized) TryInit();
            if (!initialized || mainCam == null) return;
            active = true;

            // relX and relY are screen fractions with a top-left origin; subtracting half the size
            // and negating y gives an offset from the centre with y pointing up. Example on
            // 1920×1080: relX 0.75 and relY 0.25 give x = 480 and y = 270.
            float xPixel = relX * Screen.width;
            float yPixel = relY * Screen.height;
            float x = xPixel - Screen.width / 2f;
            float y = -(yPixel - Screen.height / 2f);

            float dist = Vector3.Distance(mainCam.transform.position, Vector3.zero);
            float hWorld = 2f * dist * Mathf.Tan(mainCam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // This is pixels per world unit, the inverse of cachedUpp. Example:
            // 1080 px over a world height of 11.55 gives about 93.5.
            float pixelsPerUnit = Screen.height / hWorld;

            // 水平：相机 right 与世界 +X 反向时左右翻了，需要补 -1。
            float hFlip = Vector3.Dot(mainCam.transform.right, Vector3.right) > 0f ? 1f : -1f;
            float worldUnitsX = x / pixelsPerUnit * hFlip;
            float worldUnitsY = y / pixelsPerUnit;  // 垂直方向不翻转，保持原值

            // The offset becomes a world position on the z = 0 plane relative to the origin, so x
            // = 480 becomes about 5.13 units. Only the targets are set, so LateUpdate glides
            // there.
            targetWorldPos = new Vector3(worldUnitsX, worldUnitsY, 0);
            targetScale = scale;
        }

        // 把角色放在窗口的明确一侧（side="left"或"right"）。
        // 算法：先按窗口高度缩放，再把头与脚在屏幕上的中点对齐到窗口目标侧、窗口中部高度，Z 固定为 0。
        public void PlaceBesideWindow(float relX, float relY, float relW, float relH, string side = "left")
        {
            try
            {
                if (!initialized) TryInit();
                if (!initialized || mainCam == null) return;

                var drag = GetComponent<DigitalHuman.Interaction.AvatarDragController>();
                // Cancels any pending drop from the drag controller so it does not move the avatar
                // after this placement.
                if (drag != null) drag.CancelDrop();

                active = true;

                // 防御：任何 dim 近零都是非法值
                if (relW <= 0.0001f || relH <= 0.0001f)
                {
                    Debug.LogWarning($"[AvatarPositioner] PlaceBeside ignored: degenerate rel size ({relW},{relH}). Stale build / payload mismatch?");
                    return;
                }

                // Root and avatar are reset to a neutral pose first, so the bone positions
                // measured below depend only on targetScale; LateUpdate reapplies currentYRotation
                // on the next frame.
                transform.position = Vector3.zero;
              transform.rotation = Quaternion.identity;
                avatarTransform.localPosition = Vector3.zero;
                avatarTransform.localScale = Vector3.one;

                float xPixel = relX * Screen.width;
                float yPixel = relY * Screen.height;
                float winW = relW * Screen.width;
                float winH = relH * Screen.height;

                // 目标 scale：角色身高 ≈ 窗口高度
                float avatarPixelHeight = cachedAvatarHeight / cachedUpp;
                // Example: height 1.52 and cachedUpp 0.0107 give about 142 px, so a 540-px window
                // yields a scale of about 3.8; the 0.05 floor keeps the avatar from shrinking to
                // nothing.
                targetScale = Mathf.Max(winH / avatarPixelHeight, 0.05f);

                var anim = GetComponentInChildren<Animator>();
                float gap = avatarPixelHeight * targetScale * 0.35f;
                // The gap is 35% of the scaled avatar height, and half of it separates the body
                // centre from the window edge. "right" places the avatar beyond the right edge,
                // and any other side string uses the left edge.
                float xPixelTarget = (side == "right") ? (xPixel + winW + gap * 0.5f) : (xPixel - gap * 0.5f);
                // relY is the window's top edge in top-left coordinates, so adding half the height
                // targets the window's vertical middle; desiredY later flips this into Unity's
                // bottom-left screen space.
                float yPixelTarget = yPixel + winH * 0.5f;

                // 临时设置缩放测量
                avatarTransform.localScale = Vector3.one * targetScale;

                // 关键：用头与脚在屏幕上的中点对齐窗口目标点。
                Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
                Transform foot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);

                // The bones are projected after the scale was applied above, so they sit where
                // they will be at the final size.
                Vector3 headScreen = mainCam.WorldToScreenPoint(head.position);
                Vector3 footScreen = mainCam.WorldToScreenPoint(foot.position);

                float midX = (headScreen.x + footScreen.x) * 0.5f;
                float midY = (headScreen.y + footScreen.y) * 0.5f;

                float desiredX = xPixelTarget;
                float desiredY = Screen.height - yPixelTarget;  // 身体中点对齐到窗口目标高度
                // Both points are unprojected at the screen depth of the world origin, so their
                // difference is a world shift in the plane the avatar stands in.
                float z = mainCam.WorldToScreenPoint(Vector3.zero).z;

                Vector3 desiredWorld = mainCam.ScreenToWorldPoint(new Vector3(desiredX, desiredY, z));
                Vector3 midWorld = mainCam.ScreenToWorldPoint(new Vector3(midX, midY, z));
                Vector3 rootOffset = desiredWorld - midWorld;
                rootOffset.z = 0f;

                // With the root at the origin, the gap between where the body midpoint should be
                // and where it is now equals the root position itself.
                targetWorldPos = rootOffset;
              
                // Current values are set equal to the targets so the avatar snaps into place with
                // no easing.
                currentWorldPos = targetWorldPos;
              currentScale = targetScale;

                transform.position = currentWorldPos;
                avatarTransform.localPosition = Vector3.zero;

                Debug.Log($"[AvatarPositioner] PlaceBeside: win=({xPixel},{yPixel},{winW}x{winH}), scale={targetScale:F2}");
            }
            catch (System.Exception ex)
            {
                // Any exception inside is logged with its stack trace and not rethrown; fields and
                // transforms changed before it keep their new values.
                Debug.LogError($"[AvatarPositioner] PlaceBeside ERROR: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // 角色站在窗口顶边上（锚点在窗口顶边中心）。
        public void PlaceOnTopOfWindow(float relX, float relY, float relW, float relH, float avatarScale)
        {
            try
            {
                if (!initialized) TryInit();
                if (!initialized || mainCam == null) return;

                var drag = GetComponent<DigitalHuman.Interaction.AvatarDragController>();
                if (drag != null) drag.CancelDrop();
                active = true;

                var anim = GetComponentInChildren<Animator>();
                // Returns quietly for a non-humanoid model, after the drag has already been
                // cancelled and active has been set.
                if (anim == null || !anim.isHuman) return;

                transform.position = Vector3.zero;
    transform.rotation = Quaternion.identity;
                avatarTransform.localPosition = Vector3.zero;
                avatarTransform.localScale = Vector3.one;

                // This check runs after the transforms were reset, so a rejected call leaves the
                // root at the origin with scale 1 until the next LateUpdate rewrites them from the
                // current values.
                if (relW <= 0.0001f || relH <= 0.0001f)
                {
                    Debug.LogWarning($"[AvatarPositioner] PlaceOnTop ignored: degenerate rel size ({relW},{relH}). Stale build / payload mismatch?");
                    return;
                }

                float xPixel = relX * Screen.width;
                float yPixel = relY * Screen.height;
                float winW = relW * Screen.width;

                // 1. 计算缩放：优先用 avatarScale，否则用"角色独立估算"而非"相机当前状态"
                if (avatarScale <= 0f)
                {
                    float avatarPixelHeight = cachedAvatarHeight / cachedUpp;
                    // With no scale given, the avatar's height is sized to 40% of the window
                    // width: a 1000-px window and a 142-px natural height give about 2.8. relH
                    // takes no part in the sizing.
                    avatarScale = winW * 0.4f / avatarPixelHeight;
                }
                // clamp 防止传入极小值把角色完全缩没
                avatarScale = Mathf.Max(avatarScale, 0.05f);
                targetScale = avatarScale;
                // currentScale is set directly so LateUpdate keeps this size instead of easing
                // from the old one.
                currentScale = avatarScale;

                avatarTransform.localScale = Vector3.one * targetScale;

                // 2. 计算锚点世界坐标（较低一侧腿部中点，缺骨骼时用 Hips）
                Transform hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                Transform leftUpperLeg = anim.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
                Transform rightUpperLeg = anim.GetBoneTransform(HumanBodyBones.RightUpperLeg);
                Transform leftLowerLeg = anim.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
                Transform rightLowerLeg = anim.GetBoneTransform(HumanBodyBones.RightLowerLeg);
                
                if (hips == null) return;

                Vector3 feetPos = hips.position;
                if (leftUpperLeg != null && leftLowerLeg != null && rightUpperLeg != null && rightLowerLeg != null)
                {
                    Vector3 leftLegMid = (leftUpperLeg.position + leftLowerLeg.position) * 0.5f;
                    Vector3 rightLegMid = (rightUpperLeg.position + rightLowerLeg.position) * 0.5f;
                    
                    // The anchor is the midpoint from the upper-leg to the lower-leg bone of
                    // whichever leg is lower in world Y. Without all four bones, the hips are
                    // used.
                    feetPos = leftLegMid.y < rightLegMid.y ? leftLegMid : rightLegMid;
                }

                // 3. 计算锚点屏幕坐标（X 取 Hips，Y 取锚点）
                Vector3 feetScreen = mainCam.WorldToScreenPoint(feetPos);  // (screen_x, screen_y, depth)
                Vector3 rootScreen = mainCam.WorldToScreenPoint(hips.position);

                // 4. 目标：锚点位于窗口顶边中心
                float desiredFeetX = xPixel + winW * 0.5f;
                float desiredFeetY_unity = Screen.height - yPixel;  // Pillow 坐标系→Unity 屏幕坐标系
                float depth = mainCam.WorldToScreenPoint(Vector3.zero).z;

                Vector3 desiredWorld = mainCam.ScreenToWorldPoint(new Vector3(desiredFeetX, desiredFeetY_unity, depth));
                // The anchor combines the hips' screen X with the leg anchor's screen Y, so the
                // avatar is centred on its hips horizontally while that leg point rests on the
                // window's top edge.
                Vector3 anchorWorld = mainCam.ScreenToWorldPoint(new Vector3(rootScreen.x, feetScreen.y, depth));
                Vector3 rootOffset = desiredWorld - anchorWorld;
                rootOffset.z = 0; 

                targetWorldPos = rootOffset;
                
                currentWorldPos = targetWorldPos;
                
                transform.position = currentWorldPos;
                avatarTransform.localPosition = Vector3.zero;

                Debug.Log($"[AvatarPositioner] PlaceOnTop(rel): rel=({relX:F3},{relY:F3},{relW:F3}x{relH:F3}), pix=({xPixel:F0},{yPixel:F0},{winW:F0}), scale={targetScale:F2}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[AvatarPositioner] PlaceOnTop ERROR: {ex.Message}\n{ex.StackTrace}");
            }
        }

        public void SetRelativePosition(float relX, float feetY, float heightRatio)
        {
            if (!initialized) TryInit();
            if (!initialized || mainCam == null) return;
            active = true;

            // 预估原始高度（脚底到脑袋的屏幕距离）
            // 简化计算：通过 Animator 读取 Bone 位置
            var anim = GetComponentInChildren<Animator>();
            // fallback: 假设角色自然高度为屏幕一半
            float pixelHeight = Screen.height * 0.5f;
            if (anim != null && anim.isHuman)
            {
                Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
                Transform foot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
                if (head != null && foot != null)
                {
                    float yScreenHead = mainCam.WorldToScreenPoint(head.position).y;
                    float yScreenFoot = mainCam.WorldToScreenPoint(foot.position).y;
                    // The on-screen head-to-foot distance divided by currentScale estimates the
                    // height at scale 1; a distance under 10 px falls back to half the screen
                    // before that division.
                    pixelHeight = Mathf.Abs(yScreenHead - yScreenFoot);
                    if (pixelHeight < 10f) pixelHeight = Screen.height * 0.5f;  // 防止极值除零导致高度计算爆掉
                    pixelHeight = pixelHeight / Mathf.Max(0.01f, currentScale);
                }
            }
            // Example: heightRatio 0.5 on a 1080-px screen with a 270-px natural height gives a
            // scale of 2.
            float newScale = heightRatio * Screen.height / pixelHeight;

            float xPixel = relX * Screen.width;
            // Unlike the other methods, feetY is used directly as a Unity screen y, measured up
            // from the bottom edge.
            float feetPixel = feetY * Screen.height;
            // The root's current depth is used for the unprojection, then z is zeroed to keep the
            // root on the z = 0 plane.
            float z = mainCam.WorldToScreenPoint(transform.position).z;
            Vector3 worldPos = mainCam.ScreenToWorldPoint(new Vector3(xPixel, feetPixel, z));
            worldPos.z = 0;
            targetWorldPos = worldPos;
            targetScale = newScale;
        }

        public void SetCenter(float scale = 1.0f)
        {
            // The screen centre maps, in SetScreenPosition, to the world origin's X and Y.
            SetScreenPosition(0.5f, 0.5f, scale);
        }

        // Getters
        public float CurrentYRotation => currentYRotation;
        public float CurrentScale => currentScale;
        public Vector3 TargetWorldPos => targetWorldPos;

        // 当前 VRM 屏幕中心位置（像素，调用时读真值，不依赖缓存）
        public float CurrentScreenX => (mainCam != null && avatarTransform != null)
            ? mainCam.WorldToScreenPoint(transform.position).x : Screen.width / 2f;
        /// <summary>
        /// The value is converted to a top-left origin to match the placement inputs; without a
        /// camera or avatar, both getters report the screen centre.
        /// </summary>
        public float CurrentScreenY => (mainCam != null && avatarTransform != null)
            ? Screen.height - mainCam.WorldToScreenPoint(transform.position).y : Screen.height / 2f;

        public void SetFacing(float yDegrees)
        {
            if (!initialized) TryInit();
            if (!initialized) return;
            active = true;
            // Only the target changes; LateUpdate turns the root toward it.
            targetYRotation = yDegrees;
        }

        /// <summary>
        /// Snaps: target, current and the root are all set now, so no easing follows.
        /// </summary>
        public void SetWorldPositionImmediate(Vector3 worldPos)
        {
            if (!initialized) TryInit();
            if (!initialized) return;
            active = true;
            targetWorldPos = worldPos;
            currentWorldPos = worldPos;
            transform.position = worldPos;
            avatarTransform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Only the target is set, and LateUpdate eases toward it.
        /// </summary>
        public void SetWorldTarget(Vector3 worldPos)
        {
            if (!initialized) TryInit();
            if (!initialized) return;
            active = true;
            targetWorldPos = worldPos;
        }

        public void MoveByPixels(float dx, float dy)
        {
            if (!initialized) TryInit();
            if (!initialized || mainCam == null) return;
            active = true;
            // dx and dy are screen pixels with y growing downward, so dy is subtracted. Example:
            // dx 100 at 0.0107 units per pixel moves 1.07 units, and the move is applied at once
            // without easing.
            float hFlip = Vector3.Dot(mainCam.transform.right, Vector3.right) > 0f ? 1f : -1f;
            targetWorldPos = new Vector3(
                targetWorldPos.x + dx * cachedUpp * hFlip,
                targetWorldPos.y - dy * cachedUpp,
                targetWorldPos.z
            );
            currentWorldPos = targetWorldPos;
            transform.position = currentWorldPos;
            avatarTransform.localPosition = Vector3.zero;
        }

        /// <summary>
        /// Unity also sends Reset in the editor when the component is added or reset; before
        /// initialization it returns at once. Clearing active stops LateUpdate, so the root stays
        /// at the origin with scale 1 until the next placement call.
        /// </summary>
        public void Reset()
        {
            if (!initialized) return;
            targetWorldPos = Vector3.zero;
            currentWorldPos = Vector3.zero;
            targetScale = 1f;
            currentScale = 1f;
            targetYRotation = 0f;
            currentYRotation = 0f;
            active = false;
            transform.position = Vector3.zero;
            transform.rotation = Quaternion.identity;
            avatarTransform.localPosition = Vector3.zero;
            avatarTransform.localScale = Vector3.one;
        }

        // 模型切换后调用，强制下一次 LateUpdate 重新初始化
        public void OnModelChanged()
        {
            // The next LateUpdate or placement call then runs TryInit again, reading the new
            // instance and measuring its height anew.
            initialized = false;
            vrmInstance = null;
            avatarTransform = null;
        }
    }
}
