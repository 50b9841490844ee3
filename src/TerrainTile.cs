/*
 * Holds one tile's per-vertex data on a 65x65 grid. The constructor checks that every array length
 * matches: one height, three normal components, one colour and one mask value per vertex.
 */
using System;

namespace FarLands
{
	/// <summary>
	/// One tile's grid in full: 65x65 vertices, each with a height, a normal, a colour and a
	/// terrain mask.
	/// </summary>
	public sealed class TerrainTile
	{
		public readonly TileKey Key;
		public readonly float[] Heights;
		public readonly float[] Normals;
		public readonly uint[] Colors;
		/// <summary>The terrain material's mask per vertex.</summary>
		public readonly uint[] Mask;
		public readonly uint Edits;
		/// <summary>The version of Colors.</summary>
		public int ColourEpoch { get; private set; }

		public TerrainTile(TileKey key, float[] heights, float[] normals, uint[] colors, uint[] mask, uint edits = 0)
		{
			int vertices = TileMeshLayout.GridVertexCount;
			if (heights == null || heights.Length != vertices
				|| normals == null || normals.Length != vertices * 3
				|| colors == null || colors.Length != vertices
				|| mask == null || mask.Length != vertices)
			{
				throw new ArgumentException($"tile {key}: arrays do not match a {TileGrid.Verts}x{TileGrid.Verts} grid");
			}
			Key = key;
			// The arrays are kept by reference and not copied, so the caller must not change them
			// afterwards.
			Heights = heights;
			Normals = normals;
			Colors = colors;
			Mask = mask;
			// ColourEpoch stays 0 except on a copy made by WithColours. That copy shares heights,
			// normals and mask with the original.
			Edits = edits;
		}

		/// <summary>A copy with other colours.</summary>
		public TerrainTile WithColours(uint[] colors, int epoch) =>
			new TerrainTile(Key, Heights, Normals, colors, Mask, Edits) { ColourEpoch = epoch };
	}
}
