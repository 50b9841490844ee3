// Stand-in for the frame counters another plug-in family shares: compiled into the plug-in. It reads
// the engine's frame timings, which the engine stand-in never measures, so the GPU time is NaN.
using UnityEngine;

namespace PerfGate.Shared;

internal static class FrameCounters
{
    private static readonly FrameTiming[] Latest = new FrameTiming[1];

    /// <summary>The GPU time of the latest measured frame, in milliseconds; NaN when none is measured.</summary>
    internal static double GpuMs
    {
        get
        {
            FrameTimingManager.CaptureFrameTimings();
            return FrameTimingManager.GetLatestTimings(1, Latest) > 0 ? Latest[0].gpuFrameTime : double.NaN;
        }
    }
}
