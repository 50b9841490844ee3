/*
 * Holds process-wide diagnostic counters, timings and tuning values as public static fields that
 * other parts of the program write and read directly. Most are plain fields with no
 * synchronisation; Pops is guarded by a lock, and a few flags and report strings are volatile.
 * NewWorld zeroes the running totals, maxima and failure flags when a world starts, leaving every
 * other field as it was. Section, Pop and Ms turn Stopwatch ticks and measured distances into the
 * maxima and summaries held here.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime;
using UnityEngine;

namespace FarLands;

public static class FarLandsDiagnostics {
    // Can override the cache config path.
    public static string CacheDirOverride = null;
    public static bool Complete;
    public static bool Failed;
    public static bool VanillaHidden;
    public static bool CacheMissing;
    public static int Shown;
    public static int Generated;
    public static int Loaded;
    public static int Swaps;

    public static int DrawnTiles;
    public static double TickMsTotal;

    public static double MaxFillMs;
    public static double MaxLaterFillMs;
    public static int Fills;

    public static int DarkFills;

    public static double FillMsTotal;
    public static double GenerateMsTotal;
    public static int SlowFills;
    public static int SlowFillsWithGc;
    public static double MaxFillMsWithoutGc;
    /// <summary>
    /// PlayFills, MorphSteps and MorphStarts are Timings objects that NewWorld clears in place, so
    /// their readonly references stay valid.
    /// </summary>
    public static readonly Timings PlayFills = new();
    /// <summary>
    /// Both phase arrays hold six entries to match FillPhases, and NewWorld clears them by
    /// FillPhases, so the literal size and the constant must change together.
    /// </summary>
    public static readonly double[] LongestFillPhases = new double[6];
    public static readonly double[] SlowFillPhases = new double[6];
    public const int FillPhases = 6;
    /// <summary>
    /// Starts at -1, a value no measured time takes; unlike FirstFillMs, NewWorld does not reset
    /// it.
    /// </summary>
    public static float FirstSwapSeconds = -1f;

    public static string PortPrints = "";
    public static double FirstFillMs = -1;

    public static int NewViews;
    public static int ViewsMadeAhead;
    public static int GivenUp;

    public const int MakeParts = 5;
    /// <summary>
    /// Has MakeParts entries and is cleared by that count in NewWorld, so its size and the constant
    /// must agree.
    /// </summary>
    public static readonly double[] MakePartsMax = new double[5];
    public static int TickCount;
    public static bool ForestComplete;
    public static bool ForestFailed;
    public static bool ForestBaked;
    public static bool BuildingsFailed;
    public static int ForestCells;
    public static int ForestWanted;
    public static int ForestTrees;
    public static int ForestGenerated;
    public static int ForestLoaded;
    public static int ForestVisible;
    public static int ForestVisibleMax;
    public static int UnderstoreyCells;
    public static int UnderstoreyHeld;
    public static int UnderstoreyVisible;
    public static float UnderstoreyReach;
    public static bool UnderstoreyBaked;
    public static bool UnderstoreyFull;
    public static bool UnderstoreyOff;
    public static string UnderstoreyTypes;
    public static bool ForestIgnoreMask;

    public static bool AirActive;
    public static float AirVisibility;
    public static float AirGameFog;
    public static float? AirMistOverride;
    public static float AirMist;
    public static float FarSeaNearFog = 1f;
    public static bool KeepGameFogEnd;

    public static bool GameLandLook;
    public static bool FarSeaOff;

    public static bool GameArrays;

    /// <summary>
    /// These start as NaN rather than zero; NaN is unequal to every value, itself included, and
    /// every ordered comparison with it is false.
    /// </summary>
    public static float MeshShade = float.NaN;
    public static float MeshSmoothness = float.NaN;
    public static float MeshSnow = float.NaN;
    public static float FarSeaGloss = 1f;
    public static float FarSnowGloss = 1f;
    public static float FarSnowGlint = 1f;

    public static double ForestTickMsTotal;
    public static double UpdateMsLast;
    public static double LateUpdateMsLast;

    public static readonly string[] TickPartNames = { "terrain", "forest", "buildings", "air" };
    /// <summary>
    /// Has one slot per name in TickPartNames, in the same order.
    /// </summary>
    public static readonly double[] TickPartMsLast = new double[4];
    public static int ForestSection = 0x10000;
    public static readonly string[] ForestSectionNames = { "bake", "select+upload", "shade", "mask", "observer+world", "models", "impostors", "rocks", "understorey", "mist+readback" };
    /// <summary>
    /// Has one slot for each of the ten ForestSectionNames entries, in the same order.
    /// </summary>
    public static readonly double[] ForestSectionMsLast = new double[10];

    public static bool CountHoles = false;
    public static int ForestHolesDistant;
    public static int ForestHolesOther;
    public static int ForestDoubledDistant;
    public static int ForestDoubledOther;
    public static int ForestFillingZones;
    public static int ForestTickCount;
    public static int ForestObservedZones;
    public static int ForestRocks, ForestRocksDrawn;
    public static bool ForestRocksOff;
    public static int ForestMistAreas;
    public static bool ForestMistOff;

    public static float MistHandOff;
    public static float? MistHandOffOverride;
    public static Color? MistColorOverride;
    public static float MistSun = 1f;
    public static float MistAmbient = 1f;
    public static float MistDensity = 1f;
    public static bool MistReachDetailOn;
    public static float MistReachMs;
    public static string MistReachDetail = "";

    public static int ForestTreeMeshes;
    public static bool ForestTreeMeshesOff;
    public static double ForestMakeMsMax;
    public static int ForestWorldZones;
    public static int ForestWorldCells;
    public static double ForestWorldMsMax;
    public static string ForestWorldSlowestZone;
    public static int ForestWorldSlowZones;
    public static bool ForestWorldOff;
    public static int ForestStandingZones;
    public static int ImpostorResolution;
    public static bool ImpostorFrameFixed;
    public static float TerrainHideDistance;

    public static int LandChanges;
    public static int SunkVertices;
    public static bool LandUnreadable;
    public static double LandSyncMsMax;
    public static int LandSyncTilesAtMax;
    public static bool LandSyncGcAtMax;

    public static bool ShadowsDrawn;
    public static bool ShadowsFailed;
    public static int ShadowMarches;
    public static double ShadowFieldMsMax;
    public static double ShadowUploadMsMax;
    public static double ShadowUploadMsLast;
    public static int ShadowRepeats = 1;
    /// <summary>
    /// volatile makes each single read or write visible across threads without a lock, but it does
    /// not make a read-then-write sequence atomic.
    /// </summary>
    public static volatile bool ShadowCheckWanted;
    public static bool ZoneLookOff;
    public static bool ZoneLookExact;
    public static bool ZoneLookMark;
    public static bool ZoneLookFailed;
    public static int ZoneLookZones;
    public static double ZoneLookMsMax;
    public static bool ShadowMarchAlways;
    public static int ForestShadeSplats;
    public static bool ForestShadeAlways;
    public static int ForestSkyLays;
    public static float ForestShadeShare = 1f;
    public static float ForestSkyShare = 1f;
    public static volatile bool ForestShadeReportWanted;
    public static volatile string ForestShadeReport;
    public static volatile string ForestSkyReport;
    public static volatile string ShadowCheck;

    public static int MorphFolds;
    public static int MorphUnfolds;
    public static float MorphPopMax;
    public static double MorphSendMsTotal;
    public static int MorphSends;
    public static bool MorphOff;
    public static readonly Timings MorphSteps = new();
    public static readonly Timings MorphStarts = new();

    public static int ForestMaskVersion;

    public static Material TileMaterial;
    public static int TileOverrides;
    public static float TileUvScale = float.NaN;

    public static bool TickGc;
    /// <summary>
    /// SectionMsMax and SectionMsLast are indexed like SectionNames, fourteen entries each; an
    /// index outside 0..13 passed to Section throws.
    /// </summary>
    public static readonly double[] SectionMsMax = new double[14];
    public static readonly double[] SectionMsLast = new double[14];
    public static readonly string[] SectionNames = { "settings", "fills", "easing", "plan", "swap", "shadows+sea", "wish", "sea", "shadows", "wish: cache news", "wish: edits", "wish: colours", "wish: selection", "wish: clip+frustum" };

    /// <summary>
    /// Keyed by the lower and higher level of a pair. The value holds the largest distance, the sum
    /// and the count, so TakePops can form a mean.
    /// </summary>
    private static readonly Dictionary<(int Low, int High), (float Max, double Sum, int Count)> Pops = new();

    public static bool WorldBuildings = true;
    public static float BuildingCopyStep = 512f;
    public static int BuildingRepeat = 1;
    public static int BuildingZones;
    public static int BuildingPieces;
    public static int BuildingTypesSkipped;
    public static int BuildingCompilerReadsBad;
    public static double BuildingReadMsMax;
    public static int BuildingMeshesRead;
    public static int BuildingMeshesFailed;
    public static int BuildingCopies;
    public static int BuildingVertices;
    public static int BuildingDraws;
    public static int BuildingHidden;
    public static int BuildingOursZones;
    public static int BuildingCellsFromCache;
    public static int BuildingCellSets;
    public static int BuildingObjects;
    public static bool BuildingKeepLods = true;
    public static bool ForestKeepLods = true;
    public static int BuildingLodsKept;
    public static int ForestLodsKept;

    public static int LightsHeld;
    public static int LightsLit;
    public static int LightsUnknown;
    public static int LightsDrawn;
    public static int BeamsDrawn;
    public static float GlowStrength = 0.75f;
    public static float GlowBlurPixels = 0.9f;
    public static float GlowSlack = 0.5f;
    public static float GlowPierce = 10f;
    public static float GlowAlbedo = 0.3f;
    public static bool GlowLit = true;
    public static float GlowStreak = 0.15f;
    public static float GlowRipple = 0.02f;
    public static readonly List<Vector3> GlowTestPoints = new();
    public static Vector2 GlowTestFlame = new(0.4f, 0.8f);
    public static int GlowTestVersion;

    /// <summary>
    /// These worst-case times and their labels are zeroed and emptied together by
    /// ResetBuildingWorst, which NewWorld also calls.
    /// </summary>
    public static double BuildingWorstReadMs;
    public static double BuildingWorstWatchMs;
    public static double BuildingWorstStepMs;
    public static double BuildingWorstUploadMs;
    public static double BuildingWorstArriveMs;
    public static double BuildingWorstPlanMs;
    public static double BuildingWorstTypeMs;
    public static string BuildingWorstRead = "";
    public static string BuildingWorstWatch = "";
    public static string BuildingWorstStep = "";
    public static string BuildingWorstUpload = "";
    public static string BuildingWorstArrive = "";
    public static string BuildingWorstPlan = "";
    public static string BuildingWorstType = "";
    public static int BuildingLargestMesh;

    public static bool AutoDetailRaised;
    public static double AutoDetailShare = double.NaN;
    public static int LandColourEpoch;
    public static int LooksFollowed;
    public static int LooksAsked;

    /// <summary>
    /// Only the fields assigned here are reset; SectionMsLast, Shown, Generated, Loaded, Swaps,
    /// FirstSwapSeconds and all tuning values keep their values across worlds. SectionMsMax is
    /// cleared over its full length, and the phase arrays are cleared by their constants.
    /// </summary>
    public static void NewWorld() {
        ZoneLookFailed = ShadowsFailed = BuildingsFailed = ForestFailed = Failed = false;
        PlayFills.Clear();
        MaxFillMsWithoutGc = GenerateMsTotal = FillMsTotal = MaxLaterFillMs = MaxFillMs = TickMsTotal = 0;
        FirstFillMs = -1;
        TickCount = ViewsMadeAhead = NewViews = SlowFillsWithGc = SlowFills = DarkFills = Fills = 0;
        Array.Clear(LongestFillPhases, 0, FillPhases);
        Array.Clear(MakePartsMax, 0, MakeParts);
        Array.Clear(SlowFillPhases, 0, FillPhases);
        ForestWorldMsMax = ForestMakeMsMax = ForestTickMsTotal = 0;
        ForestTickCount = ForestVisibleMax = 0;
        MorphSends = MorphUnfolds = MorphFolds = 0;
        MorphPopMax = 0f;
        MorphSteps.Clear();
        MorphStarts.Clear();
        MorphSendMsTotal = 0;
        LandChanges = 0;
        LandSyncMsMax = 0;
        ShadowFieldMsMax = ShadowUploadMsMax = 0;
        ResetBuildingWorst();
        Array.Clear(SectionMsMax, 0, SectionMsMax.Length);
    }

    /// <summary>
    /// Converts Stopwatch ticks to milliseconds, keeps the highest value seen for section i and
    /// overwrites the last one. With a 10,000,000 Hz Stopwatch, 25,000 ticks gives 2.5 ms.
    /// Stopwatch.Frequency differs between machines, so the conversion must use it rather than a
    /// fixed rate.
    /// </summary>
    public static void Section(int i, long ticks) {
        double ms = ticks * 1000d / Stopwatch.Frequency;
        if (ms > SectionMsMax[i])
            SectionMsMax[i] = ms;
        SectionMsLast[i] = ms;
    }

    /// <summary>
    /// The pair is ordered first, so Pop(3, 1, d) and Pop(1, 3, d) share the key (1, 3). Distances
    /// of 2 m then 5 m leave max 5, sum 7 and count 2. The lock lets callers on several threads
    /// record at once, and the distance is returned unchanged so the call can wrap an expression.
    /// </summary>
    public static float Pop(int levelA, int levelB, float metres) {
        var key = (Math.Min(levelA, levelB), Math.Max(levelA, levelB));
        lock (Pops) {
            Pops.TryGetValue(key, out var seen);
            Pops[key] = (Math.Max(seen.Max, metres), seen.Sum + metres, seen.Count + 1);
        }
        return metres;
    }

    /// <summary>
    /// An entry exists only after a Pop, so Count is at least 1 and the mean never divides by zero.
    /// Lines are sorted as strings, so L10 comes before L2. The table is emptied on each call, and
    /// with nothing recorded the result is an empty string.
    /// </summary>
    public static string TakePops() {
        lock (Pops) {
            var lines = new List<string>();
            foreach (var pair in Pops)
                lines.Add(string.Format("L{0}-L{1}: max {2:F1} m, mean {3:F1} m ({4})",
                    pair.Key.Low, pair.Key.High, pair.Value.Max, pair.Value.Sum / pair.Value.Count, pair.Value.Count));
            lines.Sort();
            Pops.Clear();
            return string.Join("; ", lines);
        }
    }

    /// <summary>
    /// Only BuildingReadMsMax, the worst-case figures with their labels, and BuildingLargestMesh
    /// are reset; the other building counters keep their values.
    /// </summary>
    public static void ResetBuildingWorst() {
        BuildingReadMsMax = 0;
        BuildingWorstTypeMs = BuildingWorstPlanMs = BuildingWorstArriveMs = BuildingWorstUploadMs =
            BuildingWorstStepMs = BuildingWorstWatchMs = BuildingWorstReadMs = 0;
        BuildingWorstType = BuildingWorstPlan = BuildingWorstArrive = BuildingWorstUpload =
            BuildingWorstStep = BuildingWorstWatch = BuildingWorstRead = "";
        BuildingLargestMesh = 0;
    }

    /// <summary>
    /// Uses the same tick-to-millisecond conversion as Section; a to earlier than from gives a
    /// negative result.
    /// </summary>
    public static double Ms(long from, long to) => (to - from) * 1000d / Stopwatch.Frequency;
}
