/*
 * Sets global shader vectors that give far objects the game's pole rings, scaled rings or a
 * region-map look, following the other mod's current mode. Tick is called repeatedly with the
 * world radius. It subscribes once to the link's change event, reruns Apply whenever a change or a
 * new world marks the state dirty, and collects a finished map build. Apply starts a background
 * build of a 1024×1024 byte map when some kind needs it and this world has none; Finish uploads it
 * on the calling thread. A counter bumped by WorldChanged tags each build, so a build for a world
 * since left is dropped and restarted.
 */
using UnityEngine;

namespace FarLands;

/// <summary>
/// Mirrors <see cref="BetterContinentsLink"/>'s pole shader swap on the far world's objects.
/// Each kind of object the swap covers gets one of three looks: the game's rings, the game's rings times the swap's ring scale, or a map of where each pole stands in the world.
/// </summary>
internal static class FarRings
{
	/// <summary>
	/// Shader names used as keys for the link's Covers check, one per kind of far object.
	/// </summary>
	private const string Ground     = "Custom/Heightmap";
	private const string Piece      = "Custom/Piece";
	private const string Vegetation = "Custom/Vegetation";
	private const string Rock       = "Custom/StaticRock";
	private const string Sea        = "Custom/Water";
	/// <summary>
	/// Global ids the far shaders read: one ring vector per kind, then the map's per-kind use
	/// flags, the map texture and its placement vector.
	/// </summary>
	private static readonly int GroundId     = Shader.PropertyToID("_FarRingsGround");
	private static readonly int PieceId      = Shader.PropertyToID("_FarRingsPiece");
	private static readonly int VegetationId = Shader.PropertyToID("_FarRingsVegetation");
	private static readonly int RockId       = Shader.PropertyToID("_FarRingsRock");
	private static readonly int SeaId        = Shader.PropertyToID("_FarRingsSea");
	private static readonly int UseId        = Shader.PropertyToID("_FarRegionUse");
	private static readonly int MapId        = Shader.PropertyToID("_FarRegionMap");
	private static readonly int MapStId      = Shader.PropertyToID("_FarRegionMapST");

	/// <summary>The game's rings.</summary>
	private static readonly Vector4 Game    = new Vector4(4000f, 12000f, 11987.5f, 100f);
	/// <summary>
	/// Given to every covered kind in regions mode, where the map rather than the rings decides the
	/// look.
	/// </summary>
	private static readonly Vector4 Neither = new Vector4(4000f, 99999f, 99999f, 100f);

	/// <summary>
	/// Starts true so the first Tick applies the mode; it is set again by the link's change event,
	/// by WorldChanged and by a finished map for an old world.
	/// </summary>
	private static bool    s_dirty = true;
	/// <summary>
	/// Starting at "off" means an off swap is not logged at the first Apply; only a change to
	/// something else is.
	/// </summary>
	private static string? s_logged = "off";

	private const int MapSize    = 1024;

	/// <summary>
	/// Texel values in the map: north wins where both tests hold, and 0 marks neither.
	/// </summary>
	private const byte MapPoleNorth = 1;
	private const byte MapPoleSouth = 2;

	private static            bool             s_subscribed;
	/// <summary>Bumped whenever the world changes, so an old world's unfinished map is thrown away rather than shown.</summary>
	private static            int              s_world;
	/// <summary>The built map.</summary>
	private static            Texture2D?       s_map;
	/// <summary>The map being built on a thread, and the world and radius it is being built for.</summary>
	private static            System.Threading.Tasks.Task<byte[]>? s_making;
	private static            int              s_makingWorld;
	private static            float            s_makingRadius;
	/// <summary>Which kinds of piece the map portrays, and which world it is the map of.</summary>
	private static            Vector4          s_use   = Vector4.zero;
	/// <summary>
	/// -1 matches no world, since the counter starts at 0, so no map counts as current until Finish
	/// sets it.
	/// </summary>
	private static            int              s_mapWorld = -1;

	/// <summary>The world is about to change: the old world's map, and any map still being built for it, are no longer wanted.</summary>
	public static void WorldChanged()
	{
		// A build in flight keeps its old number, so Finish sees the mismatch and drops its
		// result.
		s_world++;
		// The next Tick reapplies; since the old map's world no longer matches, the use flags go
		// to zero until the new world's map is done.
		s_dirty = true;
	}

	/// <summary>
	/// Keeps the far objects' rings in step with the swap's mode for a world of the given radius.
	/// The map is built on a thread: until it is done, no far object uses it.
	/// </summary>
	public static void Tick(float radius)
	{
		if (!s_subscribed)
		{
			s_subscribed = true;
			BetterContinentsLink.Changed += () => s_dirty = true;
		}
		if (s_dirty)
		{
			s_dirty = false;
			Apply(radius);
		}
		// The map is taken once its thread is done.
		if (s_making is { IsCompleted: true })
			Finish();
	}

	private static void Apply(float radius)
	{
		// A mode this build does not know is better left to the game's own rings than guessed at.
		var mode = BetterContinentsLink.Mode;
		var regions = mode == "regions";
		var scaled = !regions && mode.StartsWith("scale");
		var scale = scaled ? BetterContinentsLink.RingScale : 1f;
		// The negated comparison also rejects a NaN scale. Example: mode "scale" with ring scale 0
		// lands here and falls back to the game's rings at scale 1.
		if (mode != "off" && !regions && (!scaled || !(scale > 0f)))
		{
			FarLandsPlugin.Log.LogWarning(
				$"Better Continents' pole shaders are in a mode FarLands does not know ({mode}, ring scale {scale}): " +
				"the far world draws the game's own poles' rings.");
			regions = scaled = false;
			scale = 1f;
		}
		Shader.SetGlobalVector(GroundId, Rings(Ground, regions, scaled, scale));
		Shader.SetGlobalVector(PieceId, Rings(Piece, regions, scaled, scale));
		Shader.SetGlobalVector(VegetationId, Rings(Vegetation, regions, scaled, scale));
		Shader.SetGlobalVector(RockId, Rings(Rock, regions, scaled, scale));
		Shader.SetGlobalVector(SeaId, Rings(Sea, regions, scaled, scale));
		// By the world's regions, the map decides the look of each kind the swap covers.
		s_use = regions ? new Vector4(Covered(Piece), Covered(Vegetation), Covered(Rock), 0f) : Vector4.zero;
		// The map is made once per world, and only while some kind follows it; until it is done no object uses it.
		var mapped = s_use != Vector4.zero;
		// A build in flight for this world is left to finish rather than started twice; one for an
		// old world is replaced, and its result is never seen.
		if (mapped && s_mapWorld != s_world && (s_making is null || s_makingWorld != s_world))
			Make(radius);
		// Until Finish loads this world's map the flags stay zero, so no object samples a missing
		// or stale map.
		Shader.SetGlobalVector(UseId, mapped && s_mapWorld == s_world ? s_use : Vector4.zero);
		// What the far world follows is logged once, and again only when it changes.
		var swapped = new System.Collections.Generic.List<string>();
		if (regions || scaled)
			foreach (var (shader, thing) in new[] { (Ground, "land"), (Piece, "buildings"), (Vegetation, "trees"), (Rock, "rocks"), (Sea, "sea") })
				if (BetterContinentsLink.Covers(shader))
					swapped.Add(thing);
		var how = regions ? "by the world's regions" : $"at {scale:0.###} times the game's rings";
		var note = swapped.Count == 0 ? "off" : $"{how}: the far {string.Join(", ", swapped)} follow it";
		if (note == s_logged)
			return;
		s_logged = note;
		FarLandsPlugin.Log.LogInfo(swapped.Count == 0
			? "Better Continents' Pole Shader Swap is off: the far world draws the game's own poles' rings."
			: $"Better Continents' Pole Shader Swap draws the poles' looks {note}.");
	}

	/// <summary>1 where the far world plays a kind of piece by the world's map, 0 where it keeps that kind's own pole.</summary>
	private static float Covered(string shader) => BetterContinentsLink.Covers(shader) ? 1f : 0f;

	private static Vector4 Rings(string shader, bool regions, bool scaled, float scale)
	{
		// The game's rings, for what the swap does not cover.
		if (!BetterContinentsLink.Covers(shader))
			return Game;
		if (regions)
			return Neither;
		// Every component is scaled: a scale of 2 gives (8000, 24000, 23975, 200).
		return scaled ? Game * scale : Game;
	}

	/// <summary>
	/// Starts the map of the world's deep north and ash lands for the current world, on a worker thread, since asking the world generator for every texel on the main thread would stall the game.
	/// </summary>
	private static void Make(float radius)
	{
		// World and radius are recorded on the main thread so Finish can check and place the
		// result later.
		s_makingWorld = s_world;
		s_makingRadius = radius;
		s_making = System.Threading.Tasks.Task.Run(() =>
		{
			var texels = new byte[MapSize * MapSize];
			// Texel centres span -radius to radius: for radius 10000 a cell is 19.53125 units and
			// texel 0's centre is at -9990.234375.
			var cell = 2f * radius / MapSize;
			for (var z = 0; z < MapSize; z++)
			{
				var worldZ = -radius + (z + 0.5f) * cell;
				for (var x = 0; x < MapSize; x++)
				{
					var worldX = -radius + (x + 0.5f) * cell;
					// Row-major by z, the layout LoadRawTextureData reads for an R8 texture of
					// this size.
					texels[z * MapSize + x] =
						WorldGenerator.IsDeepnorth(worldX, worldZ) ? MapPoleNorth :
						WorldGenerator.IsAshlands(worldX, worldZ) ? MapPoleSouth :
						byte.MinValue;
				}
			}
			return texels;
		});
	}

	/// <summary>
	/// Takes the finished map and shows it if its world is still the current one.
	/// A map made for an old world is thrown away and a new one asked for.
	/// </summary>
	private static void Finish()
	{
		// Cleared before any check so Tick stops calling Finish for this build.
		var done = s_making!;
		s_making = null;
		if (done.IsFaulted)
		{
			// No rebuild is asked for here; Apply starts one only when something next marks the
			// state dirty, and until then the use flags stay zero.
			FarLandsPlugin.Log.LogWarning($"The map of the world's regions could not be made ({done.Exception?.GetBaseException().Message}): the far objects show neither pole's look.");
			return;
		}
		if (s_makingWorld != s_world)
		{
			// The next Apply starts a build for the current world if it still needs one.
			s_dirty = true;
			return;
		}
		if (s_map == null)
			s_map = new Texture2D(MapSize, MapSize, TextureFormat.R8, false, true) { name = "FarLands world regions", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
		s_map.LoadRawTextureData(done.Result);
		s_map.Apply(updateMipmaps: false, makeNoLongerReadable: false);
		s_mapWorld = s_world;
		Shader.SetGlobalTexture(MapId, s_map);
		// For radius 10000 this is (0.0512, 512, 1023, 0): a world x of -10000 times the first
		// plus the second gives 0 and +10000 gives 1024, the edges of Make's grid; 1023 is the
		// last texel index.
		Shader.SetGlobalVector(MapStId, new Vector4(MapSize / (2f * s_makingRadius), MapSize / 2f, MapSize - 1f, 0f));
		// The map is there now, so the far objects may use it.
		Shader.SetGlobalVector(UseId, s_use);
	}
}
