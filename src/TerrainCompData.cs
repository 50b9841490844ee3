/*
 * Decodes one zone's gzipped terrain record into a ZoneEdit. The record holds a header, then 4225
 * optional height entries that become clamped deltas, then optional paint entries packed as RGBA
 * bytes. Paint on a 64x64 grid is stretched to 65x65, and other short counts are padded. Pick
 * chooses among several decoded records for one zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace FarLands
{
	/// <summary>
	/// Reads one zone's terrain edits out of a world save: a map of 65x65 height changes and
	/// the paint. Paint saved on the older 64x64 grid is respread onto 65x65.
	/// </summary>
	public static class TerrainCompData
	{
		private const int Vertices = 65 * 65;
		private const int OldPaintWidth = 64;
		/// <summary>Bounds of the level and the smoothing of a vertex.</summary>
		private const float MaxDelta = 8f;
		private const float MaxSmooth = 1f;
		public static ZoneEdit Parse(int zoneX, int zoneZ, byte[] compressed)
		{
			try
			{
				// Stream and reader faults become InvalidDataException. A truncated record raises
				// EndOfStreamException, which is an IOException, so it is converted too.
				using (var reader = new BinaryReader(RecordBytes.ReadAll(new GZipStream(new MemoryStream(compressed, false), CompressionMode.Decompress))))
				{
					// The header's first integer and its four floats are read only to step past
					// them. Only the edit count is kept.
					reader.ReadInt32();
					int edits = reader.ReadInt32();
					reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle(); reader.ReadSingle();
					int count = reader.ReadInt32();
					// Any other count is refused, so the delta array always covers exactly 4225
					// vertices. An entry whose flag is unset keeps a delta of 0.
					if (count != Vertices) throw new InvalidDataException($"terrain data holds {count} heights, expected {Vertices}");
					float[] delta = new float[Vertices];
					for (int i = 0; i < count; i++)
					{
						if (!reader.ReadBoolean()) continue;
						float tall = reader.ReadSingle();
						float smooth = reader.ReadSingle();
						delta[i] = Delta(tall, smooth);
					}

					int pcount = reader.ReadInt32();
					if (pcount < 0 || pcount > Vertices) throw new InvalidDataException($"terrain data holds {pcount} paint entries");
					uint[] paint = new uint[pcount];
					bool[] painted = new bool[pcount];
					for (int i = 0; i < pcount; i++)
					{
						if (!reader.ReadBoolean()) continue;
						painted[i] = true;
						uint r = Byte(reader.ReadSingle());
						uint g = Byte(reader.ReadSingle());
						uint b = Byte(reader.ReadSingle());
						uint a = Byte(reader.ReadSingle());
						// Red goes in the low byte and alpha in the high byte.
						paint[i] = r | (g << 8) | (b << 16) | (a << 24);
					}
					// Counts below 4225 other than 4096 are padded with unpainted zero entries, so
					// the result is always 4225 long.
					if (pcount == OldPaintWidth * OldPaintWidth) Respread(ref paint, ref painted);
					else if (pcount != Vertices)
					{
						Array.Resize(ref paint, Vertices);
						Array.Resize(ref painted, Vertices);
					}
					return new ZoneEdit(zoneX, zoneZ, edits, delta, paint, painted);
				}
			}
			catch (InvalidDataException) { throw; }
			catch (Exception e) when (e is IOException || e is ArgumentException || e is OverflowException)
			{ throw new InvalidDataException("terrain data is damaged: " + e.Message, e); }
		}

		/// <summary>
		/// A vertex's height change: its level and its smoothing together, clamped to
		/// ±<see cref="MaxDelta" /> when either is out of its bounds. NaN and infinity give 0.
		/// </summary>
		public static float Delta(float level, float smooth)
		{
			// For example, level 3 with smooth 0.5 gives 3.5, unchanged. Level 10 with smooth 0.5
			// gives 10.5, which is clamped to 8.
			float sum = level + smooth;
			if (float.IsNaN(sum) || float.IsInfinity(sum)) return 0f;
			return Math.Abs(level) <= MaxDelta && Math.Abs(smooth) <= MaxSmooth
				? sum
				: Math.Max(-MaxDelta, Math.Min(MaxDelta, sum));
		}

		/// <summary>The entry with the most operations.</summary>
		public static ZoneEdit Pick(IEnumerable<ZoneEdit> compilers)
		{
			ZoneEdit best = null;
			foreach (ZoneEdit c in compilers)
			{
				// The comparison is strictly greater, so among equal counts the first wins. An
				// empty sequence gives null.
				if (best == null || c.Operations > best.Operations) best = c;
			}
			return best;
		}

		/// <summary>
		/// A channel as a byte, rounded rather than cast and clamped, so it cannot wrap round.
		/// NaN gives 0.
		/// </summary>
		private static uint Byte(float c)
		{
			// The channel is first clamped to -1..2 so the product fits an int, then rounded and
			// clamped to 0..255. For example, 0.5 gives 127.5, which rounds to even as 128; 1.5
			// gives 255; -0.2 gives 0.
			return float.IsNaN(c) ? 0u : (uint)Math.Max(0, Math.Min(255, (int)Math.Round(Math.Max(-1f, Math.Min(2f, c)) * 255f)));
		}

		/// <summary>
		/// Respread paint from the 64-wide grid onto the 65-wide one, copying each entry.
		/// </summary>
		private static void Respread(ref uint[] paint, ref bool[] painted)
		{
			uint[] color = new uint[Vertices];
			bool[] was = new bool[Vertices];
			int row = OldPaintWidth + 1;
			for (int i = 0; i < Vertices; i++)
			{
				// Traced: entry 64, the new last column of row 0, starts at old 64 and subtracts 1
				// to take old 63. Entry 129 takes old 127. Entries 4160 to 4224 subtract another
				// 64 and repeat the old last row. So the extra column and row copy the old grid's
				// last column and row.
				int x = i / row;
				int z = (i + 1) / row;
				int old = i - x;
				if (x == OldPaintWidth) old -= OldPaintWidth;
				if (i > 0 && (i - x) % OldPaintWidth == 0 && (i + 1 - z) % OldPaintWidth == 0) old -= 1;
				if (old >= 0 && old < paint.Length)
				{
					color[i] = paint[old];
					was[i] = painted[old];
				}
			}
			paint = color;
			painted = was;
		}
	}
}
