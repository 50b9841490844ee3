using System;

namespace FarLands
{
    /// <summary>
    /// The level test, judged from the camera: whether a building is drawn by our own level
    /// rather than the game's, by the camera's distance to its footprint, with hysteresis so
    /// the choice doesn't flicker at the boundary.
    /// </summary>
    public static class BuildingLevels
    {
        /// <summary>Once ours, a hold stays ours this much closer than the handoff.</summary>
        public const float Hysteresis = 32f;

        /// <summary>
        /// The smallest handoff used once the camera is past the game's LOD range.
        /// </summary>
        public const float MinHandoff = 64f;

        /// <summary>Ours at or past the handoff; once ours, until the camera comes <see cref="Hysteresis"/> closer.</summary>
        public static bool Ours(bool wasOurs, float nearest, float handoff) =>
            nearest >= handoff || wasOurs && nearest >= handoff - Hysteresis;

        /// <summary>
        /// <see cref="Ours(bool, float, float)"/>, or ours past <see cref="MinHandoff"/> once the
        /// camera is beyond the game's LOD range.
        /// </summary>
        public static bool Ours(bool wasOurs, float nearest, float handoff, float pastLod) =>
            Ours(wasOurs, nearest, handoff)
            || Ours(wasOurs, nearest, MinHandoff) && Ours(wasOurs, pastLod, 0f);

        /// <summary>What LODGroup asks it: the height through the vertical field of view.</summary>
        public static float LodScale(float lodBias, float fovDegrees) =>
            lodBias / (2f * (float)Math.Tan(fovDegrees * 0.5 * Math.PI / 180.0));

        /// <summary>
        /// How far the camera is past the LOD size of the boxes, measured to each box's farthest
        /// corner and taking the largest: <c>-infinity</c> with no boxes.
        /// </summary>
        public static float PastLod(float camX, float camY, float camZ, LodBox[] boxes, float scale)
        {
            // With no boxes, -infinity fails Ours(wasOurs, pastLod, 0f) even with the hysteresis,
            // so the game's range never counts as passed.
            var past = float.NegativeInfinity;
            if (boxes == null) return past;
            foreach (var b in boxes)
            {
                // The distance to the farthest side on each axis. For a camera at 10 and a box
                // from 0 to 4: max(10, -6) = 10.
                float dx = Math.Max(camX - b.MinX, b.MaxX - camX);
                float dy = Math.Max(camY - b.MinY, b.MaxY - camY);
                float dz = Math.Max(camZ - b.MinZ, b.MaxZ - camZ);
                // Positive once the distance to the farthest corner exceeds the box's scaled LOD
                // size. The largest over all boxes is kept.
                past = Math.Max(past, (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) - b.LodSize * scale);
            }
            return past;
        }

        /// <summary>The camera's XZ distance from a footprint's rectangle, 0 when inside.</summary>
        public static float Nearest(float camX, float camZ, float minX, float minZ, float maxX, float maxZ)
        {
            // The distance outside the interval on each axis, 0 inside it. For a camera at 10 and
            // a rectangle from 0 to 4: 6.
            float dx = Math.Max(Math.Max(minX - camX, camX - maxX), 0f);
            float dz = Math.Max(Math.Max(minZ - camZ, camZ - maxZ), 0f);
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Whose level a cell's house meshes load on, judged per cell.</summary>
        public static bool CellLevel(float nearestOfCell, float cellDistance) => nearestOfCell >= cellDistance;

        /// <summary>
        /// The camera distance a hold merges at: the handoff less the hysteresis, or the area's
        /// nearest edge (<see cref="GameArea.Edge"/>) if that is closer, less the lead.
        /// </summary>
        public static float ZoneMergesFrom(float handoff, float areaEdge, float lead) =>
            Math.Min(handoff - Hysteresis, areaEdge) - lead;

        /// <summary>
        /// Whether a held merge is given back now: when there is none, when the game doesn't draw,
        /// or when the camera is still in our level's range.
        /// </summary>
        public static bool RemergeNow(bool hasMerge, bool gameDraws, float nearest, float handoff,
            float pastLod = float.NegativeInfinity) =>
            !hasMerge || !gameDraws || Ours(true, nearest, handoff, pastLod);
    }
}
