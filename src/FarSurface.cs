/*
 * Wraps a hide distance as a value type and passes depth queries to FarSink.Depth, so surfaces
 * compare and hash by that one float.
 */
using System;

namespace FarLands
{
    /// <summary>
    /// A terrain that other land can end against, described by how far it hides.
    /// </summary>
    public readonly struct FarSurface : IEquatable<FarSurface>
    {
        /// <summary>
        /// A Hide of 30, as Tiles uses, makes FarSink.Depth's near term divide by zero and end as
        /// 0, leaving only the crown term.
        /// </summary>
        public readonly float Hide;

        public FarSurface(float hide) { Hide = hide; }

        /// <summary>The game's tiles' surface.</summary>
        public static FarSurface Tiles { get { return new FarSurface(30f); } }

        public static FarSurface Game(float hide)
        {
            return new FarSurface(hide);
        }

        /// <summary>
        /// How far a point of height <paramref name="height"/>, at <paramref name="distance"/>,
        /// must sit below this land.
        /// </summary>
        public float Depth(float distance, float height) { return FarSink.Depth(distance, Hide, height); }

        /// <summary>
        /// Exact float equality, consistent with GetHashCode.
        /// </summary>
        public bool Equals(FarSurface o) { return Hide == o.Hide; }
        public override bool Equals(object o) { return o is FarSurface s && Equals(s); }
        public override int GetHashCode() { return Hide.GetHashCode(); }
    }
}
