using DigitalHuman.App;
using DigitalHuman.Core;
using DigitalHuman.Network;
using UnityEngine;

namespace DigitalHuman.Interaction
{
    /// <summary>
    /// 实现互动引导（哪怕鼠标不动，女性也会主动感知到）。
    /// 情景 1：当你发呆或在玩别的东西时，女性会发送开场白 打招呼。
    /// </summary>
    public class ProactiveGreeting : MonoBehaviour
    {
        /// <summary>
        /// Seconds of continuous inactivity needed before a greeting; any mouse movement or
        /// key/button press restarts the count.
        /// </summary>
        [SerializeField] private float idleTimeBeforeGreeting = 300f; // secs
        [SerializeField] private float minTimeBetweenGreetings = 600f; // Don't spam

        private WebSocketClient wsClient;
        private float idleTimer = 0f;
        private float lastGreetingTime;
        private Vector2 lastMousePos;

        void Start()
        {
            wsClient = Object.FindFirstObjectByType<WebSocketClient>();
            // Start with a large value to allow triggering immediately after idleTimeBeforeGreeting
            lastGreetingTime = -minTimeBetweenGreetings;
            lastMousePos = InputHelper.mousePosition;
        }

        void Update()
        {
            Vector2 currentMousePos = InputHelper.mousePosition;
            // Check for OS-level input to support interactions even when UI is not focused
            if (currentMousePos != lastMousePos || InputHelper.anyKeyOrMouse)
            {
                idleTimer = 0f;
                lastMousePos = currentMousePos;
            }
            else
            {
                idleTimer += Time.deltaTime;
            }

            // Both conditions must hold: long enough idle and long enough since the last greeting.
            // idleTimer is reset even when the send is skipped for a missing connection, so a new
            // full idle spell is needed.
            if (idleTimer >= idleTimeBeforeGreeting && Time.time - lastGreetingTime >= minTimeBetweenGreetings)
            {
                TriggerGreeting();
                lastGreetingTime = Time.time;
                idleTimer = 0f; // Reset so we don't greet again immediately
            }
        }

        private void TriggerGreeting()
        {
            // Without a connected client the greeting is dropped silently, but the caller still
            // records the time, so the next try waits a full interval.
            if (wsClient == null || !wsClient.IsConnected) return;

            // Send a silent trigger to the backend
            wsClient.SendMessage(new WSOutMessage("proactive_greeting", null));
            UnityEngine.Debug.Log("[ProactiveGreeting] Greeting triggered");
        }
    }
}
