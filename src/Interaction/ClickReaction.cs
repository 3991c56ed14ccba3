/*
 * On a left click whose physics ray hits any collider, picks a VRM facial expression from the
 * world height of the hit point and holds it for reactionDuration seconds, then zeroes the four
 * expressions it uses. Two hits less than 0.3 s apart count as a double click and show full Happy.
 * Every hit also tells IdleCameraController that an interaction started.
 */
using UnityEngine;
using UniVRM10;
using DigitalHuman.CameraControl;

namespace DigitalHuman.Interaction
{
    public class ClickReaction : MonoBehaviour
    {
        private Vrm10Instance vrmInstance;
        private float reactionTimer;
        private string currentReaction;
        private float lastClickTime;
        private const float DOUBLE_CLICK_TIME = 0.3f;

        [SerializeField] private float reactionDuration = 2f;

        void Update()
        {
            // Nothing else runs, including click handling, until a Vrm10Instance is found among
            // the children.
            if (vrmInstance == null)
            {
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
                return;
            }

            if (reactionTimer > 0)
            {
                reactionTimer -= Time.deltaTime;
                if (reactionTimer <= 0)
                    ClearReaction();
            }

            if (InputHelper.GetMouseButtonDown(0))
            {
                RaycastHit hit;
                if (Physics.Raycast(Camera.main.ScreenPointToRay(InputHelper.mousePosition3), out hit))
                {
                    float clickY = hit.point.y;
                    // lastClickTime changes only on hits, so a double click needs two consecutive
                    // hits.
                    bool isDouble = Time.time - lastClickTime < DOUBLE_CLICK_TIME;
                    lastClickTime = Time.time;

                    // Reset idle timer on click interaction
                    FindFirstObjectByType<IdleCameraController>()?.OnInteractionStart();

                    if (isDouble)
                    {
                        TriggerReaction("joy", ExpressionKey.Happy, 1.0f);
                    }
                    else if (clickY > 1.4f)
                    {
                        TriggerReaction(
                            Random.value > 0.5f ? "shy" : "happy",
                            Random.value > 0.5f ? ExpressionKey.Relaxed : ExpressionKey.Happy,
                            0.7f
                        );
                    }
                    else if (clickY > 0.8f)
                    {
                        TriggerReaction("surprised", ExpressionKey.Surprised, 0.7f);
                    }
                    else
                    {
                        TriggerReaction("angry", ExpressionKey.Angry, 0.5f);
                    }
                }
            }
        }

        private void TriggerReaction(string name, ExpressionKey key, float weight)
        {
            // Clearing first stops an earlier reaction's weight from mixing with the new one. The
            // timer then restarts in full.
            ClearReaction();
            currentReaction = name;
            vrmInstance.Runtime.Expression.SetWeight(key, weight);
            reactionTimer = reactionDuration;
            Debug.Log($"[ClickReaction] {name}");
        }

        /// <summary>
        /// Zeroes exactly the four keys that TriggerReaction can set.
        /// </summary>
        private void ClearReaction()
        {
            if (vrmInstance == null) return;
            vrmInstance.Runtime.Expression.SetWeight(ExpressionKey.Happy, 0f);
            vrmInstance.Runtime.Expression.SetWeight(ExpressionKey.Angry, 0f);
            vrmInstance.Runtime.Expression.SetWeight(ExpressionKey.Surprised, 0f);
            vrmInstance.Runtime.Expression.SetWeight(ExpressionKey.Relaxed, 0f);
            currentReaction = null;
        }
    }
}
