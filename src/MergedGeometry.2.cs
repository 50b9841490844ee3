using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands;

/// <summary>
/// The far-land pieces welded into one mesh.
/// </summary>
public sealed class MergedGeometry
{
  public int VertexCount;
  public int IndexCount;
  public int[] Indices;
  public byte[] Vertices;

  /// <summary>
  /// Smallest and largest of every vertex, in the mesh's own coordinates.
  /// </summary>
  public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

  /// <summary>A vertex, as the vertex buffer holds it. Stride 28.</summary>
  public static class Layout
  {
    /// <summary>
    /// Position is three floats, 12 bytes; normal, tangent and colour four bytes each; two
    /// half-float UVs four more: 28.
    /// </summary>
    public const int Stride = 28;
    public const int Position = 0;
    public const int Normal = 12;
    public const int Tangent = 16;
    public const int Color = 20;
    public const int TexCoord0 = 24;
  }
}
