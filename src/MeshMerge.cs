/*
 * Builds one MergedGeometry from many placed parts. Merge first sums the vertex and index counts
 * to get both arrays in one go, then transforms each part's vertices and packs them into the
 * 28-byte format, with normals turned by the cofactor matrix, tangents by the placement itself,
 * and colours optionally overwritten by noise. Indices are offset by the vertices written before
 * each part, and their order in each triangle is reversed where the placement mirrors. Place
 * builds the placement matrices that Merge expects, column by column with the translation in
 * elements 12 to 14.
 */
using System;
using static System.BitConverter;
using System.Collections.Generic;
using System.Linq;

namespace FarLands
{
    // merges placed parts into one geometry in the format declared on
    // MergedGeometry
    public static class MeshMerge
    {
        // the parts with their placement, brightness, colour (negative for
        // the mesh's own colours) and the noise laid over the colour's second
        // byte, merged relative to the origin
        public static MergedGeometry Merge(IReadOnlyList<(PieceGeometry mesh,
            float[] matrix, float brightness, int color,
            ValueNoise? noise)> parts, float originX, float originY,
            float originZ, MergeArrays arrays = null)
        {
            // Counting first gives exact sizes, so the arrays are taken only once and nothing
            // grows during the pass.
            int vertices = 0, indices = 0;
            foreach (var (mesh, _, _, _, _) in parts)
            {
                vertices += mesh.VertexCount;
                indices += mesh.Indices.Length;
            }
            var size = vertices * MergedGeometry.Layout.Stride;
            var geometry = new MergedGeometry
            {
                VertexCount = vertices,
                Indices = arrays != null
                    ? arrays.Indices.Take(indices) : new int[indices],
                Vertices = arrays != null
                    ? arrays.Vertices.Take(size) : new byte[size],
            };

            // The bounds start at the opposite extremes, so the first vertex sets them; with no
            // vertices at all, the geometry keeps zero bounds, as the check at the end shows.
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var minZ = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;
            var maxZ = float.MinValue;
            int firstVertex = 0;
            // One scratch matrix is reused for every part; only its 3×3 entries are written and
            // read.
            var inverse = new float[16];
            foreach (var (mesh, matrix, brightness, colorValue, colorNoise)
                in parts)
            {
                // normals turn by the cofactor matrix, tangents by the matrix
                // itself with their sign flipped where it mirrors
                var isMirrored = Cofactors(matrix, inverse);
                var tangentSign = isMirrored ? -1f : 1f;
                // Per-vertex noise needs strength that is not zero; otherwise, when noise is
                // given, one byte taken at the part's translation shades the whole part (128 when
                // strength is zero).
                var colored = colorNoise.HasValue && colorNoise.Value.PerVertex
                    && colorNoise.Value.Strength != 0;
                var fixed_ = colorNoise.HasValue && !colored
                    ? colorNoise.Value.Byte(matrix[12], matrix[13], matrix[14]) : (byte)0;
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    var at = (firstVertex + i) * MergedGeometry.Layout.Stride;
                    var x = mesh.Positions[i * 3];
                    var y = mesh.Positions[i * 3 + 1];
                    var z = mesh.Positions[i * 3 + 2];
                    // A column-major transform, with the translation in elements 12, 13 and 14.
                    var x2 = matrix[0] * x + matrix[4] * y + matrix[8] * z
                        + matrix[12];
                    var y2 = matrix[1] * x + matrix[5] * y + matrix[9] * z
                        + matrix[13];
                    var z2 = matrix[2] * x + matrix[6] * y + matrix[10] * z
                        + matrix[14];
                    // bounds: relative to the origin
                    var compare = x2 - originX;
                    var north = y2 - originY;
                    var up = z2 - originZ;
                    if (compare < minX) minX = compare;
                    if (compare > maxX) maxX = compare;
                    if (north < minY) minY = north;
                    if (north > maxY) maxY = north;
                    if (up < minZ) minZ = up;
                    if (up > maxZ) maxZ = up;
                    PutFloat(geometry.Vertices, at + MergedGeometry.Layout.Position,
                        compare);
                    PutFloat(geometry.Vertices, at + MergedGeometry.Layout.Position + 4,
                        north);
                    PutFloat(geometry.Vertices, at + MergedGeometry.Layout.Position + 8,
                        up);
                    PutTurned(geometry.Vertices, at + MergedGeometry.Layout.Normal,
                        inverse,
                        mesh.Normals[i * 3], mesh.Normals[i * 3 + 1],
                        mesh.Normals[i * 3 + 2], brightness);
                    PutTurned(geometry.Vertices, at + MergedGeometry.Layout.Tangent,
                        matrix,
                        mesh.Tangents[i * 4], mesh.Tangents[i * 4 + 1],
                        mesh.Tangents[i * 4 + 2],
                        mesh.Tangents[i * 4 + 3] * tangentSign);
                    // A colour that is not negative replaces the mesh's colours; a mesh without
                    // colours takes -1, so all four bytes are 255.
                    var raw = (uint)(colorValue >= 0
                        ? colorValue
                        : mesh.Colors == null ? -1 : (int)mesh.Colors[i]);
                    // The lowest byte goes first, so for 0x11223344 the stored bytes are 44 33 22
                    // 11.
                    for (int b = 0; b < 4; b++)
                        geometry.Vertices[at + MergedGeometry.Layout.Color + b] =
                            (byte)(raw >> (8 * b));
                    // Noise replaces only byte 1 of the colour; the other three keep the colour's
                    // own bytes.
                    if (colorNoise.HasValue)
                        geometry.Vertices[at + MergedGeometry.Layout.Color + 1] =
                            colored
                            ? colorNoise.Value.Byte(x2, y2, z2)
                            : fixed_;
                    PutHalf(geometry.Vertices,
                        at + MergedGeometry.Layout.TexCoord0,
                        mesh.Uvs[i * 2]);
                    PutHalf(geometry.Vertices,
                        at + MergedGeometry.Layout.TexCoord0 + 2,
                        mesh.Uvs[i * 2 + 1]);
                }
                // winding must turn too: a mirroring transform turns every
                // face inside out
                if (!isMirrored)
                    foreach (var index in mesh.Indices)
                        geometry.Indices[geometry.IndexCount++] =
                            firstVertex + index;
                else
                    for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
                    {
                        // Swapping the last two corners reverses the winding, so (0, 1, 2) is
                        // written as (0, 2, 1).
                        geometry.Indices[geometry.IndexCount++] =
                            firstVertex + mesh.Indices[i];
                        geometry.Indices[geometry.IndexCount++] =
                            firstVertex + mesh.Indices[i + 2];
                        geometry.Indices[geometry.IndexCount++] =
                            firstVertex + mesh.Indices[i + 1];
                    }
                // Assumes each mesh's index count is a multiple of 3, which PieceGeometry
                // enforces.
                firstVertex += mesh.VertexCount;
            }
            if (vertices > 0)
            {
                geometry.MinX = minX;
                geometry.MinY = minY;
                geometry.MinZ = minZ;
                geometry.MaxX = maxX;
                geometry.MaxY = maxY;
                geometry.MaxZ = maxZ;
            }
            return geometry;
        }

        // the cofactor matrix of the transform's rotation part, which turns
        // normals as the inverse transpose does up to scale; negated, and
        // true returned, where the transform mirrors (negative determinant)
        private static bool Cofactors(float[] m, float[] into)
        {
            var m00 = m[0]; var m10 = m[4]; var m20 = m[8];
            var m01 = m[1]; var m11 = m[5]; var m21 = m[9];
            var m02 = m[2]; var m12 = m[6]; var m22 = m[10];
            // Each cofactor is a 2×2 determinant of the other rows and columns; the cofactor
            // matrix is the determinant times the inverse transpose.
            var c00 = m11 * m22 - m21 * m12;
            var c10 = m21 * m02 - m01 * m22;
            var c20 = m01 * m12 - m11 * m02;
            var c01 = m12 * m20 - m10 * m22;
            var c11 = m00 * m22 - m20 * m02;
            var c21 = m10 * m02 - m00 * m12;
            var c02 = m10 * m21 - m20 * m11;
            var c12 = m20 * m01 - m00 * m21;
            var c22 = m00 * m11 - m10 * m01;
            // The determinant is the expansion along the first column, so a negative sum means a
            // mirroring placement.
            var mirrored = m00 * c00 + m10 * c10 + m20 * c20 < 0;
            var fix = mirrored ? -1f : 1f;
            // Multiplying by the determinant's sign turns the matrix into the inverse transpose
            // times the determinant's absolute value: for a scale of (-1, 1, 1) the cofactors are
            // (1, -1, -1), and negated they send the normal (1, 0, 0) to (-1, 0, 0), as the
            // inverse transpose does.
            into[0] = c00 * fix; into[4] = c10 * fix; into[8] = c20 * fix;
            into[1] = c01 * fix; into[5] = c11 * fix; into[9] = c21 * fix;
            into[2] = c02 * fix; into[6] = c12 * fix; into[10] = c22 * fix;
            return mirrored;
        }

        // a piece's placement - rotation, scale and position - applied to a
        // local matrix, column by column
        public static float[] Place(PlacedPiece piece, float[] local)
        {
            // normalised first; a zero quaternion is no rotation
            float x = piece.Qx, y = piece.Qy, z = piece.Qz, w = piece.Qw;
            // Normalising keeps a quaternion of any length a pure rotation, so its length does not
            // scale the piece.
            var length = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            if (length > 1e-12f)
            {
                x /= length; y /= length; z /= length; w /= length;
            }
            else
            {
                x = y = z = 0f; w = 1f;
            }
            var xx = x * x * 2; var yy = y * y * 2; var zz = z * z * 2;
            var xy = x * y * 2; var xz = x * z * 2; var yz = y * z * 2;
            var wx = w * x * 2; var wy = w * y * 2; var wz = w * z * 2;
            // The usual rotation matrix of a unit quaternion, written row by row as
            // r[row][column].
            var r00 = 1 - (yy + zz); var r01 = xy - wz; var r02 = xz + wy;
            var r10 = xy + wz; var r11 = 1 - (xx + zz); var r12 = yz - wx;
            var r20 = xz - wy; var r21 = yz + wx; var r22 = 1 - (xx + yy);
            // scale goes before the rotation: each column of the rotation
            // matrix times its axis' scale
            if (piece.Scaled)
            {
                var sx = piece.Sx; var sy = piece.Sy; var sz = piece.Sz;
                // Scaling column j by the scale on axis j gives the rotation times the scale, so
                // the scale is applied first.
                r00 *= sx; r10 *= sx; r20 *= sx;
                r01 *= sy; r11 *= sy; r21 *= sy;
                r02 *= sz; r12 *= sz; r22 *= sz;
            }
            var result = new float[16];
            for (int i = 0; i < 4; i++)
            {
                var lx = local[i * 4]; var ly = local[i * 4 + 1];
                var lz = local[i * 4 + 2]; var lw = local[i * 4 + 3];
                // Each local column (lx, ly, lz, lw) becomes R·S·(lx, ly, lz) plus the translation
                // times lw; for an identity local, column 3 becomes (X, Y, Z, 1).
                result[i * 4] = r00 * lx + r01 * ly + r02 * lz + piece.X * lw;
                result[i * 4 + 1] = r10 * lx + r11 * ly + r12 * lz + piece.Y * lw;
                result[i * 4 + 2] = r20 * lx + r21 * ly + r22 * lz + piece.Z * lw;
                // The placement's bottom row is (0, 0, 0, 1), so w passes through unchanged.
                result[i * 4 + 3] = lw;
            }
            return result;
        }

        private static void PutFloat(byte[] b, int at, float v)
        {
            // The float's bits go out low byte first, whatever the machine's byte order.
            var bits = SingleToInt32Bits(v);
            for (int i = 0; i < 4; i++)
                b[at + i] = (byte)(bits >> (8 * i));
        }

        // quantised to a signed byte: -127..127, leaving out the -128 that
        // would decode below -1
        private static sbyte SNorm(float v) => (sbyte)Math.Max(-127,
            Math.Min(127, (int)Math.Round(v * 127)));

        // a direction turned by the matrix's rotation part and renormalised,
        // with w quantised as the fourth byte
        private static void PutTurned(byte[] b, int at, float[] m,
            float x, float y, float z, float w)
        {
            var x2 = m[0] * x + m[4] * y + m[8] * z;
            var y2 = m[1] * x + m[5] * y + m[9] * z;
            var z2 = m[2] * x + m[6] * y + m[10] * z;
            var length = (float)Math.Sqrt(x2 * x2 + y2 * y2 + z2 * z2);
            // A zero-length result is stored as zeros and is not divided.
            if (length > 1e-12f)
            {
                x2 /= length; y2 /= length; z2 /= length;
            }
            b[at] = (byte)SNorm(x2);
            b[at + 1] = (byte)SNorm(y2);
            b[at + 2] = (byte)SNorm(z2);
            // The fourth byte is the brightness for normals and the handedness for tangents, both
            // through the same quantisation.
            b[at + 3] = (byte)SNorm(w);
        }

        // half precision, round to nearest even, little-endian
        private static void PutHalf(byte[] b, int at, float v)
        {
            var half = ToHalf(v);
            b[at] = (byte)half;
            b[at + 1] = (byte)(half >> 8);
        }

        private static ushort ToHalf(float v)
        {
            var bits = SingleToInt32Bits(v);
            var sign = (bits >> 16) & 0x8000;
            // Moves the exponent from a bias of 127 to a bias of 15: 1.0f (0x3F800000) gets
            // exponent 15 and mantissa 0, which is 0x3C00.
            var exponent = ((bits >> 23) & 0xFF) - 127 + 15;
            var mantissa = bits & 0x7FFFFF;
            if (((bits >> 23) & 0xFF) == 0xFF && mantissa != 0)
                return 0;  // NaN becomes zero
            // Infinity also lands here, since its exponent becomes 143, and is stored as 0x7BFF,
            // the largest finite half (65504).
            if (exponent >= 0x1F)
                return (ushort)(sign | 0x7BFF);  // overflow: the largest number
            // Values below the smallest normal half, about 6.1e-5, become a zero that keeps the
            // sign; no subnormal halves are produced.
            if (exponent <= 0)
                return (ushort)sign;             // too small rounds to zero
            var half = (exponent << 10) | (mantissa >> 13);
            // The 13 bits dropped decide the rounding: more than half rounds up, and exactly half
            // rounds up only when that makes the result even.
            var rest = mantissa & 0x1FFF;
            if (rest > 0x1000 || (rest == 0x1000 && (half & 1) != 0))
                half++;  // a carry out of the mantissa reaches the exponent
            if (half > 0x7BFF)
                half = 0x7BFF;  // and not into the sign or into Infinity
            return (ushort)(sign | half);
        }
    }
}
