/*
 * Gathers, for each tree kind in order, the mesh parts of the renderers that PrefabParts.Lod picks
 * from its prefab, using the prefab's worldToLocalMatrix, into one flat Parts array. Kinds run
 * from 0 to the tree type count, and the shading values are fixed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    // The mesh parts of every tree kind's prefab, gathered once.
    internal sealed class TreeMeshes : IMeshKinds
    {
        private readonly TreeTypes _types;
        public MeshPart[] Parts { get; }

        public int First => 0;
        public int Count => _types.Count;

        public bool Distant(int kind) => _types.Distant(kind);

        public float Shade => 0.8f;
        public float Smoothness => 0f;
        public bool Snow => true;

        public TreeMeshes(TreeTypes types)
        {
            _types = types;
            var parts = new List<MeshPart>();
            for (int kind = 0; kind < types.Count; kind++)
            {
                var prefab = types.Prefab(kind);
                var world = prefab.transform.worldToLocalMatrix;
                foreach (MeshRenderer renderer in PrefabParts.Lod(prefab, true))
                    MeshParts.Add(parts, kind, prefab, renderer, world, true);
            }
            Parts = parts.ToArray();
        }
    }
}
