using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands;

/// <summary>The drawable parts of a prefab and their measures, for its far
/// copies.</summary>
internal static class PrefabParts
{
    // A renderer decides whether it is a part of the prefab: a mesh, materials
    // on it, and an unbroken chain of active objects up to the prefab's root.
    public static bool Drawable(MeshRenderer r, Transform root)
    {
        // The pattern rejects both a missing filter and a filter with no mesh, since either leaves
        // nothing to copy.
        if (r == null || r.GetComponent<MeshFilter>() is not { sharedMesh: not null })
            return false;
        Material[] made = r.sharedMaterials;
        // One empty material slot rules out the whole renderer, as does having no materials at
        // all.
        if (made.Length == 0 || made.Any(m => m == null))
            return false;
        // Each object checks its own activeSelf flag, from the renderer up to and including the
        // root. Objects above the root are never checked. If the root is not an ancestor, the walk
        // goes on to the top of the scene.
        for (Transform t = r.transform; t != null; t = t.parent)
        {
            if (!t.gameObject.activeSelf) return false;
            if (t == root) break;
        }
        return true;
    }

    // The renderers of one level of detail: the first of them, from the last one
    // backwards when `last`, that has any; all drawable renderers without one.
    public static List<MeshRenderer> Lod(GameObject prefab, bool last)
    {
        Transform root = prefab.transform;
        LODGroup group = prefab.GetComponentInChildren<LODGroup>(true);
        if (group != null)
        {
            LOD[] lods = group.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                // With 3 levels and `last`, i = 0, 1, 2 reads levels 2, 1, 0.
                List<MeshRenderer> here = lods[last ? lods.Length - 1 - i : i].renderers
                    .OfType<MeshRenderer>()
                    .Where(r => Drawable(r, root))
                    .ToList();
                if (here.Count > 0) return here;
            }
        }
        // This is also used when a group exists but none of its levels has a drawable renderer.
        return prefab.GetComponentsInChildren<MeshRenderer>(true)
            .Where(r => Drawable(r, root))
            .ToList();
    }

    // The farthest level of detail that has anything to draw, of every LOD group,
    // and the renderers that belong to no group.
    public static List<MeshRenderer> Farthest(GameObject prefab)
    {
        Transform root = prefab.transform;
        List<MeshRenderer> parts = new();
        // A renderer listed by two groups is added only once.
        HashSet<MeshRenderer> kept = new();
        // Renderers of any level are left to their groups: in a prefab whose
        // farthest level has nothing to draw they must not be drawn in its place.
        HashSet<Renderer> nearDetail = new();
        foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();
            foreach (LOD lod in lods)
                foreach (Renderer r in lod.renderers)
                    if (r != null) nearDetail.Add(r);
            for (int level = lods.Length - 1; level >= 0; level--)
            {
                bool any = false;
                foreach (Renderer r in lods[level].renderers)
                    if (r is MeshRenderer m && Drawable(m, root))
                    {
                        any = true;
                        if (kept.Add(m)) parts.Add(m);
                    }
                // Only the farthest level that has anything is taken. Nearer levels of the same
                // group are skipped.
                if (any) break;
            }
        }
        foreach (MeshRenderer m in prefab.GetComponentsInChildren<MeshRenderer>(true))
            if (!nearDetail.Contains(m) && Drawable(m, root)) parts.Add(m);
        return parts;
    }

    // The bounds of the renderers in the prefab's own frame, the height taken to
    // the top: the width, the height above the prefab's origin and the depth.
    public static Vector3 Size(GameObject prefab, List<MeshRenderer> renderers)
    {
        Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;
        Vector3 least = Vector3.positiveInfinity, most = Vector3.negativeInfinity;
        foreach (MeshRenderer r in renderers)
        {
            Bounds b = r.GetComponent<MeshFilter>().sharedMesh.bounds;
            // Mesh space to the prefab's own frame, so where the prefab sits in the world does not
            // matter.
            Matrix4x4 toPrefab = toLocal * r.transform.localToWorldMatrix;
            for (int c = 0; c < 8; c++)
            {
                // The three bits of c pick -1 or +1 per axis. For example, c = 5 (binary 101)
                // gives the corner at (+1, -1, +1) extents.
                Vector3 corner = toPrefab.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((c & 1) * 2 - 1, (c >> 1 & 1) * 2 - 1, (c >> 2 & 1) * 2 - 1)));
                least = Vector3.Min(least, corner);
                most = Vector3.Max(most, corner);
            }
        }
        // The height is the top, not the span: parts from y = -2 to 10 give 10. With no renderers
        // the result is zero instead of infinities.
        return renderers.Count > 0
            ? new Vector3(most.x - least.x, most.y, most.z - least.z)
            : Vector3.zero;
    }

    // The game's layer of the prefab's own parts, the prefab's when it has none.
    public static int Layer(GameObject prefab)
    {
        List<MeshRenderer> parts = Lod(prefab, false);
        // This is the layer of the first drawable renderer of the nearest level.
        return parts.Count > 0 ? parts[0].gameObject.layer : prefab.layer;
    }
}
