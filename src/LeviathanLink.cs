/*
 * Lets a client learn from the host which far-land leviathan spawn points are already emptied,
 * since the client generates nothing the host would see. All state is static, and Tick must run
 * every frame: it registers the four RPCs on each new routed-RPC instance and resets the session.
 * A client then greets the host up to three times, ten seconds apart. Once the host acknowledges,
 * the caller uses Due and Ask to send positions it holds, the host checks each against its
 * generated zones and live leviathan ZDOs, and the answer replaces the gone set. Differences from
 * the previous set collect until TakeChanged drains them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

/// <summary>
/// Which far-land leviathans the server's world holds, brought to every machine that holds none.
/// </summary>
/// <remarks>
/// The far zones generate nothing ZDOs of their own, so the host's senses say nothing about them: a failing
/// leviathan returns at its old place again on every host.  The answer is asked for only where one is about to
/// appear, so a world without them sends nothing at all.
/// </remarks>
public static class LeviathanLink
{
    /// <summary>
    /// Names shared by host and client; both sides must use the same strings.
    /// </summary>
    private const string HelloRpc = "FarLands_LeviathanHello", HelloAckRpc = "FarLands_LeviathanHelloAck";
    private const string AskRpc = "FarLands_LeviathanAsk", GoneRpc = "FarLands_LeviathanGone";

    /// <summary>How often an answer is looked for from the host, at most, until one comes.</summary>
    private const float HelloEvery = 10f;
    /// <summary>How many times that is attempted, for a host that truly does not know of the mod.</summary>
    private const int Hellos = 3;
    /// <summary>How often the ask is repeated while it is not answered.</summary>
    private const float AskEvery = 10f;
    /// <summary>A changed list is not asked about sooner than this after the last ask.</summary>
    private const float AskSoonest = 1f;
    /// <summary>At most this many positions are asked about or answered at once.</summary>
    private const int MaxAsked = 4096;
    /// <summary>A peer is not answered again for asking again within this long.</summary>
    private const float AnswerEvery = 0.5f;

    /// <summary>How far a leviathan may stand from a carried position and still be the same one.</summary>
    private const float Match = 4f;

    /// <summary>
    /// Set only by an acknowledgement from the host peer, and cleared when a new routed-RPC
    /// instance appears.
    /// </summary>
    public static bool ServerAnswers { get; private set; }

    /// <summary>A far land generates nothing of its own while a host is at hand, so a leviathan of its own would
    ///   be circling here before the host could send down the answer: one is not thought of until the host is
    ///   known not to be answering.</summary>
    public static bool HideAll => IsClient && !ServerAnswers;

    /// <summary>Whether this machine should ask the host which leviathans are gone: only a client whose host
    ///   answers.</summary>
    public static bool Asks => IsClient && ServerAnswers;

    /// <summary>Counts of what has been exchanged, for reports.</summary>
    public static int Answers { get; private set; }
    /// <summary>
    /// Number of positions sent in the last Ask, after the 4096 cap.
    /// </summary>
    public static int Asked { get; private set; }

    private static bool IsClient => ZNet.instance != null && !ZNet.instance.IsServer();

    /// <summary>Whether the host has said that the leviathan spawning at this position is among those already
    ///   killed.</summary>
    public static bool IsGone(float x, float z) => _gone.Count > 0 && _gone.Contains(new Vector2(x, z));

    /// <summary>Where the host has said that those already killed are.</summary>
    public static System.Collections.Generic.IReadOnlyCollection<UnityEngine.Vector2> Gone => _gone;

    /// <summary>
    /// Read by reflection; null here makes every ask go unanswered on the host.
    /// </summary>
    private static readonly FieldInfo GeneratedField = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
    /// <summary>
    /// The routed-RPC instance the handlers were last registered on, and the trigger for a session
    /// reset.
    /// </summary>
    private static ZRoutedRpc _registeredOn;
    private static int _hellosSent;
    private static float _nextHello;
    /// <summary>
    /// Negative infinity makes the first Due true as soon as the host answers.
    /// </summary>
    private static float _askedAt = float.NegativeInfinity;
    /// <summary>
    /// -1 differs from any version a caller is likely to hold, so the first ask counts as a change.
    /// </summary>
    private static int _askedVersion = -1;

    /// <summary>The positions of far leviathans the host has said are gone.</summary>
    private static HashSet<Vector2> _gone = new();
    /// <summary>Positions whose state has changed since they were last taken.</summary>
    private static readonly List<Vector2> _changed = new();
    /// <summary>
    /// Per sender, when its last ask was answered, used to drop asks that come too quickly.
    /// </summary>
    private static readonly Dictionary<long, float> _answeredAt = new();

    /// <summary>One frame's part: whose turn it is between the host and this machine.</summary>
    public static void Tick()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null) return;
        if (rpc != _registeredOn)
        {
            _registeredOn = rpc;
            ServerAnswers = false;
            Answers = 0;
            _hellosSent = 0;
            _nextHello = 0f;
            _askedAt = float.NegativeInfinity;
            _askedVersion = -1;
            _answeredAt.Clear();
            // A new session: every position held so far counts as changed.
            foreach (var position in _gone) _changed.Add(position);
            _gone = new HashSet<Vector2>();
            // Handlers belong to the RPC instance, so they are registered again on each new one.
            rpc.Register(HelloRpc, (long sender) => RPC_Hello(sender));
            rpc.Register(HelloAckRpc, (long sender) => RPC_HelloAck(sender));
            rpc.Register<ZPackage>(AskRpc, (long sender, ZPackage asked) => RPC_Ask(sender, asked));
            rpc.Register<ZPackage>(GoneRpc, (long sender, ZPackage answer) => RPC_Gone(sender, answer));
        }

        // A host that has not answered is greeted at most every few seconds and a few times: after that it
        // probably does not run this mod.
        if (IsClient && FarLandsPlugin.Enabled.Value && !ServerAnswers && _hellosSent < Hellos
            && Player.m_localPlayer != null && Time.unscaledTime >= _nextHello)
        {
            _hellosSent++;
            _nextHello = Time.unscaledTime + HelloEvery;
            rpc.InvokeRoutedRPC(HelloRpc);
        }
    }

    /// <summary>Whether now is the time to say, this one matching the held one, what this machine has seen.</summary>
    public static bool Due(int heldVersion)
    {
        if (!Asks) return false;
        // With asked at t=100 and the same version, Due turns true at 110; with a changed version
        // it turns true at 101.
        var since = Time.unscaledTime - _askedAt;
        return since >= AskEvery || (heldVersion != _askedVersion && since >= AskSoonest);
    }

    /// <param name="held">What this machine has seen and not yet disappeared, not in order.</param>
    public static void Ask(int heldVersion, List<Vector2> held)
    {
        // Time and version are recorded before sending, so Due waits again whether or not an
        // answer comes.
        _askedAt = Time.unscaledTime;
        _askedVersion = heldVersion;
        // Beyond 4096 entries, only the first 4096 in the list's order are sent.
        var limit = Mathf.Min(held.Count, MaxAsked);
        Asked = limit;
        // Layout: an int count, then x and z floats per position, with z carried in the Vector2's
        // y.
        var package = new ZPackage();
        package.Write(limit);
        for (var index = 0; index < limit; index++)
        {
            package.Write(held[index].x);
            package.Write(held[index].y);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc, package);
    }

    /// <summary>What the host has newly added to or taken from its world since it was last looked at; leaves
    ///   the container empty and says so when there is nothing.</summary>
    public static bool TakeChanged(List<Vector2> into)
    {
        into.Clear();
        // Returns false with the list emptied when nothing changed since the last take.
        if (_changed.Count == 0) return false;
        into.AddRange(_changed);
        _changed.Clear();
        return true;
    }

    private static void RPC_Hello(long sender)
    {
        // Only the host answers, and only to the one who greeted.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, HelloAckRpc);
    }

    private static bool FromServer(long sender)
    {
        if (!IsClient) return false;
        var peer = ZNet.instance.GetServerPeer();
        // Compares against the server peer's uid, so messages from other peers are ignored.
        return peer != null && sender == peer.m_uid;
    }

    private static void RPC_HelloAck(long sender)
    {
        if (!FromServer(sender)) return;
        // Only the first acknowledgement logs; repeats do nothing.
        if (ServerAnswers) return;
        ServerAnswers = true;
        FarLandsPlugin.Log.LogInfo("The server tells which far leviathans are gone.");
    }

    private static void RPC_Ask(long sender, ZPackage asked)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null
            || ZoneSystem.instance == null || ZDOMan.instance == null) return;
        var now = Time.unscaledTime;
        // An ask arriving within 0.5 s of the last answer to the same sender is dropped unread.
        if (_answeredAt.TryGetValue(sender, out var previous) && now - previous < AnswerEvery) return;
        _answeredAt[sender] = now;
        var count = asked.ReadInt();
        // A count outside 0–4096 is dropped without reading further.
        if (count < 0 || count > MaxAsked) return;
        var generated = GeneratedField?.GetValue(ZoneSystem.instance) as HashSet<Vector2s>;
        if (generated == null) return;
        var sectors = ZoneTrees.Sectors();
        var gone = new List<Vector2>();
        for (var index = 0; index < count; index++)
        {
            var x = asked.ReadSingle();
            var z = asked.ReadSingle();
            // Positions are echoed back exactly as read, which IsGone's exact match depends on.
            if (GoneHere(generated, sectors, x, z)) gone.Add(new Vector2(x, z));
        }
        var answer = new ZPackage();
        answer.Write(gone.Count);
        foreach (var position in gone)
        {
            answer.Write(position.x);
            answer.Write(position.y);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoneRpc, answer);
    }

    /// <summary>Whether the zone at this position has been generated and no living leviathan stands near
    ///   it.</summary>
    private static bool GoneHere(HashSet<Vector2s> generated, List<ZDO>[] sectors, float x, float z)
    {
        // A zone the host never generated never had a leviathan placed, so it cannot count as
        // gone.
        var zone = ZoneSystem.GetZone(new Vector3(x, 0, z));
        if (!generated.Contains(zone)) return false;
        var at = ZoneSystem.SectorToIndex(zone);
        var sector = at.Sector;
        var all = sector < sectors.Length ? sectors[sector] : null;
        // A sector with no ZDO list holds no living leviathan, so the position counts as gone.
        if (all == null) return true;
        var breeds = LeviathanPrefabs();
        foreach (var zdo in all)
        {
            if (!breeds.Contains(zdo.GetPrefab())) continue;
            // ZDOs marked dead are skipped, so only living leviathans keep a position alive.
            if (zdo.GetBool(ZDOVars.s_dead)) continue;
            var position = zdo.GetPosition();
            var dx = position.x - x;
            var dz = position.z - z;
            // Within 4 units counts as the same leviathan: an offset of (3, 2) gives 13 ≤ 16, so
            // it is still alive.
            if (dx * dx + dz * dz <= Match * Match) return false;
        }
        return true;
    }

    /// <summary>The prefabs that carry a leviathan, by stable hash.</summary>
    private static HashSet<int> LeviathanPrefabs()
    {
        // The set is cached only once ZNetScene exists; before that an empty set is returned each
        // time.
        if (_leviathanPrefabs != null || ZNetScene.instance == null) return _leviathanPrefabs ?? new HashSet<int>();
        _leviathanPrefabs = new HashSet<int>();
        foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null && prefab.GetComponent<Leviathan>() != null)
                _leviathanPrefabs.Add(StringExtensionMethods.GetStableHashCode(prefab.name));
        return _leviathanPrefabs;
    }

    private static HashSet<int> _leviathanPrefabs;

    private static void RPC_Gone(long sender, ZPackage answer)
    {
        if (!FromServer(sender)) return;
        var count = answer.ReadInt();
        if (count < 0 || count > MaxAsked) return;
        // The answer replaces the whole set rather than adding to it.
        var gone = new HashSet<Vector2>();
        for (var index = 0; index < count; index++)
            gone.Add(new Vector2(answer.ReadSingle(), answer.ReadSingle()));
        // Only what differs counts as changed: positions newly gone and ones no longer gone.
        foreach (var position in gone)
            if (!_gone.Contains(position)) _changed.Add(position);
        foreach (var position in _gone)
            if (!gone.Contains(position)) _changed.Add(position);
        _gone = gone;
        Answers++;
    }
}
