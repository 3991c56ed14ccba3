// Replacement for UniVRM10: the loaded model's component, its runtime, expression weights and VRMA pose.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniVRM10
{
    [DefaultExecutionOrder(11000)]
    public class Vrm10Instance : MonoBehaviour
    {
        internal readonly Dictionary<HumanBodyBones, Quaternion> restRotations = new Dictionary<HumanBodyBones, Quaternion>();

        public Vrm10Runtime Runtime { get; } = new Vrm10Runtime();

        // After the project's LateUpdates, the playing VRMA turns each humanoid bone from its rest,
        // on the clock of the VRMA's Animation (none before Play()).
        private void LateUpdate()
        {
            var vrma = Runtime.VrmAnimation;
            var animation = vrma == null ? null : vrma.GetComponent<Animation>();
            if (animation == null || float.IsNaN(animation.time))
            {
                return;
            }
            float time = animation.time;
            var animator = GetComponent<Animator>();
            foreach (var pair in restRotations)
            {
                if (vrma.tracks.TryGetValue(pair.Key, out RotationTrack track))
                {
                    animator.GetBoneTransform(pair.Key).localRotation = pair.Value * track.Offset(time);
                }
            }
        }
    }

    public class Vrm10Runtime
    {
        public Vrm10RuntimeExpression Expression { get; } = new Vrm10RuntimeExpression();
        public Vrm10AnimationInstance VrmAnimation { get; set; }
    }

    public class Vrm10RuntimeExpression
    {
        private readonly Dictionary<ExpressionKey, float> weights = new Dictionary<ExpressionKey, float>();

        public void SetWeight(ExpressionKey key, float weight)
        {
            weights[key] = weight;
        }

        public float GetWeight(ExpressionKey key)
        {
            return weights.TryGetValue(key, out float w) ? w : 0f;
        }
    }

    public readonly struct ExpressionKey : IEquatable<ExpressionKey>
    {
        public static readonly ExpressionKey Happy = new ExpressionKey("happy");
        public static readonly ExpressionKey Angry = new ExpressionKey("angry");
        public static readonly ExpressionKey Sad = new ExpressionKey("sad");
        public static readonly ExpressionKey Surprised = new ExpressionKey("surprised");
        public static readonly ExpressionKey Relaxed = new ExpressionKey("relaxed");
        public static readonly ExpressionKey Neutral = new ExpressionKey("neutral");
        public static readonly ExpressionKey Blink = new ExpressionKey("blink");
        public static readonly ExpressionKey Aa = new ExpressionKey("aa");
        public static readonly ExpressionKey Ih = new ExpressionKey("ih");
        public static readonly ExpressionKey Ou = new ExpressionKey("ou");
        public static readonly ExpressionKey Ee = new ExpressionKey("ee");
        public static readonly ExpressionKey Oh = new ExpressionKey("oh");

        private ExpressionKey(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool Equals(ExpressionKey other)
        {
            return string.Equals(Name, other.Name, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is ExpressionKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
