/*
 * Draws a ring of far terrain tiles around the player and keeps it current, driven by repeated
 * Tick calls. Each Tick picks up terrain edits and changed game colours, and reselects the wanted
 * tile keys when the player drifts or a setting changes. The wanted keys go to a background
 * TileBuilder backed by a cache file, and finished tiles come off its queue into pooled TileView
 * objects within a time budget. A new set is shown through the level easing and a coverage swap;
 * the sea, fog end, far shadows and zone look then follow the drawn state. SyncLand, called on its
 * own, sinks tiles into the game's loaded zones over several frames, and Dispose gives back what
 * the class changed, collecting failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// Keeps a moving ring of tiles around the player, makes sure every tile in range has its
/// mesh and hands out idle tiles one at a time, from the next in the build queue.
///
/// The coverage is replaced only once a whole set is built, so the player never sees a gap
/// that is about to fill.
/// </summary>
internal sealed class FarTerrain : IDisposable
{
    /// <summary>How far the player may drift from the middle of the ring before it is rebuilt.</summary>
    public const float UpdateStep = 256f;

    /// <summary>
    /// Read through reflection; when the lookup gives null the constructor uses 0, and the value
    /// goes into both the cache identity and the cache file name.
    /// </summary>
    private static readonly FieldInfo WorldGenVersion =
        AccessTools.Field(typeof(WorldGenerator), "m_version");

    private readonly VanillaLod _vanilla;
    private readonly GameObject _root;
    private readonly TileBuilder<TerrainTile> _builder;

    /// <summary>
    /// The distance, detail and near-land distance the current wanted set was selected with; Tick
    /// reselects when any configured or governed value differs from these.
    /// </summary>
    private float _reach;
    private float _split;
    private float _near;

    /// <summary>The middle the ring is drawn around, quantized to 8 m.</summary>
    private float _wantedX = float.NaN;
    private float _wantedZ = float.NaN;

    /// <summary>Where the player stood when the finer levels were last selected.</summary>
    private float _nearX = float.NaN;
    private float _nearZ = float.NaN;

    /// <summary>What the shown tiles are set out from.</summary>
    private float _shownX = float.NaN;
    private float _shownZ = float.NaN;

    /// <summary>The reach the shown tiles were set out at.</summary>
    private float _shownReach;

    /// <summary>
    /// Unscaled time at which RefreshSettings next does its work, so it runs at most once a second.
    /// </summary>
    private float _nextSettings;
    /// <summary>
    /// Starts at 128 until RefreshSettings reads TerrainHide.Distance; SyncLand reads the loaded
    /// land out to 30 m less than this.
    /// </summary>
    private float _gameHide = 128f;
    private FarShadows _farShadows;
    private ZoneLook _zoneLook;
    /// <summary>
    /// Both failure flags latch for the life of this object: once set, the matching feature stays
    /// off.
    /// </summary>
    private bool _shadowsFailed;
    private bool _zoneLookFailed;

    private FarSurface _surface = FarSurface.Tiles;
    /// <summary>
    /// A snapshot of the views that SyncLand sinks a few at a time, walked by _followNext.
    /// </summary>
    private readonly List<TileView> _follow = [];

    /// <summary>
    /// Runs on the builder's worker threads, generating from the generated-colour sampler and the
    /// edit map.
    /// </summary>
    private readonly Func<TileKey, TerrainTile> _make;
    private readonly Func<TerrainTile, bool> _fresh;
    private readonly EditMap _edits;
    private readonly FarLandsLand.ZoneFeed _landZones;
    private readonly LevelEasing<TileView> _easing = new(null);
    private readonly DetailGovernor _governor = new();

    /// <summary>A read of the game's loaded zones near the player.</summary>
    private readonly LoadedLand _land = new();
    /// <summary>
    /// Created once from _land.Has so that the per-frame sea cover call passes the same delegate
    /// instead of converting a method group each frame.
    /// </summary>
    private readonly Func<int, int, bool> _landHas;
    private readonly WorldGenerator _world;
    private readonly WorldSampler _sampler;

    /// <summary>
    /// Null until the first swap, the current surface after it, and null again in Dispose;
    /// RefreshSettings updates it only while it is set.
    /// </summary>
    public static FarSurface? Drawn { get; private set; }
    /// <summary>
    /// True once nothing is still wanted and at least one tile is shown; Detail feeds the governor
    /// only while it holds.
    /// </summary>
    public bool Complete { get; private set; }

    /// <summary>
    /// The colours the tiles are drawn with, and the epoch every tile carries so a tile built
    /// with other colours can be recoloured.
    /// </summary>
    private sealed class DrawnColours(WorldSampler land, int epoch)
    {
        /// <summary>
        /// Null for the generated colours: Recolour then falls back to _sampler.
        /// </summary>
        public readonly WorldSampler Land = land;
        public readonly int Epoch = epoch;
    }

    /// <summary>
    /// Epoch 0 stands for the generated colours; every other colour set gets an epoch from
    /// _lastEpoch, so the two never clash.
    /// </summary>
    private static readonly DrawnColours Generated = new(null, 0);

    /// <summary>
    /// The land the tiles are drawn with: the generated colours until the game's differ, and
    /// again the moment they agree.
    /// </summary>
    private volatile DrawnColours _colours = Generated;
    /// <summary>
    /// Pre-incremented, so colour sets taken from the game get 1, 2, 3 and so on.
    /// </summary>
    private int _lastEpoch;
    /// <summary>
    /// The last biome colours read from the game; null until the first FollowColours.
    /// </summary>
    private uint[] _drawnBiomes;
    private float _nextColours;
    private const float ColoursEvery = 2f;

    private readonly FarClip _clip = new();
    private readonly LinearFogEnd _fogEnd = new();
    private readonly FarSea _sea = new();
    /// <summary>
    /// Compared against FarLandsLand.Version in FollowEdits to notice changes to the zones' game
    /// land.
    /// </summary>
    private int _landVersion = FarLandsLand.Version;
    /// <summary>
    /// Set when Fill replaces a shown tile, so shadows and counts are refreshed once after the loop
    /// and not per tile.
    /// </summary>
    private bool _replaced;
    private readonly CoverageSet<TileView> _coverage = new();

    /// <summary>A view lives until it is trimmed: keeping the unused ones around means a
    /// fill rarely dips into the allocating path.</summary>
    private readonly Stack<TileView> _free = new();
    private ShadowCastingMode _shadows;
    /// <summary>
    /// Null when the far shader is unavailable; tiles then use the game's material and FollowArrays
    /// does nothing.
    /// </summary>
    private readonly Material _ownMaterial;
    /// <summary>
    /// The arrays last set on _ownMaterial, compared in FollowArrays to skip setting and logging
    /// when nothing changed.
    /// </summary>
    private Texture _diffuseArray;
    private Texture _normalArray;

    private static readonly int DiffuseArrayId = Shader.PropertyToID("_DiffuseArrayTex");
    private static readonly int NormalArrayId = Shader.PropertyToID("_NormalArrayTex");
    private static readonly int LayersWholeId = Shader.PropertyToID("_FarLandsLayersWhole");
    private static readonly int HDLayersId = Shader.PropertyToID("_FarLandsHDLayers");
    /// <summary>
    /// Null before the first FollowArrays, so the first call always logs which textures are used.
    /// </summary>
    private bool? _nearArrays;

    /// <summary>
    /// Shared by Fill and SyncLand, each restarting it before timing its own budget.
    /// </summary>
    private readonly Stopwatch _clock = new();

    public FarTerrain(VanillaLod vanilla, WorldGenerator world, EditMap edits)
    {
        _edits = edits;
        _vanilla = vanilla;
        _ownMaterial = FarLandMaterial(vanilla.Material);
        _landHas = _land.Has;
        _inView = InView;

        int seed = world.GetSeed();
        // A missing field lookup gives 0 instead of a failure.
        int generatorVersion = WorldGenVersion != null ? Convert.ToInt32(WorldGenVersion.GetValue(world)) : 0;
        string gameVersion = Version.GetVersionString(false);
        string cacheDirectory = Path.Combine(Paths.CachePath, "FarLands");
        // The cache identity is the seed, generator version and game version plus fixed format
        // tags; the store gets this joined with the world identity.
        string identity = $"{seed}|{generatorVersion}|{gameVersion}|codec4|gen6|64x8";
        long uid = ZNet.instance.GetWorldUID();
        string path = Path.Combine(cacheDirectory, TileStore.FileName(seed, generatorVersion, gameVersion, uid, "farlands"));

        // The sampler with generated colours; FollowColours builds the game-colour sampler with
        // true and compares the two.
        var sampler = new WorldSampler(world, false);
        _world = world;
        _sampler = sampler;
        // Runs with first set, which returns before the redeliver loop, so it is safe before
        // _builder and _coverage hold anything.
        FollowColours(true);

        _fresh = Fresh;
        // Taken once, so the store identity reflects the world epoch at construction.
        int epoch = WorldEpoch.Current;
        float radius = TileGrid.WorldRadius;
        _make = key => TileGenerator.Generate(key, sampler, edits);
        // The store is passed as a factory; the builder also gets the freshness check and Recolour
        // to apply to delivered tiles.
        _builder = new TileBuilder<TerrainTile>(
            () => TileStore.Open<TerrainTile>(path, identity + "|" + WorldIdentity.Of(sampler, world, epoch, radius),
                TerrainCodec.Instance, seed, uid, "farlands"),
            _make, _fresh, true, Recolour);
        _root = new GameObject("FarLands");
        _landZones = FarLandsLand.Follow();
    }

    /// <summary>Whether a tile was built with the edits the map holds now.</summary>
    private bool Fresh(TerrainTile tile) => TileGenerator.Print(tile.Key, _edits) == tile.Edits;

    /// <summary>Copied out of the game's material, with the far land's shader.</summary>
    private static Material FarLandMaterial(Material game)
    {
        Shader shader = ShaderBundle.Load<Shader>("Assets/Shaders/FarTerrain.shader");
        // A missing or unsupported shader leaves _ownMaterial null, and every later use falls back
        // to the game's material.
        if (shader == null || !shader.isSupported)
        {
            FarLandsPlugin.Log.LogWarning(
                "The far land shader is unavailable: the far land is drawn as the game draws it (dark past 400 m).");
            return null;
        }

        // Starts as a copy of the game's material so its other properties carry over; it is
        // hidden, not saved, and destroyed in Dispose.
        return new Material(game) { shader = shader, name = "FarLands far land", hideFlags = HideFlags.HideAndDontSave };
    }

    /// <summary>
    /// Follows the game's material: the near land's texture arrays where they are usable, with
    /// flags for whole layers and HD Terrain's layers, or the game's distant terrain textures.
    /// </summary>
    private void FollowArrays()
    {
        if (_ownMaterial == null)
        {
            return;
        }

        // The first heightmap with a material gives the material the near land is drawn with now.
        Material game = null;
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
        {
            if (heightmap != null && heightmap.m_material != null)
            {
                game = heightmap.m_material;
                break;
            }
        }

        Texture diffuse = game != null && game.HasProperty(DiffuseArrayId) ? game.GetTexture(DiffuseArrayId) : null;
        Texture normal = game != null && game.HasProperty(NormalArrayId) ? game.GetTexture(NormalArrayId) : null;
        // Usable needs a diffuse array with at least 16 layers and a normal array.
        bool usable = diffuse is Texture2DArray array && array.depth >= MinSpareViews && normal is Texture2DArray;
        // Whole layers are flagged when the near land's shader is not the one on the vanilla
        // distant material.
        bool whole = usable && game.shader != _vanilla.Material.shader;
        _ownMaterial.SetFloat(LayersWholeId, whole ? 1f : 0f);

        // HD Terrain's layers: a shader of another mod is told apart by the array lacking the
        // extra layer.
        bool hd = whole && !(((Texture2DArray)diffuse).depth < 17);
        _ownMaterial.SetFloat(HDLayersId, hd ? 1f : 0f);

        // Otherwise the vanilla distant material's arrays are used, and both flags were already
        // set to 0 above.
        if (!usable)
        {
            diffuse = _vanilla.Material.GetTexture(DiffuseArrayId);
            normal = _vanilla.Material.GetTexture(NormalArrayId);
        }

        // Nothing changed since the last call: no texture set and no log.
        if (diffuse == _diffuseArray && normal == _normalArray)
        {
            return;
        }

        _ownMaterial.SetTexture(DiffuseArrayId, diffuse);
        _ownMaterial.SetTexture(NormalArrayId, normal);
        _diffuseArray = diffuse;
        _normalArray = normal;

        // Logs only when usability flips, including the first call, where _nearArrays is null and
        // differs from either value.
        if (_nearArrays != usable)
        {
            FarLandsPlugin.Log.LogInfo(usable
                ? "The far land is drawn with the near land's textures (" + Describe(diffuse) + "; normals " + Describe(normal)
                    + (hd ? "; HD Terrain's layers" : whole ? "; another mod's shader" : "") + ")."
                : "The far land is drawn with the game's distant terrain textures (" + Describe(diffuse) + ").");
        }
        _nearArrays = usable;
    }

    private static string Describe(Texture t)
        => t is Texture2DArray array
            ? $"{t.width} px x {array.depth}, {t.mipmapCount} mips"
            : t != null ? t.GetType().Name : "none";

    /// <summary>The material every tile is drawn with: the shader's copy while it is in use, the game's otherwise.</summary>
    private Material TileMaterial()
        => _ownMaterial != null ? _ownMaterial : _vanilla.Material;

    /// <summary>
    /// Remakes a tile whose edits are stale, off the main thread; a fresh one is kept as it is.
    /// </summary>
    private void Rebuild(TileKey key)
        => _builder.Update(key, tile =>
        {
            // A tile that became fresh again is handed back unchanged and counted as no build.
            if (Fresh(tile))
            {
                return tile;
            }

            // Interlocked because this runs on a worker thread while the counter is shared.
            Interlocked.Increment(ref _builder.Generated);
            return _make(key);
        });

    /// <summary>Tiles taken off the queue while their level is being eased, held until it is done.</summary>
    private readonly Dictionary<TileKey, TerrainTile> _held = [];

    /// <summary>
    /// Spare views kept beyond need; FollowArrays also uses it as the minimum array depth.
    /// </summary>
    private const int MinSpareViews = 16;
    private const int TrimPerFrame = 2;
    /// <summary>
    /// The share of frame time Fill asks FrameBudget for; the grant may differ.
    /// </summary>
    private const double FillBudgetMs = 1d;
    /// <summary>
    /// The most time MakeAhead spends allocating views in one call.
    /// </summary>
    private const double MakeAheadMs = 4d;

    /// <summary>The time per frame spent sinking tiles into the loaded land.</summary>
    private const double FollowBudgetMs = 0.5;

    /// <summary>
    /// Index of the next view in _follow to sink; _following says a spread pass is under way.
    /// </summary>
    private int _followNext;
    private bool _following;

    /// <summary>Whether a tile's bounds are in the camera's frustum.</summary>
    private readonly Func<TileView, bool> _inView;

    private void FollowColours(bool first = false)
    {
        float now = Time.unscaledTime;
        // Throttled to once every two seconds, except the first call from the constructor.
        if (!first && now < _nextColours)
        {
            return;
        }

        _nextColours = now + ColoursEvery;

        // Only when the biome colours the game draws with have changed is a new sampler built.
        uint[] drawn = WorldSampler.DrawnBiomeColours();
        // The first call always goes on, since _drawnBiomes is still null.
        if (_drawnBiomes != null && drawn.SequenceEqual(_drawnBiomes))
        {
            return;
        }

        _drawnBiomes = drawn;
        Stopwatch clock = Stopwatch.StartNew();
        var game = new WorldSampler(_world, true);
        // Example: colours differ from the generated ones, so epoch 1; a later change gives epoch
        // 2; a return to the generated colours gives Generated with epoch 0 and leaves _lastEpoch
        // at 2.
        DrawnColours colours = game.SameColours(_sampler)
            ? Generated
            : new DrawnColours(game, ++_lastEpoch);
        // Still on the generated colours: no new set and no log.
        if (colours == Generated && _colours == Generated)
        {
            return;
        }

        _colours = colours;
        FarLandsPlugin.Log.LogInfo(colours == Generated
            ? "The far land takes the game's own colours again."
            : $"The far land takes the colours the game draws its land with now (a season's: Seasons), worked out in {clock.Elapsed.TotalMilliseconds:F0} ms.");
        // On the first call there are no tiles yet to recolour.
        if (first)
        {
            return;
        }

        // Each view carrying another epoch is sent back through the builder, where Recolour swaps
        // its colours off the main thread.
        foreach (TileView view in _coverage.Views)
        {
            if (view.Tile != null && view.Tile.ColourEpoch != colours.Epoch)
            {
                _builder.Redeliver(view.Tile.Key, view.Tile);
            }
        }
    }

    /// <summary>
    /// Retakes a tile's colours when the ones it carries are not the ones the game draws its
    /// land with now. Off the main thread, without touching the mesh.
    /// </summary>
    private TerrainTile Recolour(TerrainTile tile)
    {
        // The volatile field is read once, so the land and the epoch used come from the same pair
        // even if FollowColours replaces it meanwhile.
        DrawnColours colours = _colours;
        return tile.ColourEpoch == colours.Epoch
            ? tile
            : tile.WithColours(TileGenerator.Colours(tile.Key, colours.Land ?? _sampler), colours.Epoch);
    }

    private void FollowEdits()
    {
        // The zones edited since the last call; these are handed on to the zone feed with 256 as
        // the second argument.
        List<(int, int)> changed = _edits.TakeChangedZones();
        _landZones.Take(changed, 256);

        // A change to the zones' game land makes every stale tile in view need a rebuild.
        int version = FarLandsLand.Version;
        // Every view's key is claimed in _editKeys here, so the zone loop below does not test the
        // same key again.
        if (version != _landVersion)
        {
            _landVersion = version;
            foreach (TileView view in _coverage.Views)
            {
                if (_editKeys.Add(view.Tile.Key) && !Fresh(view.Tile))
                {
                    _staleKeys.Add(view.Tile.Key);
                }
            }
        }

        // No edits and nothing stale: only the scratch set needs clearing.
        if (changed.Count == 0 && _staleKeys.Count == 0)
        {
            _editKeys.Clear();
            return;
        }

        foreach (var (zoneX, zoneZ) in changed)
        {
            // The zone's footprint.
            float westEdge = zoneX * 64f - 32f;
            float southEdge = zoneZ * 64f - 32f;
            float eastEdge = westEdge + 64f;
            float northEdge = southEdge + 64f;

            // Every level's tiles that the zone, grown by the level's spacing, touches.
            for (int level = -2; level <= 6; level++)
            {
                float size = TileGrid.Size(level);
                float spacing = TileGrid.Spacing(level);
                // Tile tileX covers tileX * size to tileX * size + size; the range holds every
                // tile within one spacing of the footprint. Were size 256 and spacing 4, zone (1,
                // 0) gives first ceil(-228 / 256) = 0 and last floor(100 / 256) = 0, so only tile
                // 0.
                int firstX = (int)Math.Ceiling((westEdge - size - spacing) / size);
                int lastX = (int)Math.Floor((eastEdge + spacing) / size);
                int firstZ = (int)Math.Ceiling((southEdge - size - spacing) / size);
                int lastZ = (int)Math.Floor((northEdge + spacing) / size);
                for (int tileZ = firstZ; tileZ <= lastZ; tileZ++)
                {
                    for (int tileX = firstX; tileX <= lastX; tileX++)
                    {
                        var key = new TileKey(level, tileX, tileZ);
                        // A key already looked at in this call, from this zone or another, is not
                        // tested twice.
                        if (!_editKeys.Add(key))
                        {
                            continue;
                        }

                        // Stale if the shown view's tile predates the edit.
                        bool shown = _coverage.Shown.TryGetValue(key, out TileView shownView)
                            && !Fresh(shownView.Tile);
                        // A coming view is checked only when it is a different object from the
                        // shown one; shownView is null when nothing is shown for the key.
                        if (!shown && _coverage.TryGetComing(key, out TileView coming)
                            && !ReferenceEquals(coming, shownView) && !Fresh(coming.Tile))
                        {
                            shown = true;
                        }

                        if (shown)
                        {
                            _staleKeys.Add(key);
                        }
                    }
                }
            }
        }

        // Rebuilt after all zones are collected, so each key is sent to the builder once per call.
        foreach (TileKey key in _staleKeys)
        {
            Rebuild(key);
        }

        _staleKeys.Clear();
        _editKeys.Clear();
    }

    public void Tick(Camera camera)
    {
        // A failure on a builder thread is rethrown here on the main thread, wrapped with its
        // cause.
        Exception failure = _builder.Failure;
        if (failure != null)
        {
            throw new Exception("the tile builder failed", failure);
        }

        CacheLog.Report(_builder, "Cache", "the land is");

        // Edits and colours are taken in before reselection, so a new set is built with them.
        FollowEdits();

        FollowColours();

        Vector3 playerPosition = camera.transform.position;
        float distance = FarLandsPlugin.TerrainDistance.Value;
        float detail = Detail(out float near);

        // Moved means more than 256 m from the wanted middle along x or z; NaN compares false, so
        // the first frame is caught by the IsNaN test instead.
        bool moved = Mathf.Max(Mathf.Abs(playerPosition.x - _wantedX), Mathf.Abs(playerPosition.z - _wantedZ))
            > UpdateStep;
        // Applies only when the finest level is below 0: then 64 m of movement from the last
        // selection point is enough to reselect.
        bool movedNear = TileGrid.FinestLevel(near) < 0
            && Mathf.Max(Mathf.Abs(playerPosition.x - _nearX), Mathf.Abs(playerPosition.z - _nearZ)) > 64f;
        // No reselection while an easing plan is in place, so the planned set stays what it was.
        if (!_easing.Planned
            && (float.IsNaN(_wantedX) || distance != _reach || detail != _split || near != _near
                || moved || movedNear))
        {
            if (float.IsNaN(_wantedX) || moved)
            {
                // The middle moves only when the player drifted far; x = 1234.5 gives round(154.3)
                // * 8 = 1232.
                _wantedX = Mathf.Round(playerPosition.x / 8f) * 8f;
                _wantedZ = Mathf.Round(playerPosition.z / 8f) * 8f;
            }

            // The near point follows every reselection, also those caused by settings.
            _nearX = playerPosition.x;
            _nearZ = playerPosition.z;

            _reach = distance;
            _split = detail;
            _near = near;
            // Views the coverage no longer wants are returned by Want and go back to the spare
            // stack.
            List<TileKey> all = TileGrid.Select(_wantedX, _wantedZ, distance, detail, near, _nearX, _nearZ);
            foreach (TileView view in _coverage.Want(all))
            {
                Release(view);
            }

            _builder.Want(_coverage.ToBuild(), playerPosition.x, playerPosition.z);
        }

        // The clip is set from the reach the tiles are drawn at, not the requested one.
        if (float.IsNaN(_shownX))
        {
            // Before the first swap there is no shown middle, so the wanted middle and requested
            // reach stand in.
            _clip.Ensure(camera, _wantedX, _wantedZ, _reach);
        }
        else
        {
            _clip.Ensure(camera, _shownX, _shownZ, _shownReach);
        }

        // Filled into _frustum for InView, which the easing plan uses.
        ViewFrustum.Calculate(camera, _frustum);

        RefreshSettings();

        // Under the full loading screen the left-behind tiles are dropped and views allocated
        // ahead, where the stalls cannot be seen.
        bool dark = Dark();
        if (dark)
        {
            GiveUpLeftBehind(camera);
            MakeAhead();
        }

        // While teleporting, tiles are taken only under the loading screen, and never while an
        // easing plan is in place.
        if ((dark || !Paused()) && !_easing.Planned)
        {
            Fill();
        }

        TrimSpare();

        float now = Time.unscaledTime;
        _easing.Step(now);

        // Held until the morph is over.
        if (!_easing.Planned && !_easing.Unfolding && _coverage.Ready)
        {
            _easing.Plan(_coverage, Drawn.HasValue, _inView);
        }

        if (_easing.Planned && _easing.ReadyToSwap(now))
        {
            Swap(now);
        }

        if (Drawn.HasValue)
        {
            // The sea reaches one update step past the tile reach, and is cut out where the loaded
            // land covers within the water distance.
            _sea.Ensure(_reach + UpdateStep);
            Vector3 eye = camera.transform.position;
            float waterDistance = WaterDistance();
            _sea.Cover(ZoneLand.CoveredRadius(eye.x, eye.z, waterDistance, _landHas), waterDistance);
        }

        _fogEnd.Hold(Drawn.HasValue);

        TickShadows();
        TickZoneLook();

        // Complete holds only when nothing is still wanted and something is shown.
        Complete = !_coverage.HasWanted && _coverage.Shown.Count > 0;
    }

    private bool InView(TileView view) => GeometryUtility.TestPlanesAABB(_frustum, view.WorldBounds);

    /// <summary>Replaces the shown coverage with the built one and publishes the new reach.</summary>
    private void Swap(float now)
    {
        // False means there was nothing to swap; the shown state stays as it was.
        if (!_coverage.TrySwap(out List<TileView> retired, out List<TileView> arrived))
        {
            return;
        }

        _easing.Swapped(now);
        foreach (TileView view in retired)
        {
            Release(view);
        }

        foreach (TileView view in arrived)
        {
            view.Show(true);
        }

        // Published as a diameter of twice the reach; the shown middle and reach then match the
        // swapped set, for the clip and GiveUpLeftBehind.
        FarLandsReach.Set(_wantedX, _wantedZ, 2f * _reach, UpdateStep);
        _shownX = _wantedX;
        _shownZ = _wantedZ;
        _shownReach = _reach;
        ShadowTiles();
        Drawn = _surface;
        // The game's distant terrain is hidden only once far tiles are drawn in its place.
        _vanilla.Hide();
        CountDrawn();
    }

    /// <summary>
    /// The terrain detail and near-land distance to build with: the configured ones, or with
    /// AutoDetail the governor's, fed only while the coverage is complete and settled.
    /// </summary>
    private float Detail(out float near)
    {
        float detail = FarLandsPlugin.TerrainDetail.Value;
        near = FarLandsPlugin.NearDetail.Value;
        if (!FarLandsPlugin.AutoDetail.Value)
        {
            return detail;
        }

        // Skips feeding the governor while coverage is incomplete, the player teleports or a level
        // is easing.
        if (!Complete || Paused() || _easing.Easing)
        {
            _governor.Skip();
        }
        else if (_governor.Frame(PerfGate.Shared.FrameCounters.GpuMs, Time.unscaledDeltaTime * 1000d, SyncMs()))
        {
            FarLandsPlugin.Log.LogInfo(
                $"AutoDetail: the GPU was busy {_governor.LastShare:P0} of the frame; terrain detail {_governor.Detail(detail):F1}, near land {_governor.Near(near):F0} m.");
        }

        // With AutoDetail the governor turns the configured values into the ones used.
        near = _governor.Near(near);
        return _governor.Detail(detail);
    }

    /// <summary>
    /// Deals with the far shadows while the far land is drawn: casting only while the option is
    /// on, and one failure shuts them off for the world.
    /// </summary>
    private void TickShadows()
    {
        // Wanted only while the option is on, no failure has latched and the far land is drawn.
        bool want = FarLandsPlugin.TerrainShadows.Value && !_shadowsFailed && Drawn.HasValue;
        try
        {
            if (!want)
            {
                StopShadows();
                return;
            }

            if (_farShadows == null)
            {
                // A null from TryCreate latches the failure without a log here.
                _farShadows = FarShadows.TryCreate();
                if (_farShadows == null)
                {
                    _shadowsFailed = true;
                    return;
                }

                // Tiles are handed over at creation, since ShadowTiles did nothing while
                // _farShadows was null.
                ShadowTiles();
            }

            _farShadows.Tick();
        }
        catch (Exception exception)
        {
            FarLandsPlugin.Log.LogError(
                $"The far shadows are off until the next world: {exception}");
            _shadowsFailed = true;
            StopShadows();
        }
    }

    /// <summary>
    /// Keeps the loaded zones' look in step while the far land is drawn; one failure shuts it
    /// off for the world.
    /// </summary>
    private void TickZoneLook()
    {
        // Also disposes a zone look left from when the far land was drawn.
        if (!Drawn.HasValue || _zoneLookFailed)
        {
            StopZoneLook();
            return;
        }

        if (_zoneLook == null)
        {
            _zoneLook = ZoneLook.TryCreate();
            if (_zoneLook == null)
            {
                _zoneLookFailed = true;
                return;
            }
        }

        // The failure is checked each tick, so one reported later still shuts the feature off.
        if (_zoneLook.Failure != null)
        {
            FarLandsPlugin.Log.LogError(
                $"The loaded zones' land keeps the game's fade until the next world: {_zoneLook.Failure}");
            _zoneLookFailed = true;
            StopZoneLook();
        }
    }

    private void StopZoneLook()
    {
        if (_zoneLook == null)
        {
            return;
        }

        _zoneLook.Dispose();
        _zoneLook = null;
    }

    /// <summary>
    /// Gives the shown tiles to the far shadows, with the middle and reach of the ring.
    /// </summary>
    private void ShadowTiles()
    {
        if (_farShadows == null)
        {
            return;
        }

        // Gives the shadows the shown tiles with the shown middle and reach.
        var tiles = new List<TerrainTile>(_coverage.Shown.Count);
        foreach (TileView view in _coverage.Shown.Values)
        {
            tiles.Add(view.Tile);
        }

        _farShadows.SetTiles(tiles, _shownX, _shownZ, _shownReach);
    }

    private void StopShadows()
    {
        if (_farShadows == null)
        {
            return;
        }

        _farShadows.Dispose();
        _farShadows = null;
    }

    /// <summary>
    /// The period one presented frame takes under vertical sync: the refresh period times the
    /// sync count. Zero while the frame rate is free.
    /// </summary>
    private static double SyncMs()
    {
        int vSyncCount = QualitySettings.vSyncCount;
        if (vSyncCount <= 0)
        {
            return 0d;
        }

        // Example: 60 Hz with a sync count of 2 gives 2 * 1000 / 60 = 33.3 ms; a rate of 1 Hz or
        // less counts as unknown and gives 0.
        double syncRefreshHz = Screen.currentResolution.refreshRateRatio.value;
        return syncRefreshHz > 1d ? vSyncCount * 1000d / syncRefreshHz : 0d;
    }

    /// <summary>The radius of the game's near simulation area, where its own water is drawn.</summary>
    private static float WaterDistance()
    {
        // Falls back to 128 while the game's network or zone system is not there.
        if (ZNet.instance == null || ZoneSystem.instance == null)
        {
            return 128f;
        }

        // The near simulation distance counted in zones times the zone size; were these 2 and 64,
        // the result is 128.
        return ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance * ZoneSystem.instance.m_zoneSize;
    }

    /// <summary>Whether the local player is teleporting.</summary>
    private static bool Paused() => Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();

    /// <summary>
    /// Scratch sets for FollowEdits, cleared at the end of each call.
    /// </summary>
    private readonly HashSet<TileKey> _staleKeys = [];

    private readonly HashSet<TileKey> _editKeys = [];

    /// <summary>Every tile comes off the build queue in turn, until the budget is spent, the queue
    /// is empty, or a view had to be allocated and no spare is left.</summary>
    private void Fill()
    {
        _clock.Restart();
        // Done releases the grant at the end of the fill.
        double budgetMs = FrameBudget.Shared.Grant(Time.frameCount, FillBudgetMs);
        bool allocate = false;
        // After one allocation the loop goes on only while spare views remain; released views are
        // pushed back, so it can continue.
        while (_clock.Elapsed.TotalMilliseconds < budgetMs && (_free.Count > 0 || !allocate) && TakeNext(out TerrainTile tile))
        {
            // A tile neither wanted nor shown was for a level no longer selected.
            bool wanted = _coverage.IsWanted(tile.Key);
            if (!wanted && !_coverage.Shown.ContainsKey(tile.Key))
            {
                // Its level is no longer drawn: nothing to do with it.
                continue;
            }

            // A tile with other colours is not drawn; it comes back recoloured.
            if (tile.ColourEpoch != _colours.Epoch)
            {
                // Built with colours that are no longer the game's: the worker recolours it.
                _builder.Redeliver(tile.Key, tile);
                continue;
            }

            // Unlike the colour case, a stale tile is still drawn below while its rebuild is under
            // way.
            if (!Fresh(tile))
            {
                // An edit landed after this tile was made: it goes through the worker again,
                // and is drawn as it is meanwhile.
                _builder.Redeliver(tile.Key, tile);
            }

            TileView target = _free.Count > 0 ? _free.Pop() : null;
            if (target == null)
            {
                target = NewView();
                allocate = true; // stop taking tiles from the queue once the frame pays an allocation
            }

            target.Fill(tile, _shadows, _surface, _land);
            // A wanted tile joins the coming set; a view already there for the key is released.
            if (wanted)
            {
                TileView superseded = _coverage.Arrive(tile.Key, target);
                if (superseded != null)
                {
                    Release(superseded);
                }
            }
            else
            {
                // A rebuilt or recoloured tile, drawn the frame it arrives.
                TileView old = _coverage.Replace(tile.Key, target);
                target.Show(true);
                Release(old);
                _replaced = true;
            }
        }

        FrameBudget.Shared.Done();
        // Shadows and counts are refreshed once for all replacements made in this fill.
        if (_replaced)
        {
            _replaced = false;
            ShadowTiles();
            CountDrawn();
        }
    }

    /// <summary>
    /// The next tile to start on: a held one once the easing is over, otherwise the builder's.
    /// While a level is being eased, a shown tile no longer wanted is held back instead.
    /// </summary>
    private bool TakeNext(out TerrainTile tile)
    {
        // After easing, held tiles come out one per call; returning at once ends the enumeration,
        // so removing the entry mid-foreach is fine.
        if (!_easing.Easing)
        {
            foreach ((TileKey key, TerrainTile held) in _held)
            {
                tile = held;
                _held.Remove(key);
                return true;
            }
        }

        while (_builder.TryTake(out tile))
        {
            // A shown tile that the new set no longer wants is held during easing instead of being
            // dropped.
            if (_easing.Easing && !_coverage.IsWanted(tile.Key) && _coverage.Shown.ContainsKey(tile.Key))
            {
                _held[tile.Key] = tile;
                continue;
            }

            // A builder tile replaces any held one for the same key.
            _held.Remove(tile.Key);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the loaded land around the player and sinks the tiles into it: all of them at once
    /// when the read changed, spread over frames when only its edge did.
    /// </summary>
    public void SyncLand()
    {
        _clock.Restart();
        Camera camera = Utils.GetMainCamera();
        // Without a camera the wanted middle stands in for the eye.
        var eye = camera != null ? camera.transform.position : new Vector3(_wantedX, 0f, _wantedZ);
        // Read out to 30 m short of the game's hide distance, never below zero: 128 gives 98.
        _land.Refresh(eye.x, eye.z, Mathf.Max(0f, _gameHide - 30f), out bool changed, out bool expand);

        if (changed)
        {
            // On a changed read every view is sunk at once, then a spread pass is started as well.
            foreach (TileView view in _coverage.Views)
            {
                view.Sink(_land, true);
            }

            expand = true;
        }

        if (expand)
        {
            // A new snapshot restarts the spread pass from its first view.
            _follow.Clear();
            _follow.AddRange(_coverage.Views);
            _followNext = 0;
            _following = true;
        }

        if (!_following || _follow.Count == 0)
        {
            _following = false;
            return;
        }

        // At least one view is sunk per call; the budget counts from the start of SyncLand, so the
        // read and any full pass use it too.
        while (_followNext < _follow.Count)
        {
            _follow[_followNext++].Sink(_land, false);
            if (_followNext < _follow.Count && _clock.Elapsed.TotalMilliseconds >= FollowBudgetMs)
            {
                return;
            }
        }

        _following = false;
        _follow.Clear();
    }

    private void RefreshSettings()
    {
        // Runs at most once a second.
        if (Time.unscaledTime < _nextSettings)
        {
            return;
        }

        _nextSettings = Time.unscaledTime + 1f;
        FollowArrays();
        GrassRadius.Bind();

        // Far shadows are cast when the game's distant shadows setting is on.
        ShadowCastingMode shadows = GraphicsSettingsManager.Instance != null
                                            && GraphicsSettingsManager.Instance.ActiveSettings.m_distantShadows
            ? ShadowCastingMode.On
            : ShadowCastingMode.Off;
        _gameHide = TerrainHide.Distance();
        // Where the game's loaded zones cannot be read, the far land hides behind them the
        // game's way.
        FarSurface surface = _land.Readable ? FarSurface.Tiles : FarSurface.Game(_gameHide);
        // No change in shadows or surface: views are left as they are.
        if (shadows == _shadows && surface.Equals(_surface))
        {
            return;
        }

        // Warns only when the surface changes while the zones are unreadable.
        if (!surface.Equals(_surface) && !_land.Readable)
        {
            FarLandsPlugin.Log.LogWarning("The game's loaded zones cannot be read: the far land hides behind them the game's way.");
        }

        _shadows = shadows;
        _surface = surface;
        if (Drawn.HasValue)
        {
            Drawn = surface;
        }

        // Every view, shown or coming, takes the new shadows and surface.
        foreach (TileView view in _coverage.Views)
        {
            view.Apply(shadows, surface, _land);
        }
    }

    /// <summary>Recomputes which tiles are actually drawn (visible and assigned).</summary>
    private void CountDrawn()
    {
        int drawn = 0;
        foreach (TileView view in _coverage.Shown.Values)
        {
            if (view.Drawn)
            {
                drawn++;
            }
        }
    }

    private void Release(TileView view)
    {
        // A released view is put away and kept on the spare stack for reuse.
        view.PutAway();
        _free.Push(view);
    }

    /// <summary>Destroys spare views beyond what the coverage needs, two per frame.</summary>
    private void TrimSpare()
    {
        // Trimming starts only when spares exceed the shown count plus 16.
        if (_free.Count <= _coverage.Shown.Count + MinSpareViews)
        {
            return;
        }

        // Example: 400 shown, 50 missing, 430 spare; keep is 416, so two views are destroyed this
        // frame, leaving 428.
        int keep = Math.Max(_coverage.Shown.Count, _coverage.Missing) + MinSpareViews;
        for (int i = 0; i < TrimPerFrame && _free.Count > keep; i++)
        {
            _free.Pop().Destroy();
        }
    }

    private TileView NewView() => new(_root.transform, TileMaterial(), _vanilla.Layer);

    private readonly Plane[] _frustum = new Plane[6];

    /// <summary>
    /// Gives away the shown tiles no longer wanted once the player has moved more than half the
    /// shown reach from their middle.
    /// </summary>
    private void GiveUpLeftBehind(Camera camera)
    {
        if (float.IsNaN(_shownX) || _easing.Planned || _easing.Easing)
        {
            // Nothing shown yet, or a level being eased: nothing to fill the hole with.
            return;
        }

        Vector3 eye = camera.transform.position;
        // Example: with a reach of 4000 shown around 0, tiles are given up once the player is more
        // than 2000 m out along x or z.
        if (Mathf.Max(Mathf.Abs(eye.x - _shownX), Mathf.Abs(eye.z - _shownZ)) <= 0.5f * _shownReach)
        {
            return;
        }

        // Null means nothing was dropped.
        List<TileView> dropped = _coverage.DropUnwanted();
        if (dropped == null)
        {
            return;
        }

        foreach (TileView view in dropped)
        {
            Release(view);
        }

        CountDrawn();
    }

    /// <summary>
    /// Allocates spare views for the tiles still missing, for a few milliseconds at most.
    /// </summary>
    private void MakeAhead()
    {
        int wanted = _coverage.Missing;
        if (_free.Count >= wanted)
        {
            return;
        }

        long start = Stopwatch.GetTimestamp();
        // Do-while, so a call that is short of views allocates at least one, even past the time
        // limit.
        do
        {
            _free.Push(NewView());
        } while (_free.Count < wanted && (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency < MakeAheadMs);
    }

    /// <summary>
    /// Whether the game is showing its full-screen loading panel.
    /// </summary>
    private static bool Dark()
    {
        Hud hud = Hud.instance;
        // Counts as dark only when the loading panel is active and almost fully opaque.
        return hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy
               && hud.m_loadingScreen.alpha >= 0.999f;
    }

    public void Dispose()
    {
        var errors = new List<Exception>();
        // Each step runs in turn; a failure is recorded, wrapped with what is left undone, and the
        // next step still runs.
        void Step(Action step, string left = null)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                errors.Add(left != null ? new Exception(left, e) : e);
            }
        }

        FarLandsLand.Unfollow(_landZones);
        Step(_vanilla.Restore, "the game's distant terrain is not back on: no far land until the next world");
        // Cleared after the distant terrain is restored, so readers see nothing drawn.
        Drawn = null;
        Step(FarLandsReach.Clear, "FarLands' reach is still published to the other mods");
        Step(_clip.Restore, "the camera's far plane is not given back");
        Step(_fogEnd.Restore, "the game's fog end is not given back");
        Step(_sea.Restore, "the game's sea is not given back its reach");
        Step(_builder.Dispose);
        Step(StopShadows);
        Step(StopZoneLook);
        Step(GrassRadius.Restore);
        // Coverage views are destroyed first, then the spare ones.
        foreach (TileView view in _coverage.Views)
        {
            Step(view.Destroy);
        }

        TileView.DropSpareMorphs();
        foreach (TileView view in _free)
        {
            Step(view.Destroy);
        }

        if (_root != null)
        {
            Step(() => UnityEngine.Object.Destroy(_root));
        }

        if (_ownMaterial != null)
        {
            Step(() => UnityEngine.Object.Destroy(_ownMaterial));
        }

        if (errors.Count > 0)
        {
            // Every step has been tried before the collected failures are thrown together.
            throw new AggregateException("FarLands could not give everything back", errors);
        }
    }
}
