/*
 * Keeps the reusable arrays for merged meshes, and a position-based colour noise. Merges take
 * their vertex and index arrays from the shelves and give them back through GiveBack, and the
 * noise turns a position into a colour byte.
 */
using System;

namespace FarLands
{
    // the shelves of vertex and index arrays that bakes reuse
    public sealed class MergeArrays
    {
        public readonly ArrayShelf<byte> Vertices;
        public readonly ArrayShelf<int> Indices;

        // four fifths of the allowance for vertex bytes, one fifth for indices
        public MergeArrays(long maxBytes)
        {
            // With 100 MB allowed, 80 MB goes to vertex bytes and 20 MB to indices.
            Vertices = new ArrayShelf<byte>(maxBytes * 4 / 5, 1);
            Indices = new ArrayShelf<int>(maxBytes / 5, 4);
        }

        // the arrays of a bake, back to the shelves; the geometry holds none
        // of them afterwards
        public void GiveBack(MergedGeometry g)
        {
            Vertices.Give(g.Vertices);
            Indices.Give(g.Indices);
            // Nulled so that nothing later writes into arrays the shelf may already have handed to
            // another bake.
            g.Vertices = null;
            g.Indices = null;
        }
    }

    // the noise laid over vertex colours: one formula, so that everything
    // baked with it agrees at the same position
    public readonly struct ValueNoise
    {
        public readonly float Strength;
        public readonly bool PerVertex;
        public ValueNoise(float strength, bool perVertex)
        {
            Strength = strength;
            PerVertex = perVertex;
        }

        // what the bake stores in a vertex's colour; 128 stands for no change
        public byte Byte(float x, float y, float z)
        {
            if (Strength == 0)
                return 128;
            // The hash moves the scale around 1 by half the strength at most: with strength 0.4, a
            // hash of 1 gives 1.2 × 128 = 153.6, stored as 154, and a hash of 0 gives 102.4,
            // stored as 102.
            var scale = 1 + (Hash(x + z, y + z) - 0.5f) * Strength;
            return (byte)Math.Max(0, Math.Min(255,
                (int)Math.Round(scale * 128)));
        }

        // 0..1, continuous in both arguments, and close to uniformly spread
        public static float Hash(float a, float b)
        {
            var x = Math.Sin(a * 12.9898f + b * 78.233f) * 43758.55;
            return (float)(x - Math.Floor(x));
        }

        // no noise at all
        public static readonly ValueNoise None = new ValueNoise(0, false);
    }
}
