// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering,
// UnityEngine.Experimental.Rendering): meshes, materials, textures, buffers and cameras keep
// their data; drawing, blits and command buffers do nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares }
    public enum BuiltinRenderTextureType { CameraTarget = 2, Depth = 3, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; baseVertex = 0; firstVertex = 0; vertexCount = 0; bounds = default; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    public struct RenderTargetIdentifier
    {
        private readonly object _target;
        public RenderTargetIdentifier(BuiltinRenderTextureType t) { _target = t; }
        public RenderTargetIdentifier(Texture t) { _target = t; }
        public RenderTargetIdentifier(int nameId) { _target = nameId; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier(t);
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier(id);
        public override string ToString() => _target?.ToString() ?? "none";
    }

    /// <summary>Records its commands by name only; nothing runs them.</summary>
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";
        /// <summary>
        /// Gives the number of commands recorded so far, not a size in bytes as in Unity.
        /// </summary>
        public int sizeInBytes => Commands.Count;
        public List<string> Commands { get; } = new List<string>();
        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();
        public void Dispose() => Release();
        public void DrawProcedural(Matrix4x4 m, Material mat, int pass, MeshTopology t, int count) => Commands.Add("DrawProcedural");
        public void DrawProcedural(Matrix4x4 m, Material mat, int pass, MeshTopology t, int count, int instances) => Commands.Add("DrawProcedural");
        public void DrawProcedural(Matrix4x4 m, Material mat, int pass, MeshTopology t, int count, int instances, MaterialPropertyBlock p) => Commands.Add("DrawProcedural");
        public void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat) => Commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int sub, int pass) => Commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int sub, int pass, MaterialPropertyBlock p) => Commands.Add("DrawMesh");
        public void DrawRenderer(Renderer r, Material mat) => Commands.Add("DrawRenderer");
        public void DrawRenderer(Renderer r, Material mat, int sub, int pass) => Commands.Add("DrawRenderer");
        public void DrawMeshInstancedIndirect(Mesh mesh, int sub, Material mat, int pass, ComputeBuffer args) => Commands.Add("DrawMeshInstancedIndirect");
        public void DrawMeshInstancedIndirect(Mesh mesh, int sub, Material mat, int pass, ComputeBuffer args, int offset) => Commands.Add("DrawMeshInstancedIndirect");
        public void DrawMeshInstancedIndirect(Mesh mesh, int sub, Material mat, int pass, GraphicsBuffer args, int offset, MaterialPropertyBlock p) => Commands.Add("DrawMeshInstancedIndirect");
        public void SetRenderTarget(RenderTargetIdentifier t) => Commands.Add("SetRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier t, RenderTargetIdentifier depth) => Commands.Add("SetRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier[] t, RenderTargetIdentifier depth) => Commands.Add("SetRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier t, int mip, CubemapFace face, int depthSlice) => Commands.Add("SetRenderTarget");
        public void ClearRenderTarget(bool depth, bool color, Color c) => Commands.Add("ClearRenderTarget");
        public void ClearRenderTarget(bool depth, bool color, Color c, float d) => Commands.Add("ClearRenderTarget");
        public void Blit(RenderTargetIdentifier a, RenderTargetIdentifier b) => Commands.Add("Blit");
        public void Blit(RenderTargetIdentifier a, RenderTargetIdentifier b, Material m) => Commands.Add("Blit");
        public void Blit(Texture a, RenderTargetIdentifier b, Material m) => Commands.Add("Blit");
        public void Blit(RenderTargetIdentifier a, RenderTargetIdentifier b, Material m, int pass) => Commands.Add("Blit");
        public void SetGlobalTexture(int id, RenderTargetIdentifier t) => Commands.Add("SetGlobalTexture");
        public void SetGlobalTexture(string n, RenderTargetIdentifier t) => Commands.Add("SetGlobalTexture");
        public void SetGlobalFloat(int id, float v) => Commands.Add("SetGlobalFloat");
        public void SetGlobalVector(int id, Vector4 v) => Commands.Add("SetGlobalVector");
        public void SetGlobalMatrix(int id, Matrix4x4 v) => Commands.Add("SetGlobalMatrix");
        public void SetViewProjectionMatrices(Matrix4x4 v, Matrix4x4 p) => Commands.Add("SetViewProjectionMatrices");
        public void SetViewport(Rect r) => Commands.Add("SetViewport");
        public void GetTemporaryRT(int id, int w, int h, int depth, FilterMode f, RenderTextureFormat fmt) => Commands.Add("GetTemporaryRT");
        public void GetTemporaryRT(int id, int w, int h, int depth, FilterMode f, GraphicsFormat fmt) => Commands.Add("GetTemporaryRT");
        public void GetTemporaryRT(int id, int w, int h) => Commands.Add("GetTemporaryRT");
        public void GetTemporaryRT(int id, int w, int h, int depth, FilterMode f) => Commands.Add("GetTemporaryRT");
        public void ReleaseTemporaryRT(int id) => Commands.Add("ReleaseTemporaryRT");
        public void CopyTexture(RenderTargetIdentifier a, RenderTargetIdentifier b) => Commands.Add("CopyTexture");
        public void DispatchCompute(ComputeShader s, int kernel, int x, int y, int z) => Commands.Add("DispatchCompute");
        public void SetComputeBufferParam(ComputeShader s, int kernel, int id, ComputeBuffer b) => Commands.Add("SetComputeBufferParam");
        public void EnableShaderKeyword(string k) => Commands.Add("EnableShaderKeyword");
        public void DisableShaderKeyword(string k) => Commands.Add("DisableShaderKeyword");
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly Array _data;
        internal AsyncGPUReadbackRequest(Array data) { _data = data; }
        public bool hasError => _data == null;
        public bool done => true;
        public Unity.Collections.NativeArray<T> GetData<T>() where T : struct
        {
            var bytes = new byte[Buffer.ByteLength(_data)];
            Buffer.BlockCopy(_data, 0, bytes, 0, bytes.Length);
            var items = new T[bytes.Length / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(bytes).Slice(0, items.Length).CopyTo(items);
            return new Unity.Collections.NativeArray<T>(items, Unity.Collections.Allocator.Temp);
        }
    }

    /// <summary>Reads back at once: a buffer gives the bytes written into it; a texture, which the stand-in device never draws into,
    /// gives zeroed texels of its mip's size.</summary>
    public static class AsyncGPUReadback
    {
        /// <summary>
        /// The callback runs before Request returns, whereas Unity calls it on a later frame once
        /// the GPU has finished.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(ComputeBuffer b, Action<AsyncGPUReadbackRequest> callback) => Done(new AsyncGPUReadbackRequest(b.Bytes()), callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer b, Action<AsyncGPUReadbackRequest> callback) => Done(new AsyncGPUReadbackRequest(b.Bytes()), callback);
        public static AsyncGPUReadbackRequest Request(Texture t, int mip, Action<AsyncGPUReadbackRequest> callback) => Request(t, mip, TextureFormat.RGBAFloat, callback);
        public static AsyncGPUReadbackRequest Request(Texture t, int mip, TextureFormat format, Action<AsyncGPUReadbackRequest> callback)
        {
            int w = Math.Max(1, t.width >> mip), h = Math.Max(1, t.height >> mip);
            int texel = format switch { TextureFormat.RGBAFloat => 16, TextureFormat.RGFloat or TextureFormat.RGBAHalf => 8, TextureFormat.R8 or TextureFormat.Alpha8 => 1, TextureFormat.RHalf => 2, _ => 4 };
            return Done(new AsyncGPUReadbackRequest(mip < t.mipmapCount || mip == 0 ? new byte[w * h * texel] : null), callback);
        }
        private static AsyncGPUReadbackRequest Done(AsyncGPUReadbackRequest r, Action<AsyncGPUReadbackRequest> callback) { callback?.Invoke(r); return r; }
    }

    public static class GraphicsSettings
    {
        public static bool useScriptableRenderPipelineBatching { get; set; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8_UNorm = 1, R8G8B8A8_UNorm = 8, R8G8B8A8_SRGB = 12, R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16A16_SFloat = 48, R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32A32_SFloat = 52, R32_UInt = 54 }
    [Flags] public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Render = 16, Blend = 32, LoadStore = 128 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, RFloat = 18, RGFloat = 19, RGBAFloat = 20, RHalf = 15, RGBAHalf = 17 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, RFloat = 14, RGFloat = 12, RHalf = 15, RGHalf = 13, R8 = 16, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum ColorSpace { Uninitialized = -1, Gamma, Linear }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum ShadowQuality { Disable, HardOnly, All }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }
    public enum ComputeBufferMode { Immutable, Dynamic, Circular, StreamOut, SubUpdates }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        public bool isSupported { get; set; } = true;
        public int renderQueue { get; set; } = 2000;
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
                return id;
            }
        }
        /// <summary>Shaders known by name: the loaded bundle adds them, and Find gives one of any name, as the engine does.</summary>
        public static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public static Shader Find(string name) { lock (Known) return Known.TryGetValue(name, out var s) ? s : Known[name] = new Shader { name = name }; }
        private static T Get<T>(int id) { lock (s_globals) return s_globals.TryGetValue(id, out var v) && v is T t ? t : default; }
        private static void Set(int id, object v) { lock (s_globals) s_globals[id] = v; }
        public static void SetGlobalFloat(int id, float v) => Set(id, v);
        public static void SetGlobalFloat(string n, float v) => Set(PropertyToID(n), v);
        public static float GetGlobalFloat(int id) => Get<float>(id);
        public static void SetGlobalInt(int id, int v) => Set(id, v);
        public static void SetGlobalVector(int id, Vector4 v) => Set(id, v);
        public static void SetGlobalVector(string n, Vector4 v) => Set(PropertyToID(n), v);
        public static Vector4 GetGlobalVector(int id) => Get<Vector4>(id);
        public static Vector4 GetGlobalVector(string n) => Get<Vector4>(PropertyToID(n));
        public static void SetGlobalColor(int id, Color v) => Set(id, (Vector4)v);
        public static void SetGlobalMatrix(int id, Matrix4x4 v) => Set(id, v);
        public static void SetGlobalTexture(int id, Texture v) => Set(id, v);
        public static void SetGlobalTexture(string n, Texture v) => Set(PropertyToID(n), v);
        public static Texture GetGlobalTexture(int id) => Get<Texture>(id);
        public static void SetGlobalBuffer(int id, ComputeBuffer v) => Set(id, v);
        public static void SetGlobalFloatArray(int id, float[] v) => Set(id, (float[])v.Clone());
        public static void SetGlobalFloatArray(int id, List<float> v) => Set(id, v.ToArray());
        public static void SetGlobalVectorArray(int id, Vector4[] v) => Set(id, (Vector4[])v.Clone());
        /// <summary>
        /// Global keywords are not recorded here, unlike Unity, where Shader.EnableKeyword and
        /// DisableKeyword turn a keyword on or off for every shader.
        /// </summary>
        public static void EnableKeyword(string k) { }
        public static void DisableKeyword(string k) { }
        public int GetPropertyCount() => Properties.Count;
        public string GetPropertyName(int i) => Properties[i].Name;
        public int GetPropertyNameId(int i) => PropertyToID(Properties[i].Name);
        public Rendering.ShaderPropertyType GetPropertyType(int i) => Properties[i].Type;
        public int FindPropertyIndex(string n) => Properties.FindIndex(p => p.Name == n);
        /// <summary>The properties this stand-in shader declares.</summary>
        public List<(string Name, Rendering.ShaderPropertyType Type)> Properties { get; } = new List<(string, Rendering.ShaderPropertyType)>();
        /// <summary>
        /// Always 1 in this stub, whereas Unity reports the real number of passes the shader has.
        /// </summary>
        public int passCount => 1;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        private int _renderQueue = -1;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; _renderQueue = source._renderQueue;
            foreach (var kv in source._values) _values[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
        }
        public Shader shader { get; set; }
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : shader?.renderQueue ?? 2000; set => _renderQueue = value; }
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); foreach (var k in value) _keywords.Add(k); } }
        public int passCount => 1;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        private T Get<T>(int id) => _values.TryGetValue(id, out var v) && v is T t ? t : default;
        /// <summary>
        /// Also true for any id that has been given a value on this material, even when the shader
        /// does not declare it, unlike Unity, which checks only the shader's properties.
        /// </summary>
        public bool HasProperty(int id) => _values.ContainsKey(id) || (shader != null && shader.Properties.Any(p => Shader.PropertyToID(p.Name) == id));
        public bool HasProperty(string n) => HasProperty(Shader.PropertyToID(n));
        /// <summary>
        /// Each of these checks only whether the property exists, whatever its type, whereas
        /// Unity's HasFloat, HasColor, HasTexture and HasVector also require the property to be of
        /// that type.
        /// </summary>
        public bool HasFloat(int id) => HasProperty(id);
        public bool HasColor(int id) => HasProperty(id);
        public bool HasTexture(int id) => HasProperty(id);
        public bool HasVector(int id) => HasProperty(id);
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) ? v is int i ? i : v is float f ? f : 0f : 0f;
        public float GetFloat(string n) => GetFloat(Shader.PropertyToID(n));
        public int GetInt(int id) => (int)GetFloat(id);
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Vector4 c ? (Color)c : Color.white;
        public Color GetColor(string n) => GetColor(Shader.PropertyToID(n));
        public Vector4 GetVector(int id) => Get<Vector4>(id);
        public Vector4 GetVector(string n) => GetVector(Shader.PropertyToID(n));
        public Texture GetTexture(int id) => Get<Texture>(id);
        public Texture GetTexture(string n) => GetTexture(Shader.PropertyToID(n));
        public Vector2 GetTextureScale(int id) => _values.TryGetValue(-id, out var v) && v is Vector4 s ? new Vector2(s.x, s.y) : Vector2.one;
        public Vector2 GetTextureOffset(int id) => _values.TryGetValue(-id, out var v) && v is Vector4 s ? new Vector2(s.z, s.w) : Vector2.zero;
        public void SetTextureScale(int id, Vector2 s) { var o = GetTextureOffset(id); _values[-id] = new Vector4(s.x, s.y, o.x, o.y); }
        public void SetTextureOffset(int id, Vector2 o) { var s = GetTextureScale(id); _values[-id] = new Vector4(s.x, s.y, o.x, o.y); }
        public bool HasInteger(int id) => HasProperty(id);
        public int GetInteger(int id) => (int)GetFloat(id);
        public void SetInteger(int id, int v) => _values[id] = (float)v;
        public void SetFloatArray(int id, List<float> v) => SetFloatArray(id, v.ToArray());
        public void GetFloatArray(int id, List<float> v) { v.Clear(); if (_values.TryGetValue(id, out var a) && a is float[] f) v.AddRange(f); }
        public void GetTexturePropertyNameIDs(List<int> ids)
        {
            ids.Clear();
            if (shader != null) ids.AddRange(shader.Properties.Where(p => p.Type == ShaderPropertyType.Texture).Select(p => Shader.PropertyToID(p.Name)));
            ids.AddRange(_values.Where(kv => kv.Value is Texture && kv.Key > 0 && !ids.Contains(kv.Key)).Select(kv => kv.Key));
        }
        /// <summary>A checksum of the shader, keywords and property values, which changes when any of them does.</summary>
        public int ComputeCRC()
        {
            unchecked
            {
                uint h = (uint)(shader?.name ?? "").Length * 16777619u;
                foreach (char c in shader?.name ?? "") h = (h ^ c) * 16777619u;
                foreach (var k in _keywords.OrderBy(k => k, StringComparer.Ordinal)) foreach (char c in k) h = (h ^ c) * 16777619u;
                foreach (var kv in _values.OrderBy(kv => kv.Key)) h = (h ^ (uint)kv.Key ^ (uint)(kv.Value is Object o ? o.GetInstanceID() : kv.Value?.GetHashCode() ?? 0)) * 16777619u;
                return (int)h;
            }
        }
        public void SetFloat(int id, float v) => _values[id] = v;
        public void SetFloat(string n, float v) => SetFloat(Shader.PropertyToID(n), v);
        public void SetInt(int id, int v) => _values[id] = (float)v;
        public void SetInt(string n, int v) => SetInt(Shader.PropertyToID(n), v);
        public void SetColor(int id, Color v) => _values[id] = (Vector4)v;
        public void SetColor(string n, Color v) => SetColor(Shader.PropertyToID(n), v);
        public void SetVector(int id, Vector4 v) => _values[id] = v;
        public void SetVector(string n, Vector4 v) => SetVector(Shader.PropertyToID(n), v);
        public void SetMatrix(int id, Matrix4x4 v) => _values[id] = v;
        public void SetTexture(int id, Texture v) => _values[id] = v;
        public void SetTexture(string n, Texture v) => SetTexture(Shader.PropertyToID(n), v);
        public void SetBuffer(int id, ComputeBuffer v) => _values[id] = v;
        public void SetBuffer(int id, GraphicsBuffer v) => _values[id] = v;
        public void SetFloatArray(int id, float[] v) => _values[id] = (float[])v.Clone();
        public void SetVectorArray(int id, Vector4[] v) => _values[id] = (Vector4[])v.Clone();
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m._values) _values[kv.Key] = kv.Value; }
        public void SetPass(int pass) { }
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        public bool isEmpty => _values.Count == 0;
        public void Clear() => _values.Clear();
        public void SetFloat(int id, float v) => _values[id] = v;
        /// <summary>
        /// Stores an int, so GetFloat then gives 0 and HasFloat gives false, unlike Unity, where
        /// SetInt sets a float property that GetFloat reads back.
        /// </summary>
        public void SetInt(int id, int v) => _values[id] = v;
        public void SetColor(int id, Color v) => _values[id] = (Vector4)v;
        public void SetVector(int id, Vector4 v) => _values[id] = v;
        public void SetMatrix(int id, Matrix4x4 v) => _values[id] = v;
        public void SetTexture(int id, Texture v) => _values[id] = v;
        public void SetBuffer(int id, ComputeBuffer v) => _values[id] = v;
        public void SetBuffer(int id, GraphicsBuffer v) => _values[id] = v;
        public void SetFloatArray(int id, float[] v) => _values[id] = (float[])v.Clone();
        public void SetVectorArray(int id, Vector4[] v) => _values[id] = (Vector4[])v.Clone();
        public float GetFloat(int id) => _values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public Vector4 GetVector(int id) => _values.TryGetValue(id, out var v) && v is Vector4 f ? f : default;
        public Texture GetTexture(int id) => _values.TryGetValue(id, out var v) ? v as Texture : null;
        public Color GetColor(int id) => _values.TryGetValue(id, out var v) && v is Vector4 c ? (Color)c : default;
        public void SetInteger(int id, int v) => _values[id] = v;
        public void SetFloatArray(int id, List<float> v) => SetFloatArray(id, v.ToArray());
        public bool HasFloat(int id) => _values.TryGetValue(id, out var v) && v is float;
        public bool HasColor(int id) => _values.TryGetValue(id, out var v) && v is Vector4;
        public bool HasVector(int id) => _values.TryGetValue(id, out var v) && v is Vector4;
        public bool HasTexture(int id) => _values.TryGetValue(id, out var v) && v is Texture;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; set; } = 1;
        public virtual bool isReadable { get; set; } = true;
        public TextureDimension dimension { get; protected set; } = TextureDimension.Tex2D;
        public GraphicsFormat graphicsFormat { get; protected set; }
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width; this.height = height; this.format = format; _pixels = new Color[width * height];
            mipmapCount = mipChain ? 1 + (int)Math.Log(Math.Max(width, height), 2) : 1;
        }
        /// <summary>
        /// The MipChain flag is ignored and mipmapCount stays 1, unlike Unity, which builds a full
        /// mip chain when that flag is set.
        /// </summary>
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
        {
            this.width = width; this.height = height; graphicsFormat = format; _pixels = new Color[width * height];
        }
        public TextureFormat format { get; }
        public static Texture2D whiteTexture { get; } = Solid(Color.white);
        public static Texture2D blackTexture { get; } = Solid(Color.black);
        private static Texture2D Solid(Color c) { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(c, 16).ToArray()); return t; }
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Picks the single nearest texel with clamping and does not blend, unlike Unity, which
        /// interpolates bilinearly between the four surrounding texels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public Color[] GetPixels() => (Color[])_pixels.Clone();
        public Color32[] GetPixels32() => _pixels.Select(c => (Color32)c).ToArray();
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void SetPixels(Color[] c) => _pixels = (Color[])c.Clone();
        public void SetPixels32(Color32[] c) => _pixels = c.Select(x => (Color)x).ToArray();
        /// <summary>
        /// Does nothing, so GetPixels still returns the old pixels, whereas Unity copies the data
        /// into the given mip level.
        /// </summary>
        public void SetPixelData<T>(T[] data, int mip, int offset = 0) where T : struct { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color[w * h]; return true; }
        /// <summary>
        /// Gives zeroed bytes at four per texel whatever the format or the pixels set, whereas
        /// Unity returns the texture's real data in its own format.
        /// </summary>
        public byte[] GetRawTextureData() => new byte[width * height * 4];
        /// <summary>
        /// Ignores the data, whereas Unity fills the texture from it.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }
    }

    public class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain) : this(width, height, depth, format, mipChain, false) { }
        public Texture2DArray(int width, int height, int depth, TextureFormat format, bool mipChain, bool linear)
        { this.width = width; this.height = height; this.depth = depth; dimension = TextureDimension.Tex2DArray; }
        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
        { this.width = width; this.height = height; this.depth = depth; graphicsFormat = format; dimension = TextureDimension.Tex2DArray; }
        public int depth { get; }
        /// <summary>
        /// These setters do nothing, whereas Unity writes the pixels into the given slice.
        /// </summary>
        public void SetPixels(Color[] c, int element) { }
        public void SetPixels32(Color32[] c, int element) { }
        public void SetPixels32(Color32[] c, int element, int mip) { }
        public void SetPixelData<T>(T[] data, int mip, int element, int offset = 0) where T : struct { }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; this.mipCount = mipCount;
            dimension = TextureDimension.Tex2D; volumeDepth = 1; useMipMap = mipCount != 1; autoGenerateMips = true; sRGB = false; msaaSamples = 1;
        }
        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int mipCount { get; set; }
        public TextureDimension dimension { get; set; }
        public int volumeDepth { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool sRGB { get; set; }
        public int msaaSamples { get; set; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { this.width = width; this.height = height; this.depth = depth; this.format = format; }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
        { this.width = width; this.height = height; this.depth = depth; graphicsFormat = format; }
        public RenderTexture(RenderTextureDescriptor d) : this(d.width, d.height, d.depthBufferBits, d.colorFormat)
        { dimension = d.dimension; volumeDepth = d.volumeDepth; useMipMap = d.useMipMap; autoGenerateMips = d.autoGenerateMips; mipmapCount = d.useMipMap ? d.mipCount : 1; }
        public void GenerateMips() { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public int volumeDepth { get; set; } = 1;
        public new TextureDimension dimension { get => base.dimension; set => base.dimension = value; }
        public bool IsCreated() => Created;
        private bool Created;
        public bool Create() { Created = true; return true; }
        public void Release() { Created = false; }
        public void DiscardContents() { }
        public static RenderTexture active { get; set; }
        /// <summary>
        /// Creates a new texture on every call, and ReleaseTemporary does nothing, whereas Unity
        /// hands out pooled textures and takes them back on release.
        /// </summary>
        public static RenderTexture GetTemporary(int w, int h, int depth = 0, RenderTextureFormat f = RenderTextureFormat.Default) => new RenderTexture(w, h, depth, f);
        public static RenderTexture GetTemporary(int w, int h, int depth, GraphicsFormat f) => new RenderTexture(w, h, depth, f);
        public static void ReleaseTemporary(RenderTexture t) { }
    }

    /// <summary>A buffer that keeps what is written into it as bytes, so reads see it.</summary>
    public class ComputeBuffer : IDisposable
    {
        private byte[] _data;
        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : this(count, stride, type, ComputeBufferMode.Immutable) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type, ComputeBufferMode mode)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer needs a positive count and stride");
            this.count = count; this.stride = stride; _data = new byte[count * stride];
        }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public bool IsValid() => _data != null;
        internal byte[] Bytes() => (byte[])_data?.Clone();
        public void Release() => _data = null;
        public void Dispose() => Release();
        public void SetData(Array data) => BufferCopy.Into(_data, data, 0, 0, data.Length, stride);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void SetData(Array data, int managedStart, int bufferStart, int count) => BufferCopy.Into(_data, data, managedStart, bufferStart, count, stride);
        public void SetData<T>(List<T> data, int managedStart, int bufferStart, int count) where T : struct => SetData(data.ToArray(), managedStart, bufferStart, count);
        public void SetData<T>(Unity.Collections.NativeArray<T> data) where T : struct => SetData(data.ToArray());
        public void SetData<T>(Unity.Collections.NativeArray<T> data, int managedStart, int bufferStart, int count) where T : struct => SetData(data.ToArray(), managedStart, bufferStart, count);
        public void GetData(Array data) => BufferCopy.From(_data, data, 0, 0, data.Length, stride);
        public void GetData(Array data, int managedStart, int bufferStart, int count) => BufferCopy.From(_data, data, managedStart, bufferStart, count, stride);
        /// <summary>
        /// Copies nothing, whereas Unity writes the counter value of an append buffer into the
        /// destination at the given byte offset.
        /// </summary>
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int offset) { }
    }

    internal static class BufferCopy
    {
        public static void Into(byte[] buffer, Array data, int managedStart, int bufferStart, int count, int stride)
        {
            if (buffer == null) throw new InvalidOperationException("buffer released");
            int size = System.Runtime.InteropServices.Marshal.SizeOf(data.GetType().GetElementType());
            var h = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { System.Runtime.InteropServices.Marshal.Copy(h.AddrOfPinnedObject() + managedStart * size, buffer, bufferStart * size, count * size); }
            finally { h.Free(); }
        }
        public static void From(byte[] buffer, Array data, int managedStart, int bufferStart, int count, int stride)
        {
            if (buffer == null) throw new InvalidOperationException("buffer released");
            int size = System.Runtime.InteropServices.Marshal.SizeOf(data.GetType().GetElementType());
            var h = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
            try { System.Runtime.InteropServices.Marshal.Copy(buffer, bufferStart * size, h.AddrOfPinnedObject() + managedStart * size, count * size); }
            finally { h.Free(); }
        }
    }

    public class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        public struct IndirectDrawIndexedArgs
        {
            public uint indexCountPerInstance, instanceCount, startIndex, baseVertexIndex, startInstance;
            public const int size = 20;
        }
        public struct IndirectDrawArgs
        {
            public uint vertexCountPerInstance, instanceCount, startVertex, startInstance;
            public const int size = 16;
        }
        private byte[] _data;
        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer needs a positive count and stride");
            this.target = target; this.count = count; this.stride = stride; _data = new byte[count * stride];
        }
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public bool IsValid() => _data != null;
        public void Release() => _data = null;
        public void Dispose() => Release();
        public void SetData(Array data) => BufferCopy.Into(_data, data, 0, 0, data.Length, stride);
        public void SetData(Array data, int managedStart, int bufferStart, int count) => BufferCopy.Into(_data, data, managedStart, bufferStart, count, stride);
        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
        public void GetData(Array data) => BufferCopy.From(_data, data, 0, 0, data.Length, stride);
        internal byte[] Bytes() => (byte[])_data?.Clone();
    }

    public sealed class ComputeShader : Object
    {
        /// <summary>
        /// Every name gives kernel 0 and counts as present, whereas Unity throws for a kernel the
        /// shader does not have and HasKernel returns false.
        /// </summary>
        public int FindKernel(string name) => 0;
        public bool HasKernel(string name) => true;
        public void SetBuffer(int kernel, int id, ComputeBuffer b) { }
        public void SetBuffer(int kernel, int id, GraphicsBuffer b) { }
        public void SetTexture(int kernel, int id, Texture t) { }
        public void SetFloat(int id, float v) { }
        public void SetInt(int id, int v) { }
        public void SetInts(int id, params int[] v) { }
        public void SetVector(int id, Vector4 v) { }
        public void SetMatrix(int id, Matrix4x4 v) { }
        public void SetFloats(int id, params float[] v) { }
        public void SetVectorArray(int id, Vector4[] v) { }
        public void SetVectorArray(string n, Vector4[] v) { }
        public void SetBuffer(int kernel, string n, ComputeBuffer b) { }
        public void SetBuffer(int kernel, string n, GraphicsBuffer b) { }
        public void SetTexture(int kernel, string n, Texture t) { }
        public void SetFloat(string n, float v) { }
        public void SetInt(string n, int v) { }
        public void SetVector(string n, Vector4 v) { }
        public void SetMatrix(string n, Matrix4x4 v) { }
        /// <summary>The kernels' thread-group width: the stand-in compiles nothing, so it is the width the plug-in's shaders are built with.</summary>
        public uint ThreadGroupWidth { get; set; } = 32;
        public void GetKernelThreadGroupSizes(int kernel, out uint x, out uint y, out uint z) { x = ThreadGroupWidth; y = 1; z = 1; }
        /// <summary>
        /// Runs nothing, so buffers bound to the shader keep whatever SetData last wrote.
        /// </summary>
        public void Dispatch(int kernel, int x, int y, int z) { }
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        public bool enabled { get; set; } = true;
        public bool isVisible { get; set; }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public Transform probeAnchor { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        public uint renderingLayerMask { get; set; } = 1;
        public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>
        /// Returns the shared material itself, whereas Unity makes and returns a copy on first
        /// access for that renderer.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_materials); }
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Bounds localBounds { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        /// <summary>
        /// Property blocks are neither stored nor returned: GetPropertyBlock leaves the block as it
        /// is, and HasPropertyBlock is always false, whereas Unity keeps the block set on the
        /// renderer.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock p) { }
        public void SetPropertyBlock(MaterialPropertyBlock p) { }
        public void SetPropertyBlock(MaterialPropertyBlock p, int index) { }
        public bool HasPropertyBlock() => false;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return base.bounds;
                return GeometryUtility.Transform(m.bounds, transform.localToWorldMatrix);
            }
        }
        public Mesh additionalVertexStreams { get; set; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class BoneWeight { }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector4[] _tangents = new Vector4[0];
        private Vector2[] _uv = new Vector2[0], _uv2 = new Vector2[0];
        private Color32[] _colors = new Color32[0];
        private readonly List<int[]> _subs = new List<int[]> { new int[0] };
        private readonly List<int> _baseVertex = new List<int> { 0 };
        public Mesh() { }
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable { get; set; } = true;
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _subs.Count;
            set { while (_subs.Count < value) { _subs.Add(new int[0]); _baseVertex.Add(0); } while (_subs.Count > value) { _subs.RemoveAt(_subs.Count - 1); _baseVertex.RemoveAt(_baseVertex.Count - 1); } }
        }
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])_uv.Clone(); set => _uv = (Vector2[])value.Clone(); }
        public Vector2[] uv2 { get => (Vector2[])_uv2.Clone(); set => _uv2 = (Vector2[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])_colors.Clone(); set => _colors = (Color32[])value.Clone(); }
        public Color[] colors { get => _colors.Select(c => (Color)c).ToArray(); set => _colors = value.Select(c => (Color32)c).ToArray(); }
        public int[] triangles { get => _subs.SelectMany((s, i) => s.Select(x => x + _baseVertex[i])).ToArray(); set { subMeshCount = 1; _subs[0] = (int[])value.Clone(); _baseVertex[0] = 0; } }
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(_vertices); }
        public void GetNormals(List<Vector3> v) { v.Clear(); v.AddRange(_normals); }
        public void GetTangents(List<Vector4> v) { v.Clear(); v.AddRange(_tangents); }
        public void GetUVs(int channel, List<Vector2> v) { v.Clear(); v.AddRange(channel == 0 ? _uv : channel == 1 ? _uv2 : new Vector2[0]); }
        public void GetUVs(int channel, List<Vector4> v) { v.Clear(); v.AddRange((channel == 0 ? _uv : channel == 1 ? _uv2 : new Vector2[0]).Select(x => (Vector4)x)); }
        public void GetColors(List<Color32> v) { v.Clear(); v.AddRange(_colors); }
        public void GetColors(List<Color> v) { v.Clear(); v.AddRange(_colors.Select(c => (Color)c)); }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetVertices(List<Vector3> v, int start, int length) => vertices = v.Skip(start).Take(length).ToArray();
        public void SetVertices(Vector3[] v, int start, int length) => vertices = v.Skip(start).Take(length).ToArray();
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetNormals(Vector3[] v, int start, int length) => normals = v.Skip(start).Take(length).ToArray();
        public void SetNormals(List<Vector3> v, int start, int length) => normals = v.Skip(start).Take(length).ToArray();
        public void SetTangents(List<Vector4> v) => tangents = v.ToArray();
        public void SetTangents(Vector4[] v) => tangents = v;
        public void SetColors(List<Color32> v) => colors32 = v.ToArray();
        public void SetColors(Color32[] v) => colors32 = v;
        public void SetColors(Color32[] v, int start, int length) => colors32 = v.Skip(start).Take(length).ToArray();
        public void SetColors(List<Color32> v, int start, int length) => colors32 = v.Skip(start).Take(length).ToArray();
        public void SetColors(List<Color> v) => colors = v.ToArray();
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) _uv = v.ToArray(); else if (channel == 1) _uv2 = v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) _uv = (Vector2[])v.Clone(); else if (channel == 1) _uv2 = (Vector2[])v.Clone(); }
        public void SetUVs(int channel, Vector2[] v, int start, int length) => SetUVs(channel, v.Skip(start).Take(length).ToArray());
        public void SetUVs(int channel, List<Vector2> v, int start, int length) => SetUVs(channel, v.Skip(start).Take(length).ToArray());
        public void SetUVs(int channel, List<Vector4> v) => SetUVs(channel, v.Select(x => (Vector2)x).ToArray());
        public void SetUVs(int channel, Vector4[] v) => SetUVs(channel, v.Select(x => (Vector2)x).ToArray());
        public void SetTriangles(int[] t, int sub) => SetTriangles(t, sub, true, 0);
        public void SetTriangles(int[] t, int sub, bool calculateBounds) => SetTriangles(t, sub, calculateBounds, 0);
        /// <summary>
        /// Bounds are never recalculated here, so calculateBounds has no effect, whereas Unity
        /// recalculates the bounds when it is true.
        /// </summary>
        public void SetTriangles(int[] t, int sub, bool calculateBounds, int baseVertex)
        {
            if (sub >= subMeshCount) subMeshCount = sub + 1;
            _subs[sub] = (int[])t.Clone(); _baseVertex[sub] = baseVertex;
        }
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        public void SetTriangles(List<int> t, int sub, bool calculateBounds) => SetTriangles(t.ToArray(), sub, calculateBounds);
        public void SetTriangles(List<int> t, int sub, bool calculateBounds, int baseVertex) => SetTriangles(t.ToArray(), sub, calculateBounds, baseVertex);
        public void SetTriangles(int[] t, int start, int length, int sub, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(t.Skip(start).Take(length).ToArray(), sub, calculateBounds, baseVertex);
        public void SetTriangles(List<int> t, int start, int length, int sub, bool calculateBounds = true, int baseVertex = 0) =>
            SetTriangles(t.Skip(start).Take(length).ToArray(), sub, calculateBounds, baseVertex);
        /// <summary>
        /// The topology is ignored and GetTopology always answers Triangles, whereas Unity keeps
        /// the topology given for each submesh.
        /// </summary>
        public void SetIndices(int[] t, MeshTopology topology, int sub) => SetTriangles(t, sub);
        public void SetIndices(int[] t, MeshTopology topology, int sub, bool calculateBounds) => SetTriangles(t, sub, calculateBounds);
        public void SetIndices(int[] t, MeshTopology topology, int sub, bool calculateBounds, int baseVertex) => SetTriangles(t, sub, calculateBounds, baseVertex);
        public void SetIndices(List<int> t, MeshTopology topology, int sub, bool calculateBounds = true, int baseVertex = 0) => SetTriangles(t.ToArray(), sub, calculateBounds, baseVertex);
        public int[] GetTriangles(int sub) => (int[])_subs[sub].Clone();
        public int[] GetIndices(int sub) => GetTriangles(sub);
        public void GetTriangles(List<int> t, int sub) { t.Clear(); t.AddRange(_subs[sub]); }
        public void GetIndices(List<int> t, int sub) => GetTriangles(t, sub);
        public uint GetIndexCount(int sub) => (uint)_subs[sub].Length;
        public uint GetIndexStart(int sub) { uint s = 0; for (int i = 0; i < sub; i++) s += (uint)_subs[i].Length; return s; }
        public uint GetBaseVertex(int sub) => (uint)_baseVertex[sub];
        public MeshTopology GetTopology(int sub) => MeshTopology.Triangles;
        public SubMeshDescriptor GetSubMesh(int sub) => new SubMeshDescriptor((int)GetIndexStart(sub), _subs[sub].Length) { baseVertex = _baseVertex[sub] };
        public void SetSubMesh(int index, SubMeshDescriptor d, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            if (index >= subMeshCount) subMeshCount = index + 1;
            int[] all = _pending ?? new int[0];
            _subs[index] = all.Skip(d.indexStart).Take(d.indexCount).ToArray(); _baseVertex[index] = d.baseVertex;
        }
        private int[] _pending;
        public void SetIndexBufferParams(int count, IndexFormat format) { indexFormat = format; _pending = new int[count]; }
        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            for (int i = 0; i < count; i++) _pending[meshStart + i] = Convert.ToInt32(data[dataStart + i]);
        }
        public void SetIndexBufferData<T>(List<T> data, int dataStart, int meshStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct =>
            SetIndexBufferData(data.ToArray(), dataStart, meshStart, count, flags);
        private VertexAttributeDescriptor[] _layout = new VertexAttributeDescriptor[0];
        public void SetVertexBufferParams(int count, params VertexAttributeDescriptor[] layout)
        {
            _layout = layout; if (_vertices.Length != count) _vertices = new Vector3[count];
        }
        public VertexAttributeDescriptor[] GetVertexAttributes() => _layout;
        // Without a layout of its own, a mesh holds the attributes whose arrays are filled, as 32-bit floats, in one stream.
        private VertexAttributeDescriptor[] Layout() => _layout.Length > 0 ? _layout : new[]
        {
            (VertexAttribute.Position, _vertices.Length, 3), (VertexAttribute.Normal, _normals.Length, 3), (VertexAttribute.Tangent, _tangents.Length, 4),
            (VertexAttribute.Color, _colors.Length, 4), (VertexAttribute.TexCoord0, _uv.Length, 2), (VertexAttribute.TexCoord1, _uv2.Length, 2),
        }.Where(a => a.Item2 > 0).Select(a => new VertexAttributeDescriptor(a.Item1, a.Item1 == VertexAttribute.Color ? VertexAttributeFormat.UNorm8 : VertexAttributeFormat.Float32, a.Item3)).ToArray();
        private static int Size(VertexAttributeDescriptor d) => d.dimension * (d.format switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.Float16 or VertexAttributeFormat.UNorm16 or VertexAttributeFormat.SNorm16 or VertexAttributeFormat.UInt16 or VertexAttributeFormat.SInt16 => 2,
            _ => 1,
        });
        public bool HasVertexAttribute(VertexAttribute a) => Layout().Any(d => d.attribute == a);
        public int GetVertexAttributeStream(VertexAttribute a) => Layout().Where(d => d.attribute == a).Select(d => d.stream).DefaultIfEmpty(-1).First();
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => Layout().First(d => d.attribute == a).format;
        public int GetVertexAttributeDimension(VertexAttribute a) => Layout().First(d => d.attribute == a).dimension;
        public int GetVertexAttributeOffset(VertexAttribute a)
        {
            var layout = Layout(); int at = Array.FindIndex(layout, d => d.attribute == a);
            return at < 0 ? -1 : layout.Take(at).Where(d => d.stream == layout[at].stream).Sum(Size);
        }
        public int GetVertexBufferStride(int stream) => Layout().Where(d => d.stream == stream).Sum(Size);
        /// <summary>
        /// These overloads do nothing, so vertex data written this way is lost, whereas Unity
        /// writes it into the given stream.
        /// </summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void SetVertexBufferData<T>(List<T> data, int dataStart, int meshStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void SetVertexBufferData<T>(Unity.Collections.NativeArray<T> data, int dataStart, int meshStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct { }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 mn = _vertices[0], mx = _vertices[0];
            foreach (var v in _vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            _normals = n.Select(x => x.normalized).ToArray();
        }
        /// <summary>
        /// Fills the tangents with zero vectors, whereas Unity computes them from the normals and
        /// UVs.
        /// </summary>
        public void RecalculateTangents() => _tangents = new Vector4[_vertices.Length];
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        public void MarkDynamic() { }
        public void Optimize() { }
        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            _vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _uv = new Vector2[0]; _uv2 = new Vector2[0]; _colors = new Color32[0];
            subMeshCount = 1; _subs[0] = new int[0]; bounds = default;
        }
        /// <summary>
        /// Returns a new zeroed buffer that holds none of the mesh's vertices, whereas Unity gives
        /// access to the mesh's own vertex buffer.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int stream) => new GraphicsBuffer(GraphicsBuffer.Target.Vertex, Math.Max(1, vertexCount), 12);
        /// <summary>
        /// The stride is 4 even when indexFormat is UInt16, and the buffer holds no indices,
        /// whereas Unity returns the mesh's own index buffer in its own format.
        /// </summary>
        public GraphicsBuffer GetIndexBuffer() => new GraphicsBuffer(GraphicsBuffer.Target.Index, Math.Max(1, triangles.Length), 4);
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
    }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0; }
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
    }
    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public int lodCount => _lods.Length;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
        public void SetLODs(LOD[] lods) => _lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public CameraType cameraType { get; set; } = CameraType.Game;
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPreRender;
        public static CameraCallback onPostRender;
        private readonly Dictionary<Rendering.CameraEvent, List<CommandBuffer>> _buffers = new Dictionary<Rendering.CameraEvent, List<CommandBuffer>>();
        public static Camera main { get { lock (Live) return Live.OfType<Camera>().FirstOrDefault(c => c.gameObject != null && c.gameObject.tag == "MainCamera" && c.enabled); } }
        public static Camera current { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float aspect { get; set; } = 16f / 9f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        /// <summary>
        /// UsePlayerSettings always resolves to DeferredShading here, whereas Unity takes the path
        /// from the graphics tier settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.DeferredShading : renderingPath;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public Matrix4x4 projectionMatrix
        {
            get => _projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => _projection = value;
        }
        private Matrix4x4? _projection;
        public void ResetProjectionMatrix() => _projection = null;
        public Matrix4x4 cullingMatrix => projectionMatrix * worldToCameraMatrix;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector4 c = cullingMatrix * new Vector4(p.x, p.y, p.z, 1f);
            return new Vector3(c.x / c.w * 0.5f + 0.5f, c.y / c.w * 0.5f + 0.5f, -(worldToCameraMatrix.MultiplyPoint3x4(p)).z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { Vector3 v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            Vector4 ndc = new Vector4(v.x * 2f - 1f, v.y * 2f - 1f, 0f, 1f);
            Vector3 near = cullingMatrix.inverse.MultiplyPoint(new Vector3(ndc.x, ndc.y, -1f));
            Vector3 dir = (near - transform.position).normalized;
            return transform.position + dir * v.z / Math.Max(1e-6f, Vector3.Dot(dir, transform.forward));
        }
        public Ray ViewportPointToRay(Vector3 v) => new Ray(transform.position, ViewportToWorldPoint(new Vector3(v.x, v.y, 1f)) - transform.position);
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        /// <summary>
        /// Viewport and eye are ignored and a perspective frustum is always assumed, even when the
        /// camera is orthographic, whereas Unity takes both into account.
        /// </summary>
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] corners)
        {
            float h = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * z, w = h * aspect;
            corners[0] = new Vector3(-w, -h, z); corners[1] = new Vector3(-w, h, z); corners[2] = new Vector3(w, h, z); corners[3] = new Vector3(w, -h, z);
        }
        public void AddCommandBuffer(Rendering.CameraEvent e, CommandBuffer b)
        {
            if (!_buffers.TryGetValue(e, out var list)) _buffers[e] = list = new List<CommandBuffer>();
            list.Add(b);
        }
        public void RemoveCommandBuffer(Rendering.CameraEvent e, CommandBuffer b) { if (_buffers.TryGetValue(e, out var list)) list.Remove(b); }
        public void RemoveCommandBuffers(Rendering.CameraEvent e) => _buffers.Remove(e);
        public CommandBuffer[] GetCommandBuffers(Rendering.CameraEvent e) => _buffers.TryGetValue(e, out var list) ? list.ToArray() : new CommandBuffer[0];
        public int commandBufferCount => _buffers.Values.Sum(l => l.Count);
        /// <summary>
        /// Draws nothing and invokes none of the camera callbacks or command buffers, whereas Unity
        /// renders the camera at once.
        /// </summary>
        public void Render() { }
        public static Camera[] allCameras { get { lock (Live) return Live.OfType<Camera>().Where(c => c.enabled).ToArray(); } }
        public static int allCamerasCount => allCameras.Length;
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.cullingMatrix, planes);
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var p = new Plane[6]; CalculateFrustumPlanes(camera, p); return p; }
        public static Plane[] CalculateFrustumPlanes(Matrix4x4 m) { var p = new Plane[6]; CalculateFrustumPlanes(m, p); return p; }
        public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
        {
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] eq = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                var n = new Vector3(eq[i].x, eq[i].y, eq[i].z);
                float len = n.magnitude;
                planes[i] = new Plane(n, eq[i].w / len);
            }
        }
        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal, e = b.extents;
                float r = e.x * Math.Abs(n.x) + e.y * Math.Abs(n.y) + e.z * Math.Abs(n.z);
                if (p.GetDistanceToPoint(b.center) + r < 0f) return false;
            }
            return true;
        }
        public static Bounds CalculateBounds(Vector3[] points, Matrix4x4 m)
        {
            if (points.Length == 0) return default;
            Vector3 first = m.MultiplyPoint3x4(points[0]), mn = first, mx = first;
            foreach (var p in points) { Vector3 q = m.MultiplyPoint3x4(p); mn = Vector3.Min(mn, q); mx = Vector3.Max(mx, q); }
            var b = new Bounds(); b.SetMinMax(mn, mx); return b;
        }
        internal static Bounds Transform(Bounds local, Matrix4x4 m)
        {
            Vector3 c = local.center, e = local.extents;
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++) corners[i] = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
            return CalculateBounds(corners, m);
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) { material = mat; matProps = null; shadowCastingMode = ShadowCastingMode.On; receiveShadows = true; layer = 0; camera = null; worldBounds = default; lightProbeUsage = LightProbeUsage.Off; reflectionProbeUsage = ReflectionProbeUsage.Off; motionVectorMode = MotionVectorGenerationMode.Camera; rendererPriority = 0; renderingLayerMask = 1; }
        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public int layer { get; set; }
        public Camera camera { get; set; }
        public Bounds worldBounds { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorMode { get; set; }
        public int rendererPriority { get; set; }
        public uint renderingLayerMask { get; set; }
    }

    /// <summary>Counts the draws it is asked for; draws nothing.</summary>
    public static class Graphics
    {
        public static int Draws { get; private set; }
        public static void RenderMesh(in RenderParams rp, Mesh mesh, int submesh, Matrix4x4 m, Matrix4x4? prev = null) => Draws++;
        public static void RenderMeshIndirect(in RenderParams rp, Mesh mesh, GraphicsBuffer args, int commandCount = 1, int startCommand = 0) => Draws++;
        public static void RenderPrimitives(in RenderParams rp, MeshTopology t, int vertexCount, int instanceCount = 1) => Draws++;
        public static void RenderMeshInstanced<T>(in RenderParams rp, Mesh mesh, int submesh, T[] data, int count = -1, int start = 0) where T : struct => Draws++;
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer) => Draws++;
        public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int sub, MaterialPropertyBlock p, ShadowCastingMode s, bool receive) => Draws++;
        public static void DrawMeshInstancedIndirect(Mesh mesh, int sub, Material mat, Bounds b, ComputeBuffer args) => Draws++;
        public static void DrawMeshInstancedIndirect(Mesh mesh, int sub, Material mat, Bounds b, ComputeBuffer args, int offset, MaterialPropertyBlock p, ShadowCastingMode s, bool receive, int layer) => Draws++;
        public static void DrawMeshInstancedIndirect(Mesh mesh, int sub, Material mat, Bounds b, ComputeBuffer args, int offset, MaterialPropertyBlock p, ShadowCastingMode s, bool receive, int layer, Camera cam) => Draws++;
        public static void DrawProcedural(Material mat, Bounds b, MeshTopology t, int count, int instances = 1) => Draws++;
        public static void Blit(Texture src, RenderTexture dst) { }
        public static void Blit(Texture src, RenderTexture dst, Material mat) { }
        public static void Blit(Texture src, RenderTexture dst, Material mat, int pass) { }
        public static void CopyTexture(Texture src, Texture dst) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip) { }
        public static void CopyTexture(Texture src, int srcElement, Texture dst, int dstElement) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight, Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
        /// <summary>
        /// Runs nothing, whereas Unity executes the buffer's commands at once.
        /// </summary>
        public static void ExecuteCommandBuffer(CommandBuffer b) { }
    }

    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }

    /// <summary>The stand-in device has no projection flip: the matrix is handed back as it is.</summary>
    public static class GL
    {
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    /// <summary>The layers of the game's project: the engine's built-in ones and those the game names.</summary>
    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "piece", "terrain", "static_solid", "Default_small",
            "character", "item", "vehicle", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int pixelLightCount { get; set; } = 4;
        public static int masterTextureLimit { get; set; }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; } = true;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static Color ambientLight { get; set; } = Color.gray;
        public static Color ambientSkyColor { get; set; } = Color.gray;
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
    }

    /// <summary>Frame timings; nothing is measured without a GPU, so none is ever latest.</summary>
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint count, FrameTiming[] timings) => 0;
    }
    public struct FrameTiming { public double gpuFrameTime; }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
        public static bool supportsComputeShaders { get; set; } = true;
        public static bool supportsIndirectArgumentsBuffer { get; set; } = true;
        public static bool supportsInstancing { get; set; } = true;
        public static bool supports2DArrayTextures { get; set; } = true;
        public static int maxTextureSize { get; set; } = 16384;
        public static int graphicsMemorySize { get; set; } = 8192;
        public static int systemMemorySize { get; set; } = 16384;
        public static int processorCount => Environment.ProcessorCount;
        public static string graphicsDeviceName => "stand-in";
        /// <summary>
        /// Accepts any format except None for any usage, whereas Unity answers for the actual
        /// device.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat f, GraphicsFormatUsage u) => f != GraphicsFormat.None;
        public static bool SupportsVertexAttributeFormat(VertexAttributeFormat f, int dimension) => true;
        public static bool SupportsTextureFormat(TextureFormat f) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat f) => true;
    }

    /// <summary>A bundle of assets; the stand-in holds none unless one is added.</summary>
    public sealed class AssetBundle : Object
    {
        public readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        /// <summary>
        /// Any non-empty bytes give an empty bundle, whereas Unity returns null when the data is
        /// not a valid bundle.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] data) => data == null || data.Length == 0 ? null : new AssetBundle();
        public static AssetBundle LoadFromFile(string path) => System.IO.File.Exists(path) ? new AssetBundle() : null;
        /// <summary>The stand-in reads no bundle format: an asset it does not hold is a blank one of the asked type.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!Assets.TryGetValue(name, out var o) && typeof(T).GetConstructor(Type.EmptyTypes) != null)
            {
                Assets[name] = o = (Object)Activator.CreateInstance(typeof(T));
                o.name = name;
            }
            return o as T;
        }
        public T[] LoadAllAssets<T>() where T : Object => Assets.Values.OfType<T>().ToArray();
        public string[] GetAllAssetNames() => Assets.Keys.ToArray();
        /// <summary>
        /// Unloads nothing, and the assets stay in Assets, whereas Unity frees the bundle and, when
        /// asked, the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        public Color Evaluate(float t)
        {
            Color c = Key(colorKeys.Select(k => (k.time, (Vector4)k.color)).ToArray(), t, Color.white);
            float a = Key(alphaKeys.Select(k => (k.time, new Vector4(k.alpha, 0, 0, 0))).ToArray(), t, Vector4.one).x;
            return new Color(c.r, c.g, c.b, a);
        }
        private static Vector4 Key((float t, Vector4 v)[] keys, float t, Vector4 none)
        {
            if (keys.Length == 0) return none;
            if (t <= keys[0].t) return keys[0].v;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].t) return Vector4.Lerp(keys[i - 1].v, keys[i].v, (t - keys[i - 1].t) / Math.Max(1e-6f, keys[i].t - keys[i - 1].t));
            return keys[keys.Length - 1].v;
        }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color c) { mode = ParticleSystemGradientMode.Color; color = c; gradient = null; colorMin = c; colorMax = c; gradientMin = null; gradientMax = null; }
            public MinMaxGradient(Gradient g) : this(Color.white) { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
            public MinMaxGradient(Color min, Color max) : this(min) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
        }
        public struct MainModule { public MinMaxGradient startColor { get; set; } }
        public struct ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public ColorOverLifetimeModule colorOverLifetime { get; set; }
        public MainModule main { get; } = new MainModule();
        public bool isPlaying { get; set; }
    }

}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    public struct NativeArray<T> : IDisposable, System.Collections.Generic.IEnumerable<T> where T : struct
    {
        private T[] _items;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { _items = new T[length]; }
        public NativeArray(T[] items, Allocator allocator) { _items = (T[])items.Clone(); }
        public int Length => _items?.Length ?? 0;
        public bool IsCreated => _items != null;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public T[] ToArray() => (T[])_items.Clone();
        public void CopyFrom(T[] a) => Array.Copy(a, _items, a.Length);
        public void CopyTo(T[] a) => Array.Copy(_items, a, _items.Length);
        public void Dispose() => _items = null;
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

// Stand-in for the Unity.Mathematics package: the seeded random stream and hashes the plug-in draws from.
namespace Unity.Mathematics
{
    public struct int4 { public int x, y, z, w; public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; } }
    public struct uint2 { public uint x, y; public uint2(uint x, uint y) { this.x = x; this.y = y; } }

    public static class math
    {
        static uint Mix(uint h, uint v) { h ^= v * 0xCC9E2D51u; h = (h << 15) | (h >> 17); return h * 0x1B873593u + 0xE6546B64u; }
        static uint Final(uint h) { h ^= h >> 16; h *= 0x85EBCA6Bu; h ^= h >> 13; h *= 0xC2B2AE35u; return h ^ (h >> 16); }
        public static uint hash(int4 v) => Final(Mix(Mix(Mix(Mix(0x02E5BE93u, (uint)v.x), (uint)v.y), (uint)v.z), (uint)v.w));
        public static uint hash(uint2 v) => Final(Mix(Mix(0x4473BBB1u, v.x), v.y));
    }

    public struct Random
    {
        private uint _state;
        public static Random CreateFromIndex(uint index)
        {
            uint h = index * 0x9E3779B9u + 0x7F4A7C15u;
            h ^= h >> 16; h *= 0x85EBCA6Bu; h ^= h >> 13; h *= 0xC2B2AE35u; h ^= h >> 16;
            return new Random { _state = h == 0 ? 1u : h };
        }
        private uint Next() { _state ^= _state << 13; _state ^= _state >> 17; _state ^= _state << 5; return _state; }
        public float NextFloat() => (Next() >> 8) * (1f / 16777216f);
    }
}

// Stand-in for the post-processing stack: a camera's profile and its fog switch.
namespace UnityEngine.PostProcessing
{
    public sealed class FogModel { public bool enabled { get; set; } = true; }
    public sealed class PostProcessingProfile : Object { public FogModel fog = new FogModel(); }
    public sealed class PostProcessingBehaviour : MonoBehaviour { public PostProcessingProfile profile; }
}

// Stand-in for UnityEngine.UI: the plug-in names the namespace but uses none of its members here.
namespace UnityEngine.UI
{
    public class Text : Behaviour { public string text { get; set; } = ""; }
}
