using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using BrateRix.Shared;

namespace FarLands;

/// <summary>
/// Bakes one set of impostor pictures for each kind of tree or understorey plant, a handful of
/// views every frame within a time budget, so that baking never stalls the game. When a type is
/// done its construction stage is thrown away.
/// </summary>
public sealed class ImpostorBaker : IDisposable
{
    /// <summary>A baked kind of tree or of understorey plant: its pictures, and what they cost.</summary>
    public sealed class Atlas
    {
        public RenderTexture Albedo, Normal;
        /// <summary>
        /// What the pictures look like with snow on. The same texture as Albedo where no material
        /// of the type takes snow.
        /// </summary>
        public RenderTexture AlbedoSnow;
        public Vector3 Center;
        public float Radius;
        public int Size;
        /// <summary>
        /// How much of each view is leaves, measured from the baked coverage (CanopyShade).
        /// Null where the coverage has not been read back yet, or will not be.
        /// </summary>
        public float[] Silhouettes;
        /// <summary>The colours of this tree's recolourable leaves, or null where it has none.</summary>
        public Vector4[] Recolor;
        /// <summary>
        /// Where the leaves run out along the views, read off the baked coverage
        /// (ImpostorMath.CoverageCuts); one half until it has been read back.
        /// </summary>
        public Vector4 CoverCuts0 = Vector4.one * 0.5f, CoverCuts1 = Vector4.one * 0.5f;
        public bool TakesSnow => AlbedoSnow != Albedo;
    }

    /// <summary>A stage's recolourable leaves, kept apart from everything else it draws.</summary>
    private sealed class MaskViews
    {
        public MeshRenderer[] Parts;
        public Material[][] Own, Mask;
        public Vector4[] Palette;
        public readonly List<UnityEngine.Object> Made = new();
    }

    private const string MaskShader = "Custom/Vegetation";

    private static readonly int AddSnowId = Shader.PropertyToID("_AddSnow");
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int SourceId = Shader.PropertyToID("_FarSource");

    /// Off for a recolourable piece's mask: everything but how strong the recolour is fades it out too.
    private static readonly int[] MaskOff =
    {
        Shader.PropertyToID("_MossAlpha"), Shader.PropertyToID("_MossBlend"),
        AddSnowId, Shader.PropertyToID("_AddRain"), Shader.PropertyToID("_Metallic"),
    };

    /// <summary>Above this altitude a snowy type also has a picture of itself taking snow.</summary>
    public const float SnowFrom = 85f;
    /// <summary>Above this one there is no ground unfrozen to show.</summary>
    public const float SnowFull = 100f;

    private const int Views = 64;

    private readonly TreeTypes _types;
    /// <summary>Indexed by position in the types (for the far trees: ForestTrees' index).</summary>
    private readonly Atlas[] _atlases;

    private Camera _camera;
    private RenderTexture _target, _tileAlbedo, _tileNormal;
    private int _tile;
    /// <summary>How big a type's picture of one view is, in pixels.</summary>
    private readonly Func<int, float, int> _frameOf;
    private Material _copy;
    private CommandBuffer _commands, _maskCommands;
    private readonly bool _forest;
    private MaskViews _mask;
    private bool _stale;
    private int _layer;
    private Vector3 _snowStage;
    private GameObject _stage;
    private Atlas _current;
    private int _type;
    private int _frame;

    /// <param name="frameOf">How big a tree's picture of one view is, in pixels, given that tree's index and how wide across it is.</param>
    public ImpostorBaker(TreeTypes types, int frameSize = 128, Func<int, float, int> frameOf = null)
    {
        _types = types;
        // Only the types starting at index 0 (the far trees) get recolour masks and forest-tree
        // materials.
        _forest = types.First == 0;
        FrameSize = frameSize;
        _frameOf = frameOf;
        _atlases = new Atlas[types.Count];

        Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/ImpostorBake.shader");
        if (shader == null || !shader.isSupported) throw new InvalidOperationException("the impostor bake shader is unavailable");
        // Dispose copes with half-built state, so whatever Make created before failing is freed.
        try { Make(shader); }
        catch { Dispose(); throw; }
    }

    private void Make(Shader copy)
    {
        _copy = new Material(copy);
        _layer = FreeLayer();

        Vector3 origin = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        // Height 150 is above SnowFull. The 3000 m offset keeps the snow stage apart from the
        // plain stage's spot.
        _snowStage = new Vector3(origin.x + 3000f, 150f, origin.z);

        GameObject rig = new("FarLands impostor camera");
        UnityEngine.Object.DontDestroyOnLoad(rig);
        _camera = rig.AddComponent<Camera>();
        _camera.enabled = false;
        // The bake commands read the G-buffers after they are filled, which needs deferred
        // shading.
        _camera.renderingPath = RenderingPath.DeferredShading;
        _camera.orthographic = false;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        // A transparent clear leaves alpha at zero outside the leaves. The coverage readback
        // relies on that alpha.
        _camera.backgroundColor = Color.clear;
        // Only the free layer is drawn, so nothing else in the scene enters a view.
        _camera.cullingMask = 1 << _layer;
        _camera.allowHDR = false; _camera.allowMSAA = false; _camera.useOcclusionCulling = false;

        _commands = new CommandBuffer { name = "FarLands impostor bake" };
        _maskCommands = new CommandBuffer { name = "FarLands impostor recolour mask" };
        Tiles(FrameSize);
        _camera.AddCommandBuffer(CameraEvent.AfterGBuffer, _commands);
    }

    /// <summary>
    /// The per-view copies and their render target: rebuilt only when the picture size changes
    /// between types.
    /// </summary>
    private void Tiles(int frame)
    {
        // Types with the same view size reuse the targets and the recorded commands.
        if (frame == _tile && _target != null) return;

        RenderTexture[] gone = { _target, _tileAlbedo, _tileNormal };
        _tile = frame;
        _target = new RenderTexture(frame, frame, 24, RenderTextureFormat.ARGB32) { name = "FarLands bake target" };
        _tileAlbedo = new RenderTexture(frame, frame, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB) { name = "FarLands bake albedo" };
        _tileNormal = new RenderTexture(frame, frame, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear) { name = "FarLands bake normal" };
        _camera.targetTexture = _target;

        _commands.Clear();
        _commands.SetGlobalTexture("_FarGBuffer1", BuiltinRenderTextureType.GBuffer1);
        _commands.SetGlobalTexture("_FarGBuffer2", BuiltinRenderTextureType.GBuffer2);
        _commands.Blit(BuiltinRenderTextureType.GBuffer0, _tileAlbedo, _copy, 0);
        _commands.Blit(BuiltinRenderTextureType.GBuffer2, _tileNormal, _copy, 1);

        _maskCommands.Clear();
        _maskCommands.SetGlobalTexture("_FarGBuffer2", BuiltinRenderTextureType.GBuffer2);
        _maskCommands.Blit(BuiltinRenderTextureType.GBuffer0, _tileAlbedo, _copy, 2);

        foreach (RenderTexture rt in gone) Destroy(rt);     // after the buffers' commands: they name the target
    }

    private static int FreeLayer()
    {
        // Unity's top layers are user-assignable; one nobody has used, so that no camera anywhere
        // renders it.
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        return 31; // none free: unusual, but no layer assignment is illegal
    }

    public Atlas Get(int type) => _atlases[type];

    /// <summary>
    /// How big a view of type's atlas is, in texels a side (the atlas's Size divided by eight): 0 while it is
    /// unbaked.
    /// </summary>
    public int FrameOf(int type) => _atlases[type] == null ? 0 : _atlases[type].Size / 8;

    /// <summary>The video memory all the finished pictures take, in bytes, mipmaps included.</summary>
    public long AtlasBytes => _atlases.Where(a => a != null)
        .Sum(a => (long)a.Size * a.Size * 4L * (a.TakesSnow ? 3 : 2) * 4L / 3L);

    public int FrameSize { get; }
    public bool Done { get; private set; }
    public int Baked { get; private set; }
    public int Skipped { get; private set; }
    public int Snowy { get; private set; }
    /// <summary>Kinds of tree whose pictures were drawn with Seasons' recolourable leaves.</summary>
    public int Recolored { get; private set; }
    public double LongestStepMs { get; private set; }

    private readonly Stopwatch _clock = new();

    public void Step(double budgetMs)
    {
        // A single view can overrun the budget, since time is checked only between views.
        // LongestStepMs records the worst step.
        if (Done) return;
        _clock.Restart();
        while (!Done && _clock.Elapsed.TotalMilliseconds < budgetMs)
        {
            if (_current == null && !BeginType())
            {
                // BeginType returned false. Unless the type is stale, a type was skipped or Done
                // was set, so the loop just checks again. A stale type leaves _type unchanged and
                // is tried again on a later Step, not in a tight loop within this one.
                if (!_stale) continue;
                break;
            }

            // Frames at or past Views map back to view 0 to 63 for the snow pass. The stage is
            // moved only once, on the first snow frame.
            bool snow = _frame >= Views;
            int view = snow ? _frame - Views : _frame;
            if (_frame == Views)
            {
                // The snow pictures are taken with the stage moved to where snow falls.
                _stage.transform.position = _snowStage;
            }
            Aim(view);
            _camera.Render();
            // The mask render overwrites _tileAlbedo before the copy below, so the albedo atlas
            // gets what the mask pass writes, while _tileNormal keeps the first render's normals
            // because the mask commands never touch it.
            if (!snow && _mask != null) RenderMask();
            // View 19 lands in column 3, row 2, at pixel offset (3·tile, 2·tile).
            int column = view % 8, row = view / 8;
            Graphics.CopyTexture(_tileAlbedo, 0, 0, 0, 0, _tile, _tile,
                snow ? _current.AlbedoSnow : _current.Albedo, 0, 0, column * _tile, row * _tile);
            // Normals are taken only from the plain views. The snow pass fills only AlbedoSnow.
            if (!snow) Graphics.CopyTexture(_tileNormal, 0, 0, 0, 0, _tile, _tile,
                _current.Normal, 0, 0, column * _tile, row * _tile);

            // A type takes 64 frames, or 128 when it takes snow: frames 0 to 63 are the plain
            // views and 64 to 127 repeat the same views on the snow stage. The type ends on its
            // last frame.
            if (++_frame == (_current.TakesSnow ? 2 : 1) * Views) EndType();
        }
        LongestStepMs = Math.Max(LongestStepMs, _clock.Elapsed.TotalMilliseconds);
    }

    private bool BeginType()
    {
        if (_type >= _types.Count)
        {
            Done = true;
            int broad = Enumerable.Range(0, _types.Count).Count(t =>
                FrameOf(t) > 0 && FrameOf(t) < FrameSize);
            FarLandsPlugin.Log.LogInfo(
                $"The far {(_types.First == 0 ? "trees'" : "understorey's")} pictures are baked: {Baked} types, " +
                (broad > 0
                    ? $"{broad} of them at {Views} px a view (no taller on the screen), the rest at {FrameSize}"
                    : $"at {FrameSize} px a view") +
                (Recolored > 0 ? $", {Recolored} with Seasons' autumn variants" : "") +
                $"; {AtlasBytes / (1024 * 1024)} MB of video memory.");
            return false;
        }

        GameObject prefab = _types.Prefab(_type);
        _stale = false;
        _stage = Stage(prefab, _layer, _forest, out Bounds bounds, out var parts);
        // A part's material has been destroyed: the type is left for a later step instead of drawn now.
        if (_stage != null && parts.Any(p => Gone(p.Item1.sharedMaterials)))
        { UnityEngine.Object.Destroy(_stage); _stage = null; _stale = true; return false; }
        if (_stage == null)
        {
            FarLandsPlugin.Log.LogWarning($"Tree {prefab.name} has no LOD0 mesh with materials: no impostor, it is not drawn far away.");
            Skipped++; _type++;
            return false;
        }

        float radius = 0f;
        Vector3 e = bounds.extents;
        // The farthest box corner from the centre is the half-diagonal. A sphere of this radius
        // holds the tree from every view. With extents (2, 5, 2) the radius is about 5.74.
        for (int i = 0; i < 8; i++) radius = Mathf.Max(radius,
            new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z).magnitude);

        // The callback gets the diameter, not the radius. Without a callback, every type uses
        // FrameSize.
        Tiles(_frameOf?.Invoke(_type, 2f * radius) ?? FrameSize);
        // The atlas is an 8 by 8 grid of views: a 128 px view gives a 1024 px atlas.
        int size = _tile * 8;
        _current = new Atlas
        {
            Albedo = AtlasTexture(size, RenderTextureReadWrite.sRGB, prefab.name + " albedo"),
            Normal = AtlasTexture(size, RenderTextureReadWrite.Linear, prefab.name + " normal"),
            Size = size, Center = bounds.center, Radius = radius,
        };

        // No snow at all: a second picture of exactly the same leaves would cost the same again
        // without ever looking different.
        bool snowy = _stage.GetComponentsInChildren<MeshRenderer>().SelectMany(r => r.sharedMaterials).Any(m =>
            m != null && FarPieceMaterials.Toggle(m, AddSnowId).GetValueOrDefault());
        _current.AlbedoSnow = snowy ? AtlasTexture(size, RenderTextureReadWrite.sRGB, prefab.name + " snow albedo") : _current.Albedo;
        if (_forest) _mask = MaskViewsOf(prefab, parts);
        _current.Recolor = _mask?.Palette;
        _frame = 0;
        return true;
    }

    /// <summary>True where a material is set but has been destroyed.</summary>
    private static bool Gone(Material[] materials)
    {
        foreach (Material m in materials)
            if (!ReferenceEquals(m, null) && m == null) return true;
        return false;
    }

    /// <summary>
    /// Each recolourable piece's leaves at full strength, with no snow on, rendered alongside the
    /// full picture. Null where some piece's material is not the vegetation shader's, or where
    /// nothing on the prefab is recolourable.
    /// </summary>
    private MaskViews MaskViewsOf(GameObject prefab, List<(MeshRenderer, MeshRenderer)> parts)
    {
        if (!SeasonsApi.Trees) return null;
        Texture[][] mask = new Texture[parts.Count][];
        Vector4[] palette = null;
        // Starting below zero lets a piece with no countable indices still set the palette. Ties
        // keep the first piece found.
        long best = -1;
        for (int p = 0; p < parts.Count; p++)
        {
            Material[] materials = parts[p].Item1.sharedMaterials;
            Mesh mesh = parts[p].Item1.GetComponent<MeshFilter>().sharedMesh;
            mask[p] = new Texture[materials.Length];
            for (int s = 0; s < materials.Length; s++)
            {
                if (materials[s] == null) continue;
                // A single piece on another shader drops the mask for the whole type.
                if (materials[s].shader == null || materials[s].shader.name != MaskShader) return null;
                Vector4[] colours = new Vector4[8];
                if (!GameLooks.Recolor(prefab, parts[p].Item2, s, out Texture raised, colours)) continue;
                mask[p][s] = raised;
                long drawn = mesh != null && mesh.subMeshCount > 0
                    ? (int)mesh.GetIndexCount(Math.Min(s, mesh.subMeshCount - 1)) : 0;
                if (drawn <= best) continue;
                best = drawn;
                palette = colours;
            }
        }
        if (palette == null) return null;       // nothing recolourable on the prefab itself

        MaskViews views = new()
        {
            Parts = new MeshRenderer[parts.Count], Own = new Material[parts.Count][], Mask = new Material[parts.Count][],
            Palette = palette,
        };
        // Pieces share their textures, so one packed texture per pair.
        Dictionary<(Texture mask, Texture main), RenderTexture> packed = new();
        for (int p = 0; p < parts.Count; p++)
        {
            Material[] own = parts[p].Item1.sharedMaterials;
            views.Parts[p] = parts[p].Item1; views.Own[p] = own; views.Mask[p] = new Material[own.Length];
            for (int s = 0; s < own.Length; s++)
            {
                if (own[s] == null) continue;
                Material material = new(own[s]) { name = own[s].name + " (FarLands recolour mask)" };
                views.Made.Add(material);
                foreach (int id in MaskOff)
                    if (material.HasProperty(id))
                    {
                        // Some of these properties are declared as integers and others as floats,
                        // so each is zeroed with the setter its type needs.
                        if (material.HasInteger(id)) material.SetInteger(id, 0);
                        else material.SetFloat(id, 0f);
                    }
                // The material's own alpha is kept so the mask is cut out exactly like the full
                // picture.
                float alpha = material.HasProperty(ColorId) ? material.GetColor(ColorId).a : 1f;
                Texture raised = mask[p][s];
                if (raised != null)
                {
                    Texture plain = material.HasProperty(MainTexId) ? material.GetTexture(MainTexId) : null;
                    // Keyed by both textures, since one variant can be raised from different plain
                    // textures.
                    if (!packed.TryGetValue((raised, plain), out RenderTexture pack))
                        packed[(raised, plain)] = pack = Pack(raised, plain, views.Made);
                    material.SetTexture(MainTexId, pack);
                    material.SetColor(ColorId, new Color(1f, 1f, 1f, alpha));
                }
                else
                {
                    material.SetColor(ColorId, new Color(0f, 0f, 0f, alpha));    // not recolourable: kept only for its cut-out
                }
                views.Mask[p][s] = material;
            }
        }
        Recolored++;
        return views;
    }

    /// <summary>
    /// The variant packed together with the plain texture it is raised from, at the plain texture's
    /// size, wrapping and filtering (the variant's, where there is no plain one).
    /// </summary>
    private RenderTexture Pack(Texture mask, Texture main, List<UnityEngine.Object> made)
    {
        Texture match = main != null ? main : mask;
        RenderTexture pack = new(match.width, match.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear)
        { name = "FarLands recolour mask " + mask.name, useMipMap = true, autoGenerateMips = false };
        pack.wrapMode = match.wrapMode;
        pack.filterMode = match.filterMode;
        pack.anisoLevel = match.anisoLevel;
        RenderTexture target = pack;
        target.Create();
        // Without a plain texture, white stands in as the source for pass 3.
        _copy.SetTexture(SourceId, main != null ? main : (Texture)Texture2D.whiteTexture);
        Graphics.Blit(mask, target, _copy, 3);
        // autoGenerateMips is off, so the mips are built once here, after the blit.
        target.GenerateMips();
        made.Add(target);
        return target;
    }

    /// <summary>
    /// The same view again, rendered with the parts in their mask materials and copied through the
    /// mask commands.
    /// </summary>
    private void RenderMask()
    {
        for (int p = 0; p < _mask.Parts.Length; p++) _mask.Parts[p].sharedMaterials = _mask.Mask[p];
        // The bake commands are swapped out so the mask render runs only pass 2 into the albedo
        // tile. The finally block restores both the commands and the parts' own materials, even if
        // Render throws.
        _camera.RemoveCommandBuffer(CameraEvent.AfterGBuffer, _commands);
        _camera.AddCommandBuffer(CameraEvent.AfterGBuffer, _maskCommands);
        try { _camera.Render(); }
        finally
        {
            _camera.RemoveCommandBuffer(CameraEvent.AfterGBuffer, _maskCommands);
            _camera.AddCommandBuffer(CameraEvent.AfterGBuffer, _commands);
            for (int p = 0; p < _mask.Parts.Length; p++) _mask.Parts[p].sharedMaterials = _mask.Own[p];
        }
    }

    private void ReleaseMask()
    {
        if (_mask == null) return;
        // Render textures are released before being destroyed. Materials are only destroyed.
        foreach (var made in _mask.Made) if (made is RenderTexture rt) Destroy(rt); else if (made != null) UnityEngine.Object.Destroy(made);
        _mask = null;
    }

    private static RenderTexture AtlasTexture(int size, RenderTextureReadWrite space, string name)
    {
        RenderTexture rt = new(size, size, 0, RenderTextureFormat.ARGB32, space)
        { name = "FarLands impostor " + name, useMipMap = true, autoGenerateMips = false };
        rt.wrapMode = TextureWrapMode.Clamp;
        rt.filterMode = FilterMode.Trilinear;
        rt.Create();
        return rt;
    }

    private void EndType()
    {
        _current.Albedo.GenerateMips();
        // The normal map's mips are read back (ReadCoverage).
        _current.Normal.GenerateMips();
        // Must follow GenerateMips: the readback reads mip levels 2 to 7 of the normal map.
        ReadCoverage(_current, _types.Name(_type));
        if (_current.TakesSnow) { _current.AlbedoSnow.GenerateMips(); Snowy++; }

        _atlases[_type] = _current;
        _current = null;
        ReleaseMask();
        // Destroy takes effect only at the end of the frame, so the stage is hidden first.
        // Otherwise it would still be on the bake layer when the next type renders within this
        // same Step.
        _stage.SetActive(false);
        UnityEngine.Object.Destroy(_stage); _stage = null;
        Baked++; _type++;
    }

    /// <summary>View index -> a unit direction from the tree toward the camera, spread evenly over the sphere.</summary>
    private void Aim(int frame)
    {
        ImpostorMath.FrameDirection(frame % 8, frame / 8, 8, out float x, out float up, out float z);
        Vector3 fromTree = new(x, up, z);
        Vector3 lookAt = _stage.transform.position + _current.Center;
        float r = _current.Radius;
        _camera.nearClipPlane = 0.1f;
        // The camera sits at 2r+1 from the centre, so the bounding sphere spans distances r+1 to
        // 3r+1, inside the clip range. With r = 5 the tree lies between 6 and 16 and the far plane
        // is at 22.
        _camera.farClipPlane = 4f * r + 2f;
        _camera.projectionMatrix = Matrix4x4.Ortho(-r, r, -r, r, _camera.nearClipPlane, _camera.farClipPlane);
        _camera.transform.position = lookAt + fromTree * (2f * r + 1f);
        // Looking straight up or down, Vector3.up would be parallel to the view direction, so
        // forward is used as the up hint there.
        _camera.transform.LookAt(lookAt, Mathf.Abs(up) > 0.999f ? Vector3.forward : Vector3.up);
    }

    /// <summary>
    /// What the baked views' alpha says, read back from the normal map's smaller mips: how much of
    /// each view is leaves, and where along the views the leaves run out.
    /// </summary>
    private static void ReadCoverage(Atlas atlas, string name)
    {
        // Mips 2 to 7 are read, which needs a Size of at least 128, that is a view of 16 px or
        // more. With a Size of 1024, mip 2 is 256 px and mip 7 is 8 px.
        const int levels = 6;
        byte[][] alpha = new byte[levels][];
        int left = levels;
        bool told = false;
        void Raw(int index, int attempt)
        {
            AsyncGPUReadback.Request(atlas.Normal, index + 2, TextureFormat.RGBA32, request =>
            {
                // The callback arrives frames later. By then the atlas may have been released, and
                // a destroyed texture compares equal to null.
                if (atlas.Normal == null) return;
                if (request.hasError)
                {
                    // Three attempts in all (0, 1, 2). A level that still fails never decrements
                    // left, so Silhouettes stays null and the cuts stay at one half.
                    if (attempt < 2) { Raw(index, attempt + 1); return; }
                    // told keeps it to one warning per type, however many levels fail.
                    if (!told) FarLandsPlugin.Log.LogWarning($"The far trees' {name}: its pictures' coverage could not be read back; they keep a plain alpha cut and cast no shade on the ground.");
                    told = true;
                    return;
                }
                var data = request.GetData<byte>();
                // RGBA32 gives 4 bytes a pixel, with alpha at offset 3.
                var bytes = new byte[data.Length / 4];      // only the alpha channel is kept
                for (int i = 0; i < bytes.Length; i++) bytes[i] = data[i * 4 + 3];
                alpha[index] = bytes;
                if (--left > 0) return;
                // alpha[0] is mip 2, still laid out as 8 views a side.
                atlas.Silhouettes = CanopyShade.Silhouettes(alpha[0], 8);
                var cuts = ImpostorMath.CoverageCuts(alpha);
                atlas.CoverCuts0 = new Vector4(cuts[0], cuts[1], cuts[2], cuts[3]);
                atlas.CoverCuts1 = new Vector4(cuts[4], cuts[5], cuts[6], cuts[7]);
            });
        }
        for (int level = 0; level < levels; level++) Raw(level, 0);
    }

    /// <summary>
    /// This tree's parts as its own LOD0 puts them, on a disposable copy standing still, in one
    /// place, for the camera to go round. Null if there is nothing to draw.
    /// </summary>
    /// <param name="forestTree">True for one of ForestTrees', false for everything else, understorey plants included.</param>
    /// <param name="parts">Every rendering part drawn here paired with the prefab's part it was copied from.</param>
    private static GameObject Stage(GameObject prefab, int layer, bool forestTree, out Bounds bounds, out List<(MeshRenderer, MeshRenderer)> parts)
    {
        bounds = default;
        parts = new List<(MeshRenderer, MeshRenderer)>();
        List<MeshRenderer> lod = PrefabParts.Lod(prefab, false);
        if (lod.Count == 0) return null;
        Matrix4x4 toTreeSpace = prefab.transform.worldToLocalMatrix;

        GameObject stage = new("FarLands impostor stage " + prefab.name) { layer = layer };
        UnityEngine.Object.DontDestroyOnLoad(stage);
        stage.transform.position = new Vector3(0f, 10000f, 0f); // away from whatever else is on the layer
        bool any = false;
        foreach (MeshRenderer r in lod)
        {
            Mesh mesh = r.GetComponent<MeshFilter>().sharedMesh;
            Material[] materials = GameLooks.Materials(prefab, r, forestTree);
            // Maps each part into the prefab root's space, so the copy stands as in the prefab
            // whatever the prefab's own placement.
            Matrix4x4 m = toTreeSpace * r.transform.localToWorldMatrix;
            GameObject copy = new(r.name) { layer = layer };
            copy.transform.SetParent(stage.transform, false);
            copy.transform.localPosition = m.GetColumn(3);
            copy.transform.localRotation = m.rotation;
            copy.transform.localScale = m.lossyScale;
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = copy.AddComponent<MeshRenderer>();
            mr.sharedMaterials = materials;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            parts.Add((mr, r));
            // The mesh bounds' corners are carried through the same matrix, so the bounds are in
            // tree space, the frame the camera aims in.
            Bounds b = GeometryUtility.CalculateBounds(BoundsCorners(mesh.bounds), m);
            if (!any) bounds = b; else bounds.Encapsulate(b);
            any = true;
        }
        if (!any) { UnityEngine.Object.Destroy(stage); return null; }
        return stage;
    }

    private static Vector3[] BoundsCorners(Bounds b)
    {
        Vector3[] corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = b.center + Vector3.Scale(b.extents,
            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        return corners;
    }

    private static void Release(Atlas a)
    {
        if (a == null) return;
        Destroy(a.Albedo); Destroy(a.Normal);
        // Without snow, AlbedoSnow is the Albedo texture itself, which must not be destroyed
        // twice.
        if (a.TakesSnow) Destroy(a.AlbedoSnow);
    }

    private static void Destroy(RenderTexture rt)
    {
        if (rt == null) return;
        rt.Release();
        UnityEngine.Object.Destroy(rt);
    }

    public void Dispose()
    {
        if (_camera != null)
        {
            // The command buffer is detached before the camera is destroyed and the buffer
            // released.
            if (_commands != null) _camera.RemoveCommandBuffer(CameraEvent.AfterGBuffer, _commands);
            UnityEngine.Object.Destroy(_camera.gameObject);
        }
        _commands?.Release();
        _maskCommands?.Release();
        ReleaseMask();
        if (_stage != null) UnityEngine.Object.Destroy(_stage);
        foreach (RenderTexture rt in new[] { _target, _tileAlbedo, _tileNormal }) Destroy(rt);
        foreach (Atlas a in _atlases) Release(a);
        // The type being baked is not in _atlases until EndType, so it is released separately.
        Release(_current);
        if (_copy != null) UnityEngine.Object.Destroy(_copy);
    }
}
