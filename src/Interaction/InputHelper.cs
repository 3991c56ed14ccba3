/*
 * Static wrappers with legacy-style names over the current mouse and keyboard. Every query returns
 * false, or a zero position, when the device is absent. Button indices other than 0, 1 and 2
 * return false.
 */
using UnityEngine;
using UnityEngine.InputSystem;

// Project uses the new Input System — mouse and keyboard queries are routed
// through Mouse.current and Keyboard.current instead of the old Input API.
namespace DigitalHuman.Interaction
{
    public static class InputHelper
    {
        /// <summary>
        /// Re-read on each access, so a device that connects later is picked up.
        /// </summary>
        private static Mouse mouse => Mouse.current;
        private static Keyboard keyboard => Keyboard.current;

        public static bool GetMouseButtonDown(int button = 0)
        {
            if (mouse == null) return false;
            // Index 0 is left, 1 is right and 2 is middle, matching the legacy numbering.
            return button switch
            {
                0 => mouse.leftButton.wasPressedThisFrame,
                1 => mouse.rightButton.wasPressedThisFrame,
                2 => mouse.middleButton.wasPressedThisFrame,
                _ => false,
            };
        }

        public static bool GetMouseButtonUp(int button = 0)
        {
            if (mouse == null) return false;
            return button switch
            {
                0 => mouse.leftButton.wasReleasedThisFrame,
                1 => mouse.rightButton.wasReleasedThisFrame,
                2 => mouse.middleButton.wasReleasedThisFrame,
                _ => false,
            };
        }

        public static bool GetMouseButton(int button = 0)
        {
            if (mouse == null) return false;
            return button switch
            {
                0 => mouse.leftButton.isPressed,
                1 => mouse.rightButton.isPressed,
                2 => mouse.middleButton.isPressed,
                _ => false,
            };
        }

        public static Vector2 mousePosition => mouse == null ? Vector2.zero : mouse.position.ReadValue();
        /// <summary>
        /// z is 0, which suits ScreenPointToRay. Callers that need a depth build their own vector.
        /// </summary>
        public static Vector3 mousePosition3
        {
            get { var p = mousePosition; return new Vector3(p.x, p.y, 0f); }
        }

        public static bool anyKeyOrMouse
        {
            get
            {
                if (keyboard != null && keyboard.anyKey.isPressed) return true;
                if (mouse != null)
                {
                    // Only the left and right buttons count. The middle button does not.
                    if (mouse.leftButton.isPressed || mouse.rightButton.isPressed) return true;
                }
                return false;
            }
        }
    }
}
