// Stand-in for Unity's Input System and UI event system. The mouse and keyboard are a device
// stand-in: their state is set here (MoveTo, Scroll, Press, Release) and the frame loop derives the
// per-frame flags, delta and scroll.
namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private bool pressedLastFrame;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && !pressedLastFrame;
        public bool wasReleasedThisFrame => !isPressed && pressedLastFrame;

        public void Press() => isPressed = true;
        public void Release() => isPressed = false;
        internal void EndFrame() => pressedLastFrame = isPressed;
    }

    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    public class Mouse
    {
        private Vector2 lastPosition;

        /// <summary>
        /// Never null here; in the Input System, Mouse.current is null while no mouse is present.
        /// </summary>
        public static Mouse current { get; internal set; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();

        public void MoveTo(Vector2 screenPosition)
        {
            position.value = screenPosition;
            delta.value = screenPosition - lastPosition;
        }

        public void Scroll(float y) => scroll.value = new Vector2(scroll.value.x, scroll.value.y + y);

        internal void EndFrame()
        {
            leftButton.EndFrame();
            rightButton.EndFrame();
            middleButton.EndFrame();
            lastPosition = position.value;
            delta.value = Vector2.zero;
            scroll.value = Vector2.zero;
        }
    }

    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        public ButtonControl anyKey { get; } = new ButtonControl();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : MonoBehaviour
    {
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
    }

    public class PhysicsRaycaster : MonoBehaviour
    {
    }
}
