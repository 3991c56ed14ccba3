/*
 * Makes the main camera clear to fully transparent black, and in Start sets UniWindowController's
 * transparency and topmost flags from the serialized defaults. Update then centers the window on
 * the display once, after it has been transparent for 30 frames. SetTransparent and SetTopmost
 * change those flags at runtime and do nothing if no controller was found in Start;
 * MessageRouter's set_topmost message calls SetTopmost.
 */
using UnityEngine;

namespace DigitalHuman.Window
{
    /// <summary>
    /// Configures the display for an always-on-top overlay VTuber.
    /// Camera background: transparent.
    /// Window transparency and topmost: enabled by default, toggleable at runtime.
    /// </summary>
    public class WindowSetup : MonoBehaviour
    {
        [Header("Window Settings")]
        [SerializeField] private bool startTransparent = true;
        [SerializeField] private bool startTopmost = true;

        /// <summary>
        /// Cached once in ConfigureWindow and never searched for again, so a controller added to
        /// the scene later is not picked up.
        /// </summary>
        private Kirurobo.UniWindowController uwc;
        /// <summary>
        /// Latches to true after the one centering pass, so Update does nothing from then on.
        /// </summary>
        private bool positioned;
        /// <summary>
        /// Counts only the Update calls in which the window is transparent and not yet positioned.
        /// </summary>
        private int frameCount;

        void Start()
        {
            ConfigureCamera();
            ConfigureWindow();
        }

        void Update()
        {
            // Centering waits until a controller exists and transparency is on; while transparency
            // is off, the counter does not advance.
            if (!positioned && uwc != null && uwc.isTransparent)
            {
                frameCount++;
                // The first 29 eligible frames return early, and centering happens on the 30th.
                if (frameCount < 30) return;

                var pos = uwc.windowPosition;
                var res = Screen.currentResolution;
                Debug.Log($"[WindowSetup] Current pos: ({pos.x}, {pos.y}), " +
                          $"Screen res: {res.width}x{res.height}, " +
                          $"Win: {Screen.width}x{Screen.height}");

                // UniWindowController positions in screen coordinates
                float newX = (res.width - Screen.width) / 2f;
                // Example: a 2560x1440 display with a 1280x720 window gives (640, 360).
                float newY = (res.height - Screen.height) / 2f;
                uwc.windowPosition = new Vector2(newX, newY);
                positioned = true;
                Debug.Log($"[WindowSetup] Set position to ({newX}, {newY})");
            }
        }

        /// <summary>
        /// Transparent camera background.
        /// </summary>
        void ConfigureCamera()
        {
            Camera cam = Camera.main;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                // Alpha 0 in the clear color is what lets the desktop show through empty pixels
                // once the window is transparent.
                cam.backgroundColor = new Color(0, 0, 0, 0); // Alpha = 0
                cam.allowHDR = true;
                // This sets a fixed 30 degree vertical field of view on the main camera.
                cam.fieldOfView = 30f;
            }
        }

        /// <summary>
        /// Window transparency control. Call SetTransparent() to toggle at runtime.
        /// </summary>
        void ConfigureWindow()
        {
            uwc = FindFirstObjectByType<Kirurobo.UniWindowController>();
            if (uwc != null)
            {
                uwc.isTransparent = startTransparent;
                uwc.isTopmost = startTopmost;
                Debug.Log("[WindowSetup] UniWindowController configured: transparent + topmost");
                return;
            }

            Debug.LogWarning("[WindowSetup] UniWindowController not found in scene!");
        }

        /// <summary>
        /// Toggle window transparency at runtime.
        /// </summary>
        public void SetTransparent(bool transparent)
        {
            if (uwc != null)
                uwc.isTransparent = transparent;
        }

        /// <summary>
        /// Does nothing when no controller was found in Start.
        /// </summary>
        public void SetTopmost(bool topmost)
        {
            if (uwc != null)
                uwc.isTopmost = topmost;
        }
    }
}
