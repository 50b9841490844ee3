/*
 * Stretches the game's sea plane to the far world's size and adds a child object that draws the
 * same mesh with a bundled far sea shader, then keeps that copy in step. Ensure is called
 * repeatedly. It finds the plane once per world scene, rescales it and calls ShowSea. ShowSea
 * creates the far sea only while the plane uses the game's sea shader, then copies material values
 * every 30 frames and the property block 15 frames after each of those copies. Cover lowers the
 * plane's visible distance through its property block and remembers the game's value. Restore puts
 * that back, destroys the far sea, resets the scale and clears state so the next Ensure searches
 * again.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// The sea plane's part in the far world.
/// Ensure enlarges the plane to the far world's size and adds a second plane drawn with FarSea.shader, which copies the game plane's settings.
/// Cover sets the game plane's visible distance, and Restore hands everything back.
/// </summary>
internal sealed class FarSea
{
	/// <summary>
	/// Tried first by Find; the scan over every mesh renderer runs only when this path has no
	/// renderer.
	/// </summary>
	private const string Path = "_GameMain/_Environment/WaterPlane/watersurface";

	/// <summary>The game's own sea shader.</summary>
	private const string GameShader = "Custom/Water";
	/// <summary>FarLands's own far sea shader.</summary>
	private const string SeaShader  = "Assets/Shaders/FarSea.shader";

	/// <summary>How often, in frames, the far sea copies the plane's settings.</summary>
	private const int SyncFrames = 30;

	/// <summary>The sea shaders' properties this class reads or sets.</summary>
	private static readonly int IsLod             = Shader.PropertyToID("_IsLod");
	private static readonly int VisibleMaxDistance = Shader.PropertyToID("_VisibleMaxDistance");
	private static readonly int GlossScale        = Shader.PropertyToID("_GlossScale");
	private static readonly int NearFogScale      = Shader.PropertyToID("_NearFogScale");

	/// <summary>
	/// Scratch block for the reads and writes Cover and Restore make on the plane.
	/// </summary>
	private readonly MaterialPropertyBlock _block = new();
	/// <summary>
	/// Holds the plane's block as SyncBlock reads it, and the stripped block Restore builds.
	/// </summary>
	private readonly MaterialPropertyBlock _planeBlock = new();
	/// <summary>
	/// Rebuilt on each SyncBlock and set on the far sea's renderer.
	/// </summary>
	private readonly MaterialPropertyBlock _seaBlock = new();
	/// <summary>The distance this class last set on the renderer, or -1, and the game's own value read before it was first set.</summary>
	private float _covered = -1f;
	/// <summary>
	/// NaN when the plane's block had no visible distance; Restore then removes the property
	/// instead of setting a value.
	/// </summary>
	private float _gameValue = float.NaN;

	private MeshRenderer? _renderer;
	private Transform? _plane;
	/// <summary>
	/// The plane's scale before Ensure first changed it; Restore puts it back.
	/// </summary>
	private Vector3 _original;
	/// <summary>
	/// The scene already searched, so a failed search is not repeated on every call in the same
	/// scene.
	/// </summary>
	private ZNetScene? _searchedFor;

	private GameObject? _sea;
	private MeshRenderer? _seaRenderer;
	private Material? _seaMaterial;
	/// <summary>
	/// Once the shader fails to load or is unsupported, no later call on this instance tries again.
	/// </summary>
	private bool _seaUnavailable;
	/// <summary>
	/// Cache of the last name check, so the name is compared and logged only when the plane's
	/// shader changes.
	/// </summary>
	private Shader? _checkedShader;
	private bool _checkedOurs;

	public void Ensure(float halfSize)
	{
		if (_plane == null)
		{
			// The plane is searched for once per world scene.
			if (ZNetScene.instance == null || ZNetScene.instance == _searchedFor)
				return;
			_searchedFor = ZNetScene.instance;
			// A far sea from an earlier scene is destroyed before a new plane is taken.
			DropSea();
			_plane = Find();
			if (_plane == null)
			{
				FarLandsPlugin.Log.LogWarning("No far sea plane found: past 2 km the sea is not drawn.");
				return;
			}
			_original = _plane.localScale;
			_renderer = _plane.GetComponent<MeshRenderer>();
		}
		// Never shrunk below the plane's own size; its height keeps its own scale.
		var size = Mathf.Max(halfSize, _original.x);
		if (!Mathf.Approximately(_plane.localScale.x, size))
			_plane.localScale = new Vector3(size, _original.y, Mathf.Max(halfSize, _original.z));
		ShowSea();
	}

	/// <summary>
	/// Draws a second sea plane with FarSea.shader on the game plane's mesh, while the game plane is drawn with the game's own sea shader.
	/// The plane's mesh and material are never written.
	/// </summary>
	private void ShowSea()
	{
		if (_renderer == null)
			return;
		// The shader is checked again whenever it changes.
		var material = _renderer.sharedMaterial;
		var shader = material != null ? material.shader : null;
		if (shader != null && shader != _checkedShader)
		{
			_checkedShader = shader;
			var internalName = shader.name;
			_checkedOurs = internalName == GameShader;
			if (!_checkedOurs)
				FarLandsPlugin.Log.LogInfo($"The sea is drawn by {internalName}, not the game's {GameShader}: FarLands adds no far sea of its own past 800 m.");
		}
		// Only the game's own shader counts; a null material or shader never does.
		var ours = shader != null && _checkedOurs;
		if (_sea == null)
		{
			// Nothing is created while another shader draws the plane or after a failed load.
			if (!ours || _seaUnavailable)
				return;
			var loaded = ShaderBundle.Load<Shader>(SeaShader);
			if (loaded == null || !loaded.isSupported)
			{
				_seaUnavailable = true;
				FarLandsPlugin.Log.LogWarning($"The far sea shader is unavailable: past 800 m the sea is not drawn.");
				return;
			}
			_seaMaterial = new Material(loaded) { name = "FarLands far sea", hideFlags = HideFlags.HideAndDontSave };
			// The plane's own layer, so a camera that draws the game's sea draws this one too. A child of the plane, so it follows its position and scale.
			_sea = new GameObject("FarLands far sea") { layer = _plane!.gameObject.layer, hideFlags = HideFlags.DontSave };
			_sea.transform.SetParent(_plane, false);
			// Shares the plane's mesh; the new child's local transform is the identity and
			// SetParent keeps local values, so it lies exactly on the plane.
			_sea.AddComponent<MeshFilter>().sharedMesh = _plane.GetComponent<MeshFilter>()?.sharedMesh;
			_seaRenderer = _sea.AddComponent<MeshRenderer>();
			_seaRenderer.sharedMaterial = _seaMaterial;
			_seaRenderer.shadowCastingMode = ShadowCastingMode.Off;
			_seaRenderer.receiveShadows = false;
			_seaRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
			_seaRenderer.lightProbeUsage = _renderer.lightProbeUsage;
			_seaRenderer.reflectionProbeUsage = _renderer.reflectionProbeUsage;
			_seaRenderer.probeAnchor = _renderer.probeAnchor;
			// Material values are copied at once; the property block is first copied on the next
			// frame whose count modulo 30 is 15.
			Sync(material!);
		}
		else if (ours && Time.frameCount % SyncFrames == 0)
			Sync(material!);
		else if (ours && Time.frameCount % SyncFrames == 15)
			SyncBlock();
		// Both scales are held at one on the far sea.
		_seaMaterial!.SetFloat(GlossScale, 1f);
		// Like GlossScale, this is written after any Sync, so a value copied from the game
		// material never stays.
		_seaMaterial.SetFloat(NearFogScale, 1f);
		// The far sea shows only while the plane's own renderer does.
		var covered = ours && _renderer.enabled;
		// The far sea is disabled, not destroyed, when the plane's shader stops being the game's
		// or its renderer is off; only DropSea destroys it.
		if (_seaRenderer!.enabled != covered)
			_seaRenderer.enabled = covered;
	}

	private void DropSea()
	{
		// Clearing the fields afterwards lets ShowSea build a fresh sea next time.
		if (_sea != null)
			Object.Destroy(_sea);
		if (_seaMaterial != null)
			Object.Destroy(_seaMaterial);
		_sea = null;
		_seaRenderer = null;
		_seaMaterial = null;
	}

	/// <summary>
	/// Copies the plane's material's values onto the far sea's material, for each property of the far sea's shader the plane's material also has, by the property's type.
	/// </summary>
	private void Sync(Material game)
	{
		var shader = _seaMaterial!.shader;
		// Walks the far shader's properties, so game properties it lacks are never copied, and
		// ones the game material lacks keep the far material's values.
		for (var i = 0; i < shader.GetPropertyCount(); i++)
		{
			var id = shader.GetPropertyNameId(i);
			if (!game.HasProperty(id))
				continue;
			switch (shader.GetPropertyType(i))
			{
				case ShaderPropertyType.Color:   _seaMaterial.SetColor(id, game.GetColor(id)); break;
				case ShaderPropertyType.Vector:  _seaMaterial.SetVector(id, game.GetVector(id)); break;
				case ShaderPropertyType.Float:
				case ShaderPropertyType.Range:   _seaMaterial.SetFloat(id, game.GetFloat(id)); break;
				// Tiling and offset go along with the texture.
				case ShaderPropertyType.Texture: _seaMaterial.SetTexture(id, game.GetTexture(id)); _seaMaterial.SetTextureScale(id, game.GetTextureScale(id)); _seaMaterial.SetTextureOffset(id, game.GetTextureOffset(id)); break;
			}
		}
	}

	/// <summary>
	/// Copies the plane renderer's property block onto the far sea's renderer.
	/// </summary>
	private void SyncBlock()
	{
		// The plane's block carries the visible distance that Cover sets.
		_renderer!.GetPropertyBlock(_planeBlock);
		// Everything but the visible distance goes along as it is.
		CopyButReach(_planeBlock, _seaBlock, _seaMaterial!.shader);
		// An empty block is set as no block at all.
		_seaRenderer!.SetPropertyBlock(_seaBlock.isEmpty ? null : _seaBlock);
	}

	private static void CopyButReach(MaterialPropertyBlock from, MaterialPropertyBlock to, Shader shader)
	{
		// Cleared first so values from an earlier copy never linger, and an empty source leaves an
		// empty target.
		to.Clear();
		if (from.isEmpty)
			return;
		// Only properties the given shader declares and the source block holds are copied;
		// textures go without tiling or offset.
		for (var i = 0; i < shader.GetPropertyCount(); i++)
		{
			var id = shader.GetPropertyNameId(i);
			if (id == VisibleMaxDistance) // the visible distance is the plane's own
				continue;
			switch (shader.GetPropertyType(i))
			{
				case ShaderPropertyType.Color:   if (from.HasColor(id)) to.SetColor(id, from.GetColor(id)); break;
				case ShaderPropertyType.Vector:  if (from.HasVector(id)) to.SetVector(id, from.GetVector(id)); break;
				case ShaderPropertyType.Float:
				case ShaderPropertyType.Range:   if (from.HasFloat(id)) to.SetFloat(id, from.GetFloat(id)); break;
				case ShaderPropertyType.Texture: if (from.HasTexture(id)) to.SetTexture(id, from.GetTexture(id)); break;
			}
		}
	}

	/// <summary>
	/// Sets the plane's visible distance to the lower of the two given, keeping the game's own value from before the first change.
	/// </summary>
	public void Cover(float covered, float game)
	{
		if (_renderer == null)
			return;
		// Example: covered 2000 and game 800 sets 800.
		var value = Mathf.Min(covered, game);
		_renderer.GetPropertyBlock(_block);
		// Below zero means nothing has been set yet, so the game's value is read before the first
		// write.
		if (_covered < 0f)
			_gameValue = _block.HasFloat(VisibleMaxDistance) ? _block.GetFloat(VisibleMaxDistance) : float.NaN;
		// Nothing to do when the block already carries the value.
		if (Mathf.Approximately(_block.GetFloat(VisibleMaxDistance), value))
			return;
		_block.SetFloat(VisibleMaxDistance, value);
		_renderer.SetPropertyBlock(_block);
		// Set only after a real write; when the block already held the value, _covered keeps its
		// old value, and if that was -1 the game's value is read again on the next call.
		_covered = value;
	}

	/// <summary>
	/// Hands the plane back to the game: while a world is loaded the water's own settings are applied again,
	/// otherwise the visible distance read before covering is set back, or the block is set without it.
	/// The far sea is dropped and the plane's scale restored.
	/// </summary>
	public void Restore()
	{
		// Only a plane whose distance Cover changed needs handing back.
		if (_plane != null && _renderer != null && _covered >= 0f)
		{
			var water = _plane.GetComponent<Water>();
			// With a world loaded, the water component applies its own settings again.
			if (water != null && ZNet.instance != null && ZoneSystem.instance != null && GraphicsSettingsManager.Instance != null)
				water.ApplySettings();
			else
			{
				_renderer.GetPropertyBlock(_block);
				var material = _renderer.sharedMaterial;
				if (!float.IsNaN(_gameValue))
				{
					_block.SetFloat(VisibleMaxDistance, _gameValue);
					_renderer.SetPropertyBlock(_block);
				}
				else if (material != null)
				{
					// Without a remembered value, the block is rebuilt from the plane's shader
					// minus the visible distance, and an empty result clears the block.
					CopyButReach(_block, _planeBlock, material.shader);
					_renderer.SetPropertyBlock(_planeBlock.isEmpty ? null : _planeBlock);
				}
			}
		}
		_covered = -1f;
		_gameValue = float.NaN;
		DropSea();
		_renderer = null;
		if (_plane != null)
			_plane.localScale = _original;
		_plane = null;
		// Cleared so the next Ensure searches again, even within the same scene.
		_searchedFor = null;
	}

	/// <summary>
	/// Finds the sea plane: by its path first, otherwise the first mesh renderer whose material has the lod flag set and that no WaterVolume encloses.
	/// </summary>
	private static Transform? Find()
	{
		var named = GameObject.Find(Path);
		if (named != null && named.GetComponent<MeshRenderer>() != null)
			return named.transform;
		foreach (var renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
		{
			var material = renderer.sharedMaterial;
			// Materials without the lod flag, or with it at 0.5 or below, are skipped.
			if (material == null || !material.HasFloat(IsLod) || material.GetFloat(IsLod) <= 0.5f)
				continue;
			// A renderer with the lod flag that sits under a WaterVolume is not taken for the
			// plane.
			if (renderer.GetComponentInParent<WaterVolume>() != null)
				continue;
			// The first match wins; the scan is unsorted, so with several matches which one is
			// returned is not fixed.
			return renderer.transform;
		}
		return null;
	}
}
