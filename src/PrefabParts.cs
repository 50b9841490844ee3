/*
 * Answers, for a prefab's hierarchy, which MeshRenderers count as drawn and which of them stand
 * for one LOD level or for the farthest view. Drawable is the shared test that the other methods
 * apply. Lod picks one level of the first LOD group. Farthest gathers the lowest drawable level of
 * each group plus the renderers outside every group. Size and Layer derive a measurement and a
 * layer from such renderer lists.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FarLands
{
    // The hierarchy decisions that more than one of the places FarLands
    // follows the game have to share. Written once, here, because a decision
    // that drifts between two copies of itself drifts in terms of which ends
    // up agreeing with what the game draws.
    internal static class PrefabParts
    {
        /// <summary>
        /// What the game itself would draw of a renderer where its
        /// hierarchy stands: it has a mesh and materials, none of them
        /// missing, and it and every part of the chain up to the root are
        /// switched on.
        /// </summary>
        public static bool Drawable(MeshRenderer r, Transform root) {
            // Not drawable without a MeshFilter, without a shared mesh, or with an empty or partly
            // null materials array.
            if (r == null || r.GetComponent<MeshFilter>() is not { } mf || mf.sharedMesh == null) { return false; }
            Material[] mats = r.sharedMaterials;
            if (mats.Length == 0) { return false; }
            foreach (Material m in mats) { if (m == null) { return false; } }
            // Walks up from the renderer through its parents, requiring each to be active itself,
            // and stops after the root; if root is not an ancestor the walk runs to the top of the
            // hierarchy.
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) { return false; }
                if (t == root) { break; }
            }
            return true;
        }

        /// <summary>
        /// The drawable renderers of a prefab's first LOD group's highest
        /// (or, with <paramref name="last"/>, lowest) level that has any,
        /// falling back over the other levels, then to the whole prefab.
        /// The forms pickables hide when picked are left out.
        /// </summary>
        public static List<MeshRenderer> Lod(GameObject prefab, bool last)
        {
            Transform root = prefab.transform;
            // The transforms that pickables hide once picked; Keep rejects any renderer at or
            // under one of them.
            Transform[] picked = prefab.GetComponentsInChildren<Pickable>(true)
                .Where(p => p.m_hideWhenPicked != null)
                .Select(p => p.m_hideWhenPicked.transform).ToArray();
            bool Keep(MeshRenderer r) =>
                Drawable(r, root) && !picked.Any(h => r.transform.IsChildOf(h));
            // Only the first LODGroup in the hierarchy, inactive ones included, is consulted.
            LODGroup lod = prefab.GetComponentInChildren<LODGroup>(true);
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    // With three levels, last visits indices 2, 1, 0 and otherwise 0, 1, 2; the
                    // first level with a kept renderer wins.
                    List<MeshRenderer> shown = lods[last ? lods.Length - 1 - i : i]
                        .renderers.OfType<MeshRenderer>().Where(Keep).ToList();
                    if (shown.Count > 0) { return shown; }
                }
            }
            // This fallback takes every kept renderer, including those that belong to LOD groups.
            return prefab.GetComponentsInChildren<MeshRenderer>(true).Where(Keep).ToList();
        }

        /// <summary>
        /// Everything a prefab keeps showing of itself once the player
        /// is far enough away to draw its farthest model: the lowest
        /// drawable level of each LOD group, plus the drawable renderers
        /// that are in no LOD group.
        /// </summary>
        public static List<MeshRenderer> Farthest(GameObject prefab)
        =>
            Farthest(
                prefab.transform,
                prefab.GetComponentsInChildren<LODGroup>(true),
                prefab.GetComponentsInChildren<MeshRenderer>(true),
                null);

        /// <summary>
        /// <see cref="Farthest(GameObject)"/> for parts handed over one by
        /// one; where <paramref name="keep"/> is given, only the groups with
        /// a renderer it keeps and only the renderers it keeps are taken.
        /// </summary>
        public static List<MeshRenderer> Farthest(Transform root, System.Collections.Generic.IEnumerable<LODGroup> groups, System.Collections.Generic.IEnumerable<MeshRenderer> meshRenderers, System.Func<Transform, bool> keep)
        {
            List<MeshRenderer> picked = new List<MeshRenderer>();
            HashSet<MeshRenderer> seen = new HashSet<MeshRenderer>();
            // held collects every group's renderers, even from groups that keep passes over, so
            // those renderers are never taken again as loose ones.
            HashSet<Renderer> held = new HashSet<Renderer>();
            foreach (LODGroup group in groups)
            {
                LOD[] lods = group.GetLODs();
                // With no keep every group counts; with keep a group counts only if keep accepts
                // at least one of its renderers.
                bool named = keep is null;
                foreach (LOD lod in lods)
                {
                    foreach (Renderer r in lod.renderers)
                    {
                        if (r == null) { continue; }
                        held.Add(r);
                        if (!named && keep(r.transform)) { named = true; }
                    }
                }
                if (!named) { continue; }
                // Searches from the lowest-detail level back toward LOD 0 and stops at the first
                // level with a drawable renderer.
                for (int i = lods.Length - 1; i >= 0; i--)
                {
                    bool any = false;
                    foreach (Renderer r in lods[i].renderers)
                    {
                        if (r is not MeshRenderer mr || !Drawable(mr, root))
                        {
                            continue;
                        }
                        // any counts drawable renderers even when keep rejects them, so such a
                        // level still ends the search and yields only the renderers keep accepts.
                        any = true;
                        // seen stops a renderer that several groups list from being taken twice.
                        if ((keep is null || keep(mr.transform)) && seen.Add(mr))
                        {
                            picked.Add(mr);
                        }
                    }
                    if (any) { break; }
                }
            }
            foreach (MeshRenderer mr in meshRenderers)
            {
                // Loose renderers are those in no group's LOD lists, and they too must pass keep
                // when it is given.
                if (held.Contains(mr) || (keep is not null && !keep(mr.transform)))
                {
                    continue;
                }
                if (!Drawable(mr, root))
                {
                    continue;
                }
                picked.Add(mr);
            }
            return picked;
        }

        /// <summary>
        /// The extent of the renderers' mesh bounds in the prefab root's
        /// space: width and depth, and the height of the top above the root.
        /// </summary>
        public static Vector3 Size(GameObject prefab, List<MeshRenderer> renderers)
        {
            // Only the root's worldToLocalMatrix is used, so unlike PieceTypes.Make the root's own
            // scale is divided out.
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            foreach (MeshRenderer r in renderers)
            {
                Bounds b = r.GetComponent<MeshFilter>().sharedMesh.bounds;
                Matrix4x4 m = toRoot * r.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                        new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2 - Vector3.one));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
            }
            // Height is max.y, not max.y - min.y: bounds running from -0.5 to 3 above the root
            // give 3. An empty list gives zero.
            return renderers.Count > 0 ? new Vector3(max.x - min.x, max.y, max.z - min.z) : Vector3.zero;
        }

        /// <summary>
        /// The layer of the prefab's best (LOD 0) renderers, or of its root
        /// where it has none.
        /// </summary>
        public static int Layer(GameObject prefab) {
            // Takes the layer of the first renderer in the chosen level, or of the root where
            // there is none.
            List<MeshRenderer> shown = Lod(prefab, false);
            return shown.Count > 0 ? shown[0].gameObject.layer : prefab.layer;
        }
    }
}
