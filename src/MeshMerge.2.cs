using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// Welds several pieces into one mesh, each moved by its own matrix - which is not the same thing as welding them and
/// then moving the mesh once.
/// </summary>
/// <remarks>
/// Each normal is turned by its piece's cofactor matrix and normalized again, so scaled and mirrored pieces are lit the
/// same way as the others. The tangent's handedness takes the sign of a mirrored piece.
/// </remarks>
public static class MeshMerge
{
  /// <param name="parts">Each piece's geometry, the matrix carrying it to where it stands, the value stored in the fourth
  /// byte of its normals, and a colour that replaces the piece's own where it is not negative.</param>
  /// <param name="originX">A point subtracted from every position, so a mesh that covers pieces in several places stores
  /// small numbers.</param>
  /// <param name="arrays">Where the arrays come from, when the caller keeps them; new ones are allocated otherwise.</param>
  public static MergedGeometry Merge(IReadOnlyList<(PieceGeometry geometry, float[] placement, float swing, int anchor)> parts, float originX, float originY, float originZ, MergeArrays? arrays = null)
  {
    // Totals come first, so every array is taken once at its full size.
    int vertices = 0;
    int indices = 0;
    foreach (var (geometry, _, _, _) in parts)
    {
      vertices += geometry.VertexCount;
      indices += geometry.Indices.Length;
    }
    int stride = MergedGeometry.Layout.Stride;
    var merged = new MergedGeometry
    {
      VertexCount = vertices,
      Indices = arrays is null ? new int[indices] : arrays.Indices.Take(indices),
      Vertices = arrays is null ? new byte[vertices * stride] : arrays.Vertices.Take(vertices * stride),
    };

    // Inverted so the first vertex sets them; they are stored only when there is a vertex and stay
    // zero otherwise.
    float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
    float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

    int at = 0;
    int firstIndex = 0;
    // One scratch matrix for all pieces; Cofactors writes exactly the nine entries PutTurned
    // reads.
    var cofactors = new float[16];
    foreach (var (geometry, placement, swing, anchor) in parts)
    {
      bool mirrored = Cofactors(placement, cofactors);
      // Flips the tangent's handedness on mirrored pieces.
      float faces = mirrored ? -1f : 1f;

      for (int v = 0; v < geometry.VertexCount; v++)
      {
        int o = (at + v) * stride;

        float x = geometry.Positions[v * 3];
        float y = geometry.Positions[v * 3 + 1];
        float z = geometry.Positions[v * 3 + 2];
        // The placement is column-major with its translation in 12 to 14; the origin comes off
        // after placing.
        float wx = placement[0] * x + placement[4] * y + placement[8] * z + placement[12] - originX;
        float wy = placement[1] * x + placement[5] * y + placement[9] * z + placement[13] - originY;
        float wz = placement[2] * x + placement[6] * y + placement[10] * z + placement[14] - originZ;

        if (wx < minX) minX = wx; if (wx > maxX) maxX = wx;
        if (wy < minY) minY = wy; if (wy > maxY) maxY = wy;
        if (wz < minZ) minZ = wz; if (wz > maxZ) maxZ = wz;

        PutFloat(merged.Vertices, o + 0, wx);
        PutFloat(merged.Vertices, o + 4, wy);
        PutFloat(merged.Vertices, o + 8, wz);
        // Normals go through the cofactors, tangents through the placement itself, since a tangent
        // lies in the surface.
        PutTurned(merged.Vertices, o + 12, cofactors, geometry.Normals[v * 3], geometry.Normals[v * 3 + 1], geometry.Normals[v * 3 + 2], swing);
        PutTurned(merged.Vertices, o + 16, placement, geometry.Tangents[v * 4], geometry.Tangents[v * 4 + 1], geometry.Tangents[v * 4 + 2], geometry.Tangents[v * 4 + 3] * faces);

        // The anchor takes the colour's place where there is one; a piece without colours gets white.
        uint colour = anchor >= 0 ? (uint)anchor
          : geometry.Colors is not null ? geometry.Colors[v]
          : 0xFFFFFFFFu;
        // Low byte first: 0x11223344 lands as 44, 33, 22, 11.
        for (int i = 0; i < 4; i++) merged.Vertices[o + 20 + i] = (byte)(colour >> 8 * i);

        PutHalf(merged.Vertices, o + 24, geometry.Uvs[v * 2]);
        PutHalf(merged.Vertices, o + 26, geometry.Uvs[v * 2 + 1]);
      }

      if (!mirrored)
      {
        // Each index is shifted past the vertices written for earlier pieces.
        foreach (int index in geometry.Indices) merged.Indices[firstIndex++] = at + index;
      }
      else
      {
        // Reflecting a mesh through a plane turns every triangle inside out, so a mirrored piece is wound back.
        for (int i = 0; i + 2 < geometry.Indices.Length; i += 3)
        {
          // Second and third swap places: 0, 1, 2 becomes 0, 2, 1.
          merged.Indices[firstIndex++] = at + geometry.Indices[i];
          merged.Indices[firstIndex++] = at + geometry.Indices[i + 2];
          merged.Indices[firstIndex++] = at + geometry.Indices[i + 1];
        }
      }

      at += geometry.VertexCount;
    }

    merged.IndexCount = firstIndex;

    if (vertices > 0)
    {
      merged.MinX = minX; merged.MinY = minY; merged.MinZ = minZ;
      merged.MaxX = maxX; merged.MaxY = maxY; merged.MaxZ = maxZ;
    }
    return merged;
  }

  /// <summary>
  /// The cofactor matrix of a placement's rotation part, which is what carries a normal through it - and whether that part
  /// reflects.
  /// </summary>
  /// <remarks>
  /// The cofactors are multiplied by the sign of the determinant, so where the part is a reflection the normals still
  /// point the way a rotation would turn them.
  /// </remarks>
  private static bool Cofactors(float[] m, float[] n)
  {
    // m is column-major, so a, b, c is the first row.
    float a = m[0], b = m[4], c = m[8];
    float d = m[1], e = m[5], f = m[9];
    float g = m[2], h = m[6], i = m[10];
    float cofactorCA = e * i - f * h;
    float cofactorCB = f * g - d * i;
    float cofactorCC = d * h - e * g;
    float cofactorAA = c * h - b * i;
    float cofactorAB = a * i - c * g;
    float cofactorAC = b * g - a * h;
    float cofactorBA = b * f - c * e;
    float cofactorBB = c * d - a * f;
    float cofactorBC = a * e - b * d;
    float determinant = a * cofactorCA + b * cofactorCB + c * cofactorCC;
    // A zero determinant, a flattened part, counts as not mirrored.
    bool mirrored = determinant < 0f;
    float sign = mirrored ? -1f : 1f;
    // The cofactor matrix is the determinant times the inverse transpose, so times the sign it is
    // |det| times it. Scaling x by 2 gives diag(1, 2, 2): normal (1, 1, 0) becomes (1, 2, 0),
    // leaning up as the stretched slope flattens.
    n[0] = cofactorCA * sign; n[4] = cofactorCB * sign; n[8] = cofactorCC * sign;
    n[1] = cofactorAA * sign; n[5] = cofactorAB * sign; n[9] = cofactorAC * sign;
    n[2] = cofactorBA * sign; n[6] = cofactorBB * sign; n[10] = cofactorBC * sign;
    return mirrored;
  }

  /// <summary>
  /// A piece's placement - its position, rotation and, where it has one, its scale - applied to <paramref name="local"/>.
  /// </summary>
  /// <remarks>
  /// The orientation is normalized first, so a quaternion a little off unit length does not scale the axes.
  /// </remarks>
  public static float[] Place(PlacedPiece piece, float[] local)
  {
    float qx = piece.Qx, qy = piece.Qy, qz = piece.Qz, qw = piece.Qw;
    float length = (float)Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
    // A zero-length quaternion is taken as no rotation.
    if (length > 1e-12f) { qx /= length; qy /= length; qz /= length; qw /= length; }
    else { qx = qy = qz = 0f; qw = 1f; }

    float xx = qx * qx * 2f, yy = qy * qy * 2f, zz = qz * qz * 2f;
    float xy = qx * qy * 2f, xz = qx * qz * 2f, yz = qy * qz * 2f;
    float wx = qw * qx * 2f, wy = qw * qy * 2f, wz = qw * qz * 2f;

    // The rotation, with the scale on its columns.
    float m00 = 1f - (yy + zz), m01 = xy - wz, m02 = xz + wy;
    float m10 = xy + wz, m11 = 1f - (xx + zz), m12 = yz - wx;
    float m20 = xz - wy, m21 = yz + wx, m22 = 1f - (xx + yy);

    if (piece.Scaled)
    {
      float x = piece.Sx, y = piece.Sy, z = piece.Sz;
      m00 *= x; m10 *= x; m20 *= x;
      m01 *= y; m11 *= y; m21 *= y;
      m02 *= z; m12 *= z; m22 *= z;
    }

    var m = new float[16];
    // The result is this placement times local, column by column; each column's w carries the
    // piece's position, and the bottom row is copied from local.
    for (int i = 0; i < 4; i++)
    {
      float x = local[i * 4], y = local[i * 4 + 1], z = local[i * 4 + 2];
      float w = local[i * 4 + 3];
      m[i * 4] = m00 * x + m01 * y + m02 * z + piece.X * w;
      m[i * 4 + 1] = m10 * x + m11 * y + m12 * z + piece.Y * w;
      m[i * 4 + 2] = m20 * x + m21 * y + m22 * z + piece.Z * w;
      m[i * 4 + 3] = w;
    }
    return m;
  }

  /// <summary>A float's four bytes, the low one first.</summary>
  private static void PutFloat(byte[] b, int at, float v)
  {
    int bits = BitConverter.SingleToInt32Bits(v);
    // Low byte first on every platform, whatever the machine's byte order.
    for (int i = 0; i < 4; i++) b[at + i] = (byte)(bits >> 8 * i);
  }

  /// <summary>A vector turned by a matrix and normalized, with <paramref name="w"/>, as four signed normalized bytes.</summary>
  private static void PutTurned(byte[] b, int at, float[] m, float x, float y, float z, float w)
  {
    float nx = m[0] * x + m[4] * y + m[8] * z;
    float ny = m[1] * x + m[5] * y + m[9] * z;
    float nz = m[2] * x + m[6] * y + m[10] * z;

    float length = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
    // A zero vector stays zero instead of dividing into NaN.
    if (length > 1e-12f) { nx /= length; ny /= length; nz /= length; }

    // SNorm clamps to ±127, so 1 and -1 map evenly and -128 never appears; 0.5 gives 64, as
    // Math.Round takes 63.5 to even.
    b[at + 0] = (byte)SNorm(nx);
    b[at + 1] = (byte)SNorm(ny);
    b[at + 2] = (byte)SNorm(nz);
    b[at + 3] = (byte)SNorm(w);
  }

  /// <summary>
  /// A float as a signed normalized byte.
  /// </summary>
  private static sbyte SNorm(float v)
    => (sbyte)Math.Max(-127, Math.Min(127, (int)Math.Round(v * 127f)));

  /// <summary>A float as a half float, the low byte first.</summary>
  private static void PutHalf(byte[] b, int at, float v)
  {
    ushort half = ToHalf(v);
    b[at + 0] = (byte)half;
    b[at + 1] = (byte)(half >> 8);
  }

  /// <summary>A float as a half float - round to nearest, ties to even.</summary>
  private static ushort ToHalf(float v)
  {
    int f = BitConverter.SingleToInt32Bits(v);
    int sign = f >> 16 & 0x8000;
    // Rebiased from 127 to 15: 1.0f becomes exponent 15, half 0x3C00.
    int exponent = (f >> 23 & 0xFF) - 127 + 15;
    int mantissa = f & 0x7FFFFF;

    if ((f >> 23 & 0xFF) == 0xFF && mantissa != 0) return 0;          // NaN becomes zero
    // Infinity lands here too and becomes 65504.
    if (exponent >= 31) return (ushort)(sign | 0x7BFF);               // too large: the largest finite half
    // Below 2^-14 nothing is kept; no subnormal halves are produced.
    if (exponent <= 0) return (ushort)sign;                           // too small: a signed zero

    int half = exponent << 10 | mantissa >> 13;
    // The 13 dropped bits; 0x1000 is exactly half way.
    int round = mantissa & 0x1FFF;
    if (round > 0x1000 || round == 0x1000 && (half & 1) != 0) half++; // round to nearest, ties to even
    // Rounding up can carry into the exponent; the cap keeps the result finite.
    if (half > 0x7BFF) half = 0x7BFF;
    return (ushort)(sign | half);
  }
}
