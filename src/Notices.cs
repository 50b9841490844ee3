/*
 * Small self-contained details, gathered together:
 *
 *   - LoadedNotice, which says when loading has finished.
 *
 *   - LoadedZoneMask, which keeps, for every zone around the player, how much of it is loaded,
 *     as a small texture;
 *
 *   - LocationParts, which splits a location's prefab into what may be drawn far off and what
 *     has to be left out;
 *
 *   - LocationPrefabs, which loads those prefabs and holds them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FarLands;

/* Measures how long loading takes, and says so once. */
internal sealed class LoadedNotice
{
    /// <summary>
    /// NaN marks "not begun"; Begin sets the start time only while it is NaN, so calling Begin
    /// again keeps the first time until Reset.
    /// </summary>
    float _startedAt = float.NaN;
    bool _told;

    /// <summary>
    /// True only between the first Begin and the one time Loaded tells; before Begin, or after
    /// telling, Loaded returns at once.
    /// </summary>
    public bool Waiting => !_told && !float.IsNaN(_startedAt);

    public void Begin()
    {
        if (float.IsNaN(_startedAt))
            _startedAt = Time.unscaledTime;
    }

    /// <summary>
    /// Returns to the unbegun state, so a later Begin starts a new clock and Loaded can tell once
    /// more.
    /// </summary>
    public void Reset()
    {
        _startedAt = float.NaN;
        _told = false;
    }

    /*
     * Logged, and shown if that is wanted, once. When it is to be shown, it waits until the player
     * can see it: saying it while the loading screen still covers the game would be telling the dark.
     */
    public void Loaded(string parts)
    {
        if (!Waiting)
            return;

        // With showing off, the first Loaded call after Begin logs at once; with it on, Loaded
        // returns without marking itself told until CanSee passes, so later calls keep trying.
        bool show = FarLandsPlugin.LoadedMessage.Value;
        Player player = Player.m_localPlayer;

        if (show && !CanSee(player))
            return;

        // Marked before anything is output, so the message goes out once per Begin/Reset cycle.
        _told = true;

        // Example: begun at 12.0 s and told at 47.36 s gives 35.36, logged as "35.4 s" and shown
        // as "35 s".
        float took = Time.unscaledTime - _startedAt;
        FarLandsPlugin.Log.LogInfo($"Finished loading in {took:F1} s ({parts}).");

        if (show)
            player.Message(MessageHud.MessageType.TopLeft, $"FarLands has finished loading ({took:F0} s)");
    }

    /* Not while teleporting, with the HUD hidden, or while the loading screen is still showing. */
    static bool CanSee(Player player)
    {
        Hud hud = Hud.instance;

        // A missing player also fails here, so the player.Message call below only runs with a
        // player.
        if (player == null || player.IsTeleporting() || MessageHud.instance == null || hud == null || Hud.IsUserHidden())
            return false;

        CanvasGroup loading = hud.m_loadingScreen;

        // The loading screen counts as gone when it is missing, inactive in the hierarchy, or
        // fully transparent.
        return loading == null || !loading.gameObject.activeInHierarchy || loading.alpha <= 0f;
    }
}

/*
 * How much is loaded in each zone of a square around the player:
 *
 *   - 0 where nothing is counted;
 *   - 128 where something stands in the distant ring;
 *   - 255 in the near area, once everything there is standing (or has been waited on long enough).
 *
 * A zone that is still filling is watched for at most FillLimit seconds before it is taken as full.
 */
internal sealed class LoadedZoneMask : System.IDisposable
{
    /// <summary>
    /// The window is Size × Size zones, moved by Follow so the given position's zone is near its
    /// middle.
    /// </summary>
    public const int Size = 64;

    const float Interval = 0.5f;

    public const float FillLimit = 10f;

    /// <summary>
    /// The three bytes written per texel by Compose: a full near zone wins over a ring zone with
    /// something standing.
    /// </summary>
    const byte Nothing = 0;
    const byte OutsideClassic = 128;
    const byte Known = 255;

    enum Area : byte { Out, Ring, Near }

    /// <summary>
    /// May be null; then sectors is null, every zone counts as standing, and Count returns zeros.
    /// </summary>
    readonly ZoneTrees _trees;
    /// <summary>
    /// What the texture holds, row-major with index row * Size + column; _all marks full near zones
    /// and _distant marks zones where something stands.
    /// </summary>
    readonly byte[] _bits = new byte[Size * Size];
    readonly bool[] _all = new bool[Size * Size];
    readonly bool[] _distant = new bool[Size * Size];
    /* The window before it moved; Follow copies what overlaps across. */
    readonly bool[] _allBefore = new bool[Size * Size];
    readonly bool[] _distantBefore = new bool[Size * Size];
    /* Keyed by the zone, not the slot, so one moving under the window keeps its clock. */
    readonly Dictionary<Vector2s, float> _filling = new();
    /// <summary>
    /// Keys copies _filling's keys into this list, so _filling can be changed while those keys are
    /// walked.
    /// </summary>
    readonly List<Vector2s> _scratch = new();
    /// <summary>
    /// Raised each time the texture is uploaded again, so readers can tell it has changed.
    /// </summary>
    public int Version { get; private set; }

    /// <summary>
    /// Halved so that column + x - _originX in Follow cannot overflow; the first Follow then finds
    /// every old slot out of range and starts empty.
    /// </summary>
    int _originX = int.MinValue / 2, _originZ = int.MinValue / 2;
    /// <summary>
    /// Placeholders that the first Classify overwrites with the synced simulation distances.
    /// </summary>
    int _near = -1, _total = -1;
    Vector2s _reference = new(short.MinValue, short.MinValue);
    /// <summary>
    /// _next starts at 0, so the first Refresh with the game systems present takes the full pass.
    /// </summary>
    float _next, _last;
    bool _classic;

    public Texture2D Texture { get; }

    /* Where the texture's corner is, in world metres, then the size of one zone. */
    public Vector4 Origin { get; private set; } = new(1e9f, 1e9f, 64f, 64f);

    public LoadedZoneMask(ZoneTrees trees)
    {
        _trees = trees;

        // One byte per texel without mipmaps, matching _bits; the last argument asks for linear
        // data.
        Texture = new Texture2D(Size, Size, TextureFormat.R8, false, true) { name = "FarLands loaded zones" };

        /* Nearest — blocky, one texel per zone. */
        Texture.filterMode = FilterMode.Point;
        Texture.wrapMode = TextureWrapMode.Clamp;
        // Uploads the all-zero window so the texture starts as "nothing loaded".
        Texture.SetPixelData(_bits, 0);
        Texture.Apply(false);
    }

    /* Asked for often; the whole window is only looked at again every Interval. */
    public void Refresh(Vector3 position)
    {
        // Without these game systems nothing is changed, not even the timers.
        if (ZoneSystem.instance == null || ZNet.instance == null || ZDOMan.instance == null)
            return;

        // Fetched once per call and handed to every count below.
        List<ZDO>[] sectors = _trees != null ? ZoneTrees.Sectors() : null;
        float now = Time.unscaledTime;

        /* While there is no player, or it is teleporting, the zones still filling wait from now. */
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting())
            foreach (Vector2s zone in Keys())
                _filling[zone] = now;

        /* Whether the reference, the two radii or the classic mode have changed since last time. */
        Vector2s reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        SimulationDistance values = ZNet.instance.GetSyncedSimulationDistance();
        bool moved = false;

        // Three cases: every Interval the window follows and everything is classified; between
        // those, a change of reference, distances or mode reclassifies at once; otherwise only the
        // filling zones are looked at.
        if (now >= _next)
        {
            _next = now + Interval;

            // The window follows the given position, while areas are measured from ZNet's
            // reference position; the two zones can differ.
            moved = Follow(ZoneSystem.GetZone(position));
            Classify(reference, values, sectors, now, recheck: true);
        }
        else if (reference != _reference || values.NearSimulationDistance != _near ||
            values.TotalSimulationDistance != _total || values.IsClassic != _classic)
        {
            // Classify finds changed true here, so ring zones are rechecked just as in the full
            // pass, only without moving the window.
            Classify(reference, values, sectors, now, recheck: false);
        }
        else
        {
            /* Nothing of that has changed, but the zones still filling are looked at again. */
            foreach (Vector2s zone in Keys())
            {
                // A filling zone that slid out of the window has no slot and loses its clock.
                int k = Index(zone);

                if (k < 0)
                    _filling.Remove(zone);
                else
                    Fill(k, zone, sectors, now);
            }
        }

        _last = now;

        // Runs on every call, but uploads only when a byte differs or the window moved.
        Compose(moved);
    }

    List<Vector2s> Keys()
    {
        _scratch.Clear();
        _scratch.AddRange(_filling.Keys);

        return _scratch;
    }

    /* Moves the window to be centred on the given zone, keeping what overlaps. */
    bool Follow(Vector2s centre)
    {
        // Example: centre zone (10, -3) gives x = -22 and z = -35, so the window covers zones
        // -22..41 across and -35..28 down.
        int x = centre.x - Size / 2, z = centre.y - Size / 2;

        if (x == _originX && z == _originZ)
            return false;

        // Copied first because the move reads and writes the same arrays; in place, a slot could
        // be overwritten before it is read.
        Array.Copy(_all, _allBefore, _all.Length);
        Array.Copy(_distant, _distantBefore, _distant.Length);

        for (int row = 0; row < Size; row++)
            for (int column = 0; column < Size; column++)
            {
                // Example: moved one zone east, x = _originX + 1, so slot column c takes old
                // column c + 1, and the last column reads u = 64, falls outside and starts empty.
                int u = column + x - _originX, v = row + z - _originZ;
                int k = row * Size + column;
                bool inside = u >= 0 && v >= 0 && u < Size && v < Size;

                _all[k] = inside && _allBefore[v * Size + u];
                _distant[k] = inside && _distantBefore[v * Size + u];
            }

        _originX = x;
        _originZ = z;

        return true;
    }

    void Classify(Vector2s reference, SimulationDistance sim, List<ZDO>[] sectors, float now, bool recheck)
    {
        // Compared before the fields are overwritten below.
        bool changed = reference != _reference || sim.NearSimulationDistance != _near ||
            sim.TotalSimulationDistance != _total || sim.IsClassic != _classic;

        _reference = reference;
        _near = sim.NearSimulationDistance;
        _total = sim.TotalSimulationDistance;
        _classic = sim.IsClassic;

        for (int row = 0; row < Size; row++)
            for (int column = 0; column < Size; column++)
            {
                int k = row * Size + column;
                Vector2s zone = new(_originX + column, _originZ + row);
                Area area = AreaOf(reference, zone);

                if (area == Area.Near)
                {
                    /* Once full, a near zone stays full. */
                    if (!_all[k])
                        Fill(k, zone, sectors, now);
                }
                else
                {
                    // Leaving the near area drops both the full mark and the clock, so a zone that
                    // comes back waits from the start again.
                    _all[k] = false;
                    _filling.Remove(zone);

                    if (area == Area.Out)
                        _distant[k] = false;
                    else if (!_distant[k] && (recheck || changed))
                        _distant[k] = sectors == null || _trees.Standing(sectors, zone, full: false);
                }
            }

        /* What has left the window belongs to no slot any more. */
        foreach (Vector2s zone in Keys())
            if (Index(zone) < 0)
                _filling.Remove(zone);
    }

    /*
     * A near zone: full at once when everything there is standing; otherwise watched until
     * FillLimit has gone by, and then taken as full.
     */
    void Fill(int k, Vector2s zone, List<ZDO>[] sectors, float now)
    {
        // A zone with no clock yet starts waiting now.
        if (!_filling.TryGetValue(zone, out float since))
            since = now;

        /* Its clock starts again once the time is up while the two counts still differ. */
        if (sectors != null && now - since >= FillLimit &&
            _trees.Count(sectors, zone, full: true, forVector: false) >
            _trees.Count(sectors, zone, full: true, forVector: true))
            since = now;

        // Full when there are no sectors, the time is up, or everything in the zone is standing; a
        // full zone is also marked distant.
        if (sectors == null || now - since >= FillLimit || _trees.Standing(sectors, zone, full: true))
        {
            _all[k] = true;
            _distant[k] = true;
            _filling.Remove(zone);
        }
        else
        {
            _all[k] = false;
            // While filling, the zone shows 128 if anything stands in it and 0 otherwise.
            _distant[k] = _trees.Standing(sectors, zone, full: false);
            _filling[zone] = since;
        }
    }

    Area AreaOf(Vector2s reference, Vector2s zone)
    {
        // The near area is checked first, so a zone inside both areas counts as Near.
        if (InNearArea(reference, zone, _near, _total, _classic))
            return Area.Near;

        if (InDistantArea(reference, zone, _total, _classic))
            return Area.Ring;

        return Area.Out;
    }

    /* Within the total simulation distance: a square in classic mode, the game's own test otherwise. */
    public static bool InDistantArea(Vector2s reference, Vector2s zone, int total, bool classic)
    {
        // Chebyshev distance in zones: reference (0, 0) to zone (3, -5) gives 5.
        int distance = Math.Max(Math.Abs(zone.x - reference.x), Math.Abs(zone.y - reference.y));

        // In classic mode, or beyond the total square, the square test decides without asking the
        // game.
        if (classic || distance > total)
            return distance <= total;

        return ZoneSystem.instance.ZonesWithinRadius(reference, zone, total, true);
    }

    /* Within the near simulation distance, the same way. */
    public static bool InNearArea(Vector2s reference, Vector2s zone, int near, int total, bool classic)
    {
        int distance = Math.Max(Math.Abs(zone.x - reference.x), Math.Abs(zone.y - reference.y));

        // Beyond the total square, or in classic mode, the square test against near decides.
        if (classic || distance > total)
            return distance <= near;

        // Outside classic mode the reference zone itself is always near.
        return zone == reference || ZoneSystem.instance.ZonesWithinRadius(reference, zone, near, false);
    }

    int Index(Vector2s zone)
    {
        int column = zone.x - _originX, row = zone.y - _originZ;

        // Example: origin (-22, -35) and zone (10, -3) give column 32 and row 32, so 32 * 64 + 32
        // = 2080; zone (42, 0) gives column 64, so -1.
        return row >= 0 && column >= 0 && column < Size && row < Size ? row * Size + column : -1;
    }

    /* The texture is only handed over again when something changed. */
    void Compose(bool moved)
    {
        bool changed = moved;

        for (int i = 0; i < _bits.Length; i++)
        {
            byte value = _all[i] ? Known : _distant[i] ? OutsideClassic : Nothing;

            changed |= _bits[i] != value;
            _bits[i] = value;
        }

        if (!changed)
            return;

        // Version, texture and Origin are updated together, so readers see a matching set.
        Version++;
        Texture.SetPixelData(_bits, 0);
        Texture.Apply(false);
        Origin = OriginOf(_originX, _originZ);
    }

    /* Counts of what stands in the window's zones, summed by how each zone is marked. */
    public void Count(out int unmadeDistant, out int unmadeOther, out int doubledDistant, out int doubledOther)
    {
        // All four stay zero without trees or ZDOMan.
        unmadeDistant = unmadeOther = doubledDistant = doubledOther = 0;

        if (_trees == null || ZDOMan.instance == null)
            return;

        List<ZDO>[] sectors = ZoneTrees.Sectors();

        for (int k = 0; k < _bits.Length; k++)
        {
            // k % Size is the column and k / Size the row, the same layout as Index.
            Vector2s zone = new(_originX + k % Size, _originZ + k / Size);

            // An unmarked zone outside both areas adds nothing; one inside an area adds its
            // forVector: true counts to the two "doubled" sums.
            if (_bits[k] == Nothing)
            {
                if (AreaOf(_reference, zone) == Area.Out)
                    continue;

                int distant = _trees.Count(sectors, zone, full: false, forVector: true);

                doubledDistant += distant;
                doubledOther += _trees.Count(sectors, zone, full: true, forVector: true) - distant;
            }
            else
            {
                // A marked zone adds its non-full forVector: false count to unmadeDistant; a full
                // zone adds the full minus non-full difference to unmadeOther, and a 128 zone adds
                // the forVector: true difference to doubledOther.
                int distant = _trees.Count(sectors, zone, full: false, forVector: false);

                unmadeDistant += distant;

                if (_bits[k] == Known)
                    unmadeOther += _trees.Count(sectors, zone, full: true, forVector: false) - distant;
                else
                    doubledOther += _trees.Count(sectors, zone, full: true, forVector: true) - _trees.Count(sectors, zone, full: false, forVector: true);
            }
        }
    }

    /// <summary>
    /// Example: corner zone (-22, -35) gives (-1440, -2272, 64, 64): index times 64, then half a
    /// zone (32 m) back.
    /// </summary>
    static Vector4 OriginOf(int cornerZoneX, int cornerZoneZ) =>
        new(cornerZoneX * 64f - 32f, cornerZoneZ * 64f - 32f, 64f, 64f);

    public void Dispose()
    {
        // The texture is created in the constructor, so Dispose destroys it through Unity.
        if (Texture != null)
            Object.Destroy(Texture);
    }
}

/*
 * A location's prefab, split into the parts that may be drawn far off and the parts that have
 * to be left out: the interior, anything with a ZNetView, a RandomSpawn (and what it switches
 * off) or a RandomObject, each with everything below it, and whatever is higher than
 * InteriorOver above the root.
 */
internal sealed class LocationParts
{
    /* How far above the prefab's root a part may be and still be kept. */
    const float InteriorOver = 2000f;

    /// <summary>
    /// _cut holds the roots of left-out branches, _fixed caches IsFixed, and the LOD groups and
    /// renderers come only from kept nodes.
    /// </summary>
    readonly Transform _root;
    readonly float _rootY;
    readonly HashSet<Transform> _cut = new();
    readonly Dictionary<Transform, bool> _fixed = new();
    readonly List<LODGroup> _groups = new();
    readonly List<MeshRenderer> _renderers = new();

    public GameObject Prefab => _root.gameObject;

    public LocationParts(GameObject prefab)
    {
        _root = prefab.transform;
        // Recorded once; IsFixed compares against it with each part's position at the time it is
        // asked.
        _rootY = _root.position.y;

        /* First, so the walk below leaves the interior out. */
        Location _interior = prefab.GetComponent<Location>();

        // Added before the walk, so the walk finds it in _cut and skips its whole branch.
        if (_interior != null && _interior.m_interiorTransform != null)
            _cut.Add(_interior.m_interiorTransform);

        Stack<Transform> walk = new();
        walk.Push(_root);

        while (walk.Count > 0)
        {
            Transform t = walk.Pop();
            // The root is never cut for having a ZNetView, but its children are.
            bool keep = t != _root && t.TryGetComponent<ZNetView>(out _);

            if (t.TryGetComponent<RandomSpawn>(out RandomSpawn spawn))
            {
                keep = true;

                // The off object is added so the walk skips it if it comes later, and IsFixed
                // treats it and everything below it as not fixed.
                if (spawn.m_OffObject != null)
                    _cut.Add(spawn.m_OffObject.transform);
            }

            if (t.TryGetComponent<RandomObject>(out _))
                keep = true;

            // The root is always walked, even when it holds a RandomSpawn or RandomObject.
            if (t != _root)
            {
                if (keep || _cut.Contains(t))
                {
                    /* Either way the whole branch, including everything below it. */
                    _cut.Add(t);

                    // Skipping the push of children leaves the branch unwalked, so none of its LOD
                    // groups or renderers are collected.
                    continue;
                }
            }

            if (t.TryGetComponent<LODGroup>(out LODGroup group))
                _groups.Add(group);

            if (t.TryGetComponent<MeshRenderer>(out MeshRenderer renderer))
                _renderers.Add(renderer);

            /* Reversed, so each branch's own children still come out in the hierarchy's order. */
            for (int i = t.childCount - 1; i >= 0; i--)
                walk.Push(t.GetChild(i));
        }
    }

    /// <summary>
    /// Hands the collected groups and renderers to PrefabParts.Farthest, with IsFixed to test
    /// transforms.
    /// </summary>
    public List<MeshRenderer> Farthest() =>
        PrefabParts.Farthest(_root, _groups, _renderers, IsFixed);

    public bool IsFixed(Transform t)
    {
        // The root is fixed by definition, which also ends the recursion up the parent chain.
        if (t == _root)
            return true;

        // Reaching a null parent means the transform is not under the root, so it is not fixed.
        if (t == null)
            return false;

        if (_fixed.TryGetValue(t, out bool fixed_))
            return fixed_;

        /* Memoised up the parent chain. */
        return _fixed[t] = !_cut.Contains(t) && IsFixed(t.parent) && t.position.y - _rootY <= InteriorOver;
    }
}

/*
 * The prefabs of dungeon rooms and locations, behind soft references: loaded the first time
 * one is asked for, and held until dropped, forgotten or disposed of.
 */
internal sealed class LocationPrefabs : System.IDisposable
{
    /// <summary>
    /// Held means LoadAsync was called and not yet released; Failed means the prefab is not asked
    /// for again.
    /// </summary>
    sealed class Entry
    {
        public SoftReferenceableAssets.SoftReference<GameObject> Reference;
        public GameObject Asset;
        public LocationParts Parts;
        public bool Held;
        public bool Failed;
    }

    /// <summary>
    /// Keyed by hash; Drop keeps an entry as failed, and only Forget and Dispose remove entries.
    /// </summary>
    readonly Dictionary<int, Entry> _entries = new();

    /* The themes of the dungeon generators that are distant, found once. */
    Room.Theme? _distantThemes;

    /// <summary>
    /// Reaches ZoneSystem's private field of locations by name through Harmony's AccessTools.
    /// </summary>
    static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<int, ZoneSystem.ZoneLocation>> Locations =
        AccessTools.FieldRefAccess<ZoneSystem, Dictionary<int, ZoneSystem.ZoneLocation>>("m_locationsByHash");

    /* Whether the hash names anything at all, without loading it. */
    public static bool Known(int hash) => Find(hash, out _);

    /*
     * The prefab, once its soft reference has loaded it; null with pending while it is loading,
     * and null for good once it has failed.
     */
    public GameObject Asset(int hash, out bool pending)
    {
        pending = false;

        // The first ask for a hash creates its entry and starts the asynchronous load.
        if (!_entries.TryGetValue(hash, out Entry entry))
        {
            entry = new Entry();

            // An unknown hash or an invalid reference fails at once without loading or holding
            // anything.
            if (!Find(hash, out entry.Reference) || !entry.Reference.IsValid)
            {
                entry.Failed = true;
            }
            else
            {
                entry.Reference.LoadAsync();
                entry.Held = true;
            }

            // Stored even when failed, so later asks return null without looking again.
            _entries[hash] = entry;
        }

        if (entry.Asset != null)
            return entry.Asset;

        if (entry.Failed)
            return null;

        // Example: still loading gives null with pending true; not loaded and not loading gives
        // null with pending false, and the entry fails.
        if (!entry.Reference.IsLoaded)
        {
            pending = entry.Reference.IsLoading;

            /* Neither loaded nor loading: it failed. */
            if (!pending)
                Fail(entry);

            return null;
        }

        entry.Asset = entry.Reference.Asset;
        // The parts are built once, when the asset first arrives.
        entry.Parts = entry.Asset == null ? null : new LocationParts(entry.Asset);

        // A null asset fails the entry but leaves Held set, so the reference is still released on
        // Drop, Forget or Dispose.
        if (entry.Asset == null)
            Fail(entry);

        return entry.Asset;
    }

    static void Fail(Entry entry)
    {
        entry.Failed = true;

        FarLandsPlugin.Log.LogWarning($"The far buildings could not load the prefab {entry.Reference.name}; it is not drawn far off.");
    }

    /* Whether the room has a theme of a dungeon generator whose view is distant. */
    public bool DistantRoom(int hash)
    {
        // The hash is looked up among DungeonDB's rooms only; any other hash returns false.
        DungeonDB.RoomData room = DungeonDB.instance != null ? DungeonDB.instance.GetRoom(hash) : null;

        if (room == null || ZNetScene.instance == null)
            return false;

        if (_distantThemes == null)
        {
            Room.Theme themes = 0;

            // Every scene prefab whose ZNetView is distant and that has a DungeonGenerator adds
            // its themes to the set.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                    continue;

                ZNetView view = prefab.GetComponent<ZNetView>();
                DungeonGenerator generator = prefab.GetComponent<DungeonGenerator>();

                if (view != null && view.m_distant && generator != null)
                    themes |= generator.m_themes;
            }

            _distantThemes = themes;
        }

        // Any theme flag shared with the set is enough: the bitwise AND is nonzero.
        return (room.m_theme & _distantThemes.Value) != 0;
    }

    /// <summary>
    /// Null until the asset has loaded, and again after it fails or is dropped.
    /// </summary>
    public LocationParts Parts(int hash) => _entries.TryGetValue(hash, out Entry entry) ? entry.Parts : null;

    /* Released, and not asked for again. */
    public void Drop(int hash)
    {
        if (!_entries.TryGetValue(hash, out Entry entry))
            return;

        // Released only if held; Held then becomes false, so a later Forget or Dispose does not
        // release it twice.
        if (entry.Held)
            entry.Reference.Release();

        entry.Held = false;
        // Failed keeps the entry, so Asset returns null without loading the prefab again.
        entry.Failed = true;
        entry.Asset = null;
        entry.Parts = null;
    }

    /* Released and forgotten outright. */
    public void Forget(int hash)
    {
        if (!_entries.TryGetValue(hash, out Entry entry))
            return;

        if (entry.Held)
            entry.Reference.Release();

        // With the entry gone, the next Asset call for this hash looks it up and loads it afresh.
        _entries.Remove(hash);
    }

    /* The hashes of what is held, into the list given. */
    public void Held(List<int> into)
    {
        // The list is cleared first, so it holds only what is held now.
        into.Clear();

        foreach (KeyValuePair<int, Entry> entry in _entries)
            if (entry.Value.Held)
                into.Add(entry.Key);
    }

    public void Dispose()
    {
        // Every held reference is released once before all entries are dropped.
        foreach (Entry entry in _entries.Values)
            if (entry.Held)
                entry.Reference.Release();

        _entries.Clear();
    }

    /// <summary>
    /// Rooms are searched before locations, so a hash found in both resolves to the room.
    /// </summary>
    static bool Find(int hash, out SoftReferenceableAssets.SoftReference<GameObject> reference)
    {
        reference = default;

        if (DungeonDB.instance != null)
        {
            DungeonDB.RoomData room = DungeonDB.instance.GetRoom(hash);

            if (room != null)
            {
                reference = room.m_prefab;

                return true;
            }
        }

        // A location entry that is null counts as not found.
        if (ZoneSystem.instance != null && Locations(ZoneSystem.instance).TryGetValue(hash, out ZoneSystem.ZoneLocation location) && location != null)
        {
            reference = location.m_prefab;

            return true;
        }

        return false;
    }
}
