// Stand-in for the Unity engine's camera and physics: a perspective Camera (nothing is drawn) and
// raycasts against capsule colliders.
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Player.behaviours.OfType<Camera>()
            .FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        private float HalfHeight => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        private float Aspect => (float)Screen.width / Screen.height;

        /// <summary>Pixels from the bottom-left of the screen; z is the depth along forward.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float x = (p.x / (p.z * HalfHeight * Aspect) + 1f) * 0.5f * Screen.width;
            float y = (p.y / (p.z * HalfHeight) + 1f) * 0.5f * Screen.height;
            return new Vector3(x, y, p.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float x = (position.x / Screen.width * 2f - 1f) * position.z * HalfHeight * Aspect;
            float y = (position.y / Screen.height * 2f - 1f) * position.z * HalfHeight;
            return transform.position + transform.rotation * new Vector3(x, y, position.z);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector3 through = ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
            return new Ray(transform.position, through - transform.position);
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Only the hit point is filled here; Unity's RaycastHit also gives the collider, normal
        /// and distance.
        /// </summary>
        public Vector3 point;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>Distance along the ray to the capsule (Y axis, in its transform's space), or -1.</summary>
        internal float Intersect(Ray ray)
        {
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            float half = Mathf.Max(0f, height * 0.5f - radius);
            float best = -1f;
            // The side of the cylinder between the two cap centres.
            float t = FirstRoot(d.x * d.x + d.z * d.z, 2f * (o.x * d.x + o.z * d.z), o.x * o.x + o.z * o.z - radius * radius);
            if (t >= 0f && Mathf.Abs(o.y + t * d.y) <= half) best = t;
            // The two caps.
            foreach (float capY in new[] { -half, half })
            {
                Vector3 oc = o - new Vector3(0f, capY, 0f);
                t = FirstRoot(Vector3.Dot(d, d), 2f * Vector3.Dot(oc, d), Vector3.Dot(oc, oc) - radius * radius);
                if (t >= 0f && (best < 0f || t < best)) best = t;
            }
            return best;
        }

        private static float FirstRoot(float a, float b, float c)
        {
            float disc = b * b - 4f * a * c;
            if (a < 1e-8f || disc < 0f) return -1f;
            return (-b - Mathf.Sqrt(disc)) / (2f * a);
        }
    }

    public static class Physics
    {
        /// <summary>The nearest enabled capsule collider along the ray.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            // Only enabled CapsuleColliders on every object are tested here; Unity's
            // Physics.Raycast also hits other collider types and, with its default mask, skips the
            // Ignore Raycast layer.
            hitInfo = default;
            float nearest = -1f;
            foreach (var go in Player.gameObjects.ToArray())
            {
                foreach (var capsule in go.components.OfType<CapsuleCollider>())
                {
                    if (!capsule.enabled) continue;
                    float t = capsule.Intersect(ray);
                    if (t >= 0f && (nearest < 0f || t < nearest)) nearest = t;
                }
            }
            if (nearest < 0f) return false;
            hitInfo.point = ray.origin + ray.direction * nearest;
            return true;
        }
    }
}
