using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace FarLands;

/// <summary>The forest's nearest rank: the saplings of the given kinds, drawn as impostor sprites out to a reach set by
/// how large each kind stands on screen.</summary>
internal sealed class FarUnderstorey : IDisposable
{
    /// <summary>How far in metres the sprites are drawn at most.</summary>
    public const float MaxReach = 1_500;

    /// <summary>The height in pixels a kind's sprite shrinks to at the end of its reach.</summary>
    public const float MinPixels = 5;

    /// <summary>Its slots.</summary>
    public const int Capacity = 0x20000;

    /// <summary>The slots a section may hold.</summary>
    private const int Section = 0x10000;

    /// <summary>The most the main thread may spend handing bakes to the GPU in one frame.</summary>
    private const double UploadBudgetMs = 0.3;

    /// <summary>How far you may move before the set held is measured against the new position.</summary>
    private const float Step = 64f;

    private readonly TreeTypes _types;
    private readonly ImpostorBaker _baker;
    private readonly ImpostorLayer _layer;
    private readonly float[] _reach;
    private readonly Dictionary<TileKey, TreeInstance[]> _cells = new();
    private readonly List<TileKey> _pending = new();
    private readonly Stopwatch _clock = new();
    private float _wantedX = float.NaN;
    private float _wantedZ = float.NaN;
    private float _wantedReach;
    private float _nextReadback;

    public FarUnderstorey(TreeTypes types, ImpostorBaker baker, ForestCulling culling)
    {
        _types = types; _baker = baker;
        _reach = new float[types.Count];
        _layer = new ImpostorLayer(types, baker, culling, Capacity, Section);
    }

    /// <summary>Whether the view is settled: every atlas read, every visible cell's sprites uploaded.</summary>
    public bool Complete => _baker.Done && _pending.Count == 0;

    /// <summary>The atlases the sprites are drawn from.</summary>
    public ImpostorBaker Baker => _baker;

    /// <summary>Stores a cell's instances of these kinds and queues them for the buffer when the cell is wanted; a cell
    /// left with none is dropped.</summary>
    public void Set(TileKey key, TreeInstance[] instances)
    {
        int first = _types.First, last = first + _types.Count;
        // Only kinds in this rank's range, First up to First plus Count, are kept; a cell left
        // with none is removed everywhere, as Remove does.
        var kept = instances.Where(t => t.Type >= first && t.Type < last).ToArray(); // scan order: stable per cell
        if (kept.Length == 0)
        {
            _cells.Remove(key);
            _layer.Remove(key);
            _pending.Remove(key);
            return;
        }
        _cells[key] = kept;
        // A cell is queued only if it lies within the last selected reach. Before the first Select
        // nothing is wanted, so the first Tick queues it instead.
        if (Wanted(key) && !_pending.Contains(key)) _pending.Add(key);
    }

    public void Remove(TileKey key)
    {
        _cells.Remove(key);
        _layer.Remove(key);
        _pending.Remove(key);
    }

    /// <summary>
    /// NaN until the first Select, so no cell is wanted before a position is known.
    /// </summary>
    private bool Wanted(TileKey key) => !float.IsNaN(_wantedX) && TileGrid.Distance(key, _wantedX, _wantedZ) <= _wantedReach;

    /// <summary>Per frame: tops the ranking up (a frame's budget at a time), culls the sprites, and draws those that passed.</summary>
    public void Tick(Camera camera, Plane[] planes, float distance, FarSurface surface, LoadedZoneMask mask, double bakeBudgetMs, bool bake)
    {
        // The bake step draws on the shared per-frame budget and hands it back with Done straight
        // after.
        if (bake && !_baker.Done) { _baker.Step(FrameBudget.Shared.Grant(Time.frameCount, bakeBudgetMs)); FrameBudget.Shared.Done(); }
        Vector3 p = camera.transform.position;
        // Screen pixels one metre spans at one metre away. For example, 1080 pixels at a 60° field
        // of view gives 1080 / (2 × tan 30°) ≈ 935.
        float pixelsPerMetre = camera.pixelHeight / (2f * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad));
        float longest = 0f;
        for (int t = 0; t < _types.Count; t++)
        {
            ImpostorBaker.Atlas atlas = _baker.Get(t);
            // The distance at which a crown's width, twice the radius, shrinks to MinPixels. A 2 m
            // radius gives 4 × 935 / 5 ≈ 748 m, capped by MaxReach and the view distance. A kind
            // not yet baked gets no reach.
            _reach[t] = atlas == null ? 0f : Mathf.Min(2f * atlas.Radius * pixelsPerMetre / MinPixels, MaxReach, distance);
            longest = Mathf.Max(longest, _reach[t]);
        }
        // Reselect on the first frame, or when the camera has moved more than Step along x or z,
        // or when the longest reach has changed by more than 5 %.
        if (float.IsNaN(_wantedX) || Mathf.Max(Mathf.Abs(p.x - _wantedX), Mathf.Abs(p.z - _wantedZ)) > Step || Mathf.Abs(longest - _wantedReach) > _wantedReach * 0.05f)
            Select(p, longest);
        Upload(p);
        if (!FarLandsDiagnostics.UnderstoreyOff)
        {
            _layer.Cull(planes, p, distance, surface, mask, null, 0f, _reach, FarLandsDiagnostics.ForestIgnoreMask);
            _layer.Draw(camera, surface, _reach, null);
        }
        // The readback runs at most once per second of unscaled time, so pausing the game does not
        // stop it.
        if (Time.unscaledTime >= _nextReadback) { _nextReadback = Time.unscaledTime + 1f; _layer.Readback(); }
        FarLandsDiagnostics.UnderstoreyCells = _layer.Cells;
        FarLandsDiagnostics.UnderstoreyHeld = _layer.Used;
        FarLandsDiagnostics.UnderstoreyVisible = _layer.Visible;
        FarLandsDiagnostics.UnderstoreyReach = longest;
        FarLandsDiagnostics.UnderstoreyBaked = _baker.Done;
        // The per-kind summary is built only once, after every atlas is read.
        if (_baker.Done && FarLandsDiagnostics.UnderstoreyTypes == null)
            FarLandsDiagnostics.UnderstoreyTypes = string.Join(", ", Enumerable.Range(0, _types.Count)
                .Select(t => $"{_types.Name(t)} {2 * (_baker.Get(t)?.Radius ?? 0):F1} m across, reach {_reach[t]:F0} m"));
    }

    private void Select(Vector3 p, float reach)
    {
        _wantedX = p.x; _wantedZ = p.z; _wantedReach = reach;
        // The keys are copied to a list first because removing cells changes the layer's key set
        // while it is being walked.
        foreach (TileKey key in _layer.Keys.Where(k => !Wanted(k)).ToList()) _layer.Remove(key);
        // Pending is rebuilt from scratch: every stored cell now in reach that the layer does not
        // yet hold.
        _pending.Clear();
        _pending.AddRange(_cells.Keys.Where(k => Wanted(k) && !_layer.Holds(k)));
    }

    private void Upload(Vector3 p)
    {
        if (_pending.Count == 0) return;
        _clock.Restart();
        double budget = FrameBudget.Shared.Grant(Time.frameCount, UploadBudgetMs);
        while (_pending.Count > 0 && _clock.Elapsed.TotalMilliseconds < budget)
        {
            int best = 0; float distance = float.MaxValue;
            // The nearest pending cell goes first, so holes close from the camera outward.
            for (int i = 0; i < _pending.Count; i++) { float d = TileGrid.Distance(_pending[i], p.x, p.z); if (d < distance) { distance = d; best = i; } }
            TileKey key = _pending[best]; _pending.RemoveAt(best);
            // A queued key whose cell was removed since is simply dropped.
            if (_cells.TryGetValue(key, out TreeInstance[] instances) && !_layer.Put(key, instances))
            { FarLandsDiagnostics.UnderstoreyFull = true; break; } // no room: the rest wait
        }
        FrameBudget.Shared.Done();
    }

    public void Dispose() => _layer?.Dispose();
}
