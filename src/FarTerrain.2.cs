/*
 * Keeps a far terrain of pooled tile views around the camera. Each Tick settles a wanted tile set
 * around a centre snapped to 8 m, asks the tile builder for it, and fills views from built tiles
 * within a per-frame time budget. Once the level easing allows it, the wanted set is swapped in
 * and the game's distant terrain is hidden. Edits, land-version changes and the game's drawn biome
 * colours are followed each tick, and their tiles are rebuilt or re-delivered. SyncLand sinks the
 * views under the game's loaded zones a slice per call, and Dispose gives back every camera, fog,
 * sea and game setting it took over.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using UnityEngine;
using UnityEngine.Rendering;

using HarmonyLib;
using BepInEx;

using Debug = UnityEngine.Debug;

namespace FarLands
{
	internal sealed class FarTerrain : IDisposable
	{
		/// <summary>
		/// Distance in metres the eye must move along x or z from the wanted centre before a new
		/// centre is settled; it also widens the sea's reach and is published with the reach.
		/// </summary>
		public const float UpdateStep = 256f;
		/// <summary>
		/// Milliseconds asked of the shared FrameBudget for each Fill; the grant it returns is the
		/// real limit.
		/// </summary>
		private const double FillBudgetMs = 1.0;
		/// <summary>
		/// TrimSpare keeps this many spare views beyond the shown count, so the pool is trimmed
		/// only once it is larger than that.
		/// </summary>
		private const int MinSpareViews = 16;
		/// <summary>
		/// At most this many pooled views are destroyed per tick.
		/// </summary>
		private const int TrimPerFrame = 2;
		/// <summary>
		/// Read by reflection; when the field is absent this is null and the codec number used for
		/// the cache becomes 0.
		/// </summary>
		private static readonly FieldInfo WorldGenVersion = AccessTools.Field(typeof(WorldGenerator), "m_version");

		private readonly VanillaLod _vanilla;
		private readonly GameObject _root;
		private readonly Plane[] _frustum = new Plane[6];
		/// <summary>
		/// Holds the shown views, the wanted and coming ones, and answers which keys still need
		/// building.
		/// </summary>
		private readonly CoverageSet<TileView> _coverage = new CoverageSet<TileView>();
		/// <summary>
		/// Hidden views waiting for reuse; Release pushes onto it, and Fill and TrimSpare pop from
		/// it.
		/// </summary>
		private readonly Stack<TileView> _free = new Stack<TileView>();
		private readonly TileBuilder<TerrainTile> _builder;
		private readonly FarClip _clip = new FarClip();
		private readonly LinearFogEnd _fogEnd = new LinearFogEnd();
		private readonly FarSea _sea = new FarSea();
		private readonly LoadedLand _land = new LoadedLand();
		/// <summary>
		/// Made once in the constructor, so the per-frame calls reuse one delegate each.
		/// </summary>
		private readonly Func<int, int, bool> _landHas;
		private readonly Func<TileView, bool> _inView;
		private readonly Stopwatch _clock = new Stopwatch();
		/// <summary>
		/// Used only to measure the seconds until the first swap.
		/// </summary>
		private readonly float _created = Time.realtimeSinceStartup;
		private readonly EditMap _edits;

		/// <summary>
		/// The distance, detail split and near detail the wanted set was last chosen with; any
		/// difference makes Tick choose again.
		/// </summary>
		private float _reach;
		private float _split;
		private float _near;
		// The centre the far land last settled for, and where the near land was last chosen around.
		private float _wantedX = float.NaN;
		private float _wantedZ = float.NaN;
		private float _nearX = float.NaN, _nearZ = float.NaN;
		// The centre the far land was last drawn for.
		private float _shownX = float.NaN, _shownZ = float.NaN, _shownReach;
		/// <summary>
		/// Unscaled time before which RefreshSettings does nothing, so its work runs at most once a
		/// second.
		/// </summary>
		private float _nextSettings;
		/// <summary>
		/// Stands until RefreshSettings reads the game's hide distance; SyncLand refreshes the
		/// loaded land to 30 m inside it.
		/// </summary>
		private float _gameHide = 128f;
		private FarSurface _surface = FarSurface.Tiles;
		private FarShadows _farShadows;
		/// <summary>
		/// Once set, no shadow caster is made again for this instance.
		/// </summary>
		private bool _shadowsFailed;
		private ZoneLook _zoneLook;
		private bool _zoneLookFailed;
		/// <summary>
		/// Index of the next view in _follow for SyncLand; _following stays true until the pass
		/// reaches the end.
		/// </summary>
		private int _followNext;
		private bool _following;
		/// <summary>
		/// Time per SyncLand call for sinking views; at least one view is sunk per call whatever
		/// the clock says.
		/// </summary>
		private const double FollowBudgetMs = 0.5;

		private readonly LevelEasing<TileView> _easing = new LevelEasing<TileView>(new EasingDiagnostics());
		private readonly List<TileView> _follow = new List<TileView>();
		private readonly DetailGovernor _governor = new DetailGovernor();
		/// <summary>
		/// Replacement tiles for shown keys kept back while easing runs; a newer tile for the same
		/// key overwrites the older one.
		/// </summary>
		private readonly Dictionary<TileKey, TerrainTile> _held = new Dictionary<TileKey, TerrainTile>();
		/// <summary>
		/// Scratch sets for FollowEdits: _editKeys keeps a key from being checked twice in one
		/// call, and _staleKeys gathers the keys to rebuild; both are emptied before FollowEdits
		/// returns.
		/// </summary>
		private readonly HashSet<TileKey> _staleKeys = new HashSet<TileKey>();
		private readonly HashSet<TileKey> _editKeys = new HashSet<TileKey>();
		/// <summary>
		/// Set by Fill when a shown tile was replaced in place, so shadows and the drawn count are
		/// updated once after the loop.
		/// </summary>
		private bool _replaced;
		/// <summary>
		/// Null until the first swap, then the surface in use; Dispose sets it back to null. Being
		/// static, it is shared by every instance.
		/// </summary>
		public static FarSurface? Drawn { get; private set; }

		/// <summary>
		/// Forwards easing statistics to the diagnostics: the pop size keeps its maximum, and fold
		/// counts and timings add up.
		/// </summary>
		private sealed class EasingDiagnostics : IEasingStats
		{
			public void Pop(int levelA, int levelB, float metres)
			{
				FarLandsDiagnostics.MorphPopMax = Mathf.Max(
					FarLandsDiagnostics.MorphPopMax, FarLandsDiagnostics.Pop(levelA, levelB, metres));
			}

			public void Started(int folds, int unfolds, double ms)
			{
				FarLandsDiagnostics.MorphFolds += folds;
				FarLandsDiagnostics.MorphUnfolds += unfolds;
				FarLandsDiagnostics.MorphStarts.Add(ms);
			}

			public void Stepped(double ms)
			{
				FarLandsDiagnostics.MorphSteps.Add(ms);
			}
		}

		public bool Complete { get; private set; }

		/// <summary>
		/// The order matters: _colours must be settled by FollowColours before the builder is made,
		/// because the builder receives Recolour. FollowColours with first set returns before it
		/// touches _builder, which is still null here.
		/// </summary>
		public FarTerrain(VanillaLod vanilla, WorldGenerator world, EditMap edits)
		{
			_edits = edits;
			_vanilla = vanilla;
			_ownMaterial = FarLandMaterial(vanilla.Material);
			_landHas = _land.Has;
			_inView = InView;
			int seed = world.GetSeed();
			// Reads the generator's version field by reflection, or 0 when the field was not
			// found.
			int codec = WorldGenVersion != null ? Convert.ToInt32(WorldGenVersion.GetValue(world)) : 0;
			string game = Version.GetVersionString(false);
			string folder = FarLandsDiagnostics.CacheDirOverride
				?? Path.Combine(Paths.CachePath, "FarLands");
			// Seed, codec, game version and fixed format tags make up the cache identity; the
			// world identity is appended when the store is opened.
			string identity = $"{seed}|{codec}|{game}|codec4|gen6|64x8";
			long uid = ZNet.instance.GetWorldUID();
			string path = Path.Combine(folder, TileStore.FileName(seed, codec, game, uid, "farlands"));
			var sampler = new WorldSampler(world);
			_world = world;
			_sampler = sampler;
			FollowColours(first: true);

			_fresh = Fresh;
			int worldEpoch = WorldEpoch.Current;
			float radius = TileGrid.WorldRadius;
			// Every tile generation is timed into GenerateMsTotal.
			Func<TileKey, TerrainTile> make = key =>
			{
				var watch = Stopwatch.StartNew();
				var made = TileGenerator.Generate(key, sampler, edits);
				FarLandsDiagnostics.GenerateMsTotal += watch.Elapsed.TotalMilliseconds;
				return made;
			};
			_make = make;
			// The store is opened through a factory, so TileStore.Open runs when the builder calls
			// it and not here.
			_builder = new TileBuilder<TerrainTile>(
				() => TileStore.Open(path, identity + "|" + WorldIdentity.Of(sampler, world, worldEpoch, radius),
					TerrainCodec.Instance, seed, uid, "farlands"),
				make, _fresh, true, Recolour);

			_root = new GameObject("FarLands");
			_landZones = FarLandsLand.Follow();

			// The diagnostics are global, so they are reset for each new far terrain.
			FarLandsDiagnostics.CacheMissing = false;
			FarLandsDiagnostics.Shown = FarLandsDiagnostics.Swaps = FarLandsDiagnostics.Loaded
				= FarLandsDiagnostics.Generated = 0;
			FarLandsDiagnostics.FirstSwapSeconds = -1;
			FarLandsDiagnostics.Complete = false;
		}

		private readonly Func<TileKey, TerrainTile> _make;
		private readonly Func<TerrainTile, bool> _fresh;

		private readonly FarLandsLand.ZoneFeed _landZones;
		private readonly WorldGenerator _world;
		private readonly WorldSampler _sampler;
		private uint[] _drawnBiomes;
		private int _lastEpoch;
		private float _nextColours;
		private const float ColoursEvery = 2f;

		// A tile is fresh while it was built under the edits that now lie on it.
		private bool Fresh(TerrainTile tile)
		{
			// Print gives the edits' fingerprint for the key now; the tile stores the fingerprint
			// it was built under.
			return TileGenerator.Print(tile.Key, _edits) == tile.Edits;
		}

		// A tile shaded under an older colour epoch takes the colours the land is drawn with now.
		private TerrainTile Recolour(TerrainTile tile)
		{
			// The volatile field is read once, so the epoch and the sampler used come from the
			// same DrawnColours even if FollowColours replaces it meanwhile. A null Land means the
			// generator's own sampler.
			DrawnColours drawn = _colours;
			if (tile.ColourEpoch == drawn.Epoch) return tile;
			return tile.WithColours(TileGenerator.Colours(tile.Key, drawn.Land ?? _sampler), drawn.Epoch);
		}

		/// <summary>
		/// Volatile for reads from other threads; each DrawnColours is immutable, so swapping the
		/// reference publishes the sampler and the epoch together.
		/// </summary>
		private volatile DrawnColours _colours = Generated;
		/// <summary>
		/// Epoch 0 with no sampler: the colours the world generator gives.
		/// </summary>
		private static readonly DrawnColours Generated = new DrawnColours(null, 0);

		private sealed class DrawnColours
		{
			public readonly WorldSampler Land;
			public readonly int Epoch;

			public DrawnColours(WorldSampler land, int epoch)
			{
				Land = land;
				Epoch = epoch;
			}
		}

		/// <summary>
		/// Runs at most every ColoursEvery seconds unless first is set. A new sampler is built only
		/// when the drawn biome colours differ from the last seen. Colours equal to the generator's
		/// go back to epoch 0; others take the next epoch, so two changes give epochs 1 and 2, and
		/// a later return to the generator's colours gives 0.
		/// </summary>
		private void FollowColours(bool first = false)
		{
			float now = Time.unscaledTime;
			if (!first && now < _nextColours) return;
			_nextColours = now + ColoursEvery;
			uint[] draw = WorldSampler.DrawnBiomeColours();
			if (_drawnBiomes != null && draw.SequenceEqual(_drawnBiomes)) return;
			_drawnBiomes = draw;
			var watch = Stopwatch.StartNew();
			var drawn = new WorldSampler(_world, followDrawnColours: true);
			DrawnColours colours = drawn.SameColours(_sampler)
				? Generated
				: new DrawnColours(drawn, ++_lastEpoch);
			// Still on the generator's colours: nothing to publish or re-deliver.
			if (colours == Generated && _colours == Generated) return;
			_colours = colours;
			FarLandsDiagnostics.LandColourEpoch = colours.Epoch;
			FarLandsPlugin.Log.LogInfo(colours == Generated
				? "The far land takes the game's own colours again."
				: $"The far land takes the colours the game draws its land with now (a season's: Seasons), " +
				$"worked out in {watch.Elapsed.TotalMilliseconds:F0} ms.");
			// On the first call the builder does not exist yet and no view is shown.
			if (first) return;
			// Views whose tiles were shaded under another epoch are handed back to the builder,
			// which passes them through Recolour.
			foreach (TileView view in _coverage.Views)
				if (view.Tile != null && view.Tile.ColourEpoch != colours.Epoch)
					_builder.Redeliver(view.Tile);
		}

		private void Rebuild(TileKey key)
		{
			// A tile that is still fresh is kept. Otherwise the tuple runs Interlocked.Increment
			// before _make, so the Generated count rises with each tile made here, and Item2 keeps
			// only the tile.
			_builder.Update(key, old => Fresh(old) ? old : (Interlocked.Increment(ref _builder.Generated), _make(key)).Item2);
		}

		private int _landVersion = FarLandsLand.Version;

		/// <summary>
		/// Takes the zones changed since the last call and finds the tiles they may touch. When the
		/// land version moved, every view's tile is checked as well. Each stale key is rebuilt once
		/// per call.
		/// </summary>
		private void FollowEdits()
		{
			List<(int x, int y)> zones = _edits.TakeChangedZones();
			_landZones.Take(zones, 256);
			int version = FarLandsLand.Version;
			if (version != _landVersion)
			{
				_landVersion = version;
				foreach (TileView view in _coverage.Views)
					if (_editKeys.Add(view.Tile.Key) && !Fresh(view.Tile)) _staleKeys.Add(view.Tile.Key);
			}
			// No changed zones and nothing stale: only the seen-key set has to be emptied.
			if (zones.Count == 0 && _staleKeys.Count == 0)
			{
				_editKeys.Clear();
				return;
			}

			// Only the shown and coming tiles of the levels these zones can touch.
			foreach (var z in zones)
			{
				// Zone (x, y) is a 64 m square centred on (x * 64, y * 64); zone (1, 0) spans 32
				// to 96 in x.
				float minX = z.x * 64f - 32f, minZ = z.y * 64f - 32f;
				float maxX = minX + 64f, maxZ = minZ + 64f;
				for (int level = -2; level <= 6; level++)
				{
					float size = TileGrid.Size(level), tileSpacing = TileGrid.Spacing(level);
					// Tile i spans i*size to (i+1)*size, and it counts when that span, widened by
					// one spacing, meets the zone. With a size of 64 and a spacing of 8, minX 32
					// gives i0 = ceil(-40/64) = 0, and maxX 96 gives i1 = floor(104/64) = 1.
					int i0 = (int)Math.Ceiling((minX - size - tileSpacing) / size);
					int i1 = (int)Math.Floor((maxX + tileSpacing) / size);
					int k0 = (int)Math.Ceiling((minZ - size - tileSpacing) / size);
					int k1 = (int)Math.Floor((maxZ + tileSpacing) / size);
					for (int k = k0; k <= k1; k++)
						for (int i = i0; i <= i1; i++)
						{
							var key = new TileKey(level, i, k);
							if (!_editKeys.Add(key)) continue;
							// A key is stale when its shown tile is not fresh, or when a different
							// coming tile for it is not fresh.
							bool stale = _coverage.Shown.TryGetValue(key, out TileView shown) && !Fresh(shown.Tile)
								|| _coverage.TryGetComing(key, out TileView coming) && coming != shown && !Fresh(coming.Tile);
							if (stale) _staleKeys.Add(key);
						}
				}
			}
			// Rebuild keeps any tile that has become fresh meanwhile.
			foreach (TileKey key in _staleKeys) Rebuild(key);
			_staleKeys.Clear();
			_editKeys.Clear();
		}

		/// <summary>
		/// One frame of work, in order: builder failure check, edits, colours, choosing the wanted
		/// set, clip and frustum, settings, the fill, trimming, easing, the swap, sea, fog, shadows
		/// and zone look. Stopwatch timestamps between the steps feed the diagnostic sections.
		/// </summary>
		public void Tick(Camera camera)
		{
			long tickStart = Stopwatch.GetTimestamp();
			// A builder failure stops the frame with an exception that carries the cause.
			if (_builder.Failure != null) throw new Exception("the tile builder failed", _builder.Failure);
			bool? cacheMissing = CacheLog.Report(_builder, "Cache", "the land is");
			if (cacheMissing.HasValue) FarLandsDiagnostics.CacheMissing = cacheMissing.Value;
			long followEditsStart = Stopwatch.GetTimestamp();
			FollowEdits();
			long followColoursStart = Stopwatch.GetTimestamp();
			FollowColours();
			long measureStart = Stopwatch.GetTimestamp();

			Vector3 eye = camera.transform.position;
			// Every distance that sets the far land's work, and the finest level it can start at.
			float distance = FarLandsPlugin.TerrainDistance.Value;
			// With AutoDetail on, the governor may lower both the detail and the near detail used
			// below.
			float split = Detail(out float near);
			// Compared on the larger of the x and z offsets. While _wantedX is NaN the comparison
			// is false, so the first tick is caught by the IsNaN test instead.
			bool crossedStep = Mathf.Max(Mathf.Abs(eye.x - _wantedX), Mathf.Abs(eye.z - _wantedZ)) > UpdateStep;
			// The near centre matters only when near detail reaches a level below 0; it then
			// follows the eye after 64 m of movement.
			bool nearMoved = TileGrid.FinestLevel(near) < 0
				&& Mathf.Max(Mathf.Abs(eye.x - _nearX), Mathf.Abs(eye.z - _nearZ)) > 64f;

			// Settling on a centre is held while a folding is in flight, so the next settling does not
			// start on top of it.
			if (!_easing.Planned && (float.IsNaN(_wantedX) || distance != _reach || split != _split
				|| near != _near || crossedStep || nearMoved))
			{
				// The far centre moves only on the first settle or after a step crossing, snapped
				// to 8 m: an eye at x 1234.5 gives round(154.3) * 8 = 1232. Detail or distance
				// changes choose again around the same centre.
				if (float.IsNaN(_wantedX) || crossedStep)
				{
					_wantedX = Mathf.Round(eye.x / 8f) * 8f;
					_wantedZ = Mathf.Round(eye.z / 8f) * 8f;
				}
				_nearX = eye.x;
				_nearZ = eye.z;
				_reach = distance;
				_split = split;
				_near = near;
				// Views that the new selection no longer needs come back from Want and go to the
				// pool.
				foreach (TileView view in _coverage.Want(TileGrid.Select(_wantedX, _wantedZ,
					distance, split, near, _nearX, _nearZ)))
					Release(view);
				// The keys still to build are handed to the builder together with the eye's
				// position.
				_builder.Want(_coverage.ToBuild(), eye.x, eye.z);
			}

			long clipStart = Stopwatch.GetTimestamp();
			// Until the first swap the clip follows the wanted centre; after it, the shown one.
			if (float.IsNaN(_shownX)) _clip.Ensure(camera, _wantedX, _wantedZ, _reach);
			else _clip.Ensure(camera, _shownX, _shownZ, _shownReach);
			// The frustum planes are recomputed each tick for InView during easing planning.
			ViewFrustum.Calculate(camera, _frustum);
			long settingsStart = Stopwatch.GetTimestamp();
			RefreshSettings();
			long colourStart = Stopwatch.GetTimestamp();

			// While the loading screen is up, the work ahead is done; the fill waits while a settling
			// is planned.
			bool dark = Dark();
			// Only behind the full loading screen are views left far behind given up and spare
			// views made ahead.
			if (dark)
			{
				GiveUpLeftBehind(camera);
				MakeAhead();
			}
			// A teleport pauses the fill unless the screen is dark, and a planned swap pauses it
			// always.
			if ((dark || !Paused()) && !_easing.Planned) Fill(dark);
			TrimSpare();

			// The folding runs after the fill, the trimming and the swap's checks.
			long followStart = Stopwatch.GetTimestamp();
			float now = Time.unscaledTime;
			_easing.Step(now);
			long planStart = Stopwatch.GetTimestamp();
			// A swap is planned only when coverage is ready and no swap is planned or unfolding.
			// Easing is asked for only once the far land has been drawn and MorphOff is not set.
			if (!_easing.Planned && !_easing.Unfolding && _coverage.Ready)
				_easing.Plan(_coverage, Drawn.HasValue && !FarLandsDiagnostics.MorphOff, _inView);
			long swapStart = Stopwatch.GetTimestamp();
			if (_easing.Planned && _easing.ReadyToSwap(now)) Swap(now);
			long miscStart = Stopwatch.GetTimestamp();
			if (Drawn.HasValue)
			{
				// The sea reaches one update step beyond the far reach, and is covered out to the
				// radius the loaded land fills within the game's water distance.
				_sea.Ensure(_reach + UpdateStep);
				Vector3 at = camera.transform.position;
				float waterReach = WaterDistance();
				_sea.Cover(ZoneLand.CoveredRadius(at.x, at.z, waterReach, _landHas), waterReach);
			}

			long fogStart = Stopwatch.GetTimestamp();
			_fogEnd.Hold(Drawn.HasValue);
			long shadowStart = Stopwatch.GetTimestamp();
			TickShadows();
			TickZoneLook();
			long tickEnd = Stopwatch.GetTimestamp();
			// The sections index the diagnostics' timings. Sections 9 to 13 split what section 6
			// covers, and sections 7 and 8 fall inside section 5.
			FarLandsDiagnostics.Section(0, colourStart - settingsStart);
			FarLandsDiagnostics.Section(1, followStart - colourStart);
			FarLandsDiagnostics.Section(2, planStart - followStart);
			FarLandsDiagnostics.Section(3, swapStart - planStart);
			FarLandsDiagnostics.Section(4, miscStart - swapStart);
			FarLandsDiagnostics.Section(5, tickEnd - miscStart);
			FarLandsDiagnostics.Section(6, settingsStart - tickStart);
			FarLandsDiagnostics.Section(7, fogStart - miscStart);
			FarLandsDiagnostics.Section(8, tickEnd - shadowStart);
			FarLandsDiagnostics.Section(9, followEditsStart - tickStart);
			FarLandsDiagnostics.Section(10, followColoursStart - followEditsStart);
			FarLandsDiagnostics.Section(11, measureStart - followColoursStart);
			FarLandsDiagnostics.Section(12, clipStart - measureStart);
			FarLandsDiagnostics.Section(13, settingsStart - clipStart);

			// Complete means something is shown and no key is still wanted.
			Complete = _coverage.Shown.Count > 0 && !_coverage.HasWanted;
			FarLandsDiagnostics.Complete = Complete;
			FarLandsDiagnostics.Shown = _coverage.Shown.Count;
			FarLandsDiagnostics.Generated = _builder.Generated;
			FarLandsDiagnostics.Loaded = _builder.Loaded;
		}

		private bool InView(TileView view)
		{
			// Tested against the planes Tick computed this frame.
			return GeometryUtility.TestPlanesAABB(_frustum, view.WorldBounds);
		}

		/// <summary>
		/// Does nothing if the coverage refuses the swap. The shown centre is recorded before
		/// ShadowTiles, which reads it, and the game's distant terrain is hidden only once the far
		/// tiles are visible.
		/// </summary>
		private void Swap(float now)
		{
			if (!_coverage.TrySwap(out var releasedLeaving, out var enteringShown)) return;
			_easing.Swapped(now);
			foreach (TileView view in releasedLeaving) Release(view);
			foreach (TileView view in enteringShown) view.Show(true);
			// The published width is twice the reach, on the update step.
			FarLandsReach.Set(_wantedX, _wantedZ, 2f * _reach, UpdateStep);
			_shownX = _wantedX;
			_shownZ = _wantedZ;
			_shownReach = _reach;
			ShadowTiles();
			Drawn = _surface;
			_vanilla.Hide();
			FarLandsDiagnostics.VanillaHidden = true;
			if (FarLandsDiagnostics.FirstSwapSeconds < 0)
				FarLandsDiagnostics.FirstSwapSeconds = Time.realtimeSinceStartup - _created;
			FarLandsDiagnostics.Swaps++;
			CountDrawn();
		}

		/// <summary>
		/// Returns the far detail and, through near, the near detail. With AutoDetail off these are
		/// the raw settings, and the governor's diagnostics are left untouched.
		/// </summary>
		private float Detail(out float near)
		{
			float distance = FarLandsPlugin.TerrainDetail.Value;
			near = FarLandsPlugin.NearDetail.Value;
			if (!FarLandsPlugin.AutoDetail.Value) return distance;
			// The governor's measurement is the far land's own cost, so it is held while something is
			// moving it.
			if (!Complete || Paused() || _easing.Easing) _governor.Skip();
			else if (_governor.Frame(PerfGate.Shared.FrameCounters.GpuMs, Time.unscaledDeltaTime * 1000.0,
					SyncMs())) FarLandsPlugin.Log.LogInfo(
					$"AutoDetail: the GPU was busy {_governor.LastShare:P0} of the frame; " +
					$"terrain detail {_governor.Detail(distance):F1}, near land {_governor.Near(near):F0} m.");
			FarLandsDiagnostics.AutoDetailRaised = _governor.Raised;
			FarLandsDiagnostics.AutoDetailShare = _governor.LastShare;
			near = _governor.Near(near);
			return _governor.Detail(distance);
		}

		// The shadow caster lives only while the far land is on screen and the setting asks for it; a
		// failure turns it off until the next world.
		private void TickShadows()
		{
			bool wanted = FarLandsPlugin.TerrainShadows.Value && !_shadowsFailed && Drawn.HasValue;
			try
			{
				if (!wanted) { StopShadows(); return; }
				if (_farShadows == null)
				{
					_farShadows = FarShadows.TryCreate();
					if (_farShadows == null) { _shadowsFailed = true; return; }
					// A new caster gets the tiles shown now; later swaps and fills hand it the
					// next sets.
					ShadowTiles();
				}
				_farShadows.Tick();
			}
			catch (Exception failure)
			{
				FarLandsPlugin.Log.LogError(
					$"The far shadows are off until the next world: {failure}");
				_shadowsFailed = true;
				FarLandsDiagnostics.ShadowsFailed = true;
				StopShadows();
			}
		}

		/// <summary>
		/// Same lifecycle as the shadows, but the zone look reports a failure through its Failure
		/// property instead of throwing. The failure is latched, so it is logged once.
		/// </summary>
		private void TickZoneLook()
		{
			bool wanted = Drawn.HasValue && !_zoneLookFailed;
			if (!wanted) { StopZoneLook(); return; }
			if (_zoneLook == null)
			{
				_zoneLook = ZoneLook.TryCreate();
				if (_zoneLook == null) { _zoneLookFailed = true; return; }
			}
			if (_zoneLook.Failure == null) return;
			FarLandsPlugin.Log.LogError(
				$"The loaded zones' land keeps the game's fade until the next world: {_zoneLook.Failure}");
			_zoneLookFailed = true;
			FarLandsDiagnostics.ZoneLookFailed = true;
			StopZoneLook();
		}

		private void StopZoneLook()
		{
			if (_zoneLook == null) return;
			_zoneLook.Dispose();
			_zoneLook = null;
		}

		// The far land's shown tiles are the shadow caster's.
		private void ShadowTiles()
		{
			// Without a caster there is nothing to hand over; otherwise it receives every shown
			// tile with the shown centre and reach.
			if (_farShadows == null) return;
			var tiles = new List<TerrainTile>(_coverage.Shown.Count);
			foreach (TileView view in _coverage.Shown.Values) tiles.Add(view.Tile);
			_farShadows.SetTiles(tiles, _shownX, _shownZ, _shownReach);
		}

		private void StopShadows()
		{
			if (_farShadows == null) return;
			_farShadows.Dispose();
			_farShadows = null;
		}

		// The time one screen refresh takes: vSyncCount synchronisations at the refresh rate's length.
		// Zero when there is no synchronisation or the rate is not known.
		private static double SyncMs()
		{
			int count = QualitySettings.vSyncCount;
			double ratio = Screen.currentResolution.refreshRateRatio.value;
			// One sync at 60 Hz gives 16.7 ms, two give 33.3 ms. The ratio test also rejects NaN.
			return count <= 0 || !(ratio > 1) ? 0 : count * 1000.0 / ratio;
		}

		// How far the game simulates around the player, which is where its own water ends.
		private static float WaterDistance()
		{
			// 128 m when the game's network or zone system is not there.
			if (ZNet.instance == null || ZoneSystem.instance == null) return 128f;
			return ZNet.instance.GetSyncedSimulationDistance().NearSimulationDistance * ZoneSystem.instance.m_zoneSize;
		}

		private static bool Paused()
		{
			// Only a teleport counts as paused.
			return Player.m_localPlayer != null && Player.m_localPlayer.IsTeleporting();
		}

		/// <summary>
		/// Fills views from built tiles until the budget runs out or the builder has nothing more.
		/// It never makes more than one new view per call: after one is made, the loop stops as
		/// soon as the pool is empty again. Wanted tiles join the coming set, and tiles for shown
		/// keys replace the shown view at once.
		/// </summary>
		private void Fill(bool dark)
		{
			_clock.Restart();
			double budget = FrameBudget.Shared.Grant(Time.frameCount, FillBudgetMs);
			bool coldDrawn = false;
			while (_clock.Elapsed.TotalMilliseconds < budget && !(_free.Count == 0 && coldDrawn)
				&& TakeNext(out TerrainTile tile))
			{
				bool wanted = _coverage.IsWanted(tile.Key);
				// A tile that is neither wanted nor shown any more is dropped.
				if (!wanted && !_coverage.Shown.ContainsKey(tile.Key)) continue;
				// A tile shaded under an older colour epoch is asked again at the new one.
				if (tile.ColourEpoch != _colours.Epoch) { _builder.Redeliver(tile); continue; }
				// The stale tile is still shown now, and Rebuild asks for a fresh one to follow.
				if (!Fresh(tile)) Rebuild(tile.Key);
				double t0 = _clock.Elapsed.TotalMilliseconds;
				int gc0 = GC.CollectionCount(0);
				TileView view = _free.Count > 0 ? _free.Pop() : null;
				if (view == null) { view = NewView(); FarLandsDiagnostics.NewViews++; coldDrawn = true; }
				double t1 = _clock.Elapsed.TotalMilliseconds;
				view.Fill(tile, _shadows, _surface, _land);
				double t2 = _clock.Elapsed.TotalMilliseconds;
				double ms = t2 - t0;
				FarLandsDiagnostics.FillMsTotal += ms;
				// Slot 0 is overwritten with the time taken to get a view; the slowest fill's six
				// phases are kept.
				TileView.LastFill[0] = t1 - t0;
				if (ms > FarLandsDiagnostics.MaxFillMs)
					Array.Copy(TileView.LastFill, FarLandsDiagnostics.LongestFillPhases, 6);
				FarLandsDiagnostics.MaxFillMs = Math.Max(FarLandsDiagnostics.MaxFillMs, ms);
				bool gc = GC.CollectionCount(0) != gc0;
				if (!gc) FarLandsDiagnostics.MaxFillMsWithoutGc = Math.Max(
					FarLandsDiagnostics.MaxFillMsWithoutGc, ms);
				// A fill over 4 ms counts as slow, and its phases are added up.
				if (ms > 4.0)
				{
					FarLandsDiagnostics.SlowFills++;
					if (gc) FarLandsDiagnostics.SlowFillsWithGc++;
					for (int i = 0; i < 6; i++)
						FarLandsDiagnostics.SlowFillPhases[i] += TileView.LastFill[i];
				}
				if (dark) FarLandsDiagnostics.DarkFills++;
				else FarLandsDiagnostics.PlayFills.Add(ms);
				if (FarLandsDiagnostics.Fills++ == 0) FarLandsDiagnostics.FirstFillMs = ms;
				else FarLandsDiagnostics.MaxLaterFillMs = Math.Max(FarLandsDiagnostics.MaxLaterFillMs, ms);
				if (wanted)
				{
					// Arrive may give back a view it displaced, and that view goes to the pool.
					TileView released = _coverage.Arrive(tile.Key, view);
					if (released != null) Release(released);
				}
				else
				{
					// Not wanted but shown: the new view is shown at once and the old one pooled.
					TileView old = _coverage.Replace(tile.Key, view);
					view.Show(true);
					Release(old);
					_replaced = true;
				}
			}
			// Tells the shared budget this fill is done.
			FrameBudget.Shared.Done();
			if (_replaced)
			{
				_replaced = false;
				ShadowTiles();
				CountDrawn();
			}
		}

		/// <summary>
		/// Returns one held tile per call once easing has stopped; removing it while enumerating is
		/// fine because the method returns right away. During easing, builder tiles that only
		/// replace shown keys are held back. Any other tile for a held key drops the held one.
		/// </summary>
		private bool TakeNext(out TerrainTile tile)
		{
			// Replacements for shown tiles are held back while a folding eases, and handed out after.
			if (!_easing.Easing && _held.Count > 0)
				foreach (var kv in _held) { tile = kv.Value; _held.Remove(kv.Key); return true; }
			while (_builder.TryTake(out tile))
			{
				if (_easing.Easing && !_coverage.IsWanted(tile.Key) && _coverage.Shown.ContainsKey(tile.Key))
					_held[tile.Key] = tile;
				else { _held.Remove(tile.Key); return true; }
			}
			return false;
		}

		// The far land is sunk under the game's loaded zones; a change of them is followed over the
		// shown tiles a little each frame.
		public void SyncLand()
		{
			_clock.Restart();
			int gc0 = GC.CollectionCount(0);
			Camera camera = Utils.GetMainCamera();
			// Without a camera, the wanted centre stands in for the eye.
			Vector3 eye = camera != null ? camera.transform.position : new Vector3(_wantedX, 0f, _wantedZ);
			// The land is read to 30 m inside the game's hide distance, and never below 0.
			_land.Refresh(eye.x, eye.z, Mathf.Max(0f, _gameHide - 30f), out bool reset, out bool changed);
			int sent = 0;
			// A reset sinks every view fully at once and still starts a new pass.
			if (reset)
			{
				foreach (TileView view in _coverage.Views)
					if (view.Sink(_land, true)) sent++;
				changed = true;
			}
			if (changed)
			{
				// A change restarts the pass over a snapshot of the current views, so views added
				// later wait for the next change.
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
			do
			{
				if (_follow[_followNext++].Sink(_land, false)) sent++;
				if (_followNext >= _follow.Count) break;
			}
			while (_clock.Elapsed.TotalMilliseconds < FollowBudgetMs);
			// The pass is unfinished: it goes on from _followNext next call.
			if (_followNext < _follow.Count)
			{
				RecordSync(gc0, sent);
				return;
			}
			_following = false;
			int sunk = 0;
			// The sunk-vertex total is taken only when a whole pass is done.
			foreach (TileView view in _follow) sunk += view.SunkVertices;
			FarLandsDiagnostics.LandChanges++;
			CountDrawn();
			FarLandsDiagnostics.SunkVertices = sunk;
			RecordSync(gc0, sent);
		}

		private void RecordSync(int gc, int sent)
		{
			double ms = _clock.Elapsed.TotalMilliseconds;
			// Only the slowest sync is kept, with its tile count and whether a GC ran during it.
			if (ms <= FarLandsDiagnostics.LandSyncMsMax) return;
			FarLandsDiagnostics.LandSyncMsMax = ms;
			FarLandsDiagnostics.LandSyncTilesAtMax = sent;
			FarLandsDiagnostics.LandSyncGcAtMax = GC.CollectionCount(0) != gc;
		}

		/// <summary>
		/// Returns null when the shader is missing or unsupported; TileMaterial then falls back to
		/// the game's material. The copy is hidden and not saved, and Dispose destroys it.
		/// </summary>
		private static Material FarLandMaterial(Material game)
		{
			var shader = ShaderBundle.Load<Shader>("Assets/Shaders/FarTerrain.shader");
			if (shader == null || !shader.isSupported)
			{
				FarLandsPlugin.Log.LogWarning(
					"The far land shader is unavailable: the far land is drawn as the game draws it " +
					"(dark past 400 m).");
				return null;
			}
			// A copy's scalars carry over; only the shader decides how it is shown.
			var material = new Material(game)
			{
				shader = shader,
				name = "FarLands far land",
				hideFlags = HideFlags.HideAndDontSave,
			};
			return material;
		}

		private static readonly int DiffuseArrayId = Shader.PropertyToID("_DiffuseArrayTex");
		private static readonly int NormalArrayId = Shader.PropertyToID("_NormalArrayTex");
		private static readonly int LayersWholeId = Shader.PropertyToID("_FarLandsLayersWhole");
		private static readonly int HDLayersId = Shader.PropertyToID("_FarLandsHDLayers");
		private readonly Material _ownMaterial;
		private Texture _diffuseArray;
		private Texture _normalArray;

		// The far land takes the near land's texture arrays when they are whole arrays, and the
		// game's distant terrain textures otherwise.
		private void FollowArrays()
		{
			// Without an own material the game's material is used unchanged, so there is nothing
			// to set.
			if (_ownMaterial == null) return;
			Material terrain = null;
			foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
			{
				// The first heightmap that has a material stands for the near land.
				if (heightmap != null && heightmap.m_material != null) { terrain = heightmap.m_material; break; }
			}
			Texture arrays = terrain != null && terrain.HasProperty(DiffuseArrayId)
				? terrain.GetTexture(DiffuseArrayId) : null;
			Texture normals = terrain != null && terrain.HasProperty(NormalArrayId)
				? terrain.GetTexture(NormalArrayId) : null;
			// The near arrays are usable only with at least 16 diffuse layers and a normal array,
			// and when GameArrays does not force the game's textures.
			bool usable = !FarLandsDiagnostics.GameArrays && arrays is Texture2DArray diffuse
				&& diffuse.depth >= 16 && normals is Texture2DArray;
			// Another mod's terrain shader: its layers are taken whole, and from seventeen layers on
			// they carry HD Terrain's mix.
			bool otherShader = usable && terrain.shader != _vanilla.Material.shader;
			_ownMaterial.SetFloat(LayersWholeId, otherShader ? 1f : 0f);
			// With another shader, 16 layers are taken whole, and 17 or more also turn on the HD
			// layer mix.
			bool hdLayers = otherShader && ((Texture2DArray)arrays).depth >= 17;
			_ownMaterial.SetFloat(HDLayersId, hdLayers ? 1f : 0f);
			if (!usable)
			{
				arrays = _vanilla.Material.GetTexture(DiffuseArrayId);
				normals = _vanilla.Material.GetTexture(NormalArrayId);
			}
			// Textures are set and logged only when they change.
			if (arrays != _diffuseArray || normals != _normalArray)
			{
				_ownMaterial.SetTexture(DiffuseArrayId, arrays);
				_ownMaterial.SetTexture(NormalArrayId, normals);
				_diffuseArray = arrays;
				_normalArray = normals;
				// The log line is written only when the source switches between near and game
				// arrays, and on the first setting, since _nearArrays starts null.
				if (_nearArrays != usable)
					FarLandsPlugin.Log.LogInfo(usable
						? $"The far land is drawn with the near land's textures ({Describe(arrays)}; " +
						$"normals {Describe(normals)}" +
						(hdLayers ? "; HD Terrain's layers" : otherShader ? "; another mod's shader" : "") + ")."
						: $"The far land is drawn with the game's distant terrain textures ({Describe(arrays)}).");
				_nearArrays = usable;
			}
		}

		/// <summary>
		/// Null until FollowArrays has set textures once.
		/// </summary>
		private bool? _nearArrays;

		// One of the far land's texture sets, named for the log.
		private static string Describe(Texture texture)
		{
			if (!(texture is Texture2DArray array))
				return texture != null ? texture.GetType().Name : "none";
			// An array with 16 layers of 1024 px and 11 mips reads as "1024 px x 16, 11 mips".
			return $"{array.width} px x {array.depth}, {array.mipmapCount} mips";
		}

		private Material TileMaterial()
		{
			// The game's material when the own one is missing or the game's look is asked for.
			return _ownMaterial == null || FarLandsDiagnostics.GameLandLook ? _vanilla.Material : _ownMaterial;
		}

		/// <summary>
		/// The values last applied to the views; RefreshSettings compares the new ones against
		/// them.
		/// </summary>
		private ShadowCastingMode _shadows;
		private int _tileOverrides;
		private float _snowGloss = 1f;
		private float _snowGlint = 1f;
		private bool _ownLook = true;

		/// <summary>
		/// Runs at most once a second. Views already in use are brought to the new shadows and
		/// surface; pooled views get them in Fill, which passes the current values. A material
		/// switch reaches both the views in use and the pooled ones.
		/// </summary>
		private void RefreshSettings()
		{
			if (Time.unscaledTime < _nextSettings) return;
			_nextSettings = Time.unscaledTime + 1f;
			FollowArrays();
			GrassRadius.Bind();
			ShadowCastingMode shadows = GraphicsSettingsManager.Instance != null
				&& GraphicsSettingsManager.Instance.ActiveSettings.m_distantShadows
					? ShadowCastingMode.On : ShadowCastingMode.Off;
			_gameHide = TerrainHide.Distance();
			// When the loaded zones can be read, the tiles sink under them; otherwise the far land
			// hides at the game's distance.
			FarSurface surface = _land.Readable ? FarSurface.Tiles : FarSurface.Game(_gameHide);
			// The snow's gloss and glint, the tile overrides and the own look decide how the land is
			// drawn; every tile's look is replaced once any of them moves.
			float gloss = FarLandsDiagnostics.FarSnowGloss,
				glint = FarLandsDiagnostics.FarSnowGlint;
			bool ownLook = !FarLandsDiagnostics.GameLandLook;
			bool moved = gloss != _snowGloss || glint != _snowGlint
				|| FarLandsDiagnostics.TileOverrides != _tileOverrides || ownLook != _ownLook;
			if (ownLook != _ownLook)
			{
				Material material = TileMaterial();
				foreach (TileView view in _coverage.Views) view.UseMaterial(material);
				foreach (TileView view in _free) view.UseMaterial(material);
			}
			_ownLook = ownLook;
			_tileOverrides = FarLandsDiagnostics.TileOverrides;
			_snowGloss = gloss;
			_snowGlint = glint;
			// Nothing moved: the views keep their look.
			if (shadows == _shadows && surface.Equals(_surface) && !moved) return;
			if (!surface.Equals(_surface) && !_land.Readable)
				FarLandsPlugin.Log.LogWarning("The game's loaded zones cannot be read: the far land hides "
					+ "behind them the game's way.");
			_shadows = shadows;
			_surface = surface;
			// Drawn follows the surface only after the first swap has set it.
			if (Drawn.HasValue) Drawn = surface;
			foreach (TileView view in _coverage.Views) view.Apply(shadows, surface, _land);
		}

		private void CountDrawn()
		{
			// Counts the shown views that report themselves drawn.
			int drawn = 0;
			foreach (TileView view in _coverage.Shown.Values)
				if (view.Drawn) drawn++;
			FarLandsDiagnostics.DrawnTiles = drawn;
		}

		private void Release(TileView view)
		{
			// Views are hidden and pooled, never destroyed here; only TrimSpare and Dispose
			// destroy them.
			view.Show(false);
			_free.Push(view);
		}

		/// <summary>
		/// Trimming starts above the shown count plus 16 and stops at the larger of shown and
		/// missing plus 16, two views a tick. With 100 shown, 130 missing and 200 pooled, the pool
		/// shrinks to 146; with 120 pooled nothing goes, since 120 is not above 146.
		/// </summary>
		private void TrimSpare()
		{
			// A pool that only grew would keep what the far land once used.
			int keep = _coverage.Shown.Count + MinSpareViews;
			if (_free.Count <= keep) return;
			int work = Math.Max(_coverage.Shown.Count, _coverage.Missing) + MinSpareViews;
			for (int i = 0; i < TrimPerFrame && _free.Count > work; i++) _free.Pop().Destroy();
		}

		private TileView NewView()
		{
			// New views take the current material and the game terrain's layer.
			return new TileView(_root.transform, TileMaterial(), _vanilla.Layer);
		}

		// Past half the drawn reach from where the far land was drawn, the tiles not wanted any more
		// are given up.
		private void GiveUpLeftBehind(Camera camera)
		{
			// Runs only while dark, and never around a swap. With a shown reach of 4000, an eye
			// 2001 m off on either axis drops the unwanted views.
			if (float.IsNaN(_shownX) || _easing.Planned || _easing.Easing) return;
			Vector3 eye = camera.transform.position;
			if (Mathf.Max(Mathf.Abs(eye.x - _shownX), Mathf.Abs(eye.z - _shownZ))
				<= 0.5f * _shownReach) return;
			List<TileView> stale = _coverage.DropUnwanted();
			// Null means nothing was dropped.
			if (stale == null) return;
			foreach (TileView view in stale) Release(view);
			FarLandsDiagnostics.GivenUp += stale.Count;
			CountDrawn();
		}

		// Spare views are made ahead for the missing tiles while the screen is away.
		private const double MakeAheadMs = 4.0;

		/// <summary>
		/// Makes views until the pool covers the missing count, or until 4 ms have passed after at
		/// least one view.
		/// </summary>
		private void MakeAhead()
		{
			int missing = _coverage.Missing;
			if (_free.Count >= missing) return;
			long t0 = Stopwatch.GetTimestamp();
			do { _free.Push(NewView()); FarLandsDiagnostics.ViewsMadeAhead++; }
			while (_free.Count < missing && (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency < MakeAheadMs);
		}

		// The loading screen fully shown.
		private static bool Dark()
		{
			var u = Hud.instance;
			// Counts only when the alpha has reached 0.999.
			return u != null && u.m_loadingScreen != null && u.m_loadingScreen.gameObject.activeInHierarchy
				&& u.m_loadingScreen.alpha >= 0.999f;
		}

		public void Dispose()
		{
			// Everything is given back whatever a step does; the failures are gathered so one cannot
			// leave the rest unreturned, and they surface as a single exception.
			FarLandsLand.Unfollow(_landZones);
			List<Exception> errors = new List<Exception>();
			void Step(Action step, string left = null)
			{
				try { step(); }
				catch (Exception failure) { errors.Add(left == null ? failure : new Exception(left, failure)); }
			}
			Step(_vanilla.Restore, "the game's distant terrain is not back on: no far land until the next world");
			FarLandsDiagnostics.VanillaHidden = false;
			// Drawn is cleared even if the game's terrain failed to come back.
			Drawn = null;
			Step(FarLandsReach.Clear, "FarLands' reach is still published to the other mods");
			Step(_clip.Restore, "the camera's far plane is not given back");
			Step(_fogEnd.Restore, "the game's fog end is not given back");
			Step(_sea.Restore, "the game's sea is not given back its reach");
			Step(_builder.Dispose);
			Step(StopShadows);
			Step(StopZoneLook);
			Step(GrassRadius.Restore);
			// The builder has stopped, so the tiles' meshes can go.
			foreach (TileView view in _coverage.Views) Step(view.Destroy);
			foreach (TileView view in _free) Step(view.Destroy);
			if (_root != null) Step(() => UnityEngine.Object.Destroy(_root));
			if (_ownMaterial != null) Step(() => UnityEngine.Object.Destroy(_ownMaterial));
			// The global diagnostics are reset before any failure is thrown.
			FarLandsDiagnostics.Complete = false;
			FarLandsDiagnostics.Shown = 0;
			if (errors.Count > 0) throw new AggregateException("FarLands could not give everything back", errors);
		}
	}
}
