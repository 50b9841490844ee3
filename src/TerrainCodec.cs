using System;
using System.IO;
using System.IO.Compression;

namespace FarLands
{
    /// <summary>
    /// On-disk tile format: the key, the number of edit operations folded
    /// into the tile, then its 65x65 heights, normals, colours and mask,
    /// deflated. Version 4.
    /// </summary>
    public static class TileCodec
    {
        /// <summary>
        /// Written first. Decode refuses any other value, so tiles from another format are
        /// regenerated rather than misread.
        /// </summary>
        public const int Version = 4;

        public static void Encode(TerrainTile t, Stream to)
        {
            // The caller's stream is left open. The writer is disposed first, as the later using,
            // so its bytes are flushed into the deflater before the deflater finishes.
            using var gz = new DeflateStream(to, CompressionLevel.Fastest, leaveOpen: true);
            using var w = new BinaryWriter(gz);
            // Uncompressed size is 4 + 12 + 4 + 4225 x (4 + 12 + 4 + 4) = 101,420 bytes. Field
            // order must match Decode exactly.
            w.Write(Version);
            w.Write(t.Key.Level);
            w.Write(t.Key.X);
            w.Write(t.Key.Z);
            w.Write(t.Edits);
            foreach (var h in t.Heights) w.Write(h);
            foreach (var n in t.Normals) w.Write(n);
            foreach (var c in t.Colors) w.Write(c);
            foreach (var m in t.Mask) w.Write(m);
        }

        /// <param name="length">Valid bytes inside <paramref name="data"/> only;
        /// what gets inflated is that prefix and nothing after it.</param>
        /// <exception cref="InvalidDataException">The data is damaged, or came out of
        /// a different version of this file format.</exception>
        public static TerrainTile Decode(byte[] data, int length)
        {
            try
            {
                // Only the first length bytes are read, so trailing buffer space is never
                // inflated.
                using var gz = new DeflateStream(new MemoryStream(data, 0, length, false), CompressionMode.Decompress);
                using var r = new BinaryReader(gz);
                var version = r.ReadInt32();
                if (version != Version)
                    throw new InvalidDataException($"tile format {version}, expected {Version}");
                // Arguments are evaluated left to right, so level, X and Z are read in the order
                // Encode wrote them.
                var key = new TileKey(r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
                var edits = r.ReadUInt32();
                int v = TileGrid.Verts;
                int n = v * v;
                var heights = new float[n];
                var normals = new float[n * 3];
                var colors = new uint[n];
                var mask = new uint[n];
                for (int i = 0; i < heights.Length; i++) heights[i] = r.ReadSingle();
                for (int i = 0; i < normals.Length; i++) normals[i] = r.ReadSingle();
                for (int i = 0; i < colors.Length; i++) colors[i] = r.ReadUInt32();
                for (int i = 0; i < mask.Length; i++) mask[i] = r.ReadUInt32();
                // The constructor checks the array sizes again, and an ArgumentException from it
                // is wrapped below.
                return new TerrainTile(key, heights, normals, colors, mask, edits);
            }
            catch (Exception e) when (e is EndOfStreamException or IOException or ArgumentException)
            {
                throw new InvalidDataException("damaged tile: " + e.Message, e);
            }
        }
    }

    /// <summary>
    /// The codec behind <see cref="TileStore{TileType}"/> for terrain tiles:
    /// the key comes from the tile itself.
    /// </summary>
    public sealed class TerrainCodec : ITileCodec<TerrainTile>
    {
        public static readonly TerrainCodec Instance = new TerrainCodec();

        public TileKey KeyOf(TerrainTile tile) => tile.Key;

        public void Encode(TerrainTile tile, Stream to) => TileCodec.Encode(tile, to);

        /// <exception cref="InvalidDataException">The data is damaged, or came out
        /// of a different version of this file format.</exception>
        public TerrainTile Decode(byte[] data, int length) => TileCodec.Decode(data, length);
    }

    /// <summary>
    /// Builds one tile of terrain: the height source's ground, blended
    /// between zone corners, plus the runner's own edits and paint, a border
    /// ring so neighbouring tiles line up exactly, and the tile's colour and
    /// mask.
    /// </summary>

    public static class TileGenerator
    {
        /// <summary>Bumped when tile generation changes so stale on-disk tiles
        /// are not served.</summary>
        public const int Version = 6;
        /// <summary>
        /// Ring of samples kept outside the tile on every side, so
        /// neighbouring tiles can each build independently and line up
        /// exactly at their seams.
        /// </summary>
        public const int Border = 1;

        // Per build thread, reused between calls.
        [ThreadStatic] static float[] s_h, s_fine;
        /// <summary>
        /// [ThreadStatic] fields start null on every thread, hence the lazy allocation where they
        /// are used. Each build thread gets its own scratch.
        /// </summary>
        [ThreadStatic] static ZoneCorners s_zones;

        /// <summary>World bounds of <paramref name="key"/>'s tile including
        /// its border ring.</summary>
        public static void Bounds(TileKey key, out float minX, out float minZ,
            out float maxX, out float maxZ)
        {
            // For example, tile (1,0) at level 0 has spacing 8 and size 512. Its X bounds are
            // 504..1032 with the border.
            float spacing = TileGrid.Spacing(key.Level);
            float size = TileGrid.Size(key.Level);
            minX = TileGrid.MinX(key) - Border * spacing;
            minZ = TileGrid.MinZ(key) - Border * spacing;
            maxX = TileGrid.MinX(key) + size + Border * spacing;
            maxZ = TileGrid.MinZ(key) + size + Border * spacing;
        }

        /// <summary>
        /// The edit operations printed over the tile's bounds (see
        /// <see cref="Bounds"/>), as counted by <see cref="FarLandsLand.Print"/>.
        /// </summary>
        public static uint Print(TileKey key, EditMap edits)
        {
            Bounds(key, out float minX, out float minZ, out float maxX, out float maxZ);
            // With no edit map, zero is passed in as the count.
            return FarLandsLand.Print(edits?.PrintOver(minX, minZ, maxX, maxZ) ?? 0,
                minX, minZ, maxX, maxZ, TileGrid.Spacing(key.Level));
        }

        /// <summary>
        /// Generates the tile's heights, normals, colour and mask.
        /// <paramref name="edits"/> adds its height changes to every sample,
        /// border ring included, and its paint to the mask inside the tile.
        /// Tiles above level 0 take their normals from a grid sampled at half
        /// the spacing.
        /// </summary>
        public static TerrainTile Generate(TileKey key, IHeightSource source,
            EditMap edits = null)
        {
            int v = TileGrid.Verts;
            int bv = v + 2 * Border;
            float spacing = TileGrid.Spacing(key.Level);
            float originX = TileGrid.MinX(key) - Border * spacing;
            float originZ = TileGrid.MinZ(key) - Border * spacing;

            // h is scratch reused by the next build on this thread. Only copies of its values
            // leave this method.
            uint printed = Print(key, edits);
            var h = s_h ?? (s_h = new float[bv * bv]);
            // Colour and mask are new arrays every time, because the returned tile keeps them.
            var color = new uint[v * v];
            var mask = new uint[v * v];
            var corners = s_zones ?? (s_zones = new ZoneCorners());

            // The same height as the main loop below, without colour or paint. It is used only for
            // the half-spacing grid.
            float Height(float wx, float wz)
                => corners.Sample(wx, wz, false, out _, out _)
                + (edits?.Delta(wx, wz) ?? 0f)
                + FarLandsLand.Delta(wx, wz, spacing);
            // Clears the corner memory, so corners from a previous source or tile are never
            // reused.
            corners.Begin(source);
            for (int r = 0; r < bv; r++)
                for (int s = 0; s < bv; s++)
                {
                    float wx = originX + s * spacing;
                    float wz = originZ + r * spacing;
                    var vx = s - Border;
                    var vz = r - Border;
                    bool inTile = vx >= 0 && vz >= 0 && vx < v && vz < v;
                    h[r * bv + s] = corners.Sample(wx, wz, inTile, out var sectorColor, out uint ownBiomeMask);
                    if (edits != null)
                    {
                        h[r * bv + s] += edits.Delta(wx, wz);
                        // Edit paint replaces the biome mask only inside the tile, and
                        // FarLandsLand.Paint is then applied on top of that result.
                        if (inTile && edits.Paint(wx, wz, out uint paintMask))
                            ownBiomeMask = paintMask;
                    }
                    h[r * bv + s] += FarLandsLand.Delta(wx, wz, spacing);
                    if (inTile)
                    {
                        ownBiomeMask = FarLandsLand.Paint(wx, wz, spacing, ownBiomeMask);
                        color[vz * v + vx] = sectorColor;
                        mask[vz * v + vx] = ownBiomeMask;
                    }

                }
            // 131 points per side at half spacing, starting half a step before the tile. Fine
            // point (2i+1, 2j+1) lands exactly on base sample (i, j).
            int gv = 2 * v + 1;
            float half = spacing * 0.5f;
            float gridOriginX = TileGrid.MinX(key) - half;
            float gridOriginZ = TileGrid.MinZ(key) - half;
            // Only a level above the finest needs the full cross-slopes.
            var fine = key.Level > 0 ? s_fine ?? (s_fine = new float[gv * gv]) : null;
            if (fine != null)
            {
                for (int fj = 0; fj < gv; fj++)
                    for (int i = 0; i < gv; i++)
                    {
                        // Points odd in both directions are never read by
                        // the normals, so they go unsampled.
                        if ((i & 1) != 0 && (fj & 1) != 0) continue;
                        fine[fj * gv + i] = Height(gridOriginX + i * half, gridOriginZ + fj * half);
                    }
            }
            var heights = new float[v * v];
            var normals = new float[v * v * 3];
            for (int j = 0; j < v; j++)
                for (int i = 0; i < v; i++)
                {
                    // The border shifts the base grid by one row and one column. Sample (0,0) of
                    // the tile is h[bv + 1].
                    int c = (j + 1) * bv + (i + 1);
                    heights[j * v + i] = h[c];
                    int n = (i + j * v) * 3;
                    if (fine == null)
                    {
                        // The base grid's own normal, from the neighbouring
                        // samples either side.
                        float dx = h[c - 1] - h[c + 1];
                        float dz = h[c - bv] - h[c + bv];
                        float twoSpacing = 2 * spacing;
                        float len = (float)Math.Sqrt(dx * dx + twoSpacing * twoSpacing + dz * dz);
                        normals[n] = dx / len; normals[n + 1] = twoSpacing / len; normals[n + 2] = dz / len;
                        continue;
                    }
                    // The fine point sitting on base sample (i, j). Its neighbours lie half a
                    // spacing away on every side.
                    int f = (2 * j + 1) * gv + 2 * i + 1;
                    // A 1-2-1 weighted difference. Each pair spans one full spacing and the
                    // weights sum to 4, hence the division by 4 * spacing. A flat grid gives (0,
                    // 1, 0).
                    float slopeX = (fine[f - gv + 1] + 2 * fine[f + 1] + fine[f + gv + 1]
                        - fine[f - gv - 1] - 2 * fine[f - 1] - fine[f + gv - 1]) / (4 * spacing);
                    float slopeZ = (fine[f + gv - 1] + 2 * fine[f + gv] + fine[f + gv + 1]
                        - fine[f - gv - 1] - 2 * fine[f - gv] - fine[f - gv + 1]) / (4 * spacing);
                    float nlen = (float)Math.Sqrt(slopeX * slopeX + 1 + slopeZ * slopeZ);
                    normals[n] = -slopeX / nlen; normals[n + 1] = 1 / nlen; normals[n + 2] = -slopeZ / nlen;
                }
            return new TerrainTile(key, heights, normals, color, mask, printed);
        }

        /// <summary>
        /// The colour grid alone (65x65) - no heights, so no edits - the same
        /// colour <see cref="Generate"/> gives the tile's samples.
        /// </summary>
        public static uint[] Colours(TileKey key, IHeightSource source)
        {
            int v = TileGrid.Verts;
            float spacing = TileGrid.Spacing(key.Level);
            float originX = TileGrid.MinX(key);
            float originZ = TileGrid.MinZ(key);
            var color = new uint[v * v];
            var corners = s_zones ?? (s_zones = new ZoneCorners());
            corners.Begin(source);
            // Colour does not depend on height, so edits cannot change it. The mix is the one
            // Generate uses inside the tile.
            for (int j = 0; j < v; j++)
                for (int i = 0; i < v; i++)
                    color[j * v + i] = corners.Colour(originX + i * spacing, originZ + j * spacing);
            return color;
        }


        /// <summary>
        /// Lerps each byte independently, with the weight clamped to 0..1 and
        /// the result truncated.
        /// </summary>
        public static uint LerpColor(uint a, uint b, float t)
        {
            if (a == b) return a;
            t = Math.Max(0f, Math.Min(1f, t));
            uint result = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                float from = (a >> shift) & 255u;
                float to = (b >> shift) & 255u;
                // With t clamped the value stays within 0..255, and the byte cast truncates. For
                // example, 10 to 20 at t = 0.55 gives 15.5, stored as 15.
                result |= (uint)(byte)(from + (to - from) * t) << shift;
            }
            return result;
        }

        /// <summary>
        /// Lerps each byte independently and rounds to the nearest value.
        /// </summary>
        static uint LerpMask(uint a, uint b, float t)
        {
            if (a == b) return a;
            uint result = 0;
            for (int shift = 0; shift < 32; shift += 8)
            {
                float from = (a >> shift) & 255u;
                float to = (b >> shift) & 255u;
                // Rounds rather than truncates. Math.Round rounds halves to even, so 10 to 20 at t
                // = 0.55 gives 15.5, stored as 16.
                result |= (uint)Math.Round(from + (to - from) * t) << shift;
            }
            return result;
        }

        /// <summary>
        /// Biome and colour sampled once per zone corner and reused for every
        /// point between those corners; height, colour and mask are blended
        /// bilinearly between the four corners around a point.
        /// </summary>
        sealed class ZoneCorners
        {
            IHeightSource _source;

            public void Begin(IHeightSource source)
            {
                _source = source;
                _corners.Clear();
            }

            public uint Colour(float x, float z)
            {
                int i0 = ZoneLand.ZoneOf(x), j0 = ZoneLand.ZoneOf(z);
                var c00 = Corner(i0, j0);
                var c10 = Corner(i0 + 1, j0);
                var c01 = Corner(i0, j0 + 1);
                var c11 = Corner(i0 + 1, j0 + 1);
                // Corner (i, j) sits at world (i*64 - 32, j*64 - 32).
                float tx = ZoneLand.Weight(x - (i0 * 64f - 32f));
                float tz = ZoneLand.Weight(z - (j0 * 64f - 32f));
                return Mix(c00.color, c10.color, c01.color, c11.color, tx, tz);
            }

            static uint Mix(uint c0, uint c1, uint c2, uint c3, float tx, float tz)
                => LerpColor(LerpColor(c0, c1, tx), LerpColor(c2, c3, tx), tz);

            /// <summary>
            /// Height, colour (only when <paramref name="wantColor"/>) and the
            /// biome mask at a point, from the four corners around it.
            /// </summary>
            public float Sample(float x, float z, bool wantColor,
                out uint color, out uint mask)
            {
                int i0 = ZoneLand.ZoneOf(x), j0 = ZoneLand.ZoneOf(z);
                var c00 = Corner(i0, j0);
                var c10 = Corner(i0 + 1, j0);
                var c01 = Corner(i0, j0 + 1);
                var c11 = Corner(i0 + 1, j0 + 1);
                // Where this point sits inside its four corners: the weight of
                // the corner on its right (tx) and on the one below (tz).
                float tx = ZoneLand.Weight(x - (i0 * 64f - 32f));
                float tz = ZoneLand.Weight(z - (j0 * 64f - 32f));
                color = wantColor
                    ? Mix(c00.color, c10.color, c01.color, c11.color, tx, tz)
                    : 0;
                // All four corners in one biome: that biome's height alone.
                if (c00.biome == c10.biome && c00.biome == c01.biome
                    && c00.biome == c11.biome)
                    return _source.BiomeHeight(c00.biome, x, z, out mask);
                // All four heights are taken at the same point, one per corner biome, and only
                // then blended.
                float a = _source.BiomeHeight(c00.biome, x, z, out var m00);
                float b = _source.BiomeHeight(c10.biome, x, z, out var m10);
                float c = _source.BiomeHeight(c01.biome, x, z, out var m01);
                float d = _source.BiomeHeight(c11.biome, x, z, out var m11);
                mask = LerpMask(LerpMask(m00, m10, tx), LerpMask(m01, m11, tx), tz);
                return ZoneLand.Blend(a, b, c, d, tx, tz);
            }

            (int biome, uint color) Corner(int i, int j)
            {
                // Remembered here, once per corner.
                if (_corners.TryGetValue((i, j), out var sector)) return sector;
                float x = i * 64f - 32f;
                float z = j * 64f - 32f;
                sector = (_source.Biome(x, z), _source.SectorColor(x, z));
                _corners[(i, j)] = sector;
                return sector;
            }

            /// <summary>
            /// Cleared by Begin, so the corners remembered here last for one tile's build.
            /// </summary>
            readonly System.Collections.Generic.Dictionary<(int i, int j), (int, uint)> _corners
                = new System.Collections.Generic.Dictionary<(int i, int j), (int, uint)>();
        }
    }

}
