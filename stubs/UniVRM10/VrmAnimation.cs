// Replacement for UniVRM10 / UniGLTF VRMA loading: a GameObject with an Animation whose clip has the file's
// length, and the humanoid rotation keys that pose a model while it plays.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UniGLTF;
using UnityEngine;

namespace UniGLTF
{
    public class RuntimeGltfInstance : MonoBehaviour
    {
    }

    public class RuntimeOnlyAwaitCaller
    {
        /// <summary>
        /// The timeout is ignored here, whereas UniGLTF's RuntimeOnlyAwaitCaller uses it as the
        /// time budget after which an awaited load yields to the next frame.
        /// </summary>
        public RuntimeOnlyAwaitCaller(float timeoutSeconds)
        {
        }
    }
}

namespace UniVRM10
{
    public class Vrm10AnimationInstance : MonoBehaviour
    {
        internal Dictionary<HumanBodyBones, RotationTrack> tracks = new Dictionary<HumanBodyBones, RotationTrack>();

        /// <summary>
        /// An empty body here; in UniVRM this shows or hides the animation's box-man preview mesh.
        /// </summary>
        public void ShowBoxMan(bool show)
        {
        }
    }

    // A VRMA humanoid node: its rest rotation and its rotation keys, sampled LINEAR (slerp between keys).
    internal class RotationTrack
    {
        public Quaternion Rest;
        public float[] Times = Array.Empty<float>();
        public Quaternion[] Values = Array.Empty<Quaternion>();

        // The node's turn from its rest at time t.
        public Quaternion Offset(float t)
        {
            return Quaternion.Inverse(Rest) * Sample(t);
        }

        private Quaternion Sample(float t)
        {
            if (Values.Length == 0)
            {
                return Rest;
            }
            int k = 0;
            while (k < Values.Length - 1 && Times[k + 1] <= t)
            {
                k++;
            }
            if (k == Values.Length - 1 || t <= Times[k])
            {
                return Values[k];
            }
            return Quaternion.Slerp(Values[k], Values[k + 1], (t - Times[k]) / (Times[k + 1] - Times[k]));
        }
    }

    public class VrmAnimationData
    {
        public VrmAnimationData(GltfData data)
        {
            JsonElement extensions = GltfJson.Get(data.Json.RootElement, "extensions");
            if (GltfJson.Get(extensions, "VRMC_vrm_animation").ValueKind != JsonValueKind.Object)
            {
                throw new Exception("GLB has no VRMC_vrm_animation extension");
            }
            Data = data;
        }

        public GltfData Data { get; }
    }

    public class VrmAnimationImporter : IDisposable
    {
        private readonly VrmAnimationData data;

        /// <summary>
        /// The texture deserializer, material generator and meta object are ignored here, unlike
        /// the UniVRM importer, which uses them while loading.
        /// </summary>
        public VrmAnimationImporter(VrmAnimationData data, object textureDeserializer, object materialGenerator, object metaObject)
        {
            this.data = data;
        }

        // Completes at once: the bytes were parsed already.
        public Task<RuntimeGltfInstance> LoadAsync(RuntimeOnlyAwaitCaller awaitCaller, Func<string, IDisposable> measureTime = null)
        {
            JsonElement root = data.Data.Json.RootElement;
            JsonElement first = GltfJson.At(GltfJson.Get(root, "animations"), 0);
            var tracks = RotationTracks(root, first);
            var go = new GameObject("VRMA");
            var instance = go.AddComponent<RuntimeGltfInstance>();
            go.AddComponent<Vrm10AnimationInstance>().tracks = tracks;
            var animation = go.AddComponent<Animation>();

            if (first.ValueKind == JsonValueKind.Object)
            {
                JsonElement accessors = GltfJson.Get(root, "accessors");
                JsonElement samplers = GltfJson.Get(first, "samplers");
                float length = 0f;
                for (int i = 0; i < GltfJson.Count(samplers); i++)
                {
                    int input = GltfJson.Int(GltfJson.Get(samplers[i], "input"), -1);
                    JsonElement max = GltfJson.Get(GltfJson.At(accessors, input), "max");
                    length = Math.Max(length, GltfJson.Float(GltfJson.At(max, 0), 0f));
                }
                var clip = new AnimationClip();
                clip.name = GltfJson.Str(GltfJson.Get(first, "name")) ?? "VRMA";
                clip.length = length;
                animation.clip = clip;
            }
            return Task.FromResult(instance);
        }

        // Per humanoid bone: its node's rest rotation and rotation channel, in the engine's axes.
        private Dictionary<HumanBodyBones, RotationTrack> RotationTracks(JsonElement root, JsonElement animation)
        {
            var tracks = new Dictionary<HumanBodyBones, RotationTrack>();
            JsonElement vrma = GltfJson.Get(GltfJson.Get(root, "extensions"), "VRMC_vrm_animation");
            JsonElement bones = GltfJson.Get(GltfJson.Get(vrma, "humanoid"), "humanBones");
            if (bones.ValueKind != JsonValueKind.Object)
            {
                return tracks;
            }
            JsonElement channels = GltfJson.Get(animation, "channels");
            foreach (JsonProperty p in bones.EnumerateObject())
            {
                int node = GltfJson.Int(GltfJson.Get(p.Value, "node"), -1);
                JsonElement json = GltfJson.At(GltfJson.Get(root, "nodes"), node);
                if (json.ValueKind != JsonValueKind.Object || !Vrm10.TryParseBone(Vrm10.ShiftThumb(p.Name), out HumanBodyBones bone))
                {
                    continue;
                }
                var track = new RotationTrack { Rest = Vrm10.Rotation(GltfJson.Get(json, "rotation"), true) };
                for (int i = 0; i < GltfJson.Count(channels); i++)
                {
                    JsonElement target = GltfJson.Get(channels[i], "target");
                    if (GltfJson.Int(GltfJson.Get(target, "node"), -1) != node || GltfJson.Str(GltfJson.Get(target, "path")) != "rotation")
                    {
                        continue;
                    }
                    JsonElement sampler = GltfJson.At(GltfJson.Get(animation, "samplers"), GltfJson.Int(GltfJson.Get(channels[i], "sampler"), -1));
                    track.Times = GltfJson.Floats(root, data.Data.Bin, GltfJson.Int(GltfJson.Get(sampler, "input"), -1), 1);
                    float[] q = GltfJson.Floats(root, data.Data.Bin, GltfJson.Int(GltfJson.Get(sampler, "output"), -1), 4);
                    track.Values = new Quaternion[Math.Min(track.Times.Length, q.Length / 4)];
                    for (int k = 0; k < track.Values.Length; k++)
                    {
                        track.Values[k] = Vrm10.ToEngine(new Quaternion(q[4 * k], q[4 * k + 1], q[4 * k + 2], q[4 * k + 3]), true);
                    }
                }
                tracks[bone] = track;
            }
            return tracks;
        }

        /// <summary>
        /// Releases nothing here, unlike the UniVRM importer's Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
