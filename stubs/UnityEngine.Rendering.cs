// Stand-in for the engine's rendering and effects (UnityEngine renderers, meshes, materials, textures, cameras, lights,
// particles, curves): data holders that keep what is set and give it back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum CullMode { Off = 0, Back = 2 }
    public enum IndexFormat { UInt32 = 1 }
    public enum CompareFunction { LessEqual = 4, Always = 8 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum LightType { Point = 2 }
    public enum LightShadows { None = 0 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Circle = 10 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1 }
    public enum HumanBodyBones { LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4 }

    // Named shader values (materials and property blocks); lists rather than a dictionary so that cloning copies them.
    [Serializable]
    internal sealed class PropertyTable
    {
        internal List<string> names = new List<string>();
        internal List<object> values = new List<object>();
        internal bool Has(string n) => names.Contains(n);
        internal T Get<T>(string n, T fallback) { int i = names.IndexOf(n); return i >= 0 && values[i] is T t ? t : fallback; }
        internal void Set(string n, object v) { int i = names.IndexOf(n); if (i < 0) { names.Add(n); values.Add(v); } else values[i] = v; }
        internal void CopyFrom(PropertyTable o) { names = new List<string>(o.names); values = new List<object>(o.values); }
        internal void Clear() { names.Clear(); values.Clear(); }
    }

    public class Shader : Object
    {
        // The properties a known shader has: those the plugin sets on materials of that shader; any other shader has the
        // common colour and main texture.
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Hopoo Games/Deferred/Standard"] = new[] { "_Color", "_MainTex", "_NormalTex", "_EmColor", "_EmTex", "_EmPower", "_Fade", "_Cull", "_DitherOn", "_RampInfo", "_DecalLayer", "_LimbPrimeMask",
                "_EnableCutout", "_SplatmapOn", "_ColorsOn", "_FlowmapOn", "_PrintOn", "_LimbRemovalOn", "_FEON", "_DoubleColorsOn", "_NormalStrength", "_SpecularStrength", "_Smoothness", "_SecondarySmoothness", "_FadeBias", "_EliteIndex" },
            ["Hopoo Games/FX/Cloud Remap"] = new[] { "_TintColor", "_MainTex", "_Cloud1Tex", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_ZTest", "_InvFade", "_Boost", "_AlphaBoost", "_AlphaBias",
                "_ExternalAlpha", "_DisableRemapOn", "_VertexColorOn", "_VertexAlphaOn", "_CloudsOn", "_FadeCloseOn" },
            ["Legacy Shaders/Particles/Alpha Blended"] = new[] { "_TintColor", "_MainTex", "_InvFade" },
        };
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        internal HashSet<string> properties;
        /// <summary>
        /// Always true, where Unity reports false for a shader the graphics device cannot run.
        /// </summary>
        public bool isSupported => true;
        Shader(string name, string[] props) { this.name = name; properties = new HashSet<string>(props); }

        /// <summary>
        /// Unity returns null for a name it has no shader for. Here any non-empty name yields a
        /// shader, cached per name, with the listed properties or just _Color and _MainTex.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (found.TryGetValue(name, out var s) && s) return s;
            return found[name] = new Shader(name, known.TryGetValue(name, out var p) ? p : new[] { "_Color", "_MainTex" });
        }
    }

    public class Material : Object
    {
        internal PropertyTable props = new PropertyTable();
        internal List<string> keywords = new List<string>();
        internal PropertyTable tags = new PropertyTable();
        /// <summary>
        /// Starts at 2000 whatever the shader is, where Unity's renderQueue reads the shader's own
        /// queue until it is overridden.
        /// </summary>
        int queue = 2000;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            props.CopyFrom(source.props); keywords = new List<string>(source.keywords); tags.CopyFrom(source.tags);
        }

        /// <summary>
        /// Unity answers from the shader alone. Here any name set on this material also counts, so
        /// SetFloat("_Foo", 1) makes HasProperty("_Foo") true whatever the shader.
        /// </summary>
        public bool HasProperty(string name) => props.Has(name) || (shader && shader.properties.Contains(name));
        public void SetFloat(string name, float value) => props.Set(name, value);
        public void SetColor(string name, Color value) => props.Set(name, value);
        public void SetVector(string name, Vector4 value) => props.Set(name, value);
        public void SetTexture(string name, Texture value) => props.Set(name, value);
        /// <summary>
        /// A name never set reads as zero, a default colour or vector, or a null texture. It does
        /// not read as the shader's default value, which a fresh Unity material holds.
        /// </summary>
        public float GetFloat(string name) => props.Get(name, 0f);
        public Color GetColor(string name) => props.Get(name, default(Color));
        public Vector4 GetVector(string name) => props.Get(name, default(Vector4));
        public Texture GetTexture(string name) => props.Get<Texture>(name, null);
        // Offset and scale are kept as the engine does, in NAME_ST = (scale.x, scale.y, offset.x, offset.y).
        public void SetTextureOffset(string name, Vector2 offset) { var st = ST(name); props.Set(name + "_ST", new Vector4(st.x, st.y, offset.x, offset.y)); }
        public void SetTextureScale(string name, Vector2 scale) { var st = ST(name); props.Set(name + "_ST", new Vector4(scale.x, scale.y, st.z, st.w)); }
        public Vector2 GetTextureOffset(string name) { var st = ST(name); return new Vector2(st.z, st.w); }
        public Vector2 GetTextureScale(string name) { var st = ST(name); return new Vector2(st.x, st.y); }
        Vector4 ST(string name) => props.Get(name + "_ST", new Vector4(1, 1, 0, 0));

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public int renderQueue { get => queue; set => queue = value; }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = new List<string>(value ?? new string[0]); }
        public void SetOverrideTag(string tag, string value) => tags.Set(tag, value ?? "");
        /// <summary>
        /// Only tags set by SetOverrideTag are found. searchFallbacks is ignored, and the shader's
        /// own tags, which Unity also searches, are unknown here, so they read as an empty string.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.Get(tag, "");
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyTable props = new PropertyTable();
        public bool isEmpty => props.names.Count == 0;
        public void Clear() => props.Clear();
        public void SetFloat(string name, float value) => props.Set(name, value);
        public void SetColor(string name, Color value) => props.Set(name, value);
        public void SetVector(string name, Vector4 value) => props.Set(name, value);
        public void SetTexture(string name, Texture value) => props.Set(name, value);
        public float GetFloat(string name) => props.Get(name, 0f);
        public Color GetColor(string name) => props.Get(name, default(Color));
        public Vector4 GetVector(string name) => props.Get(name, default(Vector4));
        public Texture GetTexture(string name) => props.Get<Texture>(name, null);
    }

    public class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public TextureFormat format { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            w = Math.Max(1, width); h = Math.Max(1, height); format = textureFormat;
            pixels = new Color32[w * h];
        }

        static Texture2D white, normal;
        static Texture2D Filled(string name, Color c) { var t = new Texture2D(4, 4) { name = name }; t.SetPixels32(Enumerable.Repeat((Color32)c, 16).ToArray()); t.Apply(); return t; }
        public static Texture2D whiteTexture => white ? white : white = Filled("UnityWhite", Color.white);
        public static Texture2D normalTexture => normal ? normal : normal = Filled("UnityNormalMap", new Color(0.5f, 0.5f, 1f, 0.5f));

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) { Check(colors.Length); pixels = (Color32[])colors.Clone(); }
        void Check(int n) { if (n != w * h) throw new ArgumentException("Array size must be at least width*height"); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Does nothing, since pixels live only in this array and there is no GPU copy to update.
        /// makeNoLongerReadable is ignored, so GetPixels32 still works afterwards, unlike in Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal void Load(int width, int height, Color32[] data) { w = width; h = height; pixels = data; format = TextureFormat.RGBA32; }
    }

    public static class ImageConversion
    {
        // Decodes PNG/JPG (and the other formats StbImageSharp reads) into the texture, rows bottom-up as the engine keeps them.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // On data it cannot decode, Unity replaces the texture with a small question-mark
            // image. Here the texture is left as it was and only false comes back; markNonReadable
            // is ignored.
            if (tex == null || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int s = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[s], img.Data[s + 1], img.Data[s + 2], img.Data[s + 3]);
                }
            tex.Load(img.Width, img.Height, px);
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
    }

    public class RenderTexture : Texture
    {
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool IsCreated() => created;
        bool created;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.depth = depth; this.format = format; }
        public bool Create() => created = true;
        public void Release() => created = false;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        // pivot is given normalised (0..1 of the rect) and kept in pixels, as the engine does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public class Mesh : Object
    {
        internal Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        internal Vector4[] tans = new Vector4[0];
        internal Vector2[] uv0 = new Vector2[0], uv1 = new Vector2[0];
        internal Color[] cols = new Color[0];
        internal List<int[]> subMeshes = new List<int[]> { new int[0] };
        internal bool dynamic;
        public Bounds bounds { get; set; }
        /// <summary>
        /// The value is only stored. With the default value 0, which means 16-bit indices in Unity,
        /// nothing here limits a mesh to 65535 vertices as the engine does.
        /// </summary>
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => verts.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set
            {
                verts = (Vector3[])(value ?? new Vector3[0]).Clone();
                // A change of vertex count resizes the other vertex arrays that are in use.
                Fit(ref norms); Fit(ref tans); Fit(ref uv0); Fit(ref uv1); Fit(ref cols);
            }
        }
        void Fit<T>(ref T[] a) { if (a.Length != 0 && a.Length != verts.Length) Array.Resize(ref a, verts.Length); }
        bool Fits(int n, string what) { if (n == 0 || n == verts.Length) return true; Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array."); return false; }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set { var a = value ?? new Vector3[0]; if (Fits(a.Length, "normals")) norms = (Vector3[])a.Clone(); } }
        public Vector4[] tangents { get => (Vector4[])tans.Clone(); set { var a = value ?? new Vector4[0]; if (Fits(a.Length, "tangents")) tans = (Vector4[])a.Clone(); } }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set { var a = value ?? new Vector2[0]; if (Fits(a.Length, "uv")) uv0 = (Vector2[])a.Clone(); } }
        public Vector2[] uv2 { get => (Vector2[])uv1.Clone(); set { var a = value ?? new Vector2[0]; if (Fits(a.Length, "uv2")) uv1 = (Vector2[])a.Clone(); } }
        public Color[] colors { get => (Color[])cols.Clone(); set { var a = value ?? new Color[0]; if (Fits(a.Length, "colors")) cols = (Color[])a.Clone(); } }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set { while (subMeshes.Count > Math.Max(0, value)) subMeshes.RemoveAt(subMeshes.Count - 1); while (subMeshes.Count < value) subMeshes.Add(new int[0]); }
        }
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { var t = value ?? new int[0]; if (!Valid(t)) return; subMeshes = new List<int[]> { (int[])t.Clone() }; RecalculateBounds(); }
        }
        bool Valid(IList<int> t)
        {
            if (t.Count % 3 != 0) { Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3."); return false; }
            foreach (int i in t) if (i < 0 || i >= verts.Length) { Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices."); return false; }
            return true;
        }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) => SetTriangles((IList<int>)triangles, submesh, calculateBounds);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles((IList<int>)triangles, submesh, calculateBounds);
        void SetTriangles(IList<int> t, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
            if (!Valid(t)) return;
            subMeshes[submesh] = t.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// Channels other than 0 and 1 are silently dropped, where Unity keeps up to eight UV
        /// channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else if (channel == 1) uv2 = uvs.ToArray(); }

        public void MarkDynamic() => dynamic = true;
        public void Clear()
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tans = new Vector4[0]; uv0 = new Vector2[0]; uv1 = new Vector2[0]; cols = new Color[0];
            subMeshes = new List<int[]> { new int[0] }; bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 mn = verts[0], mx = verts[0];
            foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
        // Area-weighted face normals summed at each vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var t in subMeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            norms = n;
        }
        // Tangents along +u of the first UV set, orthogonalised to the normal; w gives the bitangent's handedness.
        public void RecalculateTangents()
        {
            int count = verts.Length;
            var tan = new Vector3[count]; var bit = new Vector3[count];
            if (uv0.Length == count)
                foreach (var t in subMeshes)
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int a = t[i], b = t[i + 1], c = t[i + 2];
                        Vector3 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                        Vector2 d1 = uv0[b] - uv0[a], d2 = uv0[c] - uv0[a];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Mathf.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        var sd = (e1 * d2.y - e2 * d1.y) * r; var td = (e2 * d1.x - e1 * d2.x) * r;
                        tan[a] += sd; tan[b] += sd; tan[c] += sd; bit[a] += td; bit[b] += td; bit[c] += td;
                    }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                var n = norms.Length == count ? norms[i] : Vector3.up;
                var t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t.sqrMagnitude < 1e-6f) t = Vector3.Cross(n, Mathf.Abs(n.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
                result[i] = new Vector4(t.x, t.y, t.z, Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f);
            }
            tans = result;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        // Like the engine, reading mesh gives this filter its own copy of a shared mesh the first time.
        Mesh own;
        public Mesh mesh
        {
            get { if (sharedMesh && sharedMesh != own) { own = Instantiate(sharedMesh); own.name = sharedMesh.name + " Instance"; sharedMesh = own; } return sharedMesh; }
            set { sharedMesh = value; own = value; }
        }
    }

    public class Renderer : Component
    {
        internal Material[] mats = new Material[0];
        internal PropertyTable block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public int sortingOrder { get; set; }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.isEmpty) { block = null; return; }
            block = new PropertyTable(); block.CopyFrom(properties.props);
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (block != null) dest.props.CopyFrom(block);
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        internal Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < points.Length) points[index] = position;
            else Debug.LogError("LineRenderer.SetPosition index " + index + " out of bounds (positionCount " + points.Length + ")");
        }
        public Vector3 GetPosition(int index) => points[index];
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => SetWidths(value, endWidth); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => SetWidths(startWidth, value); }
        void SetWidths(float s, float e) { widthMultiplier = 1f; widthCurve = AnimationCurve.Linear(0, s, 1, e); }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0, 1, 1, 1);
        public Gradient colorGradient { get; set; } = new Gradient();
        public Color startColor { get => colorGradient.Evaluate(0f); set => SetColors(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1f); set => SetColors(startColor, value); }
        void SetColors(Color s, Color e) => colorGradient = new Gradient
        {
            colorKeys = new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) },
            alphaKeys = new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) }
        };
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public class Animator : Behaviour
    {
        // Bone transforms of a humanoid rig, filled by whoever builds the model.
        internal readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        public bool isHuman => bones.Count > 0;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue(humanBoneId, out var t) && t ? t : null;
    }

    public class Camera : Behaviour
    {
        static readonly List<Camera> created = new List<Camera>();
        public Camera() { created.Add(this); }
        static IEnumerable<Camera> Live { get { created.RemoveAll(c => !c); return created.Where(c => c.isActiveAndEnabled); } }

        public static Camera main => Live.FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
        public static Camera[] allCameras => Live.ToArray();
        public static int allCamerasCount => Live.Count();
        public static int GetAllCameras(Camera[] cameras)
        {
            int n = 0;
            foreach (var c in Live) { if (n >= cameras.Length) break; cameras[n++] = c; }
            return n;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        // Camera space: x right, y up, z forward along the view, from the transform's position and rotation.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic) return new Vector3(0.5f + 0.5f * p.x / (orthographicSize * aspect), 0.5f + 0.5f * p.y / orthographicSize, p.z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(0.5f + 0.5f * p.x / (z * t * aspect), 0.5f + 0.5f * p.y / (z * t), p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector3 local;
            if (orthographic) local = new Vector3((v.x - 0.5f) * 2f * orthographicSize * aspect, (v.y - 0.5f) * 2f * orthographicSize, v.z);
            else { float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); local = new Vector3((v.x - 0.5f) * 2f * t * aspect * v.z, (v.y - 0.5f) * 2f * t * v.z, v.z); }
            return transform.position + transform.rotation * local;
        }
        // Rays start on the near plane, as the engine's do.
        public Ray ViewportPointToRay(Vector3 v)
        {
            var origin = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.forward : (origin - transform.position).normalized);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, 0f));
    }

    // Particles: settings kept on the system (its modules write through to it), particles kept in a list that ages with Time.time.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal List<Particle> live = new List<Particle>();
        internal float lastTime = float.NaN, playStart, emitDebt;
        internal bool playing = true, emittingV = true;
        internal System.Random rng = new System.Random();

        // Main module
        internal float duration = 5f;
        internal bool loop = true, playOnAwake = true;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
        internal MinMaxGradient startColor = Color.white;
        internal int maxParticles = 1000;
        /// <summary>
        /// simulationSpace is stored but never read. Particles always move in world space, so with
        /// Local they do not follow the object as they would in Unity.
        /// </summary>
        internal ParticleSystemSimulationSpace simulationSpace;
        internal ParticleSystemCullingMode cullingMode;
        // Emission, shape and over-lifetime modules
        internal bool emissionEnabled = true, shapeEnabled = true, colorEnabled, sizeEnabled, velocityEnabled;
        /// <summary>
        /// rateOverDistance is stored only; no particles are emitted for movement.
        /// </summary>
        internal MinMaxCurve rateOverTime = 10f, rateOverDistance = 0f;
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float shapeRadius = 1f, shapeAngle = 25f;
        internal MinMaxGradient colorGradient = Color.white;
        internal MinMaxCurve sizeCurve = 1f, velX = 0f, velY = 0f, velZ = 0f;
        internal ParticleSystemSimulationSpace velocitySpace;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public uint randomSeed { get => seed; set { seed = value; rng = new System.Random((int)value); } }
        uint seed;
        public bool useAutoRandomSeed { get; set; } = true;
        public int particleCount { get { Simulate(); return live.Count; } }
        public bool isPlaying { get { Simulate(); return playing; } }
        public bool isEmitting { get { Simulate(); return playing && emittingV; } }
        /// <summary>
        /// Counts seconds since the last Play without wrapping at duration. Unity's time is the
        /// playback position within the cycle, so a looping system of duration 5 reads 2 after 7
        /// seconds there but 7 here.
        /// </summary>
        public float time => playing ? Time.time - playStart : 0f;

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            Simulate();
            if (!playing || !emittingV) { playing = true; playStart = Time.time; emitDebt = 0f; if (useAutoRandomSeed) rng = new System.Random(); }
            emittingV = true;
            if (withChildren) foreach (var c in Children()) c.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            Simulate();
            emittingV = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { live.Clear(); playing = false; }
            else if (live.Count == 0) playing = false;
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { live.Clear(); if (withChildren) foreach (var c in Children()) c.Clear(false); }
        IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

        public void Emit(int count)
        {
            Simulate();
            for (int i = 0; i < count; i++) Spawn(new EmitParams());
        }
        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            for (int i = 0; i < count; i++) Spawn(emitParams);
        }
        public int GetParticles(Particle[] particles) { Simulate(); int n = Math.Min(particles.Length, live.Count); live.CopyTo(0, particles, 0, n); return n; }
        public int GetParticles(Particle[] particles, int size) { Simulate(); int n = Math.Min(Math.Min(size, particles.Length), live.Count); live.CopyTo(0, particles, 0, n); return n; }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size)
        {
            Simulate();
            live = particles.Take(Math.Min(Math.Min(size, particles.Length), maxParticles)).Where(p => p.remainingLifetime > 0f).ToList();
        }

        float Sample(MinMaxCurve c, float t) => c.Evaluate(t, (float)rng.NextDouble());
        void Spawn(EmitParams e)
        {
            if (live.Count >= maxParticles) return;
            float life = e.startLifetimeSet ? e.startLifetime : Sample(startLifetime, time / Math.Max(duration, 1e-4f));
            Vector3 origin = transform.position, dir = transform.forward;
            if (shapeEnabled)
            {
                var r = new Vector3((float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1, (float)rng.NextDouble() * 2 - 1);
                // Hemisphere is treated as a full sphere, so particles may leave in any direction
                // rather than only on one side as in Unity.
                if (shapeType == ParticleSystemShapeType.Sphere || shapeType == ParticleSystemShapeType.Hemisphere) { dir = r.normalized; origin += dir * shapeRadius * (float)rng.NextDouble(); }
                else if (shapeType == ParticleSystemShapeType.Circle) { var flat = transform.rotation * new Vector3(r.x, r.y, 0).normalized; origin += flat * shapeRadius * (float)rng.NextDouble(); dir = flat; }
                else if (shapeType == ParticleSystemShapeType.Cone) { var side = transform.rotation * new Vector3(r.x, r.y, 0).normalized; origin += side * shapeRadius * (float)rng.NextDouble(); dir = (dir + side * Mathf.Tan(shapeAngle * Mathf.Deg2Rad)).normalized; }
            }
            var p = new Particle
            {
                position = e.positionSet ? e.position : origin,
                velocity = e.velocitySet ? e.velocity : dir * Sample(startSpeed, 0f),
                startLifetime = life,
                remainingLifetime = life,
                startSize = e.startSizeSet ? e.startSize : Sample(startSize, 0f),
                rotation = e.rotationSet ? e.rotation : Sample(startRotation, 0f) * Mathf.Rad2Deg,
                startColor = e.startColorSet ? e.startColor : startColor.Evaluate(0f),
                randomSeed = (uint)rng.Next(),
            };
            if (life > 0f) { live.Add(p); playing = true; }
        }

        // Ages the particles to the current Time.time: moves them, drops the dead, emits at the rate while emitting.
        internal void Simulate()
        {
            // Unity advances particles every frame, but here time passes only when this runs, from
            // Play, Stop, Emit and the particle queries. The first call just records the time. A
            // system read at 1 s and again at 3 s is aged 2 s in one step.
            float now = Time.time;
            if (float.IsNaN(lastTime)) { lastTime = now; playStart = now; return; }
            float dt = now - lastTime;
            lastTime = now;
            if (dt <= 0f || !playing || !gameObject.activeInHierarchy) return;
            // Gravity modifier and the velocity-over-lifetime curves are read at time 0 and at the
            // midpoint of their range, not per particle and over each particle's life as in Unity.
            // With TwoConstants 0 and 2, every particle gets 1.
            var g = Physics.gravity * gravityModifier.Evaluate(0f, 0.5f);
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                p.velocity += g * dt;
                var extra = velocityEnabled ? new Vector3(velX.Evaluate(0f, 0.5f), velY.Evaluate(0f, 0.5f), velZ.Evaluate(0f, 0.5f)) : Vector3.zero;
                p.position += (p.velocity + extra) * dt;
                live[i] = p;
            }
            if (playing && emittingV && emissionEnabled)
            {
                float elapsed = now - playStart;
                if (!loop && elapsed > duration) emittingV = false;
                else
                {
                    emitDebt = Math.Min(emitDebt + rateOverTime.Evaluate(elapsed / Math.Max(duration, 1e-4f), 0.5f) * dt, maxParticles - live.Count + 1f);
                    for (; emitDebt >= 1f; emitDebt -= 1f) Spawn(new EmitParams());
                }
            }
            if (playing && !emittingV && live.Count == 0) playing = false;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curve?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return constantMax;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient ? gradient?.Evaluate(time) ?? Color.white : color;
        }

        public struct Particle
        {
            public Vector3 position, velocity, angularVelocity3D, rotation3D, startSize3D;
            public float startLifetime, remainingLifetime;
            public Color32 startColor;
            public uint randomSeed;
            public float startSize { get => startSize3D.x; set => startSize3D = new Vector3(value, value, value); }
            public float rotation { get => rotation3D.z; set => rotation3D = new Vector3(0, 0, value); }
            public float angularVelocity { get => angularVelocity3D.z; set => angularVelocity3D = new Vector3(0, 0, value); }
        }

        // Fields left unset fall back to the system's own settings, as in the engine.
        public struct EmitParams
        {
            internal bool positionSet, velocitySet, startSizeSet, startLifetimeSet, startColorSet, rotationSet;
            Vector3 pos, vel; float size, life, rot; Color32 col;
            public Vector3 position { get => pos; set { pos = value; positionSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velocitySet = true; } }
            public float startSize { get => size; set { size = value; startSizeSet = true; } }
            public float startLifetime { get => life; set { life = value; startLifetimeSet = true; } }
            public Color32 startColor { get => col; set { col = value; startColorSet = true; } }
            public float rotation { get => rot; set { rot = value; rotationSet = true; } }
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = Math.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.rateOverDistance; set => s.rateOverDistance = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
        }
    }
}
