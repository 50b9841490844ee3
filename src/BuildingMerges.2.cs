namespace FarLands {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using GameObject = UnityEngine.GameObject;
    using Mesh = UnityEngine.Mesh;
    using MeshFilter = UnityEngine.MeshFilter;
    using MeshRenderer = UnityEngine.MeshRenderer;
    using MotionVectorGenerationMode = UnityEngine.MotionVectorGenerationMode;
    using Object = UnityEngine.Object;
    using Rendering = UnityEngine.Rendering;
    using SystemInfo = UnityEngine.SystemInfo;
    using Time = UnityEngine.Time;
    using Transform = UnityEngine.Transform;

    /// <summary>What building meshes to merge, and takes merged ones away again.</summary>
    internal sealed class BuildingMerges : IDisposable {

        /// <summary>
        /// The most vertices gathered into one merged mesh: a single piece larger than this still
        /// gets a mesh of its own.
        /// </summary>
        public const int MeshVertices = 65536;

        /// <summary>
        /// At most this many jobs are posted and not yet taken back; CanPost turns false once there
        /// are four.
        /// </summary>
        private const int MaxPosted = 4;

        /// <summary>The time the frame's uploads and swaps may take.</summary>
        private const double UploadBudgetMs = 0.5;

        /// <summary>Skip bounds recalculation, index validation and notifications on a mesh filled straight away.</summary>
        private const Rendering.MeshUpdateFlags Quiet = Rendering.MeshUpdateFlags.DontRecalculateBounds
            | Rendering.MeshUpdateFlags.DontValidateIndices
            | Rendering.MeshUpdateFlags.DontResetBoneBounds
            | Rendering.MeshUpdateFlags.DontNotifyMeshUsers;

        /// <summary>
        /// Spare byte buffers for the background threads' merges: a merge takes its buffers from
        /// here, an upload gives them back once its mesh is made.
        /// </summary>
        private static readonly MergeArrays s_arrays = new MergeArrays(2 << 24);

        /// <summary>The layout of a merged vertex.</summary>
        private static readonly Rendering.VertexAttributeDescriptor[] Attributes = {
            new Rendering.VertexAttributeDescriptor(Rendering.VertexAttribute.Position, Rendering.VertexAttributeFormat.Float32, 3),
            new Rendering.VertexAttributeDescriptor(Rendering.VertexAttribute.Normal, Rendering.VertexAttributeFormat.SNorm8, 4),
            new Rendering.VertexAttributeDescriptor(Rendering.VertexAttribute.Tangent, Rendering.VertexAttributeFormat.SNorm8, 4),
            new Rendering.VertexAttributeDescriptor(Rendering.VertexAttribute.Color, Rendering.VertexAttributeFormat.UNorm8, 4),
            new Rendering.VertexAttributeDescriptor(Rendering.VertexAttribute.TexCoord0, Rendering.VertexAttributeFormat.Float16, 2)};

        /// <summary>Where each attribute is — needs the layout to be what the merge writes, <see cref="CheckLayout"/>.</summary>
        private static readonly int[] LayoutOffsets = {0, 12, 16, 20, 24};

        /// <summary>Every part's transform in its prefab's space, copied once.</summary>
        private readonly Dictionary<PiecePart, float[]> _locals = new Dictionary<PiecePart, float[]>();

        /// <summary>
        /// The merged mesh groups <see cref="Post"/> is building for this job, and their indices: one
        /// group per material and layer.
        /// </summary>
        private readonly Dictionary<ValueTuple<UnityEngine.Material, int>, int> _groupOf
            = new Dictionary<ValueTuple<UnityEngine.Material, int>, int>();

        private readonly List<ValueTuple<UnityEngine.Material, int>> _groups = new List<ValueTuple<UnityEngine.Material, int>>();

        /// <summary>A prefab's parts that make geometry and where they go, for <see cref="Post"/> to fill once per prefab.</summary>
        private readonly List<Slot> _slots = new List<Slot>();

        private readonly BackgroundQueue<MergeJob, MergeResult> _queue;
        private readonly Func<MergeTarget, int, bool> _makeRoom;
        private readonly Action _replan;
        private readonly FarPieceMaterials _materials = new FarPieceMaterials();

        /// <summary>Posted and not back yet.</summary>
        private int _posted;

        /// <summary>
        /// The result being turned into Unity meshes and its meshes made so far: the upload continues
        /// over the next frames, up to the budget.
        /// </summary>
        private MergeResult _uploading;

        /// <summary>
        /// Meshes made so far for _uploading; _uploadAt is the next one to make.
        /// </summary>
        private MergedMesh[] _uploaded;
        private GameObject _uploadObject;
        private int _uploadAt;
        private int _uploadSnow;

        /// <summary>Holds every merge's objects.</summary>
        private readonly GameObject _root;

        private readonly Stopwatch _clock = new Stopwatch();
        private bool _fullLogged;

        /// <summary>The last mesh's timings: its data and its object.</summary>
        private static double s_dataMs;

        private static double s_objectMs;

        /// <summary>Vertices the shown merges have, the ones being uploaded too.</summary>
        public int Vertices { get; private set; }

        public bool CanPost { get { return _posted < MaxPosted; } }

        /// <summary>Nothing in flight or being uploaded.</summary>
        public bool Idle { get { return _posted == 0 && _uploading == null; } }

        /// <summary>
        /// This rises once for each merge freed and once for each merge swapped in.
        /// </summary>
        public int Changes { get; private set; }

        public Exception Failure { get { return _queue.Failure; } }

        public BuildingMerges(Func<MergeTarget, int, bool> makeRoom, Action replan) {
            // A missing format throws before the queue or root exist, so there is nothing to
            // dispose on that path.
            foreach (var a in Attributes)
                if (!SystemInfo.SupportsVertexAttributeFormat(a.format, a.dimension))
                    throw new NotSupportedException("this GPU has no " + a.format + "×" + a.dimension + " vertices: the far buildings are off");
            CheckLayout();
            _makeRoom = makeRoom;
            _replan = replan;
            _queue = new BackgroundQueue<MergeJob, MergeResult>(Merge, "FarLands merges");
            _root = new GameObject("FarLands buildings");
        }

        /// <summary>Unity's layout is the one the merge writes, or nothing shows at all.</summary>
        private static void CheckLayout() {
            var probe = new Mesh { name = "FarLands layout probe" };
            try {
                probe.SetVertexBufferParams(1, Attributes);
                // 28 bytes is the packed vertex: 12 for three position floats, then 4 each for
                // normal, tangent, colour and two half-float texture coordinates. The offsets 0,
                // 12, 16, 20 and 24 follow from that.
                if (probe.GetVertexBufferStride(0) != 28)
                    throw new InvalidOperationException("merged vertices are " + probe.GetVertexBufferStride(0) + " bytes in Unity, " + 28 + " as packed");
                for (var i = 0; i < Attributes.Length; i++)
                    if (probe.GetVertexAttributeOffset(Attributes[i].attribute) != LayoutOffsets[i])
                        throw new InvalidOperationException("the merged " + Attributes[i].attribute + " is at byte " + probe.GetVertexAttributeOffset(Attributes[i].attribute) + " in Unity, " + LayoutOffsets[i] + " as packed");
            } finally {
                // The probe is destroyed in the finally block, so it goes even when a layout check
                // throws.
                Object.Destroy(probe);
            }
        }

        /// <summary>Sends the target's drawn pieces to the background thread to be merged.</summary>
        public void Post(MergeTarget t, PieceTypes types, HashSet<int> drawn, float smallPieceSize) {
            var zone = t as ZoneTarget;
            var cluster = t as CellTarget;
            var zones = cluster == null ? null : cluster.Zones;
            var pieces = cluster == null ? 1 : zones.Count;
            var job = new MergeJob { Target = t, Version = t.Version, OriginX = t.OriginX, OriginZ = t.OriginZ, Clustered = cluster != null,
                Pieces = new PlacedPiece[pieces][], Slots = new Dictionary<int, Slot[]>() };
            // Group indices are local to this job. Job.Groups carries them, so MakeMesh can map
            // each mesh back to its material and layer.
            _groupOf.Clear();
            _groups.Clear();
            for (var z = 0; z < pieces; z++) {
                var zone1 = cluster == null ? zone : zones[z];
                job.Pieces[z] = zone1.Record.Pieces;
                foreach (var prefab in zone1.Prefabs)
                    if (!job.Slots.ContainsKey(prefab) && drawn.Contains(prefab)) {
                        var piece = types.Get(prefab);
                        if (piece == null)
                            continue;
                        if (piece.SmallDecor)
                            continue;
                        // In a clustered cell, pieces under smallPieceSize are left out of the
                        // merge.
                        if (cluster != null && piece.Size < smallPieceSize)
                            continue;
                        // the prefab's parts that place geometry, each with its group
                        _slots.Clear();
                        foreach (var part in piece.Parts) {
                            if (part.Geometry == null)
                                continue;
                            var group = GroupOf(part);
                            _slots.Add(new Slot {
                                Geometry = part.Geometry,
                                Part = cluster != null ? part : null,
                                Local = LocalOf(part),
                                Group = group.Item1,
                                Index = group.Item2,
                                Mark = piece.ReducedSnow ? 1f : 0f});
                        }
                        // This is copied because _slots is reused for the next prefab.
                        job.Slots[prefab] = _slots.ToArray();
                    }
            }
            _slots.Clear();
            job.Groups = _groups.ToArray();
            job.GroupCount = job.Groups.Length;
            _queue.Post(job);
            // Posted stays true until Begin takes the result back.
            t.Posted = true;
            _posted++;
            _materials.Tell(false);
        }

        /// <summary>The part's transform in its prefab's space, kept: it never changes.</summary>
        private float[] LocalOf(PiecePart part) {
            float[] m;
            if (_locals.TryGetValue(part, out m))
                return m;
            m = new float[16];
            for (var i = 0; i < 16; i++)
                m[i] = part.Local[i];
            // This is cached per part across all jobs, and the dictionary is never cleared.
            return _locals[part] = m;
        }

        /// <summary>The merged group a part's geometry goes into, and the index its material resolves to.</summary>
        private ValueTuple<int, int> GroupOf(PiecePart part) {
            // resolved.Item2 is the index stored as Slot.Index. The group key pairs the resolved
            // material with the part's own Layer.
            var resolved = _materials.Of(part.Material);
            var material = resolved.Item1;
            var layer = resolved.Item2;
            var key = new ValueTuple<UnityEngine.Material, int>(material, part.Layer);
            int g;
            if (_groupOf.TryGetValue(key, out g))
                return new ValueTuple<int, int>(g, layer);
            _groups.Add(key);
            // The key is added first, so Count - 1 is its index.
            return new ValueTuple<int, int>(_groupOf[key] = _groups.Count - 1, layer);
        }

        /// <summary>
        /// The frame's uploads and swaps: results get their meshes made, finished ones replace the
        /// target's old merge — until the budget's up: a merge left over finishes in the next frames.
        /// </summary>
        public void Upload() {
            _clock.Restart();
            _materials.Keep();
            // The shared grant may be smaller than UploadBudgetMs when other work has used the
            // frame.
            var budget = FrameBudget.Shared.Grant(Time.frameCount, UploadBudgetMs);
            var steps = 0;
            // The budget is checked before each step, not during it, so one slow step can overrun
            // it. A grant of zero runs no step at all.
            while (_clock.Elapsed.TotalMilliseconds < budget) {
                var step = Stopwatch.GetTimestamp();
                steps++;
                if (_uploading == null) {
                    var began = Begin();
                    Worst(step, began ? "a merge result taken (room made, its object)" : "results looked at, none to upload");
                    if (!began)
                        break;
                    // Continue rather than end the frame, so the first mesh can be made in the
                    // same frame if time remains.
                    continue;
                }
                var target = _uploading.Job.Target;
                // The target can disappear between frames while its upload is spread over several
                // of them, so this is checked on every step.
                if (target.Gone) {
                    DropUpload(); // the results' objects and the target's vertices count no more
                    Worst(step, "an upload dropped (its target gone)");
                } else if (_uploadAt < _uploaded.Length) {
                    _uploaded[_uploadAt] = MakeMesh(_uploading, _uploadAt, _uploadObject.transform, _uploadSnow);
                    var m = _uploading.Meshes[_uploadAt];
                    // back in the pool: the next merge reuses these bytes
                    s_arrays.GiveBack(m);
                    _uploadAt++;
                    if (m.VertexCount > FarLandsDiagnostics.BuildingLargestMesh)
                        FarLandsDiagnostics.BuildingLargestMesh = m.VertexCount;
                    double ms;
                    if (Slower(step, out ms))
                        SetWorst(ms, string.Format("a mesh made: data and UploadMeshData {0:F2} ms, its object {1:F2} ms; {2} vertices, {3} indices", s_dataMs, s_objectMs, m.VertexCount, m.IndexCount));
                } else {
                    // All meshes are made, so the finished merge replaces the target's old one.
                    var merge = new Merge { Meshes = _uploaded, Vertices = _uploading.Vertices, Height = _uploading.Height, Object = _uploadObject };
                    var version = _uploading.Job.Version;
                    _uploading = null;
                    _uploaded = null;
                    _uploadObject = null;
                    // The old merge must be freed before the new one is set. Free subtracts only
                    // the old merge's vertices, because the new ones were counted in Begin. It
                    // also zeroes MergeVersion, so the version is written afterwards.
                    Free(target);
                    target.Merge = merge;
                    Changes++;
                    // This must come after Free, which sets MergeVersion to 0.
                    target.MergeVersion = version;
                    var zoneTarget = target as ZoneTarget;
                    if (zoneTarget != null)
                        zoneTarget.Cell.ComputeZonesReady();
                    double ms;
                    if (Slower(step, out ms))
                        SetWorst(ms, string.Format("a merge swapped in ({0} meshes, the old one freed)", merge.Meshes.Length));
                }
            }
            // Done is always called, including after a break, so the shared budget is settled
            // every frame.
            FrameBudget.Shared.Done();
            var total = _clock.Elapsed.TotalMilliseconds;
            if (total > FarLandsDiagnostics.BuildingWorstUploadMs) {
                FarLandsDiagnostics.BuildingWorstUploadMs = total;
                FarLandsDiagnostics.BuildingWorstUpload = string.Format("{0:F2} ms, {1} steps (budget {2:F2} ms)", total, steps, budget);
            }
        }

        /// <summary>Records a step if it was the slowest so far.</summary>
        private static void Worst(long start, string what) {
            double ms;
            if (Slower(start, out ms))
                SetWorst(ms, what);
        }

        private static bool Slower(long start, out double ms) {
            ms = FarLandsDiagnostics.Ms(start, Stopwatch.GetTimestamp());
            return ms > FarLandsDiagnostics.BuildingWorstStepMs;
        }

        private static void SetWorst(double ms, string what) {
            FarLandsDiagnostics.BuildingWorstStepMs = ms;
            FarLandsDiagnostics.BuildingWorstStep = string.Format("{0:F2} ms: {1}", ms, what);
        }

        /// <summary>
        /// Another result's meshes start: room made for it, its target still wanting it. False
        /// if none's waiting.
        /// </summary>
        private bool Begin() {
            MergeResult r;
            while (_queue.TryTake(out r)) {
                // Every result taken releases a posting slot, dropped ones included, so CanPost
                // opens again.
                _posted--;
                var target = r.Job.Target;
                target.Posted = false;
                // A result for a removed target, or for an older version of the target, is thrown
                // away with its buffers returned. Only the stale version asks for a replan, so the
                // target can be posted again.
                if (target.Gone || r.Job.Version != target.Version) {
                    if (target.Gone)
                        GiveBack(r, 0);
                    else if (r.Job.Version != target.Version) {
                        GiveBack(r, 0);
                        _replan();
                    }
                    continue;
                }
                // The room asked for is the growth over the target's current merge, and it can be
                // negative. For example, an old merge of 50000 and a new one of 30000 ask for
                // -20000.
                if (!_makeRoom(target, r.Vertices - (target.Merge?.Vertices ?? 0))) {
                    // no room: the buffers go back and the target is marked over budget
                    GiveBack(r, 0);
                    target.OverBudget = true;
                    if (!_fullLogged)
                        FarLandsPlugin.Log.LogWarning(string.Format("The far buildings' merges reached {0} vertices: farther ones are left out.", 4000000));
                    _fullLogged = true;
                    continue;
                }
                // The merge counts toward Vertices from the moment its upload starts. DropUpload
                // takes it off again, and Free removes the merge it replaces.
                Vertices += r.Vertices;
                _uploading = r;
                _uploaded = new MergedMesh[r.Meshes.Length];
                _uploadAt = 0;
                _uploadObject = new GameObject("FarLands merge");
                _uploadObject.transform.SetParent(_root.transform, false);
                // The merge writes vertices relative to the job's origin. This object's position
                // puts them back, keeping the vertex floats near zero.
                _uploadObject.transform.position = new UnityEngine.Vector3(r.Job.OriginX, 0, r.Job.OriginZ);
                // one snow slot for the whole merge: the pieces' middle and mean height
                _uploadSnow = PieceSnow.SlotOf(new UnityEngine.Vector3(r.MiddleX, r.Height, r.MiddleZ));
                return true;
            }
            return false;
        }

        /// <summary>The result's byte buffers to the pool, from <paramref name="from"/> on.</summary>
        private static void GiveBack(MergeResult r, int from) {
            for (var i = from; i < r.Meshes.Length; i++)
                s_arrays.GiveBack(r.Meshes[i]);
        }

        /// <summary>Stops the upload in progress, freeing what it made so far.</summary>
        private void DropUpload() {
            if (_uploading == null)
                return;
            // Buffers before _uploadAt were already returned as their meshes were made, so only
            // the rest go back here.
            GiveBack(_uploading, _uploadAt);
            for (var i = 0; i < _uploadAt; i++)
                Object.Destroy(_uploaded[i].Mesh);
            // The object count falls by the meshes made so far, matching the increments in
            // MakeMesh.
            FarLandsDiagnostics.BuildingObjects -= _uploadAt;
            if (_uploadObject != null)
                Object.Destroy(_uploadObject);
            Vertices -= _uploading.Vertices;
            _uploading = null;
            _uploaded = null;
            _uploadObject = null;
        }

        /// <summary>Takes the target's merge away, if it has one.</summary>
        public void Free(MergeTarget t) {
            if (t.Merge == null)
                return;
            Changes++;
            foreach (var m in t.Merge.Meshes)
                Object.Destroy(m.Mesh);
            if (t.Merge.Object != null)
                Object.Destroy(t.Merge.Object);
            FarLandsDiagnostics.BuildingObjects -= t.Merge.Meshes.Length;
            // Freed tells holders of this Merge that its meshes are gone.
            t.Merge.Freed = true;
            Vertices -= t.Merge.Vertices;
            t.Merge = null;
            // MergeVersion 0 stands for no merge shown.
            t.MergeVersion = 0;
        }

        private static MergedMesh MakeMesh(MergeResult r, int i, Transform parent, int snow) {
            var started = Stopwatch.GetTimestamp();
            var g = r.Meshes[i];
            var mesh = new Mesh { name = "FarLands buildings" };
            mesh.SetVertexBufferParams(g.VertexCount, Attributes);
            // The byte count is VertexCount times the 28-byte stride checked in CheckLayout.
            mesh.SetVertexBufferData(g.Vertices, 0, 0, g.VertexCount * 28, 0, Quiet);
            // UInt32 indices are needed because a single piece over MeshVertices gets a mesh of
            // its own and can index past 65535.
            mesh.SetIndexBufferParams(g.IndexCount, Rendering.IndexFormat.UInt32);
            mesh.SetIndexBufferData(g.Indices, 0, 0, g.IndexCount, Quiet);
            // Quiet skips bound recalculation, so the merge's own min and max are set on both the
            // submesh and the mesh.
            var bounds = new UnityEngine.Bounds();
            bounds.SetMinMax(new UnityEngine.Vector3(g.MinX, g.MinY, g.MinZ), new UnityEngine.Vector3(g.MaxX, g.MaxY, g.MaxZ));
            mesh.SetSubMesh(0, new Rendering.SubMeshDescriptor(0, g.IndexCount) {
                bounds = bounds, firstVertex = 0, vertexCount = g.VertexCount}, Quiet);
            mesh.bounds = bounds;
            // With true, the CPU copy is released, and the mesh can no longer be read or changed
            // from script.
            mesh.UploadMeshData(true);
            var now = Stopwatch.GetTimestamp();
            // the group's material and layer
            var resolved = r.Job.Groups[r.MeshGroups[i]];
            var material = resolved.Item1;
            var layer = resolved.Item2;
            var holder = new GameObject("FarLands buildings mesh") {layer = layer};
            holder.transform.SetParent(parent, false);
            holder.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = holder.AddComponent<MeshRenderer>();
            // The renderer is created disabled.
            renderer.enabled = false;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            PieceSnow.Mark(renderer, snow);
            FarLandsDiagnostics.BuildingObjects++;
            // These static timings are read by Upload's log straight after this call.
            s_dataMs = FarLandsDiagnostics.Ms(started, now);
            s_objectMs = FarLandsDiagnostics.Ms(now, Stopwatch.GetTimestamp());
            return new MergedMesh { Mesh = mesh, Material = material, Layer = layer, Bounds = bounds, Renderer = renderer };
        }

        /// <summary>Does the merge on a background thread: parts gathered by group, each placed relative to the job's origin.</summary>
        private static MergeResult Merge(MergeJob job) {
            // one pile per group, by its index
            var gathering = new List<ValueTuple<PieceGeometry, float[], float, int>>[job.GroupCount];
            var height = 0.0;
            var middleEast = 0.0;
            var middleNorth = 0.0;
            var placed = 0;
            foreach (var zone in job.Pieces)
                foreach (var p in zone) {
                    Slot[] slots;
                    // a prefab with no parts worth merging
                    if (!job.Slots.TryGetValue(p.Prefab, out slots) || slots.Length == 0)
                        continue;
                    // Only pieces with slots count, so the mean height and middle come from merged
                    // pieces alone.
                    height += p.Y;
                    middleEast += p.X;
                    middleNorth += p.Z;
                    placed++;
                    foreach (var s in slots) {
                        // a clustered cell uses the part's clustered geometry
                        var geometry = job.Clustered ? s.Part.Clustered : s.Geometry;
                        // A missing or empty geometry adds nothing, and in particular no empty
                        // clustered geometry.
                        if (geometry == null || geometry.VertexCount == 0)
                            continue;
                        (gathering[s.Group] ?? (gathering[s.Group] = new List<ValueTuple<PieceGeometry, float[], float, int>>()))
                            .Add(new ValueTuple<PieceGeometry, float[], float, int>(geometry, MeshMerge.Place(p, s.Local), s.Mark, s.Index));
                    }
                }
            // each group split into meshes of at most MeshVertices, whole pieces in order: a single
            // piece over the limit gets a mesh of its own
            var made = new List<MergedGeometry>();
            var meshGroup = new List<int>();
            var total = 0;
            for (var g = 0; g < gathering.Length; g++) {
                var all = gathering[g];
                if (all == null)
                    continue;
                var first = 0;
                while (first < all.Count) {
                    var last = first;
                    var v = 0;
                    // Whole pieces are packed greedily, and the first always goes in (last ==
                    // first), so the loop always advances. For example, 40000, 30000 and 20000
                    // vertices give two meshes: 40000 alone, because 70000 would exceed 65536,
                    // then 30000 + 20000 = 50000.
                    while (last < all.Count && (last == first || v + all[last].Item1.VertexCount <= MeshVertices))
                        v += all[last++].Item1.VertexCount;
                    var mesh = MeshMerge.Merge(all.GetRange(first, last - first), job.OriginX, 0, job.OriginZ, s_arrays);
                    first = last;
                    if (mesh.VertexCount == 0)
                        // nothing to show: its byte buffer straight back to the pool
                        s_arrays.GiveBack(mesh);
                    else {
                        made.Add(mesh);
                        meshGroup.Add(g);
                        total += mesh.VertexCount;
                    }
                }
            }
            return new MergeResult { Job = job, Meshes = made.ToArray(), MeshGroups = meshGroup.ToArray(), Vertices = total,
                Height = placed > 0 ? (float)(height / placed) : 0, MiddleX = placed > 0 ? (float)(middleEast / placed) : job.OriginX, MiddleZ = placed > 0 ? (float)(middleNorth / placed) : job.OriginZ};
        }

        public void Dispose() {
            // The queue is disposed first, then the upload under way is dropped and its objects
            // destroyed.
            _queue?.Dispose();
            DropUpload();
            if (_root != null)
                Object.Destroy(_root);
            _materials.Dispose();
        }

        /// <summary>Everything the background merge reads.</summary>
        private sealed class MergeJob {
            public MergeTarget Target;

            /// <summary>Each group's material and layer, by its index.</summary>
            public ValueTuple<UnityEngine.Material, int>[] Groups;
            public int Version;
            public float OriginX;
            public float OriginZ;

            /// <summary>Which geometry: the clustered one in a clustered cell, else the part's own.</summary>
            public bool Clustered;
            public PlacedPiece[][] Pieces;

            /// <summary>Each prefab's parts that make geometry and the group each one merges into.</summary>
            public Dictionary<int, Slot[]> Slots;

            public int GroupCount;
        }

        private sealed class MergeResult {
            public MergeJob Job;

            /// <summary>The merged geometry, one entry per mesh to make.</summary>
            public MergedGeometry[] Meshes;

            /// <summary>Each one's group's index.</summary>
            public int[] MeshGroups;
            public int Vertices;

            /// <summary>The pieces' mean height.</summary>
            public float Height;

            /// <summary>The pieces' middle.</summary>
            public float MiddleX;
            public float MiddleZ;
        }

        /// <summary>One of a prefab's parts that places geometry, filled once per prefab.</summary>
        private struct Slot {

            /// <summary>The part's geometry.</summary>
            public PieceGeometry Geometry;

            /// <summary>Its own part, for the clustered geometry; null outside a clustered cell.</summary>
            public PiecePart Part;

            /// <summary>Its transform in its prefab's space.</summary>
            public float[] Local;

            /// <summary>The merged group it goes into.</summary>
            public int Group;

            /// <summary>1 for a piece with reduced snow, else 0.</summary>
            public float Mark;

            /// <summary>The index its material resolved to.</summary>
            public int Index;
        }
    }
}
