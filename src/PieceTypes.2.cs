using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Every built piece's look for the far distances, resolved once per prefab from the game's own
    /// meshes and materials, with the time each resolve took.
    /// </summary>
    internal sealed class PieceTypes
    {
        readonly Dictionary<int, PieceType> _types = new Dictionary<int, PieceType>();
        readonly List<string> _skipped = new List<string>();
        /// <summary>
        /// Whether each shader's name marks it as a particle one, so each name is searched only
        /// once.
        /// </summary>
        readonly Dictionary<Shader, bool> _particle = new Dictionary<Shader, bool>();

        /// <summary>How many pieces were asked of that would not be drawn, and what each one was and why.</summary>
        public int Skipped => _skipped.Count;
        public IReadOnlyList<string> SkippedNames => _skipped;

        /// <summary>How many prefabs were made into a look.</summary>
        public int Count => _types.Count - _skipped.Count;

        /// <summary>How many prefabs were asked of, made into a look or not.</summary>
        public int Resolved => _types.Count;

        /// <summary>How long every prefab's resolve took together.</summary>
        public double ResolveMs { get; private set; }

        /// <summary>GameLooks.Version when the first piece was resolved; -1 before.</summary>
        public int LooksVersion { get; private set; } = -1;

        // The current resolve's time per stretch, and the renderers and transforms it went through.
        long _lookup, _walk, _materials, _bounds;
        int _renderers, _transforms;

        /// <summary>A prefab's look, resolved once and cached; null if it isn't drawn.</summary>
        public PieceType Get(int prefabHash)
        {
            double Part(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
            if (_types.TryGetValue(prefabHash, out PieceType cached)) return cached;
            // If the gen-0 collection count changes, the worst report notes a GC that may have
            // inflated the time.
            int gcs = GC.CollectionCount(0);
            long t0 = Stopwatch.GetTimestamp();
            // The sums are reset for each resolve, so the worst report shows only that prefab's
            // stretches.
            _lookup = _walk = _materials = _bounds = 0;
            _renderers = _transforms = 0;
            PieceType built = Make(prefabHash, out string skipped);
            double ms = FarLandsDiagnostics.Ms(t0, Stopwatch.GetTimestamp());
            ResolveMs += ms;
            if (built == null) _skipped.Add(skipped);
            // A skipped prefab is stored as null, so it is asked of only once; this is why Count
            // is Resolved less Skipped.
            _types[prefabHash] = built;
            if (ms > FarLandsDiagnostics.BuildingWorstTypeMs)
            {
                FarLandsDiagnostics.BuildingWorstTypeMs = ms;
                FarLandsDiagnostics.BuildingWorstType =
                    string.Format("{0:F2} ms, {1}: lookup and checks {2:F2} ms, farthest renderers {3:F2} ms ", ms,
                        built != null ? built.Name : skipped, Part(_lookup), Part(_walk))
                    + string.Format("({0} of {1} transforms), materials {2:F2} ms, bounds and matrices {3:F2} ms, {4} parts",
                        _renderers, _transforms, Part(_materials), Part(_bounds), built != null ? built.Parts.Count : 0)
                    + (GC.CollectionCount(0) != gcs ? ", a GC within" : "");
            }
            return built;
        }

        // The time not laid to any other stretch counts as lookup.
        PieceType Make(int hash, out string skipped)
        {
            long t = Stopwatch.GetTimestamp();
            try
            {
                return MakeTimed(hash, out skipped, ref t);
            }
            finally
            {
                // This is in finally so the stretch after the last Lap counts as lookup on early
                // returns and exceptions too.
                _lookup += Stopwatch.GetTimestamp() - t;
            }
        }

        PieceType MakeTimed(int hash, out string skipped, ref long t)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            skipped = null;
            if (prefab == null) { skipped = hash + " (no prefab)"; return null; }
            var piece = prefab.GetComponent<Piece>();
            // A WearNTear without a Piece still counts as a piece.
            if (piece == null && prefab.GetComponent<WearNTear>() == null)
            { skipped = prefab.name + " (no Piece)"; return null; }
            var view = prefab.GetComponent<ZNetView>();
            // Objects the game draws far off itself are left to it.
            if (view != null && view.m_distant)
            { skipped = prefab.name + " (the game draws it far off)"; return null; }
            // A piece the player can board is a body, and moves about.
            if (prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null)
            { skipped = prefab.name + " (moves)"; return null; }

            Transform root = prefab.transform;
            // Only the layers the main camera draws; every layer while there's no main camera.
            Camera main = Camera.main;
            int drawn = main != null ? main.cullingMask : -1;

            // This goes world to root local, then puts the root's own scale back, so parts keep
            // the root's scale but not its position or rotation.
            Matrix4x4 toGround = Matrix4x4.Scale(root.localScale) * root.worldToLocalMatrix;
            var parts = new List<PiecePart>();
            var min = Vector3.positiveInfinity; var max = Vector3.negativeInfinity;
            _transforms = root.hierarchyCount;

            // Everything before the renderer walk counts as lookup.
            Lap(ref _lookup, ref t);
            List<MeshRenderer> renderers = PrefabParts.Farthest(prefab);
            _renderers = renderers.Count;
            // LooksVersion is taken only once, at the first resolve while GameLooks follows.
            if (LooksVersion < 0 && GameLooks.Follows) LooksVersion = GameLooks.Version;
            Lap(ref _walk, ref t);
            foreach (MeshRenderer renderer in renderers)
            {
                int layer = renderer.gameObject.layer;
                // With drawn at -1, every layer passes this test.
                if ((drawn & (1 << layer)) == 0) continue;
                Mesh mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                // The game's own look of the renderer as it draws now.
                Material[] materials = GameLooks.Materials(prefab, renderer, false);
                // Materials past the mesh's sub-mesh count have no sub-mesh to draw, so the loop
                // below stops at it.
                int subsStart = mesh.subMeshCount;
                Lap(ref _materials, ref t);
                Matrix4x4 toRoot = toGround * renderer.transform.localToWorldMatrix;
                Lap(ref _bounds, ref t);
                bool drawnPart = false;
                for (int j = 0; j < materials.Length && j < subsStart; j++)
                {
                    Material m = materials[j];
                    // Transparent queues (3000 and up) and particle shaders give no part.
                    if (m.renderQueue >= (int)UnityEngine.Rendering.RenderQueue.Transparent || Particle(m.shader)) continue;
                    parts.Add(new PiecePart { Material = m, Layer = layer, Local = toRoot, Mesh = mesh, SubMesh = j });
                    drawnPart = true;
                }
                Lap(ref _materials, ref t);
                // Only renderers that gave a part widen the box, so Size ignores the skipped ones.
                if (drawnPart) Grow(ref min, ref max, mesh.bounds, toRoot);
                Lap(ref _bounds, ref t);
            }
            if (parts.Count == 0) { skipped = prefab.name + " (no opaque part)"; return null; }
            // A piece drawn only with the vegetation shader is a plant.
            if (parts.TrueForAll(p => p.Material.shader != null && p.Material.shader.name == "Custom/Vegetation"))
            { skipped = prefab.name + " (a plant)"; return null; }
            var category = piece != null
                ? piece.m_category : Piece.PieceCategory.Misc; // WearNTear has no category of its own
            Vector3 extent = max - min;
            // The box is finite here because at least one part grew it. For example, a 4 × 3 × 0.2
            // box gives a size of 4.
            float size = Mathf.Max(extent.x, extent.y, extent.z);
            return new PieceType
            {
                Name = prefab.name, Size = size, Category = category, SmallDecor = PieceType.IsSmallDecor(category, size, Snaps(root)),
                LodSize = LodSize(prefab, drawn), Parts = parts, ReducedSnow = SeasonsLink.ReducedSnow(prefab.name),
            };
        }

        /// <returns>Whether any of the root's direct children is a snap point.</returns>
        static bool Snaps(Transform root)
        {
            // Only direct children are looked at; a snap point deeper down does not count.
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i).CompareTag("snappoint")) return true;
            return false;
        }

        /// <summary>
        /// The smallest ratio of size to last transition height over the prefab's enabled LOD groups that
        /// hold an opaque renderer the camera draws; infinity if no group culls the piece.
        /// </summary>
        float LodSize(GameObject prefab, int drawn)
        {
            Transform root = prefab.transform;
            float best = float.PositiveInfinity;
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (!group.enabled) continue;
                LOD[] lods = group.GetLODs();
                if (lods.Length == 0) continue;
                float last = lods[lods.Length - 1].screenRelativeTransitionHeight;
                // A last height of 0 or less never culls, and it would divide by zero below.
                if (last <= 0f) continue;
                bool holds = false;
                foreach (LOD lod in lods)
                {
                    foreach (Renderer r in lod.renderers)
                    {
                        // A group counts only if it holds a mesh renderer on a drawn layer that
                        // PrefabParts finds drawable, with an opaque, non-particle material.
                        if (!(r is MeshRenderer m) || (drawn & (1 << r.gameObject.layer)) == 0) continue;
                        if (!PrefabParts.Drawable(m, root)) continue;
                        foreach (Material mat in m.sharedMaterials)
                            if (mat.renderQueue < (int)UnityEngine.Rendering.RenderQueue.Transparent && !Particle(mat.shader))
                            { holds = true; break; }
                        if (holds) break;
                    }
                    if (holds) break;
                }
                if (!holds) continue;
                Vector3 scale = ((Component)group).transform.lossyScale;
                // For example, a size of 4 at a scale of 1.5 with a last height of 0.02 gives 6 /
                // 0.02 = 300.
                float diameter = group.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
                if (diameter > 0f) best = Mathf.Min(best, diameter / last);
            }
            return best;
        }

        /// <summary>Whether a shader is a particle one, by its name; a missing shader counts as one.</summary>
        bool Particle(Shader shader)
        {
            if (shader == null) return true;
            if (_particle.TryGetValue(shader, out bool known)) return known;
            // Any name containing "particle", in any case, counts.
            return _particle[shader] = shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Grows a world AABB's pair past an object-space box carried by a matrix's eight corners.</summary>
        static void Grow(ref Vector3 min, ref Vector3 max, Bounds b, Matrix4x4 m)
        {
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick -1 or +1 on x, y and z: i = 5 is the corner (+1, -1,
                // +1).
                Vector3 c = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1)));
                min = Vector3.Min(min, c);
                max = Vector3.Max(max, c);
            }
        }

        /// <summary>Folds one stretch's ticks into its own sum and carries the mark forward.</summary>
        static void Lap(ref long part, ref long t)
        {
            // Each Lap closes the stretch since the last mark, so stretches neither overlap nor
            // leave gaps.
            long now = Stopwatch.GetTimestamp();
            part += now - t;
            t = now;
        }
    }
}
