/*
 * Keeps tree instances whose type ids fall in [first, first + count) in one GPU buffer of 32-byte
 * records. The pool gives each tile key one contiguous span. Put filters a tile's instances to
 * that range, finds a span (new or reused), packs the trees into a scratch array and uploads it.
 * Remove zeroes and frees a tile's span. Both update per-kind held counts and bump Version. Spans
 * are zeroed before being freed or rewritten, so no earlier tree data is left in them.
 */
using UnityEngine;

namespace FarLands;

/// <summary>
/// The GPU tree layout the impostor reads. Only this file packs and unpacks it.
/// </summary>
internal sealed class InstanceBuffer : System.IDisposable
{
    /// <summary>
    /// Eight floats of GpuTree, 32 bytes.
    /// </summary>
    public const int Stride = 32;
    private readonly int _first, _count;
    private readonly InstancePool _pool;
    private readonly ComputeBuffer _buffer;
    /// <summary>
    /// Maps a key to its span offset and per-kind counts; offset -1 with null kinds marks a
    /// resident tile that has none of these types.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<TileKey, (int Offset, int[] Kinds)> _cells = new();
    /// <summary>
    /// Shared by Put for packing and by Zero for clearing.
    /// </summary>
    private GpuTree[] _scratch = new GpuTree[4096];
    private readonly int[] _held;
    private readonly System.Func<int, bool> _recolors;
    /// <summary>
    /// Null means the kind has not been asked yet.
    /// </summary>
    private readonly bool?[] _recolored;

    public InstanceBuffer(int first, int count, int capacity, System.Func<int, bool> recolors = null)
    {
        _first = first;
        _count = count;
        _recolors = recolors;
        _recolored = new bool?[System.Math.Max(1, count)];
        _held = new int[System.Math.Max(1, count)];
        _pool = new InstancePool(capacity);
        _buffer = new ComputeBuffer(capacity, Stride);
        // Starts every record as zeros.
        _buffer.SetData(new GpuTree[capacity]);
    }

    public ComputeBuffer Buffer => _buffer;
    public int Capacity => _pool.Capacity;
    public int HighWater => _pool.HighWater;
    public int Used => _pool.Used;
    public int Cells => _cells.Count;

    /// <summary>Every resident cell's key.</summary>
    public System.Collections.Generic.IEnumerable<TileKey> Keys => _cells.Keys;

    /// <summary>How many trees of one kind are now on the GPU.</summary>
    public int Held(int kind) => _held[kind];

    /// <summary>Advances every time residency changes, even by zero trees.</summary>
    public int Version { get; private set; }

    /// <summary>The tile is resident, whether or not it holds any of ours.</summary>
    public bool Holds(TileKey key) => _cells.ContainsKey(key);

    /// <summary>
    /// False when the pool cannot fit the tile.
    /// </summary>
    public bool Put(TileKey key, TreeInstance[] instances)
    {
        // Counted first, so the allocation is sized exactly.
        int live = 0;
        foreach (TreeInstance tree in instances) if (Ours(in tree)) ++live;

        bool held = _cells.TryGetValue(key, out var previous);
        // A fresh span is tried first even when the tile already has one; the old span is freed
        // only once the new one exists.
        int offset = live > 0 ? _pool.Allocate(live) : -1;
        // Reuse happens only when a fresh allocation fails and the tile's current span is big
        // enough. For example, with the pool full, an old span of 64 can take 50 new trees in
        // place.
        bool reuse = live > 0 && offset < 0 && held && previous.Offset >= 0 && _pool.SizeOf(previous.Offset) >= live;
        // Returning false leaves any earlier contents of the tile untouched.
        if (live > 0 && offset < 0 && !reuse) return false;

        if (reuse)
        {
            offset = previous.Offset;
            // The whole old span is cleared, because the new data may be shorter; then the old
            // counts are taken back out.
            Zero(offset);
            Count(previous.Kinds, -1);
        }
        else if (held) Remove(key);

        if (live == 0)
        {
            _cells[key] = (-1, null);  // Held but empty: draws nothing, and remembering it stops the tile being asked again
            return true;
        }

        // Grows to at least double, so repeated small increases do not reallocate each time.
        if (_scratch.Length < live) _scratch = new GpuTree[System.Math.Max(live, _scratch.Length * 2)];
        var kinds = new int[_count];
        int kept = 0;
        foreach (TreeInstance tree in instances)
        {
            if (!Ours(in tree)) continue;
            int kind = tree.Type - _first;
            ++kinds[kind];
            // The kind is stored as a float. For recolored kinds, variants 0–2 add 0.25, 0.5 or
            // 0.75, so kind 3 with variant 1 gives 3.5; higher variants leave the whole number.
            float type = kind;
            if (Recolored(kind))
            {
                int variant = BrateRix.Shared.SeasonsApi.AutumnVariant(new(tree.X, tree.Y, tree.Z));
                if (variant < 3) type += (variant + 1) * 0.25f;
            }
            _scratch[kept++] = new()
            {
                X = tree.X,
                Y = tree.Y,
                Z = tree.Z,
                Scale = tree.Scale,
                Yaw = tree.Yaw,
                Type = type,
                TiltX = tree.TiltX,
                TiltZ = tree.TiltZ,
            };
        }
        // Uploads only `live` records; the rest of a reused span stays zero from Zero.
        _buffer.SetData(_scratch, 0, offset, live);
        _cells[key] = (offset, kinds);
        Count(kinds, 1);
        return true;
    }

    private bool Ours(in TreeInstance t) => t.Type >= _first && t.Type < _first + _count;

    /// <summary>Read once per kind.</summary>
    private bool Recolored(int kind)
    {
        if (_recolors == null) return false;
        bool? answer = _recolored[kind];
        // The first answer for a kind is cached, so the callback runs once per kind.
        return answer ?? (_recolored[kind] = _recolors(kind)).Value;
    }

    /// <summary>Zeros the cell's span and frees it.</summary>
    public void Remove(TileKey key)
    {
        if (!_cells.TryGetValue(key, out var cell)) return;
        _cells.Remove(key);
        // An empty tile has no span to clear or free.
        if (cell.Offset < 0) return;
        Zero(cell.Offset);
        _pool.Free(cell.Offset);
        Count(cell.Kinds, -1);
    }

    private void Count(int[] kinds, int sign)
    {
        // Adds or subtracts the counts by sign, and every call bumps Version, even with all zeros.
        for (int i = 0; i < kinds.Length; ++i) _held[i] += sign * kinds[i];
        ++Version;
    }

    private void Zero(int offset)
    {
        // Clears the whole span the pool allocated, which can be longer than what Put wrote.
        int size = _pool.SizeOf(offset);
        if (_scratch.Length < size) _scratch = new GpuTree[size];
        System.Array.Clear(_scratch, 0, size);
        _buffer.SetData(_scratch, 0, offset, size);
    }

    public void Dispose() => _buffer?.Release();

    /// <summary>
    /// The field order is the GPU record layout, eight floats matching Stride.
    /// </summary>
    private struct GpuTree
    {
        public float X;
        public float Y;
        public float Z;
        public float Scale;
        public float Yaw;
        public float Type;
        public float TiltX;
        public float TiltZ;
    }
}
