// Stand-in for the game's own types that the plug-in uses: only the members src/ calls.
// The world is a plain one made from a seed (smooth noise for height, rings for biomes);
// networking, scenes and weather are plain holders that a host fills in. It is not the game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A zone coordinate in shorts; y holds the zone's z.</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static readonly ZDOID None = default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID v && Equals(v);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

/// <summary>One saved object of the world: prefab, place and a bag of values by hash.</summary>
public class ZDO
{
    public ZDOID m_uid;
    /// <summary>Whether the scene has made the object's live instance.</summary>
    public bool Created;
    /// <summary>Whether the object is seen from afar, past the loaded zones.</summary>
    public bool Distant;
    public uint DataRevision;
    int _prefab;
    Vector3 _position;
    Quaternion _rotation = Quaternion.identity;
    readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 p) => _position = p;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion r) => _rotation = r;
    public Vector2s GetSector() => ZoneSystem.GetZone(_position);
    T Get<T>(int hash, T fallback) => _values.TryGetValue(hash, out var v) && v is T t ? t : fallback;
    public void Set(int hash, object value) { _values[hash] = value; DataRevision++; }
    public int GetInt(int hash, int fallback = 0) => Get(hash, fallback);
    public int GetInt(string name, int fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public long GetLong(int hash, long fallback = 0) => Get(hash, fallback);
    public long GetLong(string name, long fallback = 0) => Get(name.GetStableHashCode(), fallback);
    public float GetFloat(int hash, float fallback = 0f) => Get(hash, fallback);
    public float GetFloat(string name, float fallback = 0f) => Get(name.GetStableHashCode(), fallback);
    public Vector3 GetVec3(int hash, Vector3 fallback) => Get(hash, fallback);
    public byte[] GetByteArray(int hash, byte[] fallback = null) => Get(hash, fallback);
    public byte[] GetByteArray(string name, byte[] fallback = null) => Get(name.GetStableHashCode(), fallback);
    public bool GetByteArray(int hash, out byte[] value) { value = Get<byte[]>(hash, null); return value != null; }
    public string GetString(int hash, string fallback = "") => Get(hash, fallback);
    public bool GetBool(int hash, bool fallback = false) => Get(hash, fallback);
}

public static class StringExtensionMethods
{
    /// <summary>A hash of a string that is the same on every run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < s.Length; i += 2)
            {
                a = ((a << 5) + a) ^ s[i];
                if (i + 1 < s.Length) b = ((b << 5) + b) ^ s[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    public Action<ZDO> m_onZDODestroyed;
    public readonly Dictionary<ZDOID, ZDO> Objects = new Dictionary<ZDOID, ZDO>();
    readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> _portals = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    List<ZDO>[] m_objectsBySector = new List<ZDO>[512 * 512];
    public ZDO GetZDO(ZDOID id) => Objects.TryGetValue(id, out var z) ? z : null;
    /// <summary>Adds a saved object, in its sector's bucket as well, as a loaded world holds it.</summary>
    public ZDO Add(ZDO zdo)
    {
        Objects[zdo.m_uid] = zdo;
        uint sector = ZoneSystem.SectorToIndex(zdo.GetSector()).Sector;
        if (sector < m_objectsBySector.Length) (m_objectsBySector[sector] ??= new List<ZDO>()).Add(zdo);
        return zdo;
    }
    /// <summary>The portal objects, by the sector they stand in.</summary>
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => _portals;
    /// <summary>
    /// distantArea and distantObjects are ignored, and every saved object is scanned instead of the
    /// sector buckets. In the game, distantObjects is filled with distant objects from the wider
    /// ring; here that list is never touched.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, int area, int distantArea, List<ZDO> objects, List<ZDO> distantObjects = null)
    {
        foreach (var z in Objects.Values)
        {
            var s = z.GetSector();
            if (Math.Abs(s.x - sector.x) <= area && Math.Abs(s.y - sector.y) <= area) objects.Add(z);
        }
    }
}

public class ZPackage
{
    /// <summary>
    /// Items are kept as boxed values, not as bytes as in the game's package. Each read must use
    /// the exact type written at that place: reading an int as a long throws InvalidCastException
    /// here, and reading past the end throws ArgumentOutOfRangeException.
    /// </summary>
    readonly List<object> _items = new List<object>();
    int _read;
    public void Write(int v) => _items.Add(v);
    public void Write(long v) => _items.Add(v);
    public void Write(uint v) => _items.Add(v);
    public void Write(float v) => _items.Add(v);
    public void Write(bool v) => _items.Add(v);
    public void Write(string v) => _items.Add(v);
    public int ReadInt() => (int)_items[_read++];
    public long ReadLong() => (long)_items[_read++];
    public uint ReadUInt() => (uint)_items[_read++];
    public float ReadSingle() => (float)_items[_read++];
    public bool ReadBool() => (bool)_items[_read++];
    public string ReadString() => (string)_items[_read++];
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody => 0;
    readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();
    public void Register(string name, Action<long> handler) => _handlers[name] = (s, p) => handler(s);
    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage => _handlers[name] = (s, p) => handler(s, (T)p[0]);
    public void InvokeRoutedRPC(string name, params object[] parameters) => InvokeRoutedRPC(Everybody, name, parameters);
    /// <summary>Delivers at once to this machine's own handler: the stand-in has no peers.</summary>
    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        // The target is ignored, and the sender given to the handler is always 0. The game sends
        // the call over the network and passes the sending peer's id. A name with no handler does
        // nothing.
        if (_handlers.TryGetValue(name, out var h)) h(0, parameters);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public bool Ready = true;
    public bool IsReady() => Ready;
}

public class SimulationDistance
{
    public int NearSimulationDistance = 2;
    public int TotalSimulationDistance = 4;
    public bool IsClassic = true;
}

public class World { public int m_seed; public string m_seedName = ""; public long m_uid; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    public bool Server = true;
    public double Seconds;
    public Vector3 ReferencePosition;
    public SimulationDistance Distance = new SimulationDistance();
    public bool IsServer() => Server;
    public SimulationDistance GetSyncedSimulationDistance() => Distance;
    public Vector3 GetReferencePosition() => ReferencePosition;
    public long GetWorldUID() => World?.m_uid ?? 0;
    public double GetTimeSeconds() => Seconds;
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Seconds);
    public ZNetPeer GetServerPeer() => Server ? null : new ZNetPeer();
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>();
}

public class ZNetView : MonoBehaviour
{
    public ZDO Zdo;
    public bool m_distant;
    public ZDO GetZDO() => Zdo;
    public bool IsValid() => Zdo != null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) ? view : null;
    public GameObject FindInstance(ZDOID id) => ZDOMan.instance?.GetZDO(id) is ZDO zdo ? FindInstance(zdo)?.gameObject : null;
    /// <summary>Makes the live object of a saved one from its prefab.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        // The game instantiates a copy of the prefab with all its components. This makes an empty
        // object with the prefab's name and only a ZNetView. A hash with no matching prefab gives
        // null and leaves Created false.
        var prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        var made = new GameObject(prefab.name);
        made.transform.position = zdo.GetPosition();
        made.transform.rotation = zdo.GetRotation();
        var view = made.AddComponent<ZNetView>();
        view.Zdo = zdo;
        m_instances[zdo] = view;
        zdo.Created = true;
        return made;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895,
    }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    public Material m_material;
    static readonly List<Heightmap> s_all = new List<Heightmap>();
    public static List<Heightmap> GetAllHeightmaps() => s_all;
    public static float GetLodHideDistance() => 128f;
    public static Color GetBiomeColor(Biome biome) => biome switch
    {
        Biome.Swamp => new Color(1f, 0f, 0f, 0f), Biome.Mountain => new Color(0f, 1f, 0f, 0f),
        Biome.BlackForest => new Color(0f, 0f, 1f, 0f), Biome.Plains => new Color(0f, 0f, 0f, 1f),
        Biome.AshLands => new Color(1f, 0f, 0f, 1f), Biome.DeepNorth => new Color(0f, 1f, 0f, 0f),
        Biome.Mistlands => new Color(0f, 0f, 1f, 1f), _ => new Color(0f, 0f, 0f, 0f),
    };
    public static Color GetBiomeColor(BiomeSector sector) => GetBiomeColor(sector.Biome);
    /// <summary>
    /// Reads the world generator's height at the point for any heightmap, and returns true whenever
    /// a generator exists. The game samples this heightmap's own grid and returns false outside it.
    /// With no generator, the height is 0 and the result is false.
    /// </summary>
    public bool GetHeight(Vector3 at, out float height)
    {
        height = WorldGenerator.instance?.GetHeight(at.x, at.z) ?? 0f;
        return WorldGenerator.instance != null;
    }
    public static bool GetHeight(Vector3 at, out float height, int unused = 0)
    {
        height = WorldGenerator.instance?.GetHeight(at.x, at.z) ?? 0f;
        return WorldGenerator.instance != null;
    }
}

public class HeightmapBuilder
{
    public class HMBuildData
    {
        public Vector3 m_center;
        public int m_width;
        public float m_scale;
        public float[] m_baseHeights;
        public Color[] m_baseMask;
        public Heightmap.Biome[] m_cornerBiomes;
    }
}

public class TerrainLod : MonoBehaviour { Material m_material; }

public class AltBiome { public string m_name = ""; public List<string> m_blockVegetationNames = new List<string>(); }

public class BiomeSector
{
    public static readonly BiomeSector Empty = new BiomeSector();
    public static readonly BiomeSector EmptyMeadows = new BiomeSector();
    public static readonly BiomeSector EmptyEdge = new BiomeSector();
    public static readonly BiomeSector EmptyBlackForest = new BiomeSector();
    public List<AltBiome> AltBiomes = new List<AltBiome>();
    public Heightmap.Biome Biome;
}

public class BiomeData { public BiomeSector[] Sectors = Array.Empty<BiomeSector>(); }

/// <summary>The world's land from its seed: heights from smooth noise, biomes in rings from the centre.</summary>
public class WorldGenerator
{
    public static WorldGenerator instance;
    public class WorldData { public BiomeData m_biomeData = new BiomeData(); }
    public WorldData m_world = new WorldData();
    int m_version = 2;
    List<Vector3> m_rivers = new List<Vector3>();
    List<Vector3> m_lakes = new List<Vector3>();
    readonly int _seed;
    readonly float _offX, _offZ;

    public WorldGenerator(int seed)
    {
        _seed = seed;
        var random = new System.Random(seed);
        _offX = random.Next(-10000, 10000);
        _offZ = random.Next(-10000, 10000);
        var biomes = (Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome));
        m_world.m_biomeData.Sectors = Array.ConvertAll(biomes, b => new BiomeSector { Biome = b });
    }

    /// <summary>Smooth value noise in [0, 1] over a grid of hashed corners.</summary>
    static float Noise(float x, float z)
    {
        int ix = Mathf.FloorToInt(x), iz = Mathf.FloorToInt(z);
        float fx = x - ix, fz = z - iz;
        fx = fx * fx * (3f - 2f * fx); fz = fz * fz * (3f - 2f * fz);
        float a = Mathf.Lerp(Corner(ix, iz), Corner(ix + 1, iz), fx), b = Mathf.Lerp(Corner(ix, iz + 1), Corner(ix + 1, iz + 1), fx);
        return Mathf.Lerp(a, b, fz);
    }

    static float Corner(int x, int z)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + z * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            return (h ^ (h >> 16)) / (float)uint.MaxValue;
        }
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world.m_seed);
    public int GetSeed() => _seed;

    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float r = Mathf.Sqrt(x * x + z * z);
        if (IsAshlands(x, z)) return Heightmap.Biome.AshLands;
        if (IsDeepnorth(x, z)) return Heightmap.Biome.DeepNorth;
        if (BaseHeight(x, z) <= oceanLevel) return Heightmap.Biome.Ocean;
        if (r < 2000f) return Heightmap.Biome.Meadows;
        if (r < 4000f) return Noise((x + _offX) * 0.001f, (z + _offZ) * 0.001f) > 0.5f ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (r < 6000f) return BaseHeight(x, z) > 0.4f ? Heightmap.Biome.Mountain : Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }
    public Heightmap.Biome GetBiome(Vector3 at) => GetBiome(at.x, at.z);

    float BaseHeight(float x, float z)
    {
        float n = Noise((x + _offX) * 0.0007f, (z + _offZ) * 0.0007f) * 0.7f
                + Noise((x + _offX) * 0.004f, (z + _offZ) * 0.004f) * 0.3f;
        float edge = Mathf.Clamp01((Mathf.Sqrt(x * x + z * z) - 9500f) / 500f);
        return n - edge;
    }

    public float GetHeight(float x, float z) => GetBiomeHeight(GetBiome(x, z), x, z, out _);

    /// <summary>
    /// The biome, preGeneration and shape arguments are ignored and the mask is always black,
    /// unlike the game, which shapes height per biome. Every biome gets (BaseHeight - 0.05) * 200 +
    /// 30, so a base of 0.3 gives 80.
    /// </summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float x, float z, out Color mask, bool preGeneration = false, bool shape = false)
    {
        mask = Color.black;
        return (BaseHeight(x, z) - 0.05f) * 200f + 30f;
    }

    public BiomeSector GetBiomeSector(Vector3 at, bool preGeneration = false) => GetBiomeSector(at.x, at.z);
    /// <summary>The stand-in's world has one sector for each biome.</summary>
    public BiomeSector GetBiomeSector(float x, float z)
    {
        var biome = GetBiome(x, z);
        return Array.Find(m_world.m_biomeData.Sectors, s => s.Biome == biome) ?? BiomeSector.Empty;
    }
    public static float GetForestFactor(Vector3 at) => Noise(at.x * 0.01f, at.z * 0.01f) * 2f;
    public static bool IsAshlands(float x, float z) => z < -9000f + Mathf.Abs(x) * 0.2f && x * x + z * z > 64000000f;
    public static bool IsDeepnorth(float x, float z) => z > 9000f - Mathf.Abs(x) * 0.2f && x * x + z * z > 64000000f;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float ZoneSize = 64f;
    public float m_zoneSize = ZoneSize;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    Dictionary<Vector2s, object> m_zones = new Dictionary<Vector2s, object>();
    Dictionary<int, ZoneLocation> m_locationsByHash = new Dictionary<int, ZoneLocation>();

    public void Load(Vector2s zone) { m_zones[zone] = zone; m_generatedZones.Add(zone); }
    public static Vector2s GetZone(Vector3 at) => new Vector2s(Mathf.FloorToInt((at.x + ZoneSize / 2) / ZoneSize), Mathf.FloorToInt((at.z + ZoneSize / 2) / ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * ZoneSize, 0f, zone.y * ZoneSize);
    public bool IsZoneLoaded(Vector2s zone) => m_zones.ContainsKey(zone);
    public bool IsZoneLoaded(Vector3 at) => IsZoneLoaded(GetZone(at));
    public bool IsZoneGenerated(Vector2s zone) => m_generatedZones.Contains(zone);
    public static bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius) => Math.Abs(a.x - b.x) <= radius && Math.Abs(a.y - b.y) <= radius;
    /// <summary>The round test outside classic simulation distance; the stand-in uses one circle for the near and the distant area.</summary>
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool distantArea) => (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) <= radius * radius;
    /// <summary>
    /// Always returns true, with height 0 when there is no world generator. The game casts a ray at
    /// the terrain and can return false.
    /// </summary>
    public bool GetGroundHeight(Vector3 at, out float height) { height = WorldGenerator.instance?.GetHeight(at.x, at.z) ?? 0f; return true; }

    public struct SectorIndex { public uint Sector; }
    /// <summary>The index of a zone in the world's flat sector array.</summary>
    public static SectorIndex SectorToIndex(Vector2s s)
    {
        const int width = 512, half = width / 2;
        int x = s.x + half, y = s.y + half;
        return new SectorIndex { Sector = x < 0 || y < 0 || x >= width || y >= width ? uint.MaxValue : (uint)(y * width + x) };
    }

    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min, m_max = 10f;
        public bool m_forcePlacement, m_snapToWater, m_inForest, m_surroundCheckVegetation, m_blockCheck = true;
        public float m_scaleMin = 1f, m_scaleMax = 1f, m_randTilt, m_chanceToUseGroundTilt;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minVegetation, m_maxVegetation;
        public float m_surroundCheckDistance = 20f;
        public int m_surroundCheckLayers = 2;
        public float m_surroundBetterThanAverage;
        public float m_minOceanDepth, m_maxOceanDepth, m_minTilt, m_maxTilt = 90f;
        public float m_terrainDeltaRadius, m_maxTerrainDelta = 2f, m_minTerrainDelta, m_groundOffset;
        public int m_groupSizeMin = 1, m_groupSizeMax = 1;
        public float m_groupRadius, m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f;
        public string AltBiomeParent;
    }

    public class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
    }
}

namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;
        public bool IsValid => Asset != null;
        /// <summary>The stand-in holds its asset already, so it is loaded whenever it is there.</summary>
        public bool IsLoaded => Asset != null;
        public bool IsLoading => false;
        public string name => Asset != null ? Asset.name : "";
        /// <summary>
        /// Loading and release do nothing here, and IsLoading is never true. The asset is there
        /// only if the host set Asset, whereas the game loads it by its reference.
        /// </summary>
        public void LoadAsync() { }
        public void Load() { }
        public void Release() { }
    }
}

public class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet, m_isFreezing;
    public float m_snowBuildup;
    public GameObject[] m_psystems = Array.Empty<GameObject>();
    public float m_sunHorizonTransitionH = 0.04f, m_sunHorizonTransitionL = 0.03f;
    public float m_fogDensityDay = 0.001f, m_fogDensityNight = 0.001f;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public Light m_dirLight;
    public float m_transitionDuration = 2f;
    public float _SnowGlintStrength;
    EnvSetup m_currentEnv = new EnvSetup(), m_prevEnv, m_nextEnv;
    float m_transitionTimer;
    public float DayFraction;
    public long m_dayLengthSec = 1200;
    public float m_sunHorizonTransitionH = 0.08f, m_sunHorizonTransitionL = 0.02f;
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public int GetDay() => (int)((ZNet.instance?.GetTimeSeconds() ?? 0) / m_dayLengthSec);
    /// <summary>Sets the day's light and fog from the weather, as the game does each frame.</summary>
    void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        // Only the current weather, fog on and fog density are set. The night, morning and evening
        // amounts, dt, the light, colours and env.m_psystems are unused, unlike in the game's
        // update. For example, dayInt 0.5 with densities 0.001 by night and 0.003 by day gives
        // 0.002.
        m_currentEnv = env;
        RenderSettings.fog = true;
        RenderSettings.fogDensity = Mathf.Lerp(env.m_fogDensityNight, env.m_fogDensityDay, dayInt);
    }
    public void Step(EnvSetup env, float dt) => SetEnv(env, DayFraction, 1f - DayFraction, 0f, 0f, dt);
    public float GetDayFraction() => DayFraction;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public float m_amount, m_scaleMin = 1f, m_scaleMax = 1f;
    }
    public List<Clutter> m_clutter = new List<Clutter>();
    public float m_distance = 40f;
    public int Resets;
    /// <summary>Throws away the grass patches within the radius, to be made again; the stand-in counts the resets.</summary>
    public void ResetGrass(Vector3 center, float radius) => Resets++;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    public bool Teleporting;
    public bool IsTeleporting() => Teleporting;
    public readonly List<string> Messages = new List<string>();
    /// <summary>
    /// Keeps the text in Messages and ignores the type, where the game shows it on screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text) => Messages.Add(text);
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public static bool UserHidden;
    public static bool IsUserHidden() => UserHidden;
}

public enum LiquidType { Water, Tar, All = 10 }

/// <summary>
/// waveFactor and type are ignored, so the level never includes waves, unlike the game's.
/// </summary>
public static class Floating
{
    /// <summary>The sea level wherever there is a world; -10000 where there is none.</summary>
    public static float GetLiquidLevel(Vector3 at, float waveFactor = 1f, LiquidType type = LiquidType.All) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class Water : MonoBehaviour
{
    public float m_drawDistance = 300f;
    public void ApplySettings() { }
}

public class WaterVolume : MonoBehaviour { }

public class GraphicsSettingsManager
{
    public class GraphicsSettings { public bool m_distantShadows = true; }
    public static GraphicsSettingsManager Instance;
    public GraphicsSettings ActiveSettings = new GraphicsSettings();
}

public static class Version
{
    public static string Number = "0.0.0";
    public static string GetVersionString(bool includeMercurialHash = false) => Number;
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public class RoomData { public SoftReferenceableAssets.SoftReference<GameObject> m_prefab; public Room.Theme m_theme; }
    public readonly Dictionary<int, RoomData> Rooms = new Dictionary<int, RoomData>();
    public RoomData GetRoom(int hash) => Rooms.TryGetValue(hash, out var room) ? room : null;
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, Max, All = 100 }
    public PieceCategory m_category;
    public string m_name = "";
}

public class Room : MonoBehaviour
{
    [Flags] public enum Theme { Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64 }
    public Theme m_theme;
}

public class WearNTear : MonoBehaviour { }
public class Leviathan : MonoBehaviour { }
public class LocationProxy : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { public Room.Theme m_themes; }
public class LodFadeInOut : MonoBehaviour { }
public class Pickable : MonoBehaviour { public GameObject m_hideWhenPicked; }
public class TreeBase : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { public GameObject m_spawnWhenDestroyed; }
public class Ship : MonoBehaviour { }
public class Location : MonoBehaviour { public Transform m_interiorTransform; }
public class RandomSpawn : MonoBehaviour { public GameObject m_OffObject; }
public class RandomObject : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class HoverText : MonoBehaviour { }
public class DropOnDestroyed : MonoBehaviour { }
public class Vagon : MonoBehaviour { }
/// <summary>A zone's saved land edits.</summary>
public class TerrainComp : MonoBehaviour { void Load() { } }
public enum RenderGroup { Always, Overworld, Interior }
public class RenderGroupSubscriber : MonoBehaviour { public RenderGroup Group; }

/// <summary>Draws a mesh many times; the stand-in only holds its settings.</summary>
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public bool m_useLod;
    public float m_lodMaxDistance = 100f;
    public UnityEngine.Rendering.ShadowCastingMode m_shadowCasting = UnityEngine.Rendering.ShadowCastingMode.Off;
}

/// <summary>The game's particle mist around the player; m_maxDistance is how far it reaches.</summary>
public class ParticleMist : MonoBehaviour
{
    public static ParticleMist instance;
    public float m_maxDistance = 270f;
}

public class LightFlicker : MonoBehaviour
{
    public enum LightFlashSettings { None, Lower, Higher, Normal }
    public float m_flickerIntensity = 0.1f, m_flickerSpeed = 10f;
    public LightFlashSettings m_flashSetting = LightFlashSettings.Normal;
    public float m_flashMultiplier = 1f;
}

public class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
    public float m_secPerFuel = 3f;
}

/// <summary>The hashes of the saved values the plug-in reads.</summary>
public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode(), s_fuel = "fuel".GetStableHashCode(),
        s_lastTime = "lastTime".GetStableHashCode(), s_dead = "dead".GetStableHashCode(),
        s_TCData = "TCData".GetStableHashCode(), s_creator = "creator".GetStableHashCode(),
        s_location = "location".GetStableHashCode(), s_roomData = "roomData".GetStableHashCode(),
        s_scaleHash = "scale".GetStableHashCode(), s_scaleScalarHash = "scaleScalar".GetStableHashCode();
}

/// <summary>The game's own settings the plug-in reads.</summary>
public static class Settings
{
    public static bool ReduceFlashingLights;
}

/// <summary>A mist area's mister: how wide and high its mist stands.</summary>
public class Mister : MonoBehaviour
{
    public float m_radius = 20f, m_height = 10f;
}
