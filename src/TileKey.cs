using System;
namespace FarLands
{
    /// <summary>One tile of one detail level: the level and the tile's
    /// coordinates on that level's grid.</summary>
    public readonly struct TileKey : IEquatable<TileKey>
    {
        /// <summary>Detail level: each level up doubles the spacing, below
        /// zero halves it.</summary>
        public readonly int Level;
        /// <summary>Tile-grid coordinates, at this level's tile size: world east-west.</summary>
        public readonly int X;
        /// <summary>
        /// The same as X, along world Z.
        /// </summary>
        public readonly int Z;

        public TileKey(int level, int x, int z) { Level = level; X = x; Z = z; }

        public bool Equals(TileKey other) => Level == other.Level && X == other.X && Z == other.Z;
        public override bool Equals(object obj) => obj is TileKey k && Equals(k);
        /// <summary>
        /// Multiplication binds tighter than XOR, so each field is scaled before the three are
        /// mixed.
        /// </summary>
        public override int GetHashCode() => Level * 73856093 ^ X * 19349663 ^ Z * 83492791;
        /// <summary>
        /// For example, L-1(3,-2).
        /// </summary>
        public override string ToString() => $"L{Level}({X},{Z})";
    }
}
