// Stand-in for the Unity engine's meshes and looks: blend shape names and weights, renderers,
// materials and shaders. Nothing is drawn: there is no renderer.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private readonly List<string> blendShapeNames = new List<string>();

        public int blendShapeCount => blendShapeNames.Count;
        public string GetBlendShapeName(int shapeIndex) => blendShapeNames[shapeIndex];
        public int GetBlendShapeIndex(string blendShapeName) => blendShapeNames.IndexOf(blendShapeName);

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals,
            Vector3[] deltaTangents)
        {
            blendShapeNames.Add(shapeName);
        }
    }

    public class Renderer : Component
    {
        public Material material { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();

        public Mesh sharedMesh { get; set; }
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
        public float GetBlendShapeWeight(int index) => weights.TryGetValue(index, out float w) ? w : 0f;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, even a name that no shader has, where Unity's
        /// Shader.Find returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public Color color { get; set; }
    }
}
