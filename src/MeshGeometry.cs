/*
 * Turns a mesh into per-sub-mesh PieceGeometry, reading the whole mesh the first time any one of
 * its sub-meshes is asked for. ReadMesh picks ReadCpu for a readable mesh and ReadGpu otherwise.
 * Both fill one flat Vertices set, which Cut slices into a compact copy for each triangle
 * sub-mesh. Results, including null for failed or non-triangle sub-meshes, stay cached by mesh and
 * sub-mesh index until Forget or Clear. Read and failure counts live in FarLandsDiagnostics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FarLands
{
  // Reads a mesh's triangles per sub-mesh for the far buildings, from its CPU copy or its graphics buffers, and caches them.

  internal static class MeshGeometry
  {
    /// <summary>
    /// Flat arrays hold 3 floats per position and normal, 4 per tangent, 2 per uv and one packed
    /// color each. An attribute the mesh lacks stays null, as does Indices for a non-triangle
    /// sub-mesh.
    /// </summary>
    private sealed class Vertices
    {
      public int Count;
      public float[] Positions;
      public float[] Normals;
      public float[] Tangents;
      public float[] Uvs;
      public uint[] Colors;
      public int[][] Indices;
    }

    public static int Meshes { get { return FarLandsDiagnostics.BuildingMeshesRead; } private set { FarLandsDiagnostics.BuildingMeshesRead = value; } }
    public static int Failures { get { return FarLandsDiagnostics.BuildingMeshesFailed; } private set { FarLandsDiagnostics.BuildingMeshesFailed = value; } }

    /// <summary>
    /// Null entries are cached too, so a mesh that failed, or a sub-mesh without triangles, is not
    /// read again.
    /// </summary>
    private static readonly Dictionary<(Mesh, int), PieceGeometry> Cache = new Dictionary<(Mesh, int), PieceGeometry>();
    private const int LoggedFailures = 10;

    public static bool TryRead(Mesh mesh, int subMesh, out PieceGeometry g)
    {
      g = null;
      if (mesh == null)
        return false;
      // A cached null answers false without another read.
      if (Cache.TryGetValue((mesh, subMesh), out g))
        return g != null;
      ReadMesh(mesh);
      // A sub-mesh index the mesh does not have is cached as null after the read.
      if (!Cache.TryGetValue((mesh, subMesh), out g))
        Cache[(mesh, subMesh)] = g = null;
      return g != null;
    }

    /// <summary>Drops one sub-mesh's cached geometry, so a later read reads it again.</summary>
    public static void Forget(Mesh mesh, int subMesh)
    {
      Cache.Remove((mesh, subMesh));
    }

    /// <summary>
    /// Clearing also zeroes the counters kept in FarLandsDiagnostics.
    /// </summary>
    public static void Clear()
    {
      Cache.Clear();
      Meshes = Failures = 0;
    }

    private static void ReadMesh(Mesh mesh)
    {
      Meshes++;
      var subs = mesh.subMeshCount;
      var route = mesh.isReadable ? "cpu" : "gpu";
      try
      {
        // Every sub-mesh is cut and cached in one pass, so later requests for this mesh come from
        // the cache.
        var v = mesh.isReadable ? ReadCpu(mesh) : ReadGpu(mesh);
        for (var s = 0; s < subs; s++)
          Cache[(mesh, s)] = v.Indices[s] != null ? Cut(v, v.Indices[s]) : null;
      }
      catch (Exception e)
      {
        // Any exception, including an out-of-range index found by Cut, nulls every sub-mesh of the
        // mesh; only the first LoggedFailures failures are logged.
        for (var s = 0; s < subs; s++)
          Cache[(mesh, s)] = null;
        if (++Failures <= LoggedFailures)
          FarLandsPlugin.Log.LogWarning("The far buildings could not read the mesh " + mesh.name + " (" + route +
            "): " + e.GetType().Name + ": " + e.Message + "; its parts are not drawn far off.");
      }
    }

    private static Vertices ReadCpu(Mesh mesh)
    {
      var positions = mesh.vertices;
      var normals = mesh.normals;
      var tangents = mesh.tangents;
      var uvs = mesh.uv;
      var colors = mesh.colors32;
      var n = positions.Length;
      var v = new Vertices
      {
        Count = n,
        Positions = new float[n * 3],
        Indices = new int[mesh.subMeshCount][]
      };
      for (var i = 0; i < n; i++)
      {
        v.Positions[i * 3] = positions[i].x;
        v.Positions[i * 3 + 1] = positions[i].y;
        v.Positions[i * 3 + 2] = positions[i].z;
      }
      // Unity returns an empty array for a missing attribute, so each attribute is kept only when
      // it has exactly one entry per vertex.
      if (normals.Length == n)
      {
        v.Normals = new float[n * 3];
        for (var i = 0; i < n; i++)
        {
          v.Normals[i * 3] = normals[i].x;
          v.Normals[i * 3 + 1] = normals[i].y;
          v.Normals[i * 3 + 2] = normals[i].z;
        }
      }
      if (tangents.Length == n)
      {
        v.Tangents = new float[n * 4];
        for (var i = 0; i < n; i++)
        {
          v.Tangents[i * 4] = tangents[i].x;
          v.Tangents[i * 4 + 1] = tangents[i].y;
          v.Tangents[i * 4 + 2] = tangents[i].z;
          v.Tangents[i * 4 + 3] = tangents[i].w;
        }
      }
      if (uvs.Length == n)
      {
        v.Uvs = new float[n * 2];
        for (var i = 0; i < n; i++)
        {
          v.Uvs[i * 2] = uvs[i].x;
          v.Uvs[i * 2 + 1] = uvs[i].y;
        }
      }
      if (colors.Length == n)
      {
        v.Colors = new uint[n];
        for (var i = 0; i < n; i++)
          v.Colors[i] = colors[i].r | ((uint)colors[i].g << 8) | ((uint)colors[i].b << 16) | ((uint)colors[i].a << 24);
      }
      // Only triangle sub-meshes get indices; the others stay null and are cached as null.
      for (var s = 0; s < mesh.subMeshCount; s++)
        if (mesh.GetTopology(s) == MeshTopology.Triangles)
          v.Indices[s] = mesh.GetIndices(s);
      return v;
    }

    private static Vertices ReadGpu(Mesh mesh)
    {
      // A mesh without a CPU copy is read back from its vertex and index buffers.
      var n = mesh.vertexCount;
      var streams = new Dictionary<int, byte[]>();
      // Stream copies each vertex buffer's bytes once and keeps them for every attribute in that
      // stream; the buffer object is disposed right after the copy.
      byte[] Stream(int s)
      {
        if (streams.TryGetValue(s, out var d)) return d;
        using (var b = mesh.GetVertexBuffer(s))
        {
          if (b == null)
            throw new InvalidOperationException("no vertex buffer for stream " + s);
          d = new byte[b.count * b.stride];
          b.GetData(d);
        }
        return streams[s] = d;
      }
      // Attr decodes attribute a into dims floats per vertex. Components beyond the stored
      // dimension get 0, except the fourth, which gets 1, so a three-channel color reads as
      // opaque.
      float[] Attr(VertexAttribute a, int dims)
      {
        if (!mesh.HasVertexAttribute(a))
          return null;
        var s = mesh.GetVertexAttributeStream(a);
        var off = mesh.GetVertexAttributeOffset(a);
        var stride = mesh.GetVertexBufferStride(s);
        var f = mesh.GetVertexAttributeFormat(a);
        var dim = mesh.GetVertexAttributeDimension(a);
        var size = Size(f);
        var data = Stream(s);
        // The bound covers the last vertex's last component and is computed in long, so large
        // meshes cannot overflow it.
        if ((long)(n - 1) * stride + off + (long)dim * size > data.Length)
          throw new InvalidOperationException("the " + a + " stream is shorter than its vertices");
        var o = new float[n * dims];
        for (var i = 0; i < n; i++)
          for (var d = 0; d < dims; d++)
            o[i * dims + d] = d < dim ? Comp(data, i * stride + off + d * size, f) : d == 3 ? 1f : 0f;
        return o;
      }
      var colors = Attr(VertexAttribute.Color, 4);
      var positions = Attr(VertexAttribute.Position, 3);
      if (positions == null)
        throw new InvalidOperationException("no positions");
      var v = new Vertices
      {
        Count = n,
        Positions = positions,
        Normals = Attr(VertexAttribute.Normal, 3),
        Tangents = Attr(VertexAttribute.Tangent, 4),
        Uvs = Attr(VertexAttribute.TexCoord0, 2),
        Indices = new int[mesh.subMeshCount][]
      };
      // Colors are packed into four bytes, as the readable path has them.
      if (colors != null)
      {
        v.Colors = new uint[n];
        // Each channel goes through Byte, so 0.5 becomes 128 and 1.2 clamps to 255.
        for (var i = 0; i < n; i++)
          v.Colors[i] = Byte(colors[i * 4]) | (Byte(colors[i * 4 + 1]) << 8) |
            (Byte(colors[i * 4 + 2]) << 16) | (Byte(colors[i * 4 + 3]) << 24);
      }
      // 16-bit index buffers take 2 bytes per index; any other format is read as 32-bit.
      var bytesPerIndex = mesh.indexFormat == IndexFormat.UInt16 ? 2 : 4;
      byte[] buffer;
      using (var b = mesh.GetIndexBuffer())
      {
        if (b == null)
          throw new InvalidOperationException("no index buffer");
        buffer = new byte[b.count * b.stride];
        b.GetData(buffer);
      }
      for (var s = 0; s < mesh.subMeshCount; s++)
      {
        var sub = mesh.GetSubMesh(s);
        if (sub.topology != MeshTopology.Triangles)
          continue;
        // A sub-mesh reaching past the index buffer throws before any read, which fails the whole
        // mesh.
        if ((long)(sub.indexStart + sub.indexCount) * bytesPerIndex > buffer.Length)
          throw new InvalidOperationException("sub-mesh " + s + " lies past the index buffer");
        var indices = new int[sub.indexCount];
        for (var k = 0; k < indices.Length; k++)
        {
          var at = (sub.indexStart + k) * bytesPerIndex;
          // baseVertex is added so the indices point into the full vertex list, as GetIndices
          // gives them on the readable path.
          indices[k] = (int)(bytesPerIndex == 2 ? BitConverter.ToUInt16(buffer, at) : BitConverter.ToUInt32(buffer, at))
            + sub.baseVertex;
        }
        v.Indices[s] = indices;
      }
      return v;
    }

    private static PieceGeometry Cut(Vertices v, int[] indices)
    {
      // Only the vertices the sub-mesh's triangles reach are kept.
      var at = new Dictionary<int, int>();
      // at maps each source vertex to its new slot in first-seen order. Indices 5, 2, 5, 7 give
      // vertex 5, 2, 7 and reindexed 0, 1, 0, 2.
      var vertex = new List<int>();
      var reindexed = new int[indices.Length];
      for (var i = 0; i < indices.Length; i++)
      {
        var source = indices[i];
        // An index outside the vertices throws, and ReadMesh then drops the whole mesh.
        if (source < 0 || source >= v.Count)
          throw new InvalidOperationException("index " + source + " lies outside the " + v.Count + " vertices");
        if (!at.TryGetValue(source, out var here))
        {
          at[source] = here = vertex.Count;
          vertex.Add(source);
        }
        reindexed[i] = here;
      }
      int n = vertex.Count;
      var positions = new float[n * 3];
      var normals = new float[n * 3];
      var tangents = new float[n * 4];
      var uvs = new float[n * 2];
      var colors = v.Colors != null ? new uint[n] : null;
      for (var i = 0; i < n; i++)
      {
        var source = vertex[i];
        for (var d = 0; d < 3; d++)
          positions[i * 3 + d] = v.Positions[source * 3 + d];
        // Missing normals default to (0, 1, 0), missing tangents to (1, 0, 0, 1) and missing uvs
        // to zero; colors stay null when the mesh has none.
        if (v.Normals != null)
          for (var d = 0; d < 3; d++)
            normals[i * 3 + d] = v.Normals[source * 3 + d];
        else
          normals[i * 3 + 1] = 1f;
        if (v.Tangents != null)
          for (var d = 0; d < 4; d++)
            tangents[i * 4 + d] = v.Tangents[source * 4 + d];
        else
          tangents[i * 4] = tangents[i * 4 + 3] = 1f;
        if (v.Uvs != null)
        {
          uvs[i * 2] = v.Uvs[source * 2];
          uvs[i * 2 + 1] = v.Uvs[source * 2 + 1];
        }
        if (colors != null)
          colors[i] = v.Colors[source];
      }
      return new PieceGeometry(positions, normals, tangents, uvs, colors, reindexed);
    }

    /// <summary>
    /// Byte maps 0..1 to 0..255 with rounding and clamping; NaN becomes 0.
    /// </summary>
    private static uint Byte(float c) =>
      !float.IsNaN(c) ? (uint)Mathf.Clamp(Mathf.RoundToInt(c * 255f), 0, 255) : 0;

    /// <summary>
    /// Gives bytes per component. The 8-bit formats, which are not listed, take 1.
    /// </summary>
    private static int Size(VertexAttributeFormat f)
    {
      switch (f)
      {
        case VertexAttributeFormat.Float32: case VertexAttributeFormat.UInt32:
        case VertexAttributeFormat.SInt32: return 4;
        case VertexAttributeFormat.Float16: case VertexAttributeFormat.UNorm16:
        case VertexAttributeFormat.SNorm16: case VertexAttributeFormat.UInt16:
        case VertexAttributeFormat.SInt16: return 2;
        default: return 1;
      }
    }

    /// <summary>
    /// Formats not listed, such as the integer ones, decode as 0.
    /// </summary>
    private static float Comp(byte[] b, int at, VertexAttributeFormat f)
    {
      switch (f)
      {
        case VertexAttributeFormat.Float32: return BitConverter.ToSingle(b, at);
        case VertexAttributeFormat.Float16: return Mathf.HalfToFloat(BitConverter.ToUInt16(b, at));
        case VertexAttributeFormat.UNorm8: return b[at] / 255f;
        // Signed normalized values clamp at -1, since the lowest stored value falls just below it:
        // -128 / 127 is about -1.008.
        case VertexAttributeFormat.SNorm8: return Mathf.Max((sbyte)b[at] / 127f, -1f);
        case VertexAttributeFormat.UNorm16: return BitConverter.ToUInt16(b, at) / 65535f;
        case VertexAttributeFormat.SNorm16: return Mathf.Max(BitConverter.ToInt16(b, at) / 32767f, -1f);
        default: return 0f;
      }
    }
  }
}
