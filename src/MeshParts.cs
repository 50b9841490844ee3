/*
 * Appends one MeshPart for each sub-mesh of a renderer's shared mesh that has a non-null material.
 * It stops at whichever is smaller, the material count or the sub-mesh count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
  // Turns a mesh renderer into parts to draw, one per sub-mesh with a material, placed relative to the prefab's root.

  internal static class MeshParts
  {
    public static void Add(List<MeshPart> parts, int kind, GameObject prefab,
                           MeshRenderer r, Matrix4x4 toRoot, bool forestTree = false)
    {
      var mesh = r.GetComponent<MeshFilter>().sharedMesh;
      var own = GameLooks.Materials(prefab, r, forestTree);
      for (var s = 0; s < own.Length && s < mesh.subMeshCount; s++)
      {
        var material = own[s];
        if (material == null)
          continue;
        var part = new MeshPart
        {
          Kind = kind,
          Mesh = mesh,
          SubMesh = s,
          Material = material,
          Layer = r.gameObject.layer,
          Local = toRoot * r.transform.localToWorldMatrix
        };
        // Each part gets its own eight-entry tint array, which is kept only when a forest tree's
        // recolor is found.
        var tints = new Vector4[8];
        if (forestTree && GameLooks.Recolor(prefab, r, s, out var mask, tints))
        {
          part.RecolorMask = mask;
          part.Recolor = tints;
        }
        parts.Add(part);
      }
    }
  }
}
