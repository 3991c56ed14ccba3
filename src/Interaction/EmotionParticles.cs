/*
 * Spawns small unlit primitives above the avatar's head whenever OnEmotionChanged reports a
 * different emotion. Each emotion has its own colour, shape, count and size. Update finds the VRM
 * instance and its head bone lazily and prunes destroyed particles from the list. SpawnParticles
 * creates them 0.15 s apart. Each particle runs its own AnimateParticle coroutine, which lifts,
 * sways and shrinks it over particleLifetime and then destroys its material and object.
 */
using UnityEngine;
using System.Collections.Generic;
using UniVRM10;

namespace DigitalHuman.Interaction
{
    public class EmotionParticles : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private float particleLifetime = 2f;
        /// <summary>
        /// Height above this object's transform, used only when no head bone was found.
        /// </summary>
        [SerializeField] private float spawnHeight = 1.8f;
        /// <summary>
        /// Rise in world units per second, so with the defaults a particle climbs 1 unit over its
        /// 2-second life.
        /// </summary>
        [SerializeField] private float riseSpeed = 0.5f;

        private Vrm10Instance vrmInstance;
        private Transform headBone;
        private string lastEmotion = "";
        private List<GameObject> activeParticles = new List<GameObject>();
        private float emotionCheckTimer;

        void Update()
        {
            if (vrmInstance == null)
            {
                vrmInstance = GetComponentInChildren<Vrm10Instance>();
                if (vrmInstance != null)
                {
                    // The head bone comes from the Animator on the VRM. If there is none, spawning
                    // falls back to spawnHeight.
                    var animator = vrmInstance.GetComponent<Animator>();
                    if (animator != null)
                        headBone = animator.GetBoneTransform(HumanBodyBones.Head);
                }
                // Returns on the frame the instance is found, so pruning starts on the next frame.
                return;
            }

            // Destroyed particles compare equal to null in Unity, so this drops the entries that
            // AnimateParticle has already destroyed.
            activeParticles.RemoveAll(p => p == null);
        }

        public void OnEmotionChanged(string emotion)
        {
            // A repeated emotion spawns nothing; "neutral" spawns nothing but is remembered, so the
            // same emotion after neutral spawns again.
            if (emotion == lastEmotion) return;
            lastEmotion = emotion;
            if (emotion == "neutral") return;

            // An emotion not listed here spawns nothing but still becomes lastEmotion.
            switch (emotion)
            {
                case "joy":
                    StartCoroutine(SpawnParticles(Color.red, PrimitiveType.Sphere, 3, 0.04f));
                    break;
                case "angry":
                    StartCoroutine(SpawnParticles(new Color(1f, 0.3f, 0f), PrimitiveType.Cube, 2, 0.03f));
                    break;
                case "surprised":
                    StartCoroutine(SpawnParticles(Color.yellow, PrimitiveType.Sphere, 2, 0.05f));
                    break;
                case "sorrow":
                    StartCoroutine(SpawnParticles(new Color(0.3f, 0.5f, 1f), PrimitiveType.Sphere, 3, 0.02f));
                    break;
                case "relaxed":
                    StartCoroutine(SpawnParticles(new Color(1f, 0.8f, 0.9f), PrimitiveType.Sphere, 2, 0.03f));
                    break;
            }
        }

        private System.Collections.IEnumerator SpawnParticles(Color color, PrimitiveType shape, int count, float size)
        {
            // The spawn point is fixed when the burst starts, so all particles of one burst share
            // it even if the head moves.
            Vector3 spawnPos = headBone != null
                ? headBone.position + Vector3.up * 0.3f
                : transform.position + Vector3.up * spawnHeight;

            for (int i = 0; i < count; i++)
            {
                GameObject p = GameObject.CreatePrimitive(shape);
                p.name = "EmotionParticle";
                p.transform.localScale = Vector3.one * size;
                p.transform.position = spawnPos + new Vector3(
                    Random.Range(-0.1f, 0.1f),
                    Random.Range(0f, 0.05f),
                    Random.Range(-0.05f, 0.05f)
                );

                // Remove collider
                var col = p.GetComponent<Collider>();
                if (col != null) Destroy(col);

                var renderer = p.GetComponent<Renderer>();
                if (renderer != null)
                {
                    // A new material per particle; it is destroyed with the particle.
                    var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                    mat.color = color;
                    renderer.material = mat;
                }

                activeParticles.Add(p);
                StartCoroutine(AnimateParticle(p));

                // For joy, with a count of 3, particles appear at 0, 0.15 and 0.30 s.
                yield return new WaitForSeconds(0.15f);
            }
        }

        private System.Collections.IEnumerator AnimateParticle(GameObject particle)
        {
            float elapsed = 0f;
            Vector3 startPos = particle.transform.position;
            Vector3 startScale = particle.transform.localScale;
            float swayOffset = Random.Range(0f, Mathf.PI * 2f);

            // Stops early if the particle was destroyed elsewhere.
            while (elapsed < particleLifetime && particle != null)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / particleLifetime;

                // Float upward with slight sway
                float sway = Mathf.Sin(elapsed * 3f + swayOffset) * 0.05f;
                float rise = elapsed * riseSpeed;

                // Position is set from startPos each frame rather than added to, so sway stays
                // within ±0.05 around the spawn x.
                particle.transform.position = startPos + new Vector3(sway, rise, 0f);

                // Fade out (scale down)
                float scale = Mathf.Lerp(1f, 0f, t * t);
                // Scale is based on the spawn size, shrinking on t² so it fades slowly at first.
                particle.transform.localScale = startScale * scale;

                yield return null;
            }

            if (particle != null)
            {
                var renderer = particle.GetComponent<Renderer>();
                // renderer.material here is the per-particle material assigned at spawn, so
                // destroying it frees only that particle's copy.
                if (renderer != null) Destroy(renderer.material);
                Destroy(particle);
            }
        }
    }
}
