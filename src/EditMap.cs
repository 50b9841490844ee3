using System;
using System.Collections.Generic;

namespace FarLands
{
    /// <summary>
    /// The player's terrain edits, by zone and grouped by cell. The map holds only the zones that
    /// were touched. Readers work off an immutable snapshot and take no lock; writers copy it under
    /// a lock and publish the copy.
    /// </summary>
    public sealed class EditMap
    {
        /// <summary>
        /// Edits live at level 0.
        /// </summary>
        public static TileKey CellOf(int zoneX, int zoneZ) => new TileKey(0, FloorDiv(zoneX), FloorDiv(zoneZ));

        /// <summary>
        /// Floor division puts negative zones in the cell below: zone -1 falls in cell -1, not cell
        /// 0 as integer division would give.
        /// </summary>
        private static int FloorDiv(int zone) => (int)Math.Floor(zone / (double)ForestCell.Zones);

        public void SetCell(TileKey cell, IEnumerable<ZoneEdit> edits) => SetCells(new[] { (cell, edits) });

        /// <summary>
        /// Cells' new edits. Empty edits are dropped; a cell listed twice takes its last. Zones that
        /// came, went or changed print — every zone of a cell not known before — are recorded as
        /// changed. Throws on a zone that is not in its cell.
        /// </summary>
        public void SetCells(IEnumerable<(TileKey Cell, IEnumerable<ZoneEdit> Edits)> cells)
        {
            // Everything is validated before the lock, so a throw leaves the map untouched and the
            // lock is held only for the copy.
            var listed = new List<(TileKey Cell, Dictionary<(int, int), ZoneEdit> Edits)>();
            foreach (var (cell, edits) in cells)
            {
                var byZone = new Dictionary<(int, int), ZoneEdit>();
                foreach (var edit in edits)
                {
                    if (!CellOf(edit.ZoneX, edit.ZoneZ).Equals(cell))
                        throw new ArgumentException($"zone ({edit.ZoneX}, {edit.ZoneZ}) is not in cell {cell}");
                    if (!edit.IsEmpty)
                        byZone[(edit.ZoneX, edit.ZoneZ)] = edit;
                }
                listed.Add((cell, byZone));
            }
            if (listed.Count == 0) return;
            lock (_write)
            {
                // Copy on write: readers still holding the old snapshot keep a consistent view.
                var next = new Snapshot(_snap);
                foreach (var (cell, byZone) in listed)
                {
                    // Add returns false when the cell was already known.
                    var hadCell = !next.Cells.Add(cell);
                    for (int dz = 0; dz < ForestCell.Zones; dz++)
                        for (int dx = 0; dx < ForestCell.Zones; dx++)
                        {
                            var zone = (cell.X * ForestCell.Zones + dx, cell.Z * ForestCell.Zones + dz);
                            next.Zones.TryGetValue(zone, out var old);
                            byZone.TryGetValue(zone, out var made);
                            // A new cell marks all its zones changed. A known cell marks only
                            // zones whose print differs, with a missing edit counted as print 0.
                            if (!hadCell || (old?.Print ?? 0u) != (made?.Print ?? 0u)) Changed(zone);
                            if (made != null) next.Zones[zone] = made;
                            else if (old != null) next.Zones.Remove(zone);
                        }
                }
                // The whole snapshot is published in one volatile write.
                _snap = next;
            }
        }

        private void Changed((int X, int Z) zone)
        {
            // The set deduplicates; the list keeps the order in which zones first changed.
            if (_changedSet.Add(zone)) _changed.Add(zone);
        }

        /// <summary>Drops a cell and its edits, recording the zones that held one as changed.</summary>
        public void ForgetCell(TileKey cell)
        {
            lock (_write)
            {
                // An unknown cell changes nothing and records nothing.
                if (!_snap.Cells.Contains(cell)) return;
                var next = new Snapshot(_snap);
                next.Cells.Remove(cell);
                for (int dz = 0; dz < ForestCell.Zones; dz++)
                    for (int dx = 0; dx < ForestCell.Zones; dx++)
                    {
                        var zone = (cell.X * ForestCell.Zones + dx, cell.Z * ForestCell.Zones + dz);
                        // Only zones that held an edit are recorded as changed.
                        if (next.Zones.Remove(zone)) Changed(zone);
                    }
                _snap = next;
            }
        }

        public bool Known(TileKey cell) => _snap.Cells.Contains(cell);
        public bool HasZone(int zoneX, int zoneZ) => _snap.Zones.ContainsKey((zoneX, zoneZ));

        public float Delta(float x, float z) => _snap.Delta(x, z);
        public bool Paint(float x, float z, out uint paint) => _snap.Paint(x, z, out paint);
        public uint PrintOver(float minX, float minZ, float maxX, float maxZ) => _snap.PrintOver(minX, minZ, maxX, maxZ);

        public IEnumerable<TileKey> KnownCells => _snap.Cells;

        public void ForgetCells(IEnumerable<TileKey> cells)
        {
            foreach (var cell in cells) ForgetCell(cell);
        }

        /// <summary>
        /// The widest reach of the edited zones inside the box (see <see cref="ZoneEdit.Reach"/>).
        /// </summary>
        public float ReachOver(float minX, float minZ, float maxX, float maxZ)
        {
            var snap = _snap;
            var reach = 0f;
            for (int zz = ForestCell.ZoneOf(minZ); zz <= ForestCell.ZoneOf(maxZ); zz++)
                for (int zx = ForestCell.ZoneOf(minX); zx <= ForestCell.ZoneOf(maxX); zx++)
                    if (snap.Zones.TryGetValue((zx, zz), out var edit))
                        reach = Math.Max(reach, edit.Reach);
            return reach;
        }

        public List<(int X, int Z)> TakeChangedZones()
        {
            // Writers add to these lists under the same lock, so taking them must lock too.
            lock (_write)
            {
                var changed = new List<(int X, int Z)>(_changed);
                _changed.Clear();
                _changedSet.Clear();
                return changed;
            }
        }

        internal sealed class Snapshot
        {
            public readonly Dictionary<(int, int), ZoneEdit> Zones;
            public readonly HashSet<TileKey> Cells;

            public Snapshot()
            {
                Zones = new Dictionary<(int, int), ZoneEdit>();
                Cells = new HashSet<TileKey>();
            }

            public Snapshot(Snapshot from)
            {
                Zones = new Dictionary<(int, int), ZoneEdit>(from.Zones);
                Cells = new HashSet<TileKey>(from.Cells);
            }

            /// <summary>The edited height change at a world point: its zone's <see cref="ZoneEdit"/>'s sample, 0 where nothing was edited.</summary>
            public float Delta(float x, float z)
            {
                // A snapshot never changes, so the lookup needs no lock and sees one consistent map.
                    var zx = ForestCell.ZoneOf(x);
                var zz = ForestCell.ZoneOf(z);
                return Zones.TryGetValue((zx, zz), out var edit) ? edit.DeltaAt(x, z) : 0f;
            }

            /// <summary>The paint at a world point, with whether any is there.</summary>
            public bool Paint(float x, float z, out uint paint)
            {
                    if (Zones.TryGetValue((ForestCell.ZoneOf(x), ForestCell.ZoneOf(z)), out var edit))
                    return edit.PaintAt(x, z, out paint);
                paint = 0;
                return false;
            }

            /// <summary>
            /// A hash over the edited zones inside the box, their coordinates and prints; 0 when the
            /// box holds none.
            /// </summary>
            public uint PrintOver(float minX, float minZ, float maxX, float maxZ)
            {
                    // An FNV-style hash over 32-bit words. Zones are visited in a fixed Z-major order, so
                // the same edits always give the same hash.
                var hash = 2166136261u;
                var any = false;
                for (int zz = ForestCell.ZoneOf(minZ); zz <= ForestCell.ZoneOf(maxZ); zz++)
                    for (int zx = ForestCell.ZoneOf(minX); zx <= ForestCell.ZoneOf(maxX); zx++)
                        if (Zones.TryGetValue((zx, zz), out var edit))
                        {
                            any = true;
                            hash = (hash ^ (uint)zx) * 16777619u;
                            hash = (hash ^ (uint)zz) * 16777619u;
                            hash = (hash ^ edit.Print) * 16777619u;
                        }
                if (!any) return 0;
                // 0 is reserved for a box with no edits, so a hash that happens to be 0 becomes 1.
                return hash == 0 ? 1u : hash;
            }
        }

        private readonly object _write = new object();
        private volatile Snapshot _snap = new Snapshot();
        internal Snapshot Capture() => _snap;
        private readonly List<(int X, int Z)> _changed = new List<(int X, int Z)>();
        private readonly HashSet<(int X, int Z)> _changedSet = new HashSet<(int X, int Z)>();
    }
}
