// Stand-in for the engine's rendering types: plain holders of what is set on them. Nothing draws.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
    public enum ReflectionProbeUsage { Off }
    public enum LightProbeUsage { Off }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { ForceNoMotion = 2 }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        /// <summary>Every shader name is known; the same name gives the same shader.</summary>
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null when no shader has the given name, but this one
            // never returns null.
            if (!Known.TryGetValue(name, out Shader shader)) Known[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { name = shader != null ? shader.name : ""; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// Unity answers false when the material's shader lacks the property, but this stub answers
        /// true for every name.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) ? (Color)v : Color.white;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetInt(string name, int value) => properties[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            Bounds b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        /// <summary>
        /// Unity's material getter gives the renderer its own copy of the shared material. Here it
        /// returns the shared one, so a change reaches every renderer that uses it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        /// <summary>World bounds of the mesh, or of a unit box, through the transform.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh != null && mesh.vertices.Length > 0 ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
                Bounds world = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                foreach (Vector3 corner in new[] { local.min, local.max, new Vector3(local.min.x, local.min.y, local.max.z), new Vector3(local.min.x, local.max.y, local.min.z), new Vector3(local.max.x, local.min.y, local.min.z), new Vector3(local.max.x, local.max.y, local.min.z), new Vector3(local.max.x, local.min.y, local.max.z), new Vector3(local.min.x, local.max.y, local.max.z) })
                    world.Encapsulate(transform.TransformPoint(corner));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }
}
