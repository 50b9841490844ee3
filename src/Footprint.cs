/*
 * Tests whether a point lies inside any of an object's ellipse or box shapes after undoing the
 * object's yaw and scale. Also prints the shapes in a text form that keeps every float exactly.
 */
using System;
using System.Globalization;
using System.Text;

namespace FarLands
{
    /// <summary>
    /// What an object covers on the ground, as shapes in its own frame.
    /// </summary>
    public sealed class Footprint
    {
        /// <summary>One shape of a footprint, in that footprint's own frame.</summary>
        public struct Shape
        {
            /// <summary>
            /// Centre of the shape in the footprint frame.
            /// </summary>
            public float X, Z;
            /// <summary>
            /// Direction of the shape's HalfX axis. It is used as given, so an axis that is not
            /// unit length scales both distances.
            /// </summary>
            public float AxisX, AxisZ;
            public float HalfX, HalfZ;
            /// <summary>True for a box: the full <c>HalfX</c> by <c>HalfZ</c> extent, instead of an ellipse.</summary>
            public bool Box;
        }

        public readonly Shape[] Shapes;

        public Footprint(Shape[] shapes) { Shapes = shapes; }

        /// <summary>
        /// Whether the footprint covers a point, rotated <paramref name="yaw"/> (radians) and scaled
        /// <paramref name="scale"/>, with the frame's origin <paramref name="dx"/>, <paramref name="dz"/>
        /// away from the point.
        /// </summary>
        public bool Covers(float dx, float dz, float yaw, float scale)
        {
            float c = (float)Math.Cos(yaw), s = (float)Math.Sin(yaw);
            // Rotates the offset by yaw and divides by scale, bringing the point into the
            // footprint's unscaled frame.
            float ex = (dx * c - dz * s) / scale, ez = (dx * s + dz * c) / scale;
            foreach (var sh in Shapes)
            {
                float px = ex - sh.X, pz = ez - sh.Z;
                float longitudinal = (px * sh.AxisX + pz * sh.AxisZ) / sh.HalfX;
                // Component along the perpendicular (−AxisZ, AxisX). Example: an ellipse at the
                // origin with axis (1,0), HalfX 2 and HalfZ 1; offset (1.5, 0) at yaw 0 and scale
                // 1 gives 0.75² + 0 ≤ 1, so it is covered.
                float lateral = (pz * sh.AxisX - px * sh.AxisZ) / sh.HalfZ;
                if (sh.Box ? Math.Abs(longitudinal) <= 1f && Math.Abs(lateral) <= 1f
                           : longitudinal * longitudinal + lateral * lateral <= 1f)
                    return true;
            }
            // No shape contains the point; an empty Shapes array always lands here.
            return false;
        }

        public override string ToString()
        {
            var s = new StringBuilder();
            foreach (var sh in Shapes)
                s.Append(string.Join(",", F(sh.X), F(sh.Z), F(sh.AxisX), F(sh.AxisZ), F(sh.HalfX), F(sh.HalfZ), sh.Box))
                 .Append(';');
            return s.ToString();
        }

        static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }
    }
}
