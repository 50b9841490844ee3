using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace FarLands;

// The game's own LODs, kept from culling at their last one. While a group is held, its last
// LOD's transition height is zero, so that LOD is drawn at any distance; let go, it goes back to
// the game's own height.
//
// Each prefab is read once, when it is first kept, and its heights are kept until restart.
internal sealed class GameLods : IDisposable
{
    /// <summary>
    /// Milliseconds; Step only checks the clock before each instance, so one instance can run past
    /// the budget.
    /// </summary>
    public const double BudgetMs = 0.1;

    // Kept, per prefab: the game's last transition height for each LODGroup its tree has, and
    // how many hold each of them.
    private static readonly Dictionary<int, (float[] Holds, int[] Holders)> Held = new();

    private readonly Func<Renderer, bool>? _takes;
    /// <summary>
    /// A null entry marks a prefab that was read but has no last LOD to take, so Keep returns early
    /// on it later.
    /// </summary>
    private readonly Dictionary<int, bool[]> _kept = new();
    private readonly Dictionary<int, GameObject> _prefabs = new();
    // Prefabs read since the last pass, whose instances are yet to be given.
    private readonly HashSet<int> _pending = new();
    private readonly List<(ZNetView View, int Hash)> _todo = new();
    private int _todoAt;
    private readonly List<LODGroup> _groups = new();
    private readonly Stopwatch _clock = new();
    private bool _on = true;

    // ZNetScene.m_instances, for finding the objects that are already built.
    private static readonly AccessTools.FieldRef<ZNetScene,
        Dictionary<ZDO, ZNetView>> Instances =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

    public GameLods(Func<Renderer, bool>? takes = null)
    {
        _takes = takes;
    }

    public bool On
    {
        get => _on;
        set
        {
            if (value == _on) return;
            _on = value;
            // Counted again from what was kept, and the instances queued to be set again.
            foreach (var kept in _kept)
                if (kept.Value != null)
                {
                    // Holds are taken only while on, so turning on takes one per kept prefab and
                    // turning off gives it back.
                    Hold(kept.Key, kept.Value, _on ? 1 : -1);
                    if (_prefabs.TryGetValue(kept.Key, out var prefab) &&
                        prefab != null) Set(prefab, kept.Key);
                    _pending.Add(kept.Key);
                }
            // The queue is dropped because the pending prefabs gather every instance again,
            // including those not yet set.
            _todo.Clear();
            _todoAt = 0;
        }
    }

    public int Kept { get; private set; }

    // Looked up among the scene's prefabs by its hash.
    public void Keep(int prefabHash)
    {
        if (_kept.ContainsKey(prefabHash)) return;
        var prefab = ZNetScene.instance == null
            ? null : ZNetScene.instance.GetPrefab(prefabHash);
        if (prefab != null) Keep(prefabHash, prefab);
    }

    // Read from the prefab.
    public void Keep(int prefabHash, GameObject prefab)
    {
        if (prefab == null || _kept.ContainsKey(prefabHash)) return;
        // Groups are matched by their order here, so the prefab and each instance must list them
        // the same way.
        prefab.GetComponentsInChildren(true, _groups);
        // The heights are the game's, so they are read once, the first time this prefab is seen,
        // rather than every time: a height set here would otherwise be read back as the game's.
        if (!Held.TryGetValue(prefabHash, out var held) ||
            held.Holds.Length != _groups.Count)
        {
            // NaN marks a group with no LODs. Neither NaN nor a zero height passes the > 0 tests,
            // so such groups are never taken or set.
            var holds = new float[_groups.Count];
            for (var look = 0; look < holds.Length; look++)
            {
                var lods = _groups[look].GetLODs();
                holds[look] = lods.Length == 0
                    ? float.NaN
                    : lods[^1].screenRelativeTransitionHeight;
            }
            // A prefab whose group count differs from what was kept is read again, and its hold
            // counts start from zero.
            held = Held[prefabHash] = (holds, new int[holds.Length]);
        }
        var takes = new bool[_groups.Count];
        var kept = false;
        for (var look = 0; look < _groups.Count; look++)
        {
            if (!(held.Holds[look] > 0f)) continue;
            var lods = _groups[look].GetLODs();
            foreach (var renderer in lods[^1].renderers)
            {
                if (renderer == null) continue;
                // With no filter, any renderer takes the group. One taken renderer is enough.
                if (_takes == null || _takes(renderer)) { takes[look] = kept = true; break; }
            }
        }
        _groups.Clear();
        if (!kept) { _kept[prefabHash] = null!; return; }
        _kept[prefabHash] = takes;
        _prefabs[prefabHash] = prefab;
        Kept++;
        // While off, the prefab is still recorded, and turning on holds it then.
        if (!_on) return;
        Hold(prefabHash, takes, 1);
        Set(prefab, prefabHash);
        _pending.Add(prefabHash);
    }

    // The instances of the prefabs read since the last pass are gathered at once, then set a few
    // per call within the budget.
    public void Step(double budgetMs)
    {
        if (_todoAt >= _todo.Count)
        {
            _todo.Clear();
            _todoAt = 0;
            // Pending is not cleared here, so the prefabs wait until there is a scene.
            if (_pending.Count == 0 || ZNetScene.instance == null) return;
            foreach (var pair in Instances.Invoke(ZNetScene.instance))
            {
                if (pair.Value == null) continue;
                var hash = pair.Key.GetPrefab();
                if (_pending.Contains(hash)) _todo.Add((pair.Value, hash));
            }
            _pending.Clear();
        }
        _clock.Restart();
        while (_todoAt < _todo.Count && _clock.Elapsed.TotalMilliseconds < budgetMs)
        {
            var (view, hash) = _todo[_todoAt++];
            // The view may have been destroyed since it was gathered.
            if (view != null) Set(view.gameObject, hash);
        }
    }

    public void Dispose()
    {
        _todo.Clear();
        _todoAt = 0;
        _pending.Clear();
        if (_kept.Count == 0) return;
        foreach (var kept in _kept)
            if (kept.Value != null)
            {
                // Only a hold taken while on is given back, so the held count is never lowered
                // twice.
                if (_on) Hold(kept.Key, kept.Value, -1);
                if (_prefabs.TryGetValue(kept.Key, out var prefab) && prefab != null)
                    Set(prefab, kept.Key);
            }
        try
        {
            if (ZNetScene.instance != null)
            {
                foreach (var pair in Instances.Invoke(ZNetScene.instance))
                    if (pair.Value != null && _kept.TryGetValue(
                        pair.Key.GetPrefab(), out var kept2) && kept2 != null)
                        Set(pair.Value.gameObject, pair.Key.GetPrefab());
                return;
            }
        }
        finally { _kept.Clear(); _prefabs.Clear(); Kept = 0; }
    }

    // A hold more or less on each group whose last LOD this takes.
    private static void Hold(int prefabHash, bool[] takes, int by)
    {
        var holders = Held[prefabHash].Holders;
        for (var look = 0; look < takes.Length; look++)
            if (takes[look]) holders[look] = Math.Max(0, holders[look] + by);
    }

    // The last LOD's height: zero while anything holds it, the game's own otherwise.
    private void Set(GameObject root, int prefabHash)
    {
        if (!Held.TryGetValue(prefabHash, out var held)) return;
        root.GetComponentsInChildren(true, _groups);
        // An object whose group count differs from the prefab's is left alone, since the indices
        // would not line up.
        if (_groups.Count == held.Holds.Length)
        {
            for (var look = 0; look < held.Holds.Length; look++)
            {
                if (!(held.Holds[look] > 0f)) continue;
                var lods = _groups[look].GetLODs();
                if (lods.Length == 0) continue;
                var height = held.Holders[look] > 0 ? 0f : held.Holds[look];
                // SetLODs is skipped when the height is already right.
                if (lods[^1].screenRelativeTransitionHeight == height) continue;
                lods[^1].screenRelativeTransitionHeight = height;
                _groups[look].SetLODs(lods);
            }
        }
        _groups.Clear();
    }
}
