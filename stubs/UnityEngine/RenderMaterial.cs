// Stand-in for UnityEngine's Shader, Material, Mesh, Renderer, MeshRenderer, MeshFilter and
// Graphics, and UnityEngine.Rendering's enums (Unity's values). Shader.Find finds a live Shader
// by name (the example or a test creates them); Graphics.DrawMesh records what was drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        public bool isSupported { get; set; } = true;

        public static Shader Find(string name) => Live.OfType<Shader>().FirstOrDefault(s => s.name == name);
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Texture mainTexture { get; set; }

        // True once the property holds a value.
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetInt(string name, int value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
    }

    public partial class MaterialPropertyBlock { }

    public partial class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MeshRenderer : Renderer { }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public static class Graphics
    {
        public struct DrawnMesh
        {
            public Mesh mesh;
            public Matrix4x4 matrix;
            public Material material;
            public int submeshIndex;
        }

        // Stand-in only: every DrawMesh call, for a test to read and clear.
        public static readonly List<DrawnMesh> drawnMeshes = new List<DrawnMesh>();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows)
            => drawnMeshes.Add(new DrawnMesh { mesh = mesh, matrix = matrix, material = material, submeshIndex = submeshIndex });
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum RenderQueue { Transparent = 3000 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
}
