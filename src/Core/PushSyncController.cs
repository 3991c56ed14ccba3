/*
 * Each LateUpdate while tracking, projects a fixed set of humanoid bones onto the main camera's
 * screen and sends the largest screen X as a push_sync JSON message. StartTracking resolves the
 * camera, child Animator and WebSocketClient once and turns tracking on only when all exist and
 * the rig is human; StopTracking just clears the flag.
 */
using System.Globalization;
using UnityEngine;
using DigitalHuman.Network;

namespace DigitalHuman.Core
{
    /// <summary>
    /// Reads bone positions in LateUpdate
    /// and pushes the rightmost bone screen X over the WebSocket client.
    /// </summary>
    public class PushSyncController : MonoBehaviour
    {
        /// <summary>
        /// Hands, arms, feet, head, chest and hips cover the body's horizontal extent; bones the
        /// avatar lacks come back null and are skipped.
        /// </summary>
        private static readonly HumanBodyBones[] checkBones =
        {
            HumanBodyBones.LeftHand,    HumanBodyBones.RightHand,
            HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
            HumanBodyBones.Head, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightFoot, HumanBodyBones.Chest,
            HumanBodyBones.Hips
        };

        private bool tracking = false;
        private Camera mainCam;
        private Animator animator;
        private WebSocketClient wsClient;

        public void StartTracking()
        {
            mainCam = Camera.main;
            animator = GetComponentInChildren<Animator>();
            wsClient = FindFirstObjectByType<WebSocketClient>();

            if (animator == null || !animator.isHuman || mainCam == null || wsClient == null)
            {
                Debug.LogWarning("[PushSync] Cannot start — missing components");
                tracking = false;
                return;
            }

            tracking = true;
            Debug.Log("[PushSync] Tracking started");
        }

        public void StopTracking()
        {
            tracking = false;
            Debug.Log("[PushSync] Tracking stopped");
        }

        /// <summary>
        /// LateUpdate runs after animation has posed the bones for this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!tracking || animator == null || mainCam == null) return;

            float maxX = float.MinValue;
            foreach (var bone in checkBones)
            {
                var t = animator.GetBoneTransform(bone);
                if (t == null) continue;
                Vector3 sp = mainCam.WorldToScreenPoint(t.position);
                if (sp.x > maxX) maxX = sp.x;
            }
            // maxX stays at float.MinValue only when no bone resolved, and then nothing is sent.
            if (maxX <= float.MinValue) return;

            // Example: a largest X of 640.06 sends
            // {"type":"push_sync","payload":{"right_edge_x":640.1},"ts":0}; F1 with the invariant
            // culture gives one decimal with a '.' separator, and one message goes out per frame.
            wsClient.SendRaw($"{{\"type\":\"push_sync\",\"payload\":{{\"right_edge_x\":{maxX.ToString("F1", CultureInfo.InvariantCulture)}}},\"ts\":0}}");
        }
    }
}
