// Replacement for UniVRM10's loader: builds a model's GameObjects from VRM 1.0 / 0.x GLB bytes.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using UniGLTF;
using UnityEngine;

namespace UniVRM10
{
    public enum ControlRigGenerationOption
    {
        None,
        Generate,
    }

    /// <summary>
    /// Empty here; in UniVRM10 this generator builds the model's URP materials, but this stub never
    /// uses it.
    /// </summary>
    public class UrpVrm10MaterialDescriptorGenerator
    {
    }

    public static class Vrm10
    {
        // Parses off the main thread, then builds the objects where the caller awaits
        // (the frame loop's SynchronizationContext brings that back to the main thread).
        public static async Task<Vrm10Instance> LoadBytesAsync(
            byte[] bytes,
            bool canLoadVrm0X = true,
            ControlRigGenerationOption controlRigGenerationOption = ControlRigGenerationOption.Generate,
            bool showMeshes = true,
            UrpVrm10MaterialDescriptorGenerator materialGenerator = null)
        {
            // controlRigGenerationOption, showMeshes and materialGenerator are ignored here,
            // whereas UniVRM10 uses them to add a control rig, to show or hide the meshes and to
            // make the materials.
            GltfData data = await Task.Run(() => new GlbLowLevelParser("", bytes).Parse());
            JsonElement extensions = GltfJson.Get(data.Json.RootElement, "extensions");
            JsonElement vrm = GltfJson.Get(extensions, "VRMC_vrm");
            bool vrm1 = vrm.ValueKind == JsonValueKind.Object;
            if (!vrm1)
            {
                vrm = GltfJson.Get(extensions, "VRM");
                if (vrm.ValueKind != JsonValueKind.Object)
                {
                    throw new Exception("GLB has no VRM extension");
                }
                if (!canLoadVrm0X)
                {
                    throw new Exception("VRM 0.x file, but loading VRM 0.x is not allowed");
                }
            }
            return new ModelBuilder(data.Json.RootElement, vrm1).Build(vrm);
        }

        private class ModelBuilder
        {
            private readonly JsonElement root;
            private readonly JsonElement nodes;
            private readonly Transform[] made;
            private readonly bool vrm1;

            public ModelBuilder(JsonElement root, bool vrm1)
            {
                this.root = root;
                this.vrm1 = vrm1;
                nodes = GltfJson.Get(root, "nodes");
                made = new Transform[GltfJson.Count(nodes)];
            }

            public Vrm10Instance Build(JsonElement vrm)
            {
                var go = new GameObject("VRM1");
                var instance = go.AddComponent<Vrm10Instance>();
                foreach (int index in SceneRoots())
                {
                    AddNode(index, go.transform);
                }
                var animator = go.AddComponent<Animator>();
                var bones = HumanBones(vrm);
                animator.avatar = new Avatar(bones);
                foreach (var pair in bones)
                {
                    instance.restRotations[pair.Key] = pair.Value.localRotation;
                }
                return instance;
            }

            private List<int> SceneRoots()
            {
                var roots = new List<int>();
                JsonElement scenes = GltfJson.Get(root, "scenes");
                JsonElement scene = GltfJson.At(scenes, GltfJson.Int(GltfJson.Get(root, "scene"), 0));
                JsonElement sceneNodes = GltfJson.Get(scene, "nodes");
                if (sceneNodes.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement n in sceneNodes.EnumerateArray())
                    {
                        roots.Add(GltfJson.Int(n, -1));
                    }
                    return roots;
                }
                var isChild = new bool[made.Length];
                for (int i = 0; i < made.Length; i++)
                {
                    JsonElement children = GltfJson.Get(GltfJson.At(nodes, i), "children");
                    for (int c = 0; c < GltfJson.Count(children); c++)
                    {
                        int child = GltfJson.Int(children[c], -1);
                        if (child >= 0 && child < isChild.Length)
                        {
                            isChild[child] = true;
                        }
                    }
                }
                for (int i = 0; i < made.Length; i++)
                {
                    if (!isChild[i])
                    {
                        roots.Add(i);
                    }
                }
                return roots;
            }

            private void AddNode(int index, Transform parent)
            {
                if (index < 0 || index >= made.Length || !ReferenceEquals(made[index], null))
                {
                    return;
                }
                JsonElement node = nodes[index];
                var go = new GameObject(GltfJson.Str(GltfJson.Get(node, "name")) ?? GltfJson.IndexName("node", index));
                Transform t = go.transform;
                made[index] = t;
                t.SetParent(parent, false);

                JsonElement tr = GltfJson.Get(node, "translation");
                JsonElement rot = GltfJson.Get(node, "rotation");
                JsonElement sc = GltfJson.Get(node, "scale");
                t.localPosition = ToEngine(new Vector3(Num(tr, 0, 0f), Num(tr, 1, 0f), Num(tr, 2, 0f)), vrm1);
                t.localRotation = Rotation(rot, vrm1);
                t.localScale = new Vector3(Num(sc, 0, 1f), Num(sc, 1, 1f), Num(sc, 2, 1f));

                int mesh = GltfJson.Int(GltfJson.Get(node, "mesh"), -1);
                if (mesh >= 0)
                {
                    // Every mesh node gets a SkinnedMeshRenderer with no bones or materials;
                    // UniVRM10 binds a skinned mesh's joints and assigns its materials.
                    go.AddComponent<SkinnedMeshRenderer>().sharedMesh = BuildMesh(mesh);
                }

                JsonElement children = GltfJson.Get(node, "children");
                for (int c = 0; c < GltfJson.Count(children); c++)
                {
                    AddNode(GltfJson.Int(children[c], -1), t);
                }
            }

            /// <summary>
            /// The mesh holds only blend shape names, one frame each with no deltas, taken from the
            /// first primitive's targets; it has no vertices or triangles, unlike the meshes
            /// UniVRM10 builds.
            /// </summary>
            private Mesh BuildMesh(int index)
            {
                JsonElement json = GltfJson.At(GltfJson.Get(root, "meshes"), index);
                var mesh = new Mesh();
                mesh.name = GltfJson.Str(GltfJson.Get(json, "name")) ?? GltfJson.IndexName("mesh", index);
                JsonElement primitive = GltfJson.At(GltfJson.Get(json, "primitives"), 0);
                JsonElement names = GltfJson.Get(GltfJson.Get(json, "extras"), "targetNames");
                if (names.ValueKind != JsonValueKind.Array)
                {
                    names = GltfJson.Get(GltfJson.Get(primitive, "extras"), "targetNames");
                }
                int count = GltfJson.Count(GltfJson.Get(primitive, "targets"));
                for (int i = 0; i < count; i++)
                {
                    string name = GltfJson.Str(GltfJson.At(names, i)) ?? GltfJson.IndexName("", i);
                    mesh.AddBlendShapeFrame(name, 100f, null, null, null);
                }
                return mesh;
            }

            private Dictionary<HumanBodyBones, Transform> HumanBones(JsonElement vrm)
            {
                var map = new Dictionary<HumanBodyBones, Transform>();
                JsonElement bones = GltfJson.Get(GltfJson.Get(vrm, "humanoid"), "humanBones");
                if (vrm1 && bones.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty p in bones.EnumerateObject())
                    {
                        AddBone(map, ShiftThumb(p.Name), GltfJson.Int(GltfJson.Get(p.Value, "node"), -1));
                    }
                }
                else if (!vrm1 && bones.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement b in bones.EnumerateArray())
                    {
                        AddBone(map, GltfJson.Str(GltfJson.Get(b, "bone")), GltfJson.Int(GltfJson.Get(b, "node"), -1));
                    }
                }
                return map;
            }

            private void AddBone(Dictionary<HumanBodyBones, Transform> map, string name, int node)
            {
                if (string.IsNullOrEmpty(name) || node < 0 || node >= made.Length || ReferenceEquals(made[node], null))
                {
                    return;
                }
                if (TryParseBone(name, out HumanBodyBones bone))
                {
                    map[bone] = made[node];
                }
            }
        }

        // glTF is right-handed. A VRM 1.0 model (and a VRMA) faces +Z there: mirror X. A VRM 0.x
        // model faces -Z: mirror Z, so that it too faces +Z here.
        private static Vector3 ToEngine(Vector3 v, bool vrm1)
        {
            return vrm1 ? new Vector3(-v.x, v.y, v.z) : new Vector3(v.x, v.y, -v.z);
        }

        internal static Quaternion ToEngine(Quaternion q, bool vrm1)
        {
            return vrm1 ? new Quaternion(q.x, -q.y, -q.z, q.w) : new Quaternion(-q.x, -q.y, q.z, q.w);
        }

        // A node's glTF rotation (identity when absent), in the engine's axes.
        internal static Quaternion Rotation(JsonElement rot, bool vrm1)
        {
            return ToEngine(new Quaternion(Num(rot, 0, 0f), Num(rot, 1, 0f), Num(rot, 2, 0f), Num(rot, 3, 1f)), vrm1);
        }

        internal static bool TryParseBone(string name, out HumanBodyBones bone)
        {
            bone = HumanBodyBones.LastBone;
            foreach (char c in name)
            {
                if (!char.IsLetter(c))
                {
                    return false;
                }
            }
            return Enum.TryParse(name, true, out bone) && bone != HumanBodyBones.LastBone;
        }

        // VRM 1.0 names the thumb metacarpal / proximal / distal; the humanoid enum says
        // proximal / intermediate / distal.
        internal static string ShiftThumb(string name)
        {
            if (name.EndsWith("ThumbProximal", StringComparison.OrdinalIgnoreCase))
            {
                return name.Substring(0, name.Length - "Proximal".Length) + "Intermediate";
            }
            if (name.EndsWith("ThumbMetacarpal", StringComparison.OrdinalIgnoreCase))
            {
                return name.Substring(0, name.Length - "Metacarpal".Length) + "Proximal";
            }
            return name;
        }

        private static float Num(JsonElement array, int i, float fallback)
        {
            return GltfJson.Float(GltfJson.At(array, i), fallback);
        }
    }
}
