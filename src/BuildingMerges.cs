/*
 * Turns far zones and cells into merged building meshes in three stages. Post, on the main thread,
 * resolves each drawn prefab into slots that carry geometry, a cached local matrix and a draw
 * group index, then queues the job. Merge runs on the queue's worker: it places every piece and
 * packs each draw group into meshes. Upload runs each frame within a shared time budget, takes
 * results through Begin and builds one Unity mesh per step. Vertex use is bounded twice: the
 * worker reserves vertices in Held before it merges, and the constructor's callbacks decide
 * whether a finished count fits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Thread = System.Threading.Thread;

namespace FarLands;

// Merges the placed pieces of far zones and cells into large meshes on a
// background thread, then turns the results into meshes a step at a time,
// within a small per-frame budget.
internal sealed class BuildingMerges : IDisposable
    {
        /// <summary>
        /// Cap for one merged mesh; Merge still gives a single piece above it a mesh of its own.
        /// </summary>
        public const int MeshVertices = 65536;
        /// <summary>
        /// Limit on jobs posted and not yet taken back by Begin; CanPost reports it.
        /// </summary>
        private const int MaxPosted = 4;
        /// <summary>
        /// Ceiling that Held.Take enforces on vertices merged but not yet uploaded.
        /// </summary>
        private const int MaxHeldVertices = 1_048_576;
        /// <summary>
        /// Milliseconds asked of FrameBudget for each Upload call.
        /// </summary>
        private const double UploadBudgetMs = 0.5;

        private readonly BackgroundQueue<MergeJob, MergeResult> _queue;
        /// <summary>
        /// Called with the target and the extra vertices a result needs; false means they cannot
        /// fit, and the target is marked over budget.
        /// </summary>
        private readonly Func<MergeTarget, int, bool> _makeRoom;
        /// <summary>
        /// Vertex room for a target; read when posting, and again when a result comes back too
        /// large.
        /// </summary>
        private readonly Func<MergeTarget, int> _roomFor;
        private readonly Action _replan;
        /// <summary>
        /// Counts jobs posted minus results taken in Begin, so an upload in progress is not
        /// counted; Idle checks _uploading as well.
        /// </summary>
        private int _posted;
        /// <summary>
        /// Vertices of installed merges plus the one being uploaded: Begin adds the new count
        /// before Free subtracts the old.
        /// </summary>
        public int Vertices { get; private set; }
        public bool CanPost => _posted < MaxPosted;
        public bool Idle => _posted == 0 && _uploading == null;

        /// <summary>
        /// These flags skip bounds recalculation, so MakeMesh sets submesh and mesh bounds itself.
        /// </summary>
        private const MeshUpdateFlags Quiet = MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontResetBoneBounds | MeshUpdateFlags.DontNotifyMeshUsers;
        private static readonly MergeArrays s_arrays = new(33554432L);

        /// <summary>
        /// Upload state kept across frames while one result's meshes are built a step at a time.
        /// </summary>
        private MergeResult _uploading;
        public int Changes { get; private set; }
        private MergedMesh[] _uploaded;
        private GameObject _uploadObject;
        /// <summary>
        /// Index of the next mesh to build; the meshes before it are built and their arrays already
        /// given back.
        /// </summary>
        private int _uploadAt;
        private int _uploadSnow;

        private readonly GameObject _root;
        /// <summary>
        /// Keeps the over-budget warning to a single log line.
        /// </summary>
        private bool _fullLogged;

        public Exception Failure => _queue.Failure;

        // A piece's local matrix, cut once: the drawn set is walked every
        // pass, and each visit would copy the same 16 floats.
        private readonly Dictionary<PiecePart, float[]> _locals = [];

        /// <summary>
        /// Scratch list reused for each prefab in Post and copied into the job, so it is cleared
        /// between uses.
        /// </summary>
        private readonly List<Slot> _slots = [];
        private readonly FarPieceMaterials _materials = new();
        private readonly Stopwatch _clock = new();

        public BuildingMerges(Func<MergeTarget, int, bool> makeRoom, Func<MergeTarget, int> roomFor, Action replan)
        {
            // Runs before anything is created, so an unsupported GPU leaves no queue or root
            // object behind.
            foreach (var d in Attributes)
                if (!SystemInfo.SupportsVertexAttributeFormat(d.format, d.dimension))
                    throw new NotSupportedException($"this GPU has no {d.format}×{d.dimension} vertices: the far buildings are off");
            CheckLayout();
            _makeRoom = makeRoom;
            _roomFor = roomFor;
            _replan = replan;
            // The queue runs Merge on its worker; results come back through TryTake in Begin.
            _queue = new BackgroundQueue<MergeJob, MergeResult>(Merge, "FarLands merges");
            _root = new GameObject("FarLands buildings");
        }

        // Checks that Unity lays the merged vertex out as it is packed:
        //     0 Position   float3
        //    12 Normal     snorm8×4
        //    16 Tangent    snorm8×4
        //    20 Color      unorm8×4
        //    24 TexCoord0  half2
        private static void CheckLayout()
        {
            // A one-vertex probe mesh, destroyed in the finally block even when a check throws.
            var m = new Mesh { name = "FarLands layout probe" };
            try
            {
                m.SetVertexBufferParams(1, Attributes);
                // MakeMesh copies packed bytes straight into the buffer, so Unity's stride must
                // equal 28 (12 for position, then four 4-byte attributes).
                if (m.GetVertexBufferStride(0) != 28)
                    throw new InvalidOperationException($"merged vertices are {m.GetVertexBufferStride(0)} bytes in Unity, {28} as packed");
                for (var i = 0; i < Attributes.Length; i++)
                    if (m.GetVertexAttributeOffset(Attributes[i].attribute) != LayoutOffsets[i])
                        throw new InvalidOperationException($"the merged {Attributes[i].attribute} is at byte {m.GetVertexAttributeOffset(Attributes[i].attribute)} in Unity, {LayoutOffsets[i]} as packed");
            }
            finally { Object.Destroy(m); }
        }

        /// <summary>
        /// Order must match LayoutOffsets entry by entry, since CheckLayout compares them by index.
        /// </summary>
        private static readonly VertexAttributeDescriptor[] Attributes =
        [
            new(VertexAttribute.Position, VertexAttributeFormat.Float32, 3),
            new(VertexAttribute.Normal, VertexAttributeFormat.SNorm8, 4),
            new(VertexAttribute.Tangent, VertexAttributeFormat.SNorm8, 4),
            new(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4),
            new(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2),
        ];
        private static readonly int[] LayoutOffsets = [0, 12, 16, 20, 24];

        /// <summary>
        /// Builds one job: the placed pieces of each zone, and for each drawn prefab its slots. A
        /// zone target gives one zone; a cell target gives each of its zones and drops types
        /// smaller than smallPieceSize.
        /// </summary>
        public void Post(MergeTarget t, PieceTypes types, HashSet<int> drawn, float smallPieceSize)
        {
            var cell = t is CellTarget;
            var zones = cell ? ((CellTarget)t).Zones : null;
            var count = cell ? zones.Count : 1;
            var job = new MergeJob
            {
                Target = t, Version = t.Version, OriginX = t.OriginX, OriginZ = t.OriginZ, Clustered = cell,
                Pieces = new PlacedPiece[count][],
                Slots = [],
            };
            // Draw groups are numbered per job, so the indices stored in slots match job.Groups.
            _groupOf.Clear();
            _groups.Clear();
            for (var i = 0; i < count; i++)
            {
                var zone = cell ? zones[i] : (ZoneTarget)t;
                job.Pieces[i] = zone.Record.Pieces;
                // Each prefab gets its slots once per job, even when several zones of a cell
                // contain it.
                foreach (var prefab in zone.Prefabs)
                    if (!job.Slots.TryGetValue(prefab, out _) && drawn.Contains(prefab))
                    {
                        var type = types.Get(prefab);
                        // A type that is null or SmallDecor is never merged; a type below
                        // smallPieceSize is dropped only in cell merges.
                        if (type == null || type.SmallDecor
                                || (cell && type.Size < smallPieceSize)) continue;
                        _slots.Clear();
                        foreach (var p in type.Parts)
                        {
                            // Parts with no geometry add no slot.
                            if (p.Geometry == null) continue;
                            var (group, index, noise) = GroupOf(p);
                            _slots.Add(new()
                            {
                                Geometry = p.Geometry,
                                Part = cell ? p : null,
                                Local = LocalOf(p),
                                Group = group,
                                Index = index,
                                Noise = noise,
                                Mark = type.ReducedSnow ? 1f : 0f,
                            });
                        }
                        // Copied out because _slots is reused for the next prefab.
                        job.Slots[prefab] = [.. _slots];
                    }
            }
            _slots.Clear();
            job.Groups = [.. _groups];
            job.GroupCount = job.Groups.Length;
            // Room is fixed at post time; Merge compares its vertex total against it on the
            // worker.
            job.Room = _roomFor(t);
            _queue.Post(job);
            // Posted is cleared in Begin when the result is taken.
            t.Posted = true;
            _posted++;
            _materials.Tell(false);
        }

        /// <summary>
        /// Copies the 16 values once per part; Forget drops the copies of types that are gone.
        /// </summary>
        private float[] LocalOf(PiecePart part)
        {
            if (_locals.TryGetValue(part, out var m)) return m;
            m = new float[16];
            for (var i = 0; i < 16; i++) m[i] = part.Local[i];
            return _locals[part] = m;
        }

        // Per post: the draw groups of the job being planned.
        private readonly Dictionary<(Material Material, int Layer), int> _groupOf = [];
        private readonly List<(Material Material, int Layer)> _groups = [];

        // A part's draw group, by its far material and layer; a part whose
        // material was swapped carries its original material's noise.
        private (int, int, ValueNoise?) GroupOf(PiecePart part)
        {
            var (mat, mark) = _materials.Of(part.Material);
            ValueNoise? noise = null;
            if (mat != null && mat != part.Material) noise = FarPieceMaterials.NoiseOf(part.Material);
            var key = (mat, part.Layer);
            if (_groupOf.TryGetValue(key, out var i)) return (i, mark, noise);
            _groups.Add(key);
            return (_groupOf[key] = _groups.Count - 1, mark, noise);
        }

        // Takes finished merges and makes their meshes, one mesh a step,
        // while the frame's budget lasts.
        public void Upload()
        {
            _clock.Restart();
            _materials.Keep();
            // The clock is restarted first, so time spent in Keep and Grant counts against the
            // granted budget.
            var budget = FrameBudget.Shared.Grant(Time.frameCount, UploadBudgetMs);
            while (_clock.Elapsed.TotalMilliseconds < budget)
            {
                if (_uploading == null)
                {
                    // After Begin starts an upload the loop goes on; with no result waiting,
                    // Upload stops.
                    if (Begin()) continue;
                    break;
                }
                var t = _uploading.Job.Target;
                // A target that went away during its upload has its partly built meshes destroyed
                // and its remaining arrays returned.
                if (t.Gone)
                {
                    DropUpload();
                    continue;
                }
                if (_uploadAt < _uploaded.Length)
                {
                    _uploaded[_uploadAt] = MakeMesh(_uploading, _uploadAt, _uploadObject.transform,
                        _uploadSnow);
                    // Once copied into the mesh, the arrays go back to the pool and their vertices
                    // leave the Held count.
                    GiveBack(_uploading.Meshes[_uploadAt]);
                    _uploadAt++;
                    continue;
                }
                // The prefab ids the merge covers, in the order of the job's slot dictionary.
                var ordered = new int[_uploading.Job.Slots.Count];
                _uploading.Job.Slots.Keys.CopyTo(ordered, 0);
                var r = new Merge
                {
                    Meshes = _uploaded, Vertices = _uploading.Vertices, Height = _uploading.Height,
                    Object = _uploadObject, Prefabs = ordered,
                };
                var version = _uploading.Job.Version;
                // Free runs before the new merge is installed: it destroys the old meshes and
                // subtracts their vertices, so a replacement raises Changes twice.
                t.Posted = false;
                _uploading = null; _uploaded = null; _uploadObject = null;
                Free(t);
                t.Merge = r;
                Changes++;
                t.MergeVersion = version;
                // A zone merge changes its cell's readiness, so the cell recomputes it.
                if (t is ZoneTarget z) z.Cell.ComputeZonesReady();
            }
            FrameBudget.Shared.Done();
        }

        /// <summary>
        /// Takes results until one can be uploaded; stale, gone, too-large or unfitting results are
        /// discarded, and false means the queue is empty.
        /// </summary>
        private bool Begin()
        {
            MergeResult r;
            while (true)
            {
                if (!_queue.TryTake(out r)) return false;
                _posted--;
                var t = r.Job.Target;
                t.Posted = false;
                if (t.Gone) { GiveBack(r); continue; }
                // The target changed after posting; the arrays are returned and a new plan is
                // asked for.
                if (r.Job.Version != t.Version) { GiveBack(r); _replan(); continue; }
                // A too-large result holds no arrays. If the room has since grown to fit it, a
                // replan is asked for; otherwise the target is over budget.
                if (r.TooLarge)
                {
                    if (_roomFor(t) >= r.Vertices) _replan();
                    else OverBudget(t);
                    continue;
                }
                // Asks only for the growth over the current merge: an old merge of 30000 and a new
                // one of 50000 ask for 20000.
                if (!_makeRoom(t, r.Vertices - (t.Merge?.Vertices ?? 0))) { GiveBack(r); OverBudget(t); continue; }
                break;
            }
            Vertices += r.Vertices;
            // Posted is set again for the upload's duration and cleared when it finishes or is
            // dropped.
            r.Job.Target.Posted = true;
            _uploading = r;
            _uploaded = new MergedMesh[r.Meshes.Length];
            _uploadAt = 0;
            _uploadObject = new GameObject("FarLands merge");
            _uploadObject.transform.SetParent(_root.transform, false);
            _uploadObject.transform.position = new Vector3(r.Job.OriginX, 0, r.Job.OriginZ);
            // One snow slot for the whole merge, taken at the mean piece position and mean height.
            _uploadSnow = PieceSnow.SlotOf(new Vector3(r.MiddleX, r.Height, r.MiddleZ));
            return true;
        }

        private void OverBudget(MergeTarget t)
        {
            t.OverBudget = true;
            if (!_fullLogged) FarLandsPlugin.Log.LogWarning("The far buildings' merges reached 4000000 vertices: farther ones are left out.");
            _fullLogged = true;
        }

        /// <summary>
        /// Starts at from so that DropUpload returns only the arrays of meshes not yet built.
        /// </summary>
        private void GiveBack(MergeResult r, int from = 0)
        {
            for (var i = from; i < r.Meshes.Length; i++) GiveBack(r.Meshes[i]);
        }

        /// <summary>
        /// Returns the arrays to the shared pool and releases their vertices from Held, which may
        /// wake the worker.
        /// </summary>
        private void GiveBack(MergedGeometry g)
        {
            s_arrays.GiveBack(g);
            _held.Give(g.VertexCount);
        }

        // Vertices merged on the worker and not yet uploaded; the worker waits
        // before taking more than MaxHeldVertices, unless nothing is held.
        private readonly Held _held = new();

        private sealed class Held
        {
            private long _vertices;
            private bool _stopped;

            public bool Take(int vertices)
            {
                var limit = MaxHeldVertices;
                lock (_lock)
                {
                    while (!_stopped && _vertices > 0 && _vertices + vertices > limit) Monitor.Wait(_lock);
                    // After Stop, Take returns false and reserves nothing.
                    if (_stopped) return false;
                    _vertices += vertices;
                    return true;
                }
            }

            public void Give(int vertices)
            {
                // Skips the lock and the wake when nothing is released.
                if (vertices == 0) return;
                lock (_lock)
                {
                    _vertices -= vertices;
                    Monitor.PulseAll(_lock);
                }
            }

            /// <summary>
            /// Wakes every waiting worker and makes later Take calls fail; Dispose calls it before
            /// disposing the queue.
            /// </summary>
            public void Stop()
            {
                lock (_lock)
                {
                    _stopped = true;
                    Monitor.PulseAll(_lock);
                }
            }

            private readonly object _lock = new();
        }

        /// <summary>
        /// Meshes before _uploadAt are built, so they are destroyed; the rest still hold arrays, so
        /// those are returned. The vertices Begin added are subtracted again.
        /// </summary>
        private void DropUpload()
        {
            if (_uploading == null) return;
            _uploading.Job.Target.Posted = false;
            GiveBack(_uploading, _uploadAt);
            for (var i = 0; i < _uploadAt; i++) Object.Destroy(_uploaded[i].Mesh);
            if (_uploadObject != null) Object.Destroy(_uploadObject);
            Vertices -= _uploading.Vertices;
            _uploading = null; _uploaded = null; _uploadObject = null;
        }

        /// <summary>
        /// Drops the cached local matrices of the gone types' parts and passes the materials still
        /// in use on.
        /// </summary>
        public void Forget(List<PieceType> gone, HashSet<Material> used)
        {
            foreach (var t in gone)
                foreach (var p in t.Parts)
                    _locals.Remove(p);
            _materials.Forget(used);
        }

        /// <summary>
        /// Destroys a target's installed meshes and object and subtracts their vertices. Freed
        /// marks the record for anything still holding it.
        /// </summary>
        public void Free(MergeTarget t)
        {
            if (t.Merge == null) return;
            Changes++;
            foreach (var m in t.Merge.Meshes) Object.Destroy(m.Mesh);
            if (t.Merge.Object != null) Object.Destroy(t.Merge.Object);
            t.Merge.Freed = true;
            Vertices -= t.Merge.Vertices;
            t.Merge = null;
            t.MergeVersion = 0;
        }

        private static MergedMesh MakeMesh(MergeResult r, int i, Transform parent, int snow)
        {
            var g = r.Meshes[i];
            var mesh = new Mesh { name = "FarLands buildings" };
            mesh.SetVertexBufferParams(g.VertexCount, Attributes);
            // Byte length is the vertex count times the 28-byte stride that CheckLayout verified.
            mesh.SetVertexBufferData(g.Vertices, 0, 0, g.VertexCount * 28, 0, Quiet);
            mesh.SetIndexBufferParams(g.IndexCount, IndexFormat.UInt32);
            mesh.SetIndexBufferData(g.Indices, 0, 0, g.IndexCount, Quiet);
            // Bounds come from the min and max computed during the merge, because Quiet skips
            // recalculation.
            var bounds = new Bounds();
            bounds.SetMinMax(new Vector3(g.MinX, g.MinY, g.MinZ), new Vector3(g.MaxX, g.MaxY, g.MaxZ));
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, g.IndexCount) { bounds = bounds, firstVertex = 0, vertexCount = g.VertexCount }, Quiet);
            mesh.bounds = bounds;
            // Passing true frees the CPU copy, so the mesh is no longer readable from script.
            mesh.UploadMeshData(true);
            // MeshGroups maps each mesh back to its job draw group, which gives its material and
            // layer.
            var (material, layer) = r.Job.Groups[r.MeshGroups[i]];
            var j = new GameObject("FarLands buildings mesh") { layer = layer };
            j.transform.SetParent(parent, false);
            j.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = j.AddComponent<MeshRenderer>();
            // The renderer starts disabled.
            renderer.enabled = false;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            PieceSnow.Mark(renderer, snow);
            return new MergedMesh { Mesh = mesh, Material = material, Layer = layer, Bounds = bounds, Renderer = renderer };
        }

        // The worker's part: places every slot of every piece, groups them by
        // draw group and merges each group into meshes of at most MeshVertices.
        private MergeResult Merge(MergeJob job)
        {
            // One list per job draw group, created only when a slot lands in it.
            var groups = new List<(PieceGeometry, float[], float, int, ValueNoise?)>[job.GroupCount];
            double sumY = 0, sumX = 0, sumZ = 0;
            var placed = 0;
            var total = 0;
            foreach (var pieces in job.Pieces)
                foreach (var o in pieces)
                {
                    // Prefabs without slots, whether filtered out or not drawn, add nothing to the
                    // totals or the mean position.
                    if (!job.Slots.TryGetValue(o.Prefab, out var slots) || slots.Length == 0) continue;
                    sumY += o.Y;
                    sumX += o.X;
                    sumZ += o.Z;
                    placed++;
                    foreach (var s in slots)
                    {
                        // Cell merges use each part's clustered geometry; zone merges use the
                        // slot's own geometry.
                        var geometry = job.Clustered ? s.Part.Clustered : s.Geometry;
                        if (geometry == null || geometry.VertexCount == 0) continue;
                        // The total counts source vertices before merging; it is checked against
                        // Room and reserved in Held.
                        total += geometry.VertexCount;
                        (groups[s.Group] ??= []).Add((geometry, MeshMerge.Place(o, s.Local), s.Mark, s.Index, s.Noise));
                    }
                }
            // Returns before reserving anything, with no arrays for Begin to give back.
            if (total > job.Room)
                return new MergeResult { Job = job, Meshes = [], MeshGroups = [], Vertices = total, TooLarge = true };
            // May block until the main thread gives vertices back; it fails only after Stop.
            if (!_held.Take(total))
                return new MergeResult { Job = job, Meshes = [], MeshGroups = [] };
            var meshes = new List<MergedGeometry>();
            var meshGroups = new List<int>();
            var vertices = 0;
            for (var group = 0; group < groups.Length; group++)
            {
                var list = groups[group];
                if (list == null) continue;
                var from = 0;
                while (from < list.Count)
                {
                    var to = from;
                    var size = 0;
                    // Greedy runs that always take one entry: with 40000, 30000 and 20000 vertices
                    // the runs are 40000 and then 50000, since 40000 plus 30000 exceeds 65536.
                    while (to < list.Count && (to == from || size + list[to].Item1.VertexCount <= MeshVertices))
                        size += list[to++].Item1.VertexCount;
                    var merged = MeshMerge.Merge(list.GetRange(from, to - from), job.OriginX, 0f, job.OriginZ, s_arrays);
                    from = to;
                    // Empty merges return their arrays at once and make no mesh.
                    if (merged.VertexCount == 0)
                    {
                        s_arrays.GiveBack(merged);
                        continue;
                    }
                    meshes.Add(merged);
                    meshGroups.Add(group);
                    vertices += merged.VertexCount;
                }
            }
            // Releases whatever the reservation exceeded the merged count by; the rest is released
            // mesh by mesh in GiveBack.
            _held.Give(total - vertices);
            // With no pieces placed, the height falls back to 0 and the middle to the job's
            // origin.
            return new MergeResult
            {
                Job = job, Meshes = [.. meshes], MeshGroups = [.. meshGroups], Vertices = vertices,
                Height = placed > 0 ? (float)(sumY / placed) : 0f,
                MiddleX = placed > 0 ? (float)(sumX / placed) : job.OriginX,
                MiddleZ = placed > 0 ? (float)(sumZ / placed) : job.OriginZ,
            };
        }

        public void Dispose()
        {
            // Held stops first so that a worker blocked in Take wakes and returns.
            _held.Stop();
            _queue?.Dispose();
            DropUpload();
            if (_root != null) Object.Destroy(_root);
            _materials.Dispose();
        }

        /// <summary>
        /// Main thread data for one merge, read on the worker.
        /// </summary>
        private sealed class MergeJob
        {
            public MergeTarget Target;
            public (Material Material, int Layer)[] Groups;
            public int Version;
            public float OriginX;
            public float OriginZ;
            public bool Clustered;
            public PlacedPiece[][] Pieces;
            public Dictionary<int, Slot[]> Slots;
            public int GroupCount;
            public int Room;
        }

        /// <summary>
        /// Worker output; TooLarge results carry only the vertex total.
        /// </summary>
        private sealed class MergeResult
        {
            public MergeJob Job;
            public MergedGeometry[] Meshes;
            public int[] MeshGroups;
            public int Vertices;
            public float Height;
            public float MiddleX;
            public float MiddleZ;
            public bool TooLarge;
        }

        /// <summary>
        /// One part of one prefab: its geometry, local matrix, draw group and snow and noise data.
        /// </summary>
        private struct Slot
        {
            public PieceGeometry Geometry;
            public PiecePart Part;
            public float[] Local;
            public int Group;
            public float Mark;
            public int Index;
            public ValueNoise? Noise;
        }
}
