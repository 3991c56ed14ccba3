/*
 * Fires animator triggers by gesture name, using the Animator on this GameObject until
 * OnAvatarLoaded switches to the loaded model's Animator.
 */
using UnityEngine;
using DigitalHuman.Core;

namespace DigitalHuman.Avatar
{
    public class GestureController : MonoBehaviour
    {
        private Animator animator;

        private void Awake() { animator = GetComponent<Animator>(); }

        public void OnAvatarLoaded(GameObject vrmRoot)
        {
            animator = vrmRoot.GetComponent<Animator>();
        }

        public void PlayGesture(string gestureName)
        {
            if (animator == null)
            {
                UnityEngine.Debug.LogWarning("[Gesture] No animator assigned");
                return;
            }

            // Only an existing Trigger parameter with exactly this name is set; any other name
            // logs a warning and does nothing.
            foreach (var param in animator.parameters)
            {
                if (param.name == gestureName && param.type == AnimatorControllerParameterType.Trigger)
                {
                    animator.SetTrigger(gestureName);
                    UnityEngine.Debug.Log("[Gesture] Playing: " + gestureName);
                    return;
                }
            }
            UnityEngine.Debug.LogWarning("[Gesture] Unknown gesture: " + gestureName);
        }
    }
}
