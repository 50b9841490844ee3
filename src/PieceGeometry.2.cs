using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>One mesh's triangles, out in the arrays a <see cref="Mesh"/> is built from.</summary>
public sealed class PieceGeometry
{
  public readonly float[] Positions;
  public readonly float[] Normals;
  public readonly float[] Tangents;
  public readonly float[] Uvs;
  public readonly uint[] Colors;
  public readonly int[] Indices;
  public readonly float Size;

  public int VertexCount => Positions.Length / 3;

  public PieceGeometry(float[] positions, float[] normals, float[] tangents, float[] uvs, uint[] colors, int[] indices)
  {
    Positions = positions;
    Normals = normals;
    Tangents = tangents;
    Uvs = uvs;
    Colors = colors;
    Indices = indices;

    // A constructor's argument exceptions say what is wrong and of what.
    int vertices = positions.Length / 3;
    // Colors may be null; every other array must match the vertex count, and a positions length
    // not divisible by 3 fails here too.
    if (positions.Length != vertices * 3 || normals.Length != vertices * 3 ||
        tangents.Length != vertices * 4 || uvs.Length != vertices * 2 ||
        (colors is not null && colors.Length != vertices))
      throw new ArgumentException("the vertex arrays disagree in length");
    if (indices.Length % 3 != 0) throw new ArgumentException("the index count is not a multiple of 3");
    foreach (int index in indices)
      if (index < 0 || index >= vertices) throw new ArgumentException("an index lies outside the vertices");
    // An empty piece keeps a Size of zero.
    if (vertices == 0) return;

    // A piece's size is how far its vertices reach along its longest axis.
    float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
    float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
    for (int i = 0; i < vertices; i++)
    {
      float x = positions[i * 3], y = positions[i * 3 + 1], z = positions[i * 3 + 2];
      if (x < minX) minX = x; if (x > maxX) maxX = x;
      if (y < minY) minY = y; if (y > maxY) maxY = y;
      if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
    }
    // Spans of 4, 10 and 2 give a Size of 10.
    Size = Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ));
  }
}
