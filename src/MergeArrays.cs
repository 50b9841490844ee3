namespace FarLands;

/// <summary>
/// Arrays kept for merged meshes, so a merge that runs again and again does not allocate its megabytes each time.
/// </summary>
public sealed class MergeArrays
{
  public readonly ArrayShelf<byte> Vertices;
  public readonly ArrayShelf<int> Indices;

  /// <param name="maxBytes">The most the shelves hold together, of both.</param>
  public MergeArrays(long maxBytes)
  {
    // Vertices take most of the bytes.
    Vertices = new ArrayShelf<byte>(maxBytes * 4 / 5, 1);
    // The remaining fifth: of 100 MB, 80 go to vertices and 20 to indices.
    Indices = new ArrayShelf<int>(maxBytes / 5, 4);
  }

  /// <summary>Takes a mesh's copies back, once no mesh is built from them.</summary>
  public void GiveBack(MergedGeometry g)
  {
    Vertices.Give(g.Vertices);
    Indices.Give(g.Indices);
    // Nulled so the mesh keeps no reference to arrays the shelves may hand out again.
    g.Vertices = null;
    g.Indices = null;
  }
}
