/*
 * Wires the scene's WebSocket client to the avatar at startup. Incoming text messages go to a
 * MessageRouter built around the avatar controller, and binary VRM payloads go straight to the
 * controller's byte loader. The controller's talking-finished event sends a done_talking message
 * back over the socket. Awake fixes the frame rate and windowed resolution before Start subscribes
 * and connects, and OnDestroy removes the router and VRM handlers.
 */
using DigitalHuman.Avatar;
using DigitalHuman.Network;
using UnityEngine;

namespace DigitalHuman.App
{
    public class AppBootstrap : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private WebSocketClient webSocketClient;
        [SerializeField] private AvatarController avatarController;

        private MessageRouter messageRouter;
        /// <summary>
        /// Kept in a field so OnDestroy can unsubscribe the same delegate instance; a newly written
        /// lambda would not match the subscribed one.
        /// </summary>
        private System.Action<byte[]> binaryVrmHandler;

        private void Awake()
        {
            Application.targetFrameRate = 60;
            var res = Screen.currentResolution;
            // Keeps the current display resolution but forces windowed mode, since the last
            // argument false means not fullscreen.
            Screen.SetResolution(res.width, res.height, false);
        }

        private void Start()
        {
            // 1. Create MessageRouter
            messageRouter = new MessageRouter(avatarController);

            // 2. Subscribe to WebSocket events
            webSocketClient.OnMessageReceived += messageRouter.HandleMessage;
            binaryVrmHandler = vrmBytes =>
            {
                Debug.Log($"[AppBootstrap] Loading VRM from binary ({vrmBytes.Length} bytes)");
                avatarController.LoadAvatarFromBytes(vrmBytes);
            };
            webSocketClient.OnBinaryVrmReceived += binaryVrmHandler;

            // 3. Connect to the local WebSocket server
            webSocketClient.Connect("ws://localhost:9001");

            // 4. Wire up talking-finished callback to notify the server
            if (avatarController != null)
            {
                // Each finished utterance sends a done_talking message that carries an empty
                // payload and the current timestamp from WSOutMessage.
                avatarController.OnTalkingFinished += () =>
                {
                    webSocketClient.SendMessage(new WSOutMessage("done_talking"));
                    Debug.Log("[AppBootstrap] Sent done_talking to Electron");
                };
            }

            Debug.Log("[AppBootstrap] All systems initialized");
        }

        private void OnDestroy()
        {
            if (webSocketClient != null)
            {
                // These null checks cover the case where Start never ran, so the router and
                // handler fields were never assigned.
                if (messageRouter != null) webSocketClient.OnMessageReceived -= messageRouter.HandleMessage;
                if (binaryVrmHandler != null) webSocketClient.OnBinaryVrmReceived -= binaryVrmHandler;
            }
        }
    }
}
