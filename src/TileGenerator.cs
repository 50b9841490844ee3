/*
 * Generates a tile's heights, normals, colours and material masks from a height source plus edit
 * and far-lands deltas. Heights are sampled on the 65x65 grid plus a one-vertex border ring.
 * Normals come from central differences on that grid at level 0 and below; above that they come
 * from a Sobel filter on a second grid at half spacing. A per-thread ZoneCorners caches biome and
 * colour at zone corners and is reset for each tile. Colours returns corner colours alone, without
 * building heights.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace FarLands
{
	/// <summary>
	/// Makes one tile's copy of the far-lands grid. Thread-safe: its scratch buffers are
	/// kept per thread.
	/// </summary>
	public static class TileGenerator
	{
		/// <summary>
		/// The version of what this makes: the colours, the terrain mask, the heights and the
		/// normals of a tile.
		/// </summary>
		public const int Version = 6;

		/// <summary>
		/// Vertices past each edge of a tile, so the normals can use the neighbouring heights.
		/// </summary>
		public const int Border = 1;

		/// <summary>
		/// Scratch reused by every call on a thread. Generate copies out of it into new arrays, so
		/// a returned tile never shares these buffers.
		/// </summary>
		[ThreadStatic]
		private static float[] s_h;
		[ThreadStatic]
		private static float[] s_fine;
		[ThreadStatic]
		private static ZoneCorners s_zones;

		public static void Bounds(TileKey key, out float minX, out float minZ, out float maxX, out float maxZ)
		{
			float spacing = TileGrid.Spacing(key.Level);
			float size = TileGrid.Size(key.Level);
			// Each side reaches one spacing past the tile, the same ring that Generate samples.
			minX = TileGrid.MinX(key) - Border * spacing;
			minZ = TileGrid.MinZ(key) - Border * spacing;
			maxX = TileGrid.MinX(key) + size + Border * spacing;
			maxZ = TileGrid.MinZ(key) + size + Border * spacing;
		}

		/// <summary>
		/// This tile's 32-bit print of the edits and the far-lands changes over its bounds,
		/// border included.
		/// </summary>
		public static uint Print(TileKey key, EditMap edits) => Print(key, edits?.Capture());

		private static uint Print(TileKey key, EditMap.Snapshot edits)
		{
			Bounds(key, out float minX, out float minZ, out float maxX, out float maxZ);
			// With no edit map, the edit print passed on is 0.
			return FarLandsLand.Print(edits?.PrintOver(minX, minZ, maxX, maxZ) ?? 0, minX, minZ, maxX, maxZ, TileGrid.Spacing(key.Level));
		}

		public static TerrainTile Generate(TileKey key, IHeightSource source, EditMap map = null)
		{
			const int n = TileGrid.Verts;
			const int full = n + 2 * Border;
			float spacing = TileGrid.Spacing(key.Level);
			// One capture for the whole tile: the print and every vertex below read the same edits.
			var edits = map?.Capture();
			uint edits_print = Print(key, edits);
			float minoX = TileGrid.MinX(key) - Border * spacing;
			float minoZ = TileGrid.MinZ(key) - Border * spacing;
			// 67x67 heights: the 65x65 grid plus the border ring.
			float[] hf = s_h ?? (s_h = new float[full * full]);
			var color = new uint[n * n];
			var mask = new uint[n * n];
			var zones = s_zones ?? (s_zones = new ZoneCorners());
			// Heights off the grid, summed from the same three parts as the loop below but without
			// colour or mask, so fine and coarse heights come from one formula.
			float Height(float wx, float wz) =>
				zones.Sample(wx, wz, false, out _, out _) + (edits?.Delta(wx, wz) ?? 0f) + FarLandsLand.Delta(wx, wz, spacing);
			zones.Begin(source);
			for (int i = 0; i < full; i++)
			{
				for (int j = 0; j < full; j++)
				{
					float wx = minoX + j * spacing;
					float wz = minoZ + i * spacing;
					// The tile's own vertex, or -1 on the border ring, whose colour is not kept.
					int cell = (j - 1) >= 0 && (i - 1) >= 0 && j - 1 < n && i - 1 < n ? (i - 1) * n + j - 1 : -1;
					// Traced: a point with i=0 or j=0 is border and gives -1; i=1, j=1 is vertex
					// 0; i=65, j=65 is vertex 4224. Only interior cells ask for colour, take edit
					// paint and keep colour and mask.
					float h = zones.Sample(wx, wz, cell >= 0, out uint wc, out uint wm);
					if (edits != null)
					{
						h += edits.Delta(wx, wz);
						// Edit paint replaces the sampled mask outright, and FarLandsLand.Paint
						// has the last say after that.
						if (cell >= 0 && edits.Paint(wx, wz, out uint m)) wm = m;
					}
					h += FarLandsLand.Delta(wx, wz, spacing);
					if (cell >= 0) wm = FarLandsLand.Paint(wx, wz, spacing, wm);
					if (cell >= 0) { color[cell] = wc; mask[cell] = wm; }
					hf[i * full + j] = h;
				}
			}
			//
			// Normals from a grid at half the spacing, centred on the tile's vertices.
			//
			int fine = 2 * n + 1;
			float half = spacing * 0.5f;
			// Starting half a spacing before the tile puts fine index 2j+1 on vertex j, since MinX
			// - half + (2j+1)·half = MinX + j·spacing.
			float mino = TileGrid.MinX(key) - half;
			float minofz = TileGrid.MinZ(key) - half;
			// Level 0 and below keeps no fine grid: its normals are the grid's own slopes.
			float[] fine_height = key.Level <= 0 ? null : s_fine ?? (s_fine = new float[fine * fine]);
			if (fine_height != null)
			{
				for (int fi = 0; fi < fine; fi++)
				{
					for (int fj = 0; fj < fine; fj++)
					{
						// Only the points the normals read are sampled: those on an even row or column.
						if ((fj & 1) == 0 || (fi & 1) == 0) fine_height[fi * fine + fj] = Height(mino + fj * half, minofz + fi * half);
					}
				}
			}
			var heights = new float[n * n];
			var normals = new float[n * n * 3];
			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < n; j++)
				{
					// The tile's own grid in the height field, which has a border ring
					// around it.
					int k = (i + 1) * full + j + 1;
					heights[i * n + j] = hf[k];
					int o = (i * n + j) * 3;
					if (fine_height == null)
					{
						// The grid's own slope, one central difference each way.
						float dx = hf[k - 1] - hf[k + 1];
						float dz = hf[k - full] - hf[k + full];
						// The normal is (dx, 2·spacing, dz) normalised, which equals (-slope x, 1,
						// -slope z). Flat ground gives (0, 1, 0).
						float m = 2f * spacing;
						float len = (float)Math.Sqrt(dx * dx + m * m + dz * dz);
						normals[o] = dx / len; normals[o + 1] = m / len; normals[o + 2] = dz / len;
						continue;
					}
					// g is the vertex's own point on the fine grid. Its eight neighbours all lie
					// on an even row or column, which is why only those points were sampled.
					int g = (2 * i + 1) * fine + 2 * j + 1;
					// Sobel differences over the fine grid's eight points around the vertex.
					float sz = (fine_height[g - fine + 1] + 2f * fine_height[g + 1] + fine_height[g + fine + 1] - fine_height[g - fine - 1] - 2f * fine_height[g - 1] - fine_height[g + fine - 1]) / (4f * spacing);
					// The Sobel weights 1, 2, 1 sum to 4, and the two sides are one spacing apart,
					// so dividing by 4·spacing gives a slope.
					float sx = (fine_height[g + fine - 1] + 2f * fine_height[g + fine] + fine_height[g + fine + 1] - fine_height[g - fine - 1] - 2f * fine_height[g - fine] - fine_height[g - fine + 1]) / (4f * spacing);
					// The difference along the columns, sz, fills the normal's x, and the one
					// along the rows, sx, fills its z.
					float l = (float)Math.Sqrt(sz * sz + 1f + sx * sx);
					normals[o] = -sz / l; normals[o + 1] = 1f / l; normals[o + 2] = -sx / l;
				}
			}
			return new TerrainTile(key, heights, normals, color, mask, edits_print);
		}

		/// <summary>
		/// Colours for this tile's vertices, from the zones' corner colours only.
		/// </summary>
		public static uint[] Colours(TileKey key, IHeightSource source)
		{
			const int n = TileGrid.Verts;
			float spacing = TileGrid.Spacing(key.Level);
			float minx = TileGrid.MinX(key);
			float minz = TileGrid.MinZ(key);
			var color = new uint[n * n];
			var zones = s_zones ?? (s_zones = new ZoneCorners());
			zones.Begin(source);
			for (int i = 0; i < n; i++)
			{
				for (int j = 0; j < n; j++)
				{
					// Begin has just cleared the corner cache, so each zone corner is read from
					// the source once for this tile.
					color[i * n + j] = zones.Colour(minx + j * spacing, minz + i * spacing);
				}
			}
			return color;
		}

		/// <summary>Two colours blended byte by byte, <paramref name="t" /> clamped to 0..1.</summary>
		public static uint LerpColor(uint a, uint b, float t)
		{
			if (a == b) return a;
			t = Math.Max(0f, Math.Min(1f, t));
			uint r = 0;
			for (int i = 0; i < 32; i += 8)
			{
				float x = (a >> i) & 0xff, y = (b >> i) & 0xff;
				// The cast truncates, so halfway between 0 and 255 gives 127, where LerpMask
				// rounds to 128.
				r |= (uint)(byte)(x + (y - x) * t) << i;
			}
			return r;
		}

		private static uint LerpMask(uint a, uint b, float t)
		{
			if (a == b) return a;
			uint r = 0;
			for (int i = 0; i < 32; i += 8)
			{
				// Rounded, not cast: a cast truncates.
				float x = (a >> i) & 0xff, y = (b >> i) & 0xff;
				r |= (uint)System.Math.Round(x + (y - x) * t) << i;
			}
			return r;
		}

		//
		// The biome and colour at each zone corner, each read once per tile.
		//

		private sealed class ZoneCorners
		{
			/// <summary>
			/// Keyed by corner index. Begin clears it, so entries last for one tile.
			/// </summary>
			private readonly System.Collections.Generic.Dictionary<(int, int), (int Mask, uint Color)> _corners = new System.Collections.Generic.Dictionary<(int, int), (int, uint)>();
			private IHeightSource _source;

			public void Begin(IHeightSource source)
			{
				_source = source;
				_corners.Clear();
			}

			/// <summary>Just this world's colour, read at a position that need not be on a grid.</summary>
			public uint Colour(float x, float z)
			{
				int i = ZoneLand.ZoneOf(x), j = ZoneLand.ZoneOf(z);
				var c = Corner(i, j);
				var b = Corner(i + 1, j);
				var a = Corner(i, j + 1);
				var d = Corner(i + 1, j + 1);
				// Corner (i, j) sits at i·64 - 32, so each weight is taken from the offset past
				// the lower corner.
				float x0 = ZoneLand.Weight(x - (i * 64f - 32f));
				float z0 = ZoneLand.Weight(z - (j * 64f - 32f));
				return Mix(c.Color, b.Color, a.Color, d.Color, x0, z0);
			}

			private static uint Mix(uint c, uint b, uint a, uint d, float tx, float tz) =>
				LerpColor(LerpColor(c, b, tx), LerpColor(a, d, tx), tz);

			/// <summary>
			/// The height at (x, z), blended from the biomes at the four surrounding zone corners.
			/// <paramref name="wantColor" /> is whether the colour is computed; otherwise it is 0.
			/// </summary>
			public float Sample(float x, float z, bool wantColor, out uint color, out uint mask)
			{
				int i = ZoneLand.ZoneOf(x), j = ZoneLand.ZoneOf(z);
				var c = Corner(i, j);
				var b = Corner(i + 1, j);
				var a = Corner(i, j + 1);
				var d = Corner(i + 1, j + 1);
				float x0 = ZoneLand.Weight(x - (i * 64f - 32f));
				float z0 = ZoneLand.Weight(z - (j * 64f - 32f));
				color = wantColor ? Mix(c.Color, b.Color, a.Color, d.Color, x0, z0) : 0u;
				// When all four corners share one biome, a single height query answers and its
				// mask is used as is. Otherwise four queries run.
				if (c.Mask == b.Mask && c.Mask == a.Mask && c.Mask == d.Mask) return _source.BiomeHeight(c.Mask, x, z, out mask);
				float hc = _source.BiomeHeight(c.Mask, x, z, out uint mc);
				float hb = _source.BiomeHeight(b.Mask, x, z, out uint mb);
				float ha = _source.BiomeHeight(a.Mask, x, z, out uint ma);
				float hd = _source.BiomeHeight(d.Mask, x, z, out uint md);
				// The material mask blended with the same weights as the colour.
				mask = LerpMask(LerpMask(mc, mb, x0), LerpMask(ma, md, x0), z0);
				return ZoneLand.Blend(hc, hb, ha, hd, x0, z0);
			}

			private (int Mask, uint Color) Corner(int i, int j)
			{
				if (_corners.TryGetValue((i, j), out var v)) return v;
				float x = i * 64f - 32f;
				float z = j * 64f - 32f;
				v = (_source.Biome(x, z), _source.SectorColor(x, z));
				_corners[(i, j)] = v;
				return v;
			}
		}
	}
}
