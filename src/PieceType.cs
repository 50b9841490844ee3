using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    /// <summary>One built piece's own look, for every distance.</summary>
    internal sealed class PieceType
    {
        /// <summary>The size a piece has to be below to count as small decor.</summary>
        public const float DecorSize = 2.5f;

        public string Name;
        /// <summary>
        /// The longest side of the box around the drawn parts, in the piece's space.
        /// </summary>
        public float Size;
        public Piece.PieceCategory Category;

        /// <summary>A small, unsnapped piece of one of the decor categories.</summary>
        public bool SmallDecor;

        /// <returns>Whether a piece is small decor: smaller than <see cref="DecorSize"/>, not snapping, and of one of the listed categories.</returns>
        public static bool IsSmallDecor(Piece.PieceCategory category, float size, bool snaps)
        {
            // A piece 2.5 m or larger, or one with snap points, is never decor, whatever its
            // category.
            if (size >= DecorSize || snaps) return false;
            switch (category)
            {
                case Piece.PieceCategory.Misc:
                case Piece.PieceCategory.Crafting:
                case Piece.PieceCategory.Furniture:
                case Piece.PieceCategory.Food:
                case Piece.PieceCategory.Meads:
                case Piece.PieceCategory.Max:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The size-to-distance ratio past which the game's LOD groups cull the piece; infinity if none does.</summary>
        public float LodSize;

        /// <summary>
        /// Set from SeasonsLink by the prefab's name when the type is made.
        /// </summary>
        public bool ReducedSnow;

        /// <summary>The meshes the piece is drawn with.</summary>
        public List<PiecePart> Parts;
    }
}
