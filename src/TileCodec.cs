/*
 * Serializes a TerrainTile as a 20-byte header followed by its four arrays as raw bytes, deflated
 * on the way out and inflated on the way in through RecordBytes. Decode checks the version and the
 * length before copying, and turns any damage it meets into InvalidDataException. TerrainCodec
 * adapts the pair to a store's codec interface.
 */
using System;
using System.IO;
using System.Text;

namespace FarLands
{
	/// <summary>
	/// One tile as a stream: the grid of heights, normals, colours and terrain mask.
	/// <para>
	/// Keyed by level, x and z and pinned to a version, so a copy saved in another format is
	/// refused. Not encrypted and not signed: this is performance and not security.
	/// </para>
	/// </summary>
	public static class TileCodec
	{
		public const int Version = 4;

		/// <summary>version, level, x, z, the tile's number of edits</summary>
		private const int Header = 20;

		public static void Encode(TerrainTile t, Stream to)
		{
			var raw = RecordBytes.Raw();
			using (var head = new BinaryWriter(raw, Encoding.UTF8, true))
			{
				// These are five 4-byte values, matching the 20-byte Header after which the array
				// copies start.
				head.Write(Version);
				head.Write(t.Key.Level);
				head.Write(t.Key.X);
				head.Write(t.Key.Z);
				head.Write(t.Edits);
			}
			int at = Header;
			// A 65x65 tile has 4225 heights, 12675 normal components, 4225 colours and 4225 mask
			// values. That is 25350 values of 4 bytes, or 101420 bytes with the header. The buffer
			// is grown to this size before the arrays are block-copied into it.
			raw.SetLength(Header + 4L * (t.Heights.Length + t.Normals.Length + t.Colors.Length + t.Mask.Length));
			byte[] b = raw.GetBuffer();
			Copy(t.Heights, b, ref at);
			Copy(t.Normals, b, ref at);
			Copy(t.Colors, b, ref at);
			Copy(t.Mask, b, ref at);
			RecordBytes.Deflate(raw, to);
		}
		private static void Copy(Array from, byte[] to, ref int at)
		{
			int length = Buffer.ByteLength(from);
			Buffer.BlockCopy(from, 0, to, at, length);
			at += length;
		}
		private static void Copy(byte[] from, ref int at, Array to)
		{
			int length = Buffer.ByteLength(to);
			Buffer.BlockCopy(from, at, to, 0, length);
			at += length;
		}

		public static TerrainTile Decode(byte[] data, int length)
		{
			try
			{
				MemoryStream raw = RecordBytes.Inflate(data, length);
				byte[] b = raw.GetBuffer();
				int vertices = TileMeshLayout.GridVertexCount;
				if (raw.Length < sizeof(int)) throw new EndOfStreamException("no version");
				int version = BitConverter.ToInt32(b, 0);
				// The version is checked before the length, so data in another format is refused
				// with a format message and not a size one.
				if (version != Version) throw new InvalidDataException($"tile format {version}, expected {Version}");
				// Each vertex takes six 4-byte values: one height, three normal components, one
				// colour and one mask. Bytes past 101420 are ignored.
				if (raw.Length < Header + 6L * sizeof(float) * vertices) throw new EndOfStreamException($"{raw.Length} bytes, a tile has {Header + 6 * sizeof(float) * vertices}");

				var tile = new TileKey(BitConverter.ToInt32(b, 4), BitConverter.ToInt32(b, 8), BitConverter.ToInt32(b, 12));
				uint edits = BitConverter.ToUInt32(b, 16);
				var heights = new float[vertices];
				var normals = new float[vertices * 3];
				var colors = new uint[vertices];
				var mask = new uint[vertices];
				int at = Header;
				Copy(b, ref at, heights);
				Copy(b, ref at, normals);
				Copy(b, ref at, colors);
				Copy(b, ref at, mask);
				return new TerrainTile(tile, heights, normals, colors, mask, edits);
			}
			catch (InvalidDataException) { throw; }
			catch (Exception e) when (e is EndOfStreamException || e is IOException || e is ArgumentException)
			{ throw new InvalidDataException("damaged tile: " + e.Message, e); }
		}
	}

	/// <summary>
	/// <see cref="TileCodec" /> as a store's codec.
	/// </summary>
	public sealed class TerrainCodec : ITileCodec<TerrainTile>
	{
		/// <summary>
		/// It holds no state, so one shared instance serves every store.
		/// </summary>
		public static readonly TerrainCodec Instance = new TerrainCodec();
		public TileKey KeyOf(TerrainTile tile) => tile.Key;
		public void Encode(TerrainTile tile, Stream to) => TileCodec.Encode(tile, to);
		public TerrainTile Decode(byte[] data, int length) => TileCodec.Decode(data, length);
	}
}
