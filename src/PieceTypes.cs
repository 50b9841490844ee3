/*
 * Builds and caches, per prefab hash, a description of what a building piece or location part
 * shows from far away. Get looks the hash up in the cache and answers null while a location prefab
 * is still loading. Otherwise it has Make read the game's own prefab or, failing that, a location
 * asset with its fixed parts, and caches the result, null included, so each hash is read once.
 * Make takes the farthest renderers, turns each opaque sub-mesh into a PiecePart placed relative
 * to the root, and derives size, decor and LOD figures from them. Forget releases location-held
 * hashes that are no longer live, and Materials gathers what the cached parts draw with.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    // One sub-mesh of a piece's farthest renderer, with the material it is
    // drawn with and where it stands relative to the piece's root.
    internal sealed class PiecePart
    {
        public UnityEngine.Mesh Mesh;
        /// <summary>
        /// Index into Mesh's sub-meshes; Make pairs sub-mesh i with the renderer's material i, so
        /// this is also the index that Material came from.
        /// </summary>
        public int SubMesh;
        public UnityEngine.Material Material;
        /// <summary>
        /// The renderer's GameObject layer, which was checked against the main camera's culling
        /// mask when the part was made.
        /// </summary>
        public int Layer;
        public UnityEngine.Matrix4x4 Local;     // piece-local to storage space
        /// <summary>
        /// Null until Read succeeds; once filled, later Read calls return true without reading
        /// again.
        /// </summary>
        public PieceGeometry Geometry { get; private set; }

        public const float ClusterCell = 1f;
        /// <summary>
        /// Cache for Clustered, built on the first get after Geometry exists and never rebuilt.
        /// </summary>
        private PieceGeometry _clustered;

        // The geometry simplified with a cell of ClusterCell in the piece's
        // space, made once on first use.
        public PieceGeometry Clustered
        {
            get
            {
                PieceGeometry geo = Geometry;
                // Before Read has filled Geometry nothing is clustered or cached, so an early call
                // returns null and a later one still builds the result.
                if (geo == null) { return null; }
                // The cell is divided by Local's largest axis length so it measures ClusterCell
                // after placement: an axis scaled by 2 gives a cell of 0.5 in mesh units, which is
                // 1 once placed.
                return _clustered ?? (_clustered = VertexCluster.Simplify(geo, ClusterCell / LargestScale(Local)));
            }
        }

        /// <summary>
        /// Returns true when geometry is present, whether it was already there or newly read; a
        /// failed read leaves Geometry null so a later call tries again.
        /// </summary>
        public bool Read()
        {
            if (Geometry != null) { return true; }
            if (!MeshGeometry.TryRead(Mesh, SubMesh, out PieceGeometry geo)) { return false; }
            Geometry = geo;
            return true;
        }

        // The longest of the matrix's three axes, or 1 where that is next to
        // nothing.
        private static float LargestScale(UnityEngine.Matrix4x4 m) =>
            UnityEngine.Mathf.Max(((UnityEngine.Vector3)m.GetColumn(0)).magnitude, ((UnityEngine.Vector3)m.GetColumn(1)).magnitude, ((UnityEngine.Vector3)m.GetColumn(2)).magnitude) is float s && s > 1e-6f ? s : 1f;
    }

    /// <summary>
    /// What one prefab shows from afar, built once per prefab hash by PieceTypes.Make.
    /// </summary>
    internal sealed class PieceType
    {
        /// <summary>
        /// Threshold in metres for IsSmallDecor; a piece whose Size is at or above it is never
        /// small decor.
        /// </summary>
        public const float DecorSize = 2.5f;

        public string Name;
        /// <summary>
        /// Longest side of the box around all opaque parts in root space; extents of 4, 2 and 1
        /// give 4.
        /// </summary>
        public float Size;
        /// <summary>
        /// Misc where the prefab has no Piece component, as with WearNTear-only prefabs or location
        /// parts.
        /// </summary>
        public Piece.PieceCategory Category;
        public bool SmallDecor;         // decor under 2.5 m that does not snap
        public float LodSize;           // screen-height divisor for actual viewing distance
        public bool ReducedSnow;
        /// <summary>
        /// Set only for location parts that Locations.DistantRoom names; game prefabs always leave
        /// it false.
        /// </summary>
        public bool Distant;

        // The prefab's farthest opaque sub-meshes, placed relative to its root.
        public List<PiecePart> Parts;

        // Small items within 2.5 m that could add or remove a ground cover
        // without walking past it. Snapping pieces like bridge planks can also
        // change visible geometry, but their owning structure is larger than 2.5
        // m and is already rebuilt when that structure changes.
        public static bool IsSmallDecor(Piece.PieceCategory category, float size, bool snaps)
        {
            // A 3 m piece, or any snapping one, is never small decor; a 1.2 m Furniture piece
            // without snap points is.
            if (size >= DecorSize || snaps) { return false; }
            switch (category)
            {
                case Piece.PieceCategory.Misc:
                case Piece.PieceCategory.Crafting:
                case Piece.PieceCategory.Furniture:
                case Piece.PieceCategory.Food:
                case Piece.PieceCategory.Meads:
                case Piece.PieceCategory.Max:
                    return true;
                default:
                    return false;
            }
        }
    }

    // The piece types read so far, by prefab hash, with the location prefabs
    // they may come from.
    internal sealed class PieceTypes : IDisposable
    {
        /// <summary>
        /// A null value records a hash that yielded no type, so Get returns null for it without
        /// running Make again.
        /// </summary>
        private readonly Dictionary<int, PieceType> _types = new Dictionary<int, PieceType>();

        // The GameLooks version the first type was read under; -1 until then.
        public int LooksVersion { get; private set; } = -1;

        /// <summary>
        /// Supplies location prefabs and their fixed parts for hashes that the game's own scene
        /// does not have.
        /// </summary>
        public readonly LocationPrefabs Locations = new LocationPrefabs();

        // A location prefab that is still loading: not read now, asked again
        // on the next visit.
        public bool Pending(int prefabHash) => !_types.ContainsKey(prefabHash) && Loading(prefabHash);

        private bool Loading(int hash)
        {
            // A prefab that the game's scene holds is read directly, so it is never waiting on a
            // location load.
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(hash) != null) { return false; }
            if (!LocationPrefabs.Known(hash)) { return false; }
            // Only the out flag is used here; Make fetches the asset again once loading is done.
            Locations.Asset(hash, out bool loading);
            return loading;
        }

        public PieceType Get(int prefabHash)
        {
            if (_types.TryGetValue(prefabHash, out PieceType t)) { return t; }
            // Nothing is cached while loading, so the next Get for this hash tries again.
            if (Loading(prefabHash)) { return null; }
            t = Make(prefabHash, out string skipped);
            _types[prefabHash] = t;
            // The null entry already keeps the hash from being read again; Locations is told to
            // drop it as well.
            if (t is null) { Locations.Drop(prefabHash); }
            return t;
        }

        /// <summary>
        /// For every hash in _held that is absent from live, this removes the cache entry, frees
        /// its parts' read geometry and the location entry, and appends the released types and
        /// hashes to the caller's lists.
        /// </summary>
        public void Forget(HashSet<int> live, List<int> hashes, List<PieceType> types)
        {
            // _held is a reused scratch list that Locations.Held fills with the hashes it holds.
            Locations.Held(_held);
            foreach (int hash in _held)
            {
                if (live.Contains(hash)) { continue; }
                if (_types.TryGetValue(hash, out PieceType t))
                {
                    // Removing from _types inside this loop is allowed because the loop iterates
                    // _held, not _types.
                    _types.Remove(hash);
                    // A null entry is still removed and its hash reported, but it has no parts to
                    // free.
                    if (t is not null)
                    {
                        foreach (PiecePart part in t.Parts) { MeshGeometry.Forget(part.Mesh, part.SubMesh); }
                        types.Add(t);
                    }
                }
                Locations.Forget(hash);
                hashes.Add(hash);
            }
        }

        // The materials the streamed pieces draw with.
        public void Materials(HashSet<UnityEngine.Material> into)
        {
            foreach (PieceType t in _types.Values)
            {
                // Null entries are hashes that gave no type and have no parts.
                if (t is null) { continue; }
                foreach (PiecePart p in t.Parts) { into.Add(p.Material); }
            }
        }

        public void Dispose() => Locations.Dispose();

        private PieceType Make(int hash, out string skipped)
        {
            // With no ZNetScene every hash falls through to the location path.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            skipped = null;
            // A location's part rather than a prefab of the game's own.
            LocationParts fixedPart = null;
            // A location asset is tried only when the game has no prefab; the discarded flag is
            // the loading state, which Get has already found false before calling Make.
            if (prefab == null && (prefab = Locations.Asset(hash, out bool _)) != null) { fixedPart = Locations.Parts(hash); }
            if (prefab == null)
            {
                skipped = $"{hash} (no prefab)";
                return null;
            }
            Piece piece = prefab.GetComponent<Piece>();
            // The piece checks below apply only to game prefabs; location parts skip them.
            if (fixedPart is null)
            {
                if (piece == null && prefab.GetComponent<WearNTear>() == null)
                {
                    skipped = $"{prefab.name} (no Piece)";
                    return null;
                }
                ZNetView view = prefab.GetComponent<ZNetView>();
                // The game keeps these itself at range.
                if (view != null && view.m_distant) { skipped = $"{prefab.name} (the game draws it far off)"; return null; }
                // Prefabs with a Rigidbody, Ship or Vagon move at runtime, so a fixed far copy
                // would stand where they may no longer be.
                if (prefab.GetComponent<Rigidbody>() != null || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Vagon>() != null) { skipped = $"{prefab.name} (moves)"; return null; }
            }

            // Layer mask of what the main camera draws, or every layer when there is no main
            // camera.
            int drawn = UnityEngine.Camera.main is UnityEngine.Camera c && c != null ? c.cullingMask : ~0;
            Transform root = prefab.transform;
            // worldToLocalMatrix removes the root's position, rotation and scale, and the Scale
            // factor puts the scale back; with a root scale of 2, a child at local (1,0,0) lands
            // at (2,0,0).
            Matrix4x4 toRoot = Matrix4x4.Scale(root.localScale) * root.worldToLocalMatrix;
            List<PiecePart> parts = new List<PiecePart>();
            Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;
            // Location parts choose their renderers through fixedPart.Farthest, game prefabs
            // through the shared PrefabParts.Farthest.
            List<MeshRenderer> picked = fixedPart is not null ? fixedPart.Farthest() : PrefabParts.Farthest(prefab);
            // The version is recorded only once, at the first read made while GameLooks.Follows is
            // true, and later reads never overwrite it.
            if (LooksVersion < 0 && GameLooks.Follows) { LooksVersion = GameLooks.Version; }
            foreach (MeshRenderer sub in picked)
            {
                int layer = sub.gameObject.layer;
                // A renderer on layer 9 is kept only if bit 1<<9 is set in the camera's mask.
                if ((drawn & (1 << layer)) == 0) { continue; }
                Mesh mesh = sub.GetComponent<MeshFilter>().sharedMesh;
                Material[] mats = GameLooks.Materials(prefab, sub, false);
                int count = mesh.subMeshCount;
                Matrix4x4 local = toRoot * sub.transform.localToWorldMatrix;
                bool any = false;
                // Sub-mesh i is drawn with material i, so a renderer is read only up to the
                // shorter of its materials array and its sub-mesh count.
                for (int i = 0; i < mats.Length && i < count; i++)
                {
                    Material m = mats[i];
                    // Render queue 3000 and above is Unity's transparent range; transparent and
                    // particle materials are left out so that only opaque parts are kept.
                    if (m.renderQueue >= 3000 || Particle(m.shader)) { continue; }
                    // Each sub-mesh kept becomes its own part, and all parts from one renderer
                    // share its mesh and placement matrix.
                    parts.Add(new PiecePart { Material = m, Layer = layer, Local = local, Mesh = mesh, SubMesh = i });
                    any = true;
                }
                // Only renderers that produced a part widen the bounds, so a fully transparent
                // renderer does not enlarge Size.
                if (any) { Grow(ref min, ref max, mesh.bounds, local); }
            }
            // With no opaque part there is nothing to draw, and this return also keeps the
            // still-infinite min and max out of Size.
            if (parts.Count == 0) { skipped = $"{prefab.name} (no opaque part)"; return null; }
            // Plants have more specific loading and wind rules than ordinary
            // objects. Leaving them out preserves the old behaviour.
            if (parts.TrueForAll(p => p.Material.shader != null && p.Material.shader.name == "Custom/Vegetation")) { skipped = $"{prefab.name} (a plant)"; return null; }

            Piece.PieceCategory category = piece != null ? piece.m_category : Piece.PieceCategory.Misc;
            Vector3 extent = max - min;
            float size = Mathf.Max(extent.x, extent.y, extent.z);

            return new PieceType
            {
                Name = prefab.name,
                Size = size,
                Category = category,
                SmallDecor = fixedPart is null && PieceType.IsSmallDecor(category, size, Snaps(root)),
                LodSize = LodSize(prefab, drawn, fixedPart),
                Parts = parts,
                ReducedSnow = SeasonsLink.ReducedSnow(prefab.name),
                Distant = fixedPart is not null && Locations.DistantRoom(hash),
            };
        }

        /// <summary>
        /// Only the root's direct children are checked for the snappoint tag.
        /// </summary>
        private static bool Snaps(Transform root)
        {
            for (int i = 0; i < root.childCount; i++) { if (root.GetChild(i).CompareTag("snappoint")) { return true; } }
            return false;
        }

        // The smallest, over the prefab's enabled LOD groups that show an
        // opaque drawn part, of the group's world size divided by its last
        // LOD's screen height: infinity where there is none.
        private float LodSize(GameObject prefab, int drawn, LocationParts fixedPart)
        {
            Transform root = prefab.transform;
            float size = float.PositiveInfinity;
            // Inactive children are searched as well, but a group whose component is disabled is
            // skipped.
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                if (!group.enabled) { continue; }
                // For a location part only the groups it counts as fixed take part.
                if (fixedPart is not null && !fixedPart.IsFixed(group.transform)) { continue; }
                LOD[] lods = group.GetLODs();
                // A group whose last level has no positive screen height gives no divisor, so it
                // is passed over.
                if (lods.Length == 0 || lods[lods.Length - 1].screenRelativeTransitionHeight <= 0f) { continue; }
                // Searches every level for one MeshRenderer on a drawn layer that is drawable and
                // has an opaque, non-particle material; the nested breaks stop at the first such
                // renderer.
                bool drawn2 = false;
                foreach (LOD lod in lods)
                {
                    foreach (Renderer r in lod.renderers)
                    {
                        if (!(r is MeshRenderer mr)) { continue; }
                        if ((drawn & (1 << r.gameObject.layer)) == 0) { continue; }
                        if (!PrefabParts.Drawable(mr, root)) { continue; }
                        foreach (Material m in mr.sharedMaterials)
                        {
                            if (m.renderQueue >= 3000 || Particle(m.shader)) { continue; }
                            drawn2 = true;
                            break;
                        }
                        if (drawn2) { break; }
                    }
                    if (drawn2) { break; }
                }
                if (!drawn2) { continue; }
                Vector3 s = group.transform.lossyScale;
                // Largest absolute world scale times the group's size: a size of 4 at scale 1.5
                // gives 6.
                float diameter = group.size * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                if (diameter <= 0f) { continue; }
                // With that diameter of 6 and a last-level height of 0.02 the group gives 300; the
                // smallest value over all groups wins.
                size = Mathf.Min(size, diameter / lods[lods.Length - 1].screenRelativeTransitionHeight);
            }
            return size;
        }

        /// <summary>
        /// Scratch list for Forget, reused between calls.
        /// </summary>
        private readonly List<int> _held = new List<int>();

        // Whether a shader draws particles, by its name, read once per shader.
        private readonly Dictionary<UnityEngine.Shader, bool> _particle = new Dictionary<UnityEngine.Shader, bool>();

        private bool Particle(UnityEngine.Shader shader)
        {
            // A null shader counts as particle, so a material with no shader is never kept as a
            // part.
            if (shader == null) { return true; }
            if (_particle.TryGetValue(shader, out bool particle)) { return particle; }
            // Matches "Particle" anywhere in the name, ignoring case, and stores the answer so
            // each shader's name is read once.
            return _particle[shader] = shader.name.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void Grow(ref Vector3 min, ref Vector3 max, Bounds b, Matrix4x4 m)
        {
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick each corner's sign per axis: i = 5 gives
                // (1,0,1)*2-1 = (1,-1,1), so center plus (ex, -ey, ez); all 8 transformed corners
                // bound the box in root space.
                Vector3 p = m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2 - Vector3.one));
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }
    }
}
