using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// The plane the game's sea is built on, scaled out to the far land, with a copy of the game's sea drawn
/// on it past where the game's own surface stops. The copy takes its look from the game's own material
/// about every half second, so it follows what the game does to its water.
/// </summary>
internal sealed class FarSea
{
    private const string Path = "_GameMain/_Environment/WaterPlane/watersurface";
    private const string GameShader = "Custom/Water";
    // The shader the far copy of the sea is drawn with.
    private const string SeaShader = "Assets/Shaders/FarSea.shader";
    // How often the game's material is read, about every half second at 60 fps; its property block
    // is read in the frames halfway between.
    private const int SyncFrames = 30;

    private static readonly int IsLod = Shader.PropertyToID("_IsLod");
    private static readonly int VisibleMaxDistance = Shader.PropertyToID("_VisibleMaxDistance");
    private static readonly int GlossScale = Shader.PropertyToID("_GlossScale");
    private static readonly int NearFogScale = Shader.PropertyToID("_NearFogScale");

    private readonly MaterialPropertyBlock _block = new();
    private readonly MaterialPropertyBlock _planeBlock = new();
    private readonly MaterialPropertyBlock _seaBlock = new();
    private float _covered = -1f;
    private float _gameValue = float.NaN;

    private MeshRenderer _renderer;      // The game's sea mesh.
    private Transform _plane;
    private Vector3 _original;
    private ZNetScene _searchedFor;
    private GameObject _sea;             // Our own copy of the game's sea.
    private MeshRenderer _seaRenderer;
    private Material _seaMaterial;       // The far sea shader, with the game's own material's numbers.
    private bool _seaUnavailable;        // The shader did not load; no far sea is drawn.
    private Shader _checkedShader;       // The shader the game's sea was drawn with last time it was looked at,
    private bool _checkedOurs;           // and whether that is the game's own water shader.

    /// <summary>Scale the plane to reach past the game's own sea, finding it first in a new world.</summary>
    public void Ensure(float halfSize)
    {
        if (_plane == null)
        {
            // The search runs once per scene instance. If the plane is not found, nothing is tried
            // again until a new world loads or Restore clears the remembered scene.
            if (ZNetScene.instance == null || ZNetScene.instance == _searchedFor)
            {
                return;
            }
            _searchedFor = ZNetScene.instance;
            DropSea(); // The world has changed; the copy is made again against the new one's surface.
            _plane = Find();
            if (_plane == null)
            {
                FarLandsPlugin.Log.LogWarning("No far sea plane found: past 2 km the sea is not drawn.");
                return;
            }
            // This is the plane's own scale, kept so Restore can put it back.
            _original = _plane.localScale;
            _renderer = _plane.GetComponent<MeshRenderer>();
        }
        // The plane is never shrunk below its own size. With halfSize 500 and an original x of
        // 1000, it stays at 1000.
        var scale = Mathf.Max(halfSize, _original.x);
        // Only x is compared; z is set together with it.
        if (!Mathf.Approximately(_plane.localScale.x, scale))
        {
            _plane.localScale = new Vector3(scale, _original.y, Mathf.Max(halfSize, _original.z));
        }
        ShowSea();
    }

    /// <summary>
    /// Draw our own copy of the game's sea on the plane, made the first time the plane is drawn with the
    /// game's water shader. Every <see cref="SyncFrames"/> frames it takes the game's material's numbers
    /// again, and halfway between those the numbers the game puts in the plane's property block.
    /// </summary>
    private void ShowSea()
    {
        if (_renderer == null)
        {
            return;
        }

        // Only the game's own water shader gets a far sea; a plane drawn with any other shader is left
        // alone, and that is logged once per shader.
        var material = _renderer.sharedMaterial;
        // With no material there is no shader. The last checked shader is kept, so its log line is
        // not repeated.
        var shader = material != null ? material.shader : null;
        // The name is read, and logged, only when the shader object changes.
        if (shader != null && shader != _checkedShader)
        {
            _checkedShader = shader;
            var name = shader.name;
            _checkedOurs = name == GameShader;
            if (!_checkedOurs)
            {
                FarLandsPlugin.Log.LogInfo($"The sea is drawn by {name}, not the game's {GameShader}: FarLands adds no far sea of its own past 800 m.");
            }
        }
        // A missing shader counts as not ours, whatever was checked before.
        var ours = shader != null && _checkedOurs;
        if (_sea == null)
        {
            // After one failed load the flag stays set for the life of this object, so loading is
            // not tried again.
            if (!ours || _seaUnavailable)
            {
                return;
            }
            var sea = ShaderBundle.Load<Shader>(SeaShader);
            if (sea == null || !sea.isSupported)
            {
                _seaUnavailable = true;
                FarLandsPlugin.Log.LogWarning("The far sea shader is unavailable: past 800 m the sea is not drawn.");
                return;
            }
            _seaMaterial = new Material(sea)
            {
                name = "FarLands far sea",
                hideFlags = HideFlags.HideAndDontSave,
            };
            // The copy is on the plane's layer, so the cameras that draw the plane draw it too.
            _sea = new GameObject("FarLands far sea")
            {
                layer = _plane.gameObject.layer,
                hideFlags = HideFlags.DontSave,
            };
            // worldPositionStays false puts the copy on the plane's own transform, so it takes the
            // scale set in Ensure.
            _sea.transform.SetParent(_plane, false);
            // The plane's mesh is shared. With no MeshFilter on the plane, the mesh is null and
            // the copy draws nothing.
            _sea.AddComponent<MeshFilter>().sharedMesh = _plane.GetComponent<MeshFilter>()?.sharedMesh;
            _seaRenderer = _sea.AddComponent<MeshRenderer>();
            _seaRenderer.sharedMaterial = _seaMaterial;
            _seaRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _seaRenderer.receiveShadows = false;
            // The probes are taken from the game's renderer so the copy is lit like the game's
            // surface.
            _seaRenderer.lightProbeUsage = _renderer.lightProbeUsage;
            _seaRenderer.reflectionProbeUsage = _renderer.reflectionProbeUsage;
            _seaRenderer.probeAnchor = _renderer.probeAnchor;
            // This sync runs at creation, so the first frame already has the game's numbers.
            Sync(material);
        }
        else if (ours && Time.frameCount % SyncFrames == 0)
        {
            Sync(material);
        }
        else if (ours && Time.frameCount % SyncFrames == SyncFrames / 2)
        {
            // The numbers the game sets on the plane's property block: the re-read above only catches
            // what the material holds, not what the block adds on top of it.
            SyncBlock();
        }

        // These are set every frame, after any sync, so a value copied from the game's material
        // never outlasts them.
        _seaMaterial.SetFloat(GlossScale, FarLandsDiagnostics.FarSeaGloss);
        _seaMaterial.SetFloat(NearFogScale, FarLandsDiagnostics.FarSeaNearFog);
        // The copy is hidden whenever the game's own surface is.
        var show = ours && _renderer.enabled && !FarLandsDiagnostics.FarSeaOff;
        if (_seaRenderer.enabled != show)
        {
            _seaRenderer.enabled = show;
        }
    }

    private void DropSea()
    {
        if (_sea != null)
        {
            // Destroy takes effect at the end of the frame. The fields are cleared now, so the
            // next ShowSea makes a new copy.
            UnityEngine.Object.Destroy(_sea);
        }
        if (_seaMaterial != null)
        {
            UnityEngine.Object.Destroy(_seaMaterial);
        }
        _sea = null;
        _seaRenderer = null;
        _seaMaterial = null;
    }

    /// <summary>Copy every property of the game's surface to our own copy, by the shader's own types.</summary>
    private void Sync(Material game)
    {
        // This walks the far shader's properties, so only what the copy uses is read. A property
        // the game's material lacks keeps its last value.
        var shader = _seaMaterial.shader;
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var id = shader.GetPropertyNameId(i);
            if (!game.HasProperty(id))
            {
                continue;
            }
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Color:
                    _seaMaterial.SetColor(id, game.GetColor(id));
                    break;
                case ShaderPropertyType.Vector:
                    _seaMaterial.SetVector(id, game.GetVector(id));
                    break;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    _seaMaterial.SetFloat(id, game.GetFloat(id));
                    break;
                case ShaderPropertyType.Texture:
                    _seaMaterial.SetTexture(id, game.GetTexture(id));
                    // The scale and offset go with the texture, so the copy's tiling matches.
                    _seaMaterial.SetTextureScale(id, game.GetTextureScale(id));
                    _seaMaterial.SetTextureOffset(id, game.GetTextureOffset(id));
                    break;
            }
        }
    }

    /// <summary>
    /// Copy the numbers in the game's plane block onto the far sea's block, every one the far sea's
    /// shader has a property for, except <c>_VisibleMaxDistance</c>.
    /// </summary>
    private void SyncBlock()
    {
        // _planeBlock is only scratch space here.
        _renderer.GetPropertyBlock(_planeBlock);
        CopyButReach(_planeBlock, _seaBlock, _seaMaterial.shader);
        // An empty block is cleared rather than set, so the material's own numbers apply.
        _seaRenderer.SetPropertyBlock(_seaBlock.isEmpty ? null : _seaBlock);
    }

    /// <summary>
    /// Fill <paramref name="to"/> with every value of <paramref name="from"/> that <paramref name="shader"/>
    /// has a property for, by the property's type, leaving out <c>_VisibleMaxDistance</c>.
    /// </summary>
    private static void CopyButReach(MaterialPropertyBlock from, MaterialPropertyBlock to, Shader shader)
    {
        // The target is cleared first, so a value the game has since dropped does not linger.
        to.Clear();
        if (from.isEmpty)
        {
            return;
        }
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            var id = shader.GetPropertyNameId(i);
            // Cover writes the game's cut-off into the plane's block, and the far copy must not
            // take that limit.
            if (id == VisibleMaxDistance)
            {
                continue;
            }
            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Color:
                    if (from.HasColor(id))
                    {
                        to.SetColor(id, from.GetColor(id));
                    }
                    break;
                case ShaderPropertyType.Vector:
                    if (from.HasVector(id))
                    {
                        to.SetVector(id, from.GetVector(id));
                    }
                    break;
                case ShaderPropertyType.Float:
                case ShaderPropertyType.Range:
                    if (from.HasFloat(id))
                    {
                        to.SetFloat(id, from.GetFloat(id));
                    }
                    break;
                case ShaderPropertyType.Texture:
                    if (from.HasTexture(id))
                    {
                        to.SetTexture(id, from.GetTexture(id));
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Limit how far the game's own surface is drawn to the smaller of <paramref name="covered"/> and
    /// <paramref name="game"/>, through the plane's property block. The block's value from before the
    /// first change is remembered for <see cref="Restore"/>. Sets only on a change.
    /// </summary>
    public void Cover(float covered, float game)
    {
        if (_renderer == null)
        {
            return;
        }
        // With covered 800 and game 2000, the game's surface is cut at 800.
        var cover = Mathf.Min(covered, game);
        _renderer.GetPropertyBlock(_block);
        var current = _block.GetFloat(VisibleMaxDistance);
        // _covered stays below zero until the first change, so the block's earlier value is
        // captured on every call up to then. It is NaN when the block had none.
        if (_covered < 0f)
        {
            _gameValue = _block.HasFloat(VisibleMaxDistance) ? _block.GetFloat(VisibleMaxDistance) : float.NaN;
        }
        // This compares against the block, not _covered, so a value the game writes back is
        // overwritten again.
        if (Mathf.Approximately(current, cover))
        {
            return;
        }
        _block.SetFloat(VisibleMaxDistance, cover);
        _renderer.SetPropertyBlock(_block);
        _covered = cover;
    }

    /// <summary>Let the game's sea go back to its own.</summary>
    public void Restore()
    {
        // Only a plane whose block was changed has anything to put back.
        if (_plane != null && _renderer != null && _covered >= 0f)
        {
            // The game's own call sets the plane's distances from its settings.
            var water = _plane.GetComponent<Water>();
            // The game's call runs only when every instance it may reach is present.
            if (water != null && ZNet.instance != null && ZoneSystem.instance != null && GraphicsSettingsManager.Instance != null)
            {
                water.ApplySettings();
            }
            else
            {
                // Without the game's settings, put back the value the block had before, or drop the
                // distance from the block when it had none.
                _renderer.GetPropertyBlock(_block);
                var material = _renderer.sharedMaterial;
                if (!float.IsNaN(_gameValue))
                {
                    _block.SetFloat(VisibleMaxDistance, _gameValue);
                    _renderer.SetPropertyBlock(_block);
                }
                else if (material != null)
                {
                    // This copies everything but the distance into the scratch block, which drops
                    // the distance and keeps the rest. An empty result clears the block.
                    CopyButReach(_block, _planeBlock, material.shader);
                    _renderer.SetPropertyBlock(_planeBlock.isEmpty ? null : _planeBlock);
                }
            }
        }
        // These are reset so the next Cover captures the game's value afresh.
        _covered = -1f;
        _gameValue = float.NaN;
        DropSea();
        _renderer = null;
        if (_plane != null)
        {
            _plane.localScale = _original;
        }
        _plane = null;
        // Clearing this lets the next Ensure search again, even in the same world.
        _searchedFor = null;
    }

    /// <summary>
    /// The plane the game's sea is built on: found by its path (<see cref="Path"/>), or else as the first
    /// mesh whose material is marked <c>_IsLod</c> and that is not part of a <c>WaterVolume</c>.
    /// </summary>
    private static Transform Find()
    {
        // GameObject.Find returns only active objects.
        var named = GameObject.Find(Path);
        if (named != null && named.GetComponent<MeshRenderer>() != null)
        {
            return named.transform;
        }
        // The fallback scans every renderer. It runs once per scene instance, because Ensure
        // remembers the scene searched.
        foreach (var renderer in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
        {
            var material = renderer.sharedMaterial;
            // The flag is a float, read as on above a half. Meshes under a WaterVolume are other
            // water, not the sea plane.
            if (material != null && material.HasFloat(IsLod) && material.GetFloat(IsLod) > 0.5f
                && renderer.GetComponentInParent<WaterVolume>() == null)
            {
                return renderer.transform;
            }
        }
        return null;
    }
}
