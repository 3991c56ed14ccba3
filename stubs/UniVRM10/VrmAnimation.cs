// Replacement for UniVRM10 / UniGLTF VRMA loading: a GameObject with an Animation whose clip has the file's length.
using System;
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
        public RuntimeOnlyAwaitCaller(float timeoutSeconds)
        {
        }
    }
}

namespace UniVRM10
{
    public class Vrm10AnimationInstance : MonoBehaviour
    {
        public void ShowBoxMan(bool show)
        {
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

        public VrmAnimationImporter(VrmAnimationData data, object textureDeserializer, object materialGenerator, object metaObject)
        {
            this.data = data;
        }

        // Completes at once: the bytes were parsed already.
        public Task<RuntimeGltfInstance> LoadAsync(RuntimeOnlyAwaitCaller awaitCaller, Func<string, IDisposable> measureTime = null)
        {
            JsonElement root = data.Data.Json.RootElement;
            var go = new GameObject("VRMA");
            var instance = go.AddComponent<RuntimeGltfInstance>();
            go.AddComponent<Vrm10AnimationInstance>();
            var animation = go.AddComponent<Animation>();

            JsonElement first = GltfJson.At(GltfJson.Get(root, "animations"), 0);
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

        public void Dispose()
        {
        }
    }
}
