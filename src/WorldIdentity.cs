/*
 * Computes the world's print once for each epoch and radius pair, and returns the key that names
 * the far meshes. The lock guards the cached epoch, radius and print, so concurrent callers share
 * one computation. A changed epoch or radius recomputes the print through WorldPrint and logs how
 * long that took.
 */
using System.Diagnostics;
using UnityEngine;


namespace FarLands
{
    /// <summary>The world's print, which names the far zones' meshes.</summary>
    internal static class WorldIdentity
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// -1 marks that no print has been computed yet.
        /// </summary>
        private static int s_epoch = -1;
        private static float s_radius;
        private static uint s_print;

        /// <summary>The key that names this world's far meshes.</summary>
        public static string Of(WorldSampler land, WorldGenerator world, int epoch, float radius)
        {
            lock (Gate)
            {
                if (epoch != s_epoch || radius != s_radius)
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    s_print = WorldPrint.Of(land, new VegetationWorld(world), radius);
                    s_epoch = epoch;
                    s_radius = radius;
                    FarLandsPlugin.Log.LogInfo(string.Format(
                        "The world's print: {0:x8} over {1:F0} m ({2} ms).",
                        s_print, radius, clock.ElapsedMilliseconds));
                }

                // The key is rebuilt on every call from the cached print and the caller's radius,
                // which is formatted with no decimals.
                return string.Format("world{0:x8}|r{1:F0}", s_print, radius);
            }
        }
    }
}
