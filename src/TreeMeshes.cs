/*
 * Gathers the LOD mesh renderers of every tree prefab into one list of MeshParts, each tagged with
 * its tree kind index. It exposes fixed shading values and passes per-kind distance checks through
 * to TreeTypes.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FarLands
{
  internal sealed class TreeMeshes : IMeshKinds
  {
    public MeshPart[] Parts
    {
      get;
      private set;
    }
    private readonly TreeTypes _types;
    public TreeMeshes(TreeTypes types)
    {
      _types = types;
      List<MeshPart> parts = new List<MeshPart>();
      for (int i = 0; i < _types.Count; i++)
      {
        GameObject prefab = _types.Prefab(i);
        Matrix4x4 worldToLocalMatrix = prefab.transform.worldToLocalMatrix;
        // Renderers for each kind come from the prefab's chosen LOD; parts are stored relative to
        // the prefab root through its world-to-local matrix.
        MeshRenderer[] renderers = PrefabParts.Lod(prefab, true).ToArray();
        for (int j = 0; j < renderers.Length; j++)
        {
          MeshParts.Add(parts, i, prefab, renderers[j], worldToLocalMatrix, true);
        }
      }
      Parts = parts.ToArray();
    }
    /// <summary>
    /// Kind indices run from 0 to Count-1.
    /// </summary>
    public int First
    {
      get
      {
        return 0;
      }
    }
    public int Count
    {
      get
      {
        return _types.Count;
      }
    }
    public bool Distant(int kind)
    {
      return _types.Distant(kind);
    }
    public float Shade
    {
      get
      {
        return 0.8f;
      }
    }
    public float Smoothness
    {
      get
      {
        return 0f;
      }
    }
    public bool Snow
    {
      get
      {
        return true;
      }
    }
  }
}
