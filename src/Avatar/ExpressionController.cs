/*
 * Cross-fades VRM facial expressions by name in a coroutine: the current expression fades to zero
 * over 40% of the duration, then the requested one rises to its target weight over the remaining
 * 60%. A non-neutral expression with positive weight is held for 2.5 s and then chained into a
 * fade back to neutral.
 */
using UnityEngine;
using UniVRM10;
using System.Collections;

namespace DigitalHuman.Avatar
{
    public class ExpressionController : MonoBehaviour
    {
        [SerializeField] private float defaultTransitionTime = 0.5f;
        private Vrm10Instance vrmInstance;
        private Coroutine transitionCoroutine;
        /// <summary>
        /// Name and weight of the expression last written; both are updated on each frame of a
        /// transition.
        /// </summary>
        private string currentExpression = "neutral";
        private float currentWeight = 0f;

        public void SetExpression(string expressionName, float targetWeight, float duration)
        {
            // Zero or negative durations fall back to defaultTransitionTime (0.5 s by default).
            if (duration <= 0) duration = defaultTransitionTime;
            // A transition stopped part-way is faded out from where it stood, because
            // currentExpression and currentWeight follow each step.
            if (transitionCoroutine != null) StopCoroutine(transitionCoroutine);
            transitionCoroutine = StartCoroutine(TransitionTo(expressionName, targetWeight, duration));
        }

        private IEnumerator TransitionTo(string name, float targetWeight, float duration)
        {
            // The VRM instance is looked up lazily, and the transition ends at once if none exists
            // yet.
            if (vrmInstance == null)
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
            if (vrmInstance == null) yield break;

            float elapsed = 0f;
            // For the default 0.5 s, the fade-out takes 0.2 s and the fade-in 0.3 s. Lerp clamps
            // any overshoot, and the SetWeight after each loop snaps to the exact end value.
            float fadeOut = duration * 0.4f;
            float startW = currentWeight;
            var oldKey = NameToKey(currentExpression);

            while (elapsed < fadeOut)
            {
                elapsed += Time.deltaTime;
                float w = Mathf.Lerp(startW, 0f, elapsed / fadeOut);
                vrmInstance.Runtime.Expression.SetWeight(oldKey, w);
                currentWeight = w;
                yield return null;
            }
            vrmInstance.Runtime.Expression.SetWeight(oldKey, 0f);

            var newKey = NameToKey(name);
            currentExpression = name;
            elapsed = 0f;
            float fadeIn = duration * 0.6f;
            while (elapsed < fadeIn)
            {
                elapsed += Time.deltaTime;
                float w = Mathf.Lerp(0f, targetWeight, elapsed / fadeIn);
                vrmInstance.Runtime.Expression.SetWeight(newKey, w);
                currentWeight = w;
                yield return null;
            }
            vrmInstance.Runtime.Expression.SetWeight(newKey, targetWeight);

            currentWeight = targetWeight;

            if (name != "neutral" && targetWeight > 0)
            {
                yield return new WaitForSeconds(2.5f);
                // The chained coroutine is stored so that a later SetExpression can stop the
                // return to neutral.
                transitionCoroutine = StartCoroutine(TransitionTo("neutral", 0f, defaultTransitionTime));
            }
        }

        private ExpressionKey NameToKey(string name)
        {
            // Unknown names, and neutral itself, map to Neutral.
            return name switch
            {
                "joy" => ExpressionKey.Happy,
                "angry" => ExpressionKey.Angry,
                "sorrow" => ExpressionKey.Sad,
                "surprised" => ExpressionKey.Surprised,
                "relaxed" => ExpressionKey.Relaxed,
                _ => ExpressionKey.Neutral,
            };
        }
    }
}
