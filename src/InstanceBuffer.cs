/*
 * Keeps a GPU buffer of tree instances grouped by tile cell, with space handed out by an
 * InstancePool of the same capacity. Put packs the cell's instances of this buffer's types into
 * eight-float records. It writes them into fresh space, or into the cell's old space when no fresh
 * space is left, and keeps per-kind totals and a version counter. Removed space is not cleared at
 * once; its runs wait in a list and are zeroed together, merged, the next time Put runs or the
 * buffer is read. Any pass that reads the buffer therefore sees zeros where no cell lives.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarLands;

/// <summary>
/// One buffer of tree instances, reported one cell at a time.
/// </summary>
internal sealed class InstanceBuffer : IDisposable
{
    /// <summary>
    /// Bytes per instance: the eight floats of GpuTree.
    /// </summary>
    public const int Stride = 32;

    private readonly int _first, _count;
    private readonly InstancePool _pool;
    private readonly ComputeBuffer _buffer;
    private readonly int[] _held;
    private readonly Func<int, bool> _recolors;
    /// <summary>
    /// Each kind's recolour answer, asked of the callback at most once and then kept.
    /// </summary>
    private readonly bool?[] _recolored;
    /// <summary>
    /// A cell with none of this buffer's trees is kept as offset -1 with no kinds, so Holds still
    /// reports it.
    /// </summary>
    private readonly Dictionary<TileKey, (int Offset, int[] Kinds)> _cells = new();
    private GpuTree[] _scratch = new GpuTree[4096];
    /// <summary>
    /// Freed runs as offset and length, waiting to be zeroed.
    /// </summary>
    private readonly List<(int Offset, int Length)> _released = new();

    public InstanceBuffer(int first, int count, int capacity, Func<int, bool> recolors = null)
    {
        _first = first;
        _count = count;
        _recolors = recolors;
        _recolored = new bool?[Math.Max(1, count)];
        _held = new int[Math.Max(1, count)];
        _pool = new InstancePool(capacity);
        _buffer = new ComputeBuffer(capacity, Stride);
    }

    public ComputeBuffer Buffer
    {
        // Pending freed space is zeroed before the buffer is handed out, so a reader never sees
        // stale trees.
        get { ZeroReleased(); return _buffer; }
    }

    public int Capacity => _pool.Capacity;
    public int HighWater => _pool.HighWater;
    public int Used => _pool.Used;
    public int Cells => _cells.Count;
    public IEnumerable<TileKey> Keys => _cells.Keys;

    public int Held(int kind) => _held[kind];

    /// <summary>Bumped whenever a cell changes, so a pass can know when its set must be collected again.</summary>
    public int Version { get; private set; }

    public bool Holds(TileKey key) => _cells.ContainsKey(key);

    public bool Put(TileKey key, TreeInstance[] instances)
    {
        // This must run before any allocation: a run freed earlier may be handed out again and
        // written below, and zeroing it later would wipe the new trees.
        ZeroReleased();
        var count = 0;
        foreach (var candidate in instances)
            if (Ours(candidate)) count++;

        var existed = _cells.TryGetValue(key, out var held);

        // Fresh space for the replacement, or else the cell's old space where it is long enough.
        var offset = count > 0 ? _pool.Allocate(count) : -1;
        // Falls back to the cell's own old block only when the pool has no room and that block
        // holds at least `count` records.
        var reused = count > 0 && offset < 0 && existed && held.Offset >= 0 && _pool.SizeOf(held.Offset) >= count;
        // No room anywhere: returns false and leaves the cell, its counts and the buffer as they
        // were.
        if (count > 0 && offset < 0 && !reused)
            return false;

        if (reused)
        {
            offset = held.Offset;
            // The whole old block is zeroed, so records beyond the new count read as zero. The old
            // kinds are then taken off the totals before the new ones are added.
            Zero(offset);
            Count(held.Kinds, -1);
        }
        else if (existed)
        {
            // The new space was allocated before the old is freed, so the two never overlap; the
            // old run joins the pending list.
            Remove(key);
        }

        if (count == 0)
        {
            // Empty cells take no space and do not change Version.
            _cells[key] = (-1, null);
            return true;
        }

        // At least doubles, so a large cell does not regrow the scratch array many times.
        if (_scratch.Length < count) _scratch = new GpuTree[Math.Max(count, _scratch.Length * 2)];
        var kinds = new int[_count];
        var n = 0;
        foreach (var source in instances)
        {
            if (!Ours(source)) continue;
            // Kind is relative to `_first`, so it indexes `kinds`, `_held` and `_recolored`.
            var kind = source.Type - _first;
            kinds[kind]++;
            // Whole for the tree itself, quarters for its autumn variant where the tree is recoloured.
            var type = (float)kind;
            if (Recolored(kind))
            {
                var variant = BrateRix.Shared.SeasonsApi.AutumnVariant(new Vector3(source.X, source.Y, source.Z));
                // For example kind 2 with variant 1 is stored as 2.5, and a variant of 3 or more
                // leaves it at 2.
                if (variant < 3) type += (variant + 1) * 0.25f;
            }
            _scratch[n++] = new GpuTree
            {
                X = source.X,
                Y = source.Y,
                Z = source.Z,
                Scale = source.Scale,
                Yaw = source.Yaw,
                Type = type,
                TiltX = source.TiltX,
                TiltZ = source.TiltZ,
            };
        }
        // Only the first `count` scratch records are written, starting at the cell's offset.
        _buffer.SetData(_scratch, 0, offset, count);
        _cells[key] = (offset, kinds);
        Count(kinds, +1);
        return true;
    }

    private bool Ours(in TreeInstance t) => t.Type >= _first && t.Type < _first + _count;

    private bool Recolored(int kind)
    {
        if (_recolors == null) return false;
        // The `??=` stores the callback's result, so a kind is looked up once for the buffer's
        // life.
        return _recolored[kind] ??= _recolors(kind);
    }

    public void Remove(TileKey key)
    {
        // An unknown key is ignored.
        if (!_cells.TryGetValue(key, out var cell)) return;
        _cells.Remove(key);
        if (cell.Offset < 0) return;
        // The size must be read before Free, while the pool still knows the block.
        _released.Add((cell.Offset, _pool.SizeOf(cell.Offset)));
        _pool.Free(cell.Offset);
        Count(cell.Kinds, -1);
    }

    /// <summary>
    /// Writes zeros over the space of removed cells, joining neighbouring runs.
    /// Only written below the high-water mark: beyond it the pool can never hand out a cell.
    /// </summary>
    private void ZeroReleased()
    {
        if (_released.Count == 0) return;
        // Sorting by offset lets neighbouring runs be merged into one write.
        _released.Sort((a, b) => a.Offset.CompareTo(b.Offset));
        var top = _pool.HighWater;
        var start = -1;
        var end = -1;
        foreach (var (offset, length) in _released)
        {
            // A run starting where the last ended extends it: (0,4),(4,2),(10,3) with high water
            // 12 zeroes 0–6 and 10–12.
            if (offset == end) { end += length; continue; }
            // The first pass has start and end at -1, so that write covers nothing.
            Zero(start, Math.Min(end, top));
            start = offset;
            end = offset + length;
        }
        Zero(start, Math.Min(end, top));
        _released.Clear();
    }

    private void Count(int[] kinds, int sign)
    {
        // Applied to both adding and taking off a cell's kinds, and each call bumps Version.
        for (var i = 0; i < kinds.Length; i++) _held[i] += sign * kinds[i];
        Version++;
    }

    /// <summary>
    /// Zeroes a whole pool block, not just the records a cell used.
    /// </summary>
    private void Zero(int offset) => Zero(offset, offset + _pool.SizeOf(offset));

    private void Zero(int start, int end)
    {
        // Zeroes in chunks no longer than the scratch array.
        for (var from = start; from < end; from += _scratch.Length)
        {
            var count = Math.Min(_scratch.Length, end - from);
            Array.Clear(_scratch, 0, count);
            _buffer.SetData(_scratch, 0, from, count);
        }
    }

    public void Dispose() => _buffer?.Release();

    private struct GpuTree
    {
        public float X, Y, Z, Scale, Yaw, Type, TiltX, TiltZ;
    }
}
