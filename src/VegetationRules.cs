using System;
using System.Collections.Generic;
using System.Linq;

namespace FarLands
{
    /// <summary>
    /// Decides where the settings' tree rules put trees inside a zone, replaying the base game's
    /// vegetation placement draw by draw so every tree lands where the base game would have put it.
    /// The algorithm lives here rather than in a patch so a test can replay it against a fixed world.
    /// </summary>
    public static class VegetationRules
    {
        /// <summary>
        /// Deg2Rad is the single-precision factor for the tilt thresholds and output angles;
        /// GroundTilt uses the double pair below.
        /// </summary>
        const float Deg2Rad = 0.017453292f;
        const double Deg2RadExact = 0.017453292519943295;
        const double Rad2Deg = 57.29577951308232;

        /// <summary>
        /// Decides where every rule's trees stand in the zone centred on
        /// (<paramref name="zoneX"/> * 64, <paramref name="zoneZ"/> * 64), so zone N covers x in
        /// [N*64 - 32, N*64 + 32], appending one <see cref="TreeInstance"/> per placed trunk to
        /// <paramref name="output"/>.
        /// </summary>
        /// <remarks>
        /// Each rule's stream is seeded from <c>worldSeed + zoneX*4271 + zoneZ*9187 + PrefabHash</c>,
        /// and the position, yaw, scale and tilt draws are taken whether or not the spot passes the
        /// filters, so a stray draw would shift every tree after it.
        /// <para>
        /// Only rules carrying trees are considered (<see cref="VegetationRule.TreeType"/> &gt;= 0
        /// or a <see cref="VegetationRule.Footprint"/>). Trees are returned in draw order.
        /// </para>
        /// </remarks>
        public static void PlaceTrees(int zoneX, int zoneZ,
            IReadOnlyList<VegetationRule> rules, IVegetationWorld world, int worldSeed,
            List<TreeInstance> output)
        {
            var probe = new ZoneLand(world, zoneX, zoneZ);
            const float Zone = ZoneLand.ZoneSize;

            // The zone's centre in world space: the origin every trunk offset is made from.
            var zx = zoneX * Zone;
            var zz = zoneZ * Zone;

            // This seed is never drawn from, because every rule reseeds the stream before its
            // first draw.
            var rnd = new UnityRandom(0);

            // forestFactors holds one rule's surround scores and is cleared per rule. placed keeps
            // footprints across rules, so an earlier rule's footprint blocks a later rule's
            // BlockCheck spots.
            var forestFactors = new List<float>();
            var placed = new List<(float X, float Z, float Yaw, float Scale, Footprint Footprint)>();
            foreach (var rule in rules)
            {
                // Only rules with a trunk or a footprint take part.
                if (rule.TreeType < 0 && rule.Footprint == null) { continue; }
                if (!rule.Enable) { continue; }
                // A biome none of the zone's corners has fails the rule before its stream is touched.
                if (!probe.HaveBiome(rule.Biome)) { continue; }

                // Seeded per zone and prefab; every value below is this one stream's.
                rnd.InitState(worldSeed + zoneX * 4271 + zoneZ * 9187 + rule.PrefabHash);
                // Max below 1 is the chance of a single try. Otherwise Max is truncated and one is
                // added to the upper bound, e.g. Min 2 and Max 4.5 draw Range(2, 5).
                int count = 1;
                if (rule.Max < 1f)
                {
                    // Failing the chance drops the whole rule for this zone.
                    if (rnd.Value() > rule.Max) { continue; }
                }
                else { count = rnd.Range((int)rule.Min, (int)rule.Max + 1); }

                // A larger angle has a smaller cosine, so maxTilt is the lower bound on the
                // normal's Y: MaxTilt 30 gives 0.866 and MinTilt 0 gives 1.
                float maxTilt = (float)Math.Cos(Deg2Rad * rule.MaxTilt);
                float minTilt = (float)Math.Cos(Deg2Rad * rule.MinTilt);
                // Group centres stay GroupRadius inside the zone's half-width, so every member
                // lands inside the zone: GroupRadius 4 keeps centres within 28 of the zone centre.
                float area = Zone / 2f - rule.GroupRadius;
                forestFactors.Clear();

                // ForcePlacement tries fifty times as often for the same count.
                int tries = rule.ForcePlacement ? count * 50 : count;
                int placedTrees = 0;
                // A try counts toward count only when at least one member of its group was placed.
                for (int t = 0; t < tries; t++)
                {
                    // X is drawn before Z; swapping them moves every tree.
                    float startX = rnd.Range(zx - area, zx + area);
                    float startZ = rnd.Range(zz - area, zz + area);
                    // The group's centre must pass the world's alternate-biome filter.
                    if (!world.AltBiomeAllows(rule.Name, rule.AltBiomeParent, startX, startZ)) { continue; }
                    // GroupSizeMin/Max: the first trunk stands on the centre, the others on a
                    // random spot within the group radius.
                    int groupSize = rnd.Range(rule.GroupSizeMin, rule.GroupSizeMax + 1);
                    bool placedGroup = false;

                    for (int i = 0; i < groupSize; i++)
                    {
                        float x = startX;
                        float z = startZ;
                        if (i > 0)
                        {
                            // Members sit at a drawn angle and radius, Sin giving the x offset and
                            // Cos the z offset.
                            float a = rnd.Value() * MathF.PI * 2f;
                            float r = rnd.Range(0f, rule.GroupRadius);
                            x = startX + (float)Math.Sin(a) * r;
                            z = startZ + (float)Math.Cos(a) * r;
                        }

                        // The piece's yaw/scale/tilt draws run before the filters, so the stream
                        // advances however the placement test goes.
                        float pieceYaw = rnd.Range(0, 360);
                        float pieceScale = rnd.Range(rule.ScaleMin, rule.ScaleMax);
                        float tiltX = rnd.Range(-rule.RandTilt, rule.RandTilt);
                        float tiltZ = rnd.Range(-rule.RandTilt, rule.RandTilt);

                        // BlockCheck: skip a spot a footprint placed earlier covers.
                        if (rule.BlockCheck && Blocked(placed, x, z)) { continue; }
                        if ((rule.Biome & probe.Biome(x, z)) == 0 ||
                            (rule.BiomeArea & probe.BiomeArea()) == 0) { continue; }

                        float height = probe.Height(x, z);
                        // Altitude is measured from the water level of 30: a height of 35 is 5
                        // above water.
                        float heightAboveWater = height - ZoneLand.WaterLevel;
                        if (heightAboveWater < rule.MinAltitude || heightAboveWater > rule.MaxAltitude) { continue; }

                        // Vegetation/OceanDepth draw nothing; they are only read when the rule
                        // sets a band.
                        if (!rule.MinVegetation.Equals(rule.MaxVegetation))
                        {
                            float veg = probe.VegetationMask(x, z);
                            if (veg > rule.MaxVegetation || veg < rule.MinVegetation) { continue; }
                        }

                        if (!rule.MinOceanDepth.Equals(rule.MaxOceanDepth))
                        {
                            float depth = probe.OceanDepth(x, z);
                            if (depth < rule.MinOceanDepth || depth > rule.MaxOceanDepth) { continue; }
                        }

                        // Slope, then the height spread over ten random points around the spot.
                        float normalY = probe.NormalY(x, z);
                        // With MaxTilt 30 and MinTilt 0, a spot passes when normalY lies in
                        // [0.866, 1].
                        if (normalY < maxTilt || normalY > minTilt) { continue; }

                        if (rule.TerrainDeltaRadius > 0f)
                        {
                            // These are sentinels that the first sampled height replaces.
                            float low = 999999f, high = -999999f;
                            for (int sample = 0; sample < 10; sample++)
                            {
                                // These ten draws are taken only for a spot that reached this
                                // filter, so the earlier filters do change the stream from here
                                // on.
                                rnd.InsideUnitCircle(out float ox, out float oz);
                                float h = probe.Height(x + ox * rule.TerrainDeltaRadius, z + oz * rule.TerrainDeltaRadius);
                                low = Math.Min(low, h);
                                high = Math.Max(high, h);
                            }
                            float d = high - low;
                            if (d > rule.MaxTerrainDelta || d < rule.MinTerrainDelta) { continue; }
                        }

                        // Distance from the world's centre.
                        if (rule.MinDistanceFromCenter > 0f || rule.MaxDistanceFromCenter > 0f)
                        {
                            // This is measured from the world origin, not the zone centre.
                            float dist = MathF.Sqrt(x * x + z * z);
                            // A bound of zero leaves that side open.
                            if ((rule.MinDistanceFromCenter > 0f && dist < rule.MinDistanceFromCenter) ||
                                (rule.MaxDistanceFromCenter > 0f && dist > rule.MaxDistanceFromCenter)) { continue; }
                        }

                        if (rule.InForest)
                        {
                            float forest = world.ForestFactor(x, z);
                            if (forest < rule.ForestThresholdMin || forest > rule.ForestThresholdMax) { continue; }
                        }

                        if (rule.SurroundCheckVegetation)
                        {
                            // Layers x 6 points around the spot, like HaveVegetationNeighbours; the
                            // spot must beat the average of the ones scored so far.
                            float surround = 0f;
                            for (int layer = 0; layer < rule.SurroundCheckLayers; layer++)
                            {
                                // Ring radii step evenly out to SurroundCheckDistance: 2 layers
                                // over 10 give rings at 5 and 10.
                                float ring = (float)(layer + 1) / rule.SurroundCheckLayers * rule.SurroundCheckDistance;
                                for (int spoke = 0; spoke < 6; spoke++)
                                {
                                    float angle = spoke / 6f * MathF.PI * 2f;
                                    float mask = probe.VegetationMask(x + (float)Math.Sin(angle) * ring, z + (float)Math.Cos(angle) * ring);
                                    surround += mask * ((1f - ring) / (rule.SurroundCheckDistance * 2f));
                                }
                            }
                            // Scores accumulate over every scored spot of this rule in the zone,
                            // rejected ones included.
                            forestFactors.Add(surround);
                            // With fewer than ten scores there is no average yet, so the first
                            // nine spots scored are always rejected.
                            if (forestFactors.Count < 10) { continue; }
                            float best = forestFactors.Max();
                            float mean = forestFactors.Average();
                            // The bar sits between the mean and the best score: a mean of 0.4, a
                            // best of 0.8 and a factor of 0.5 need 0.6.
                            if (surround < mean + (best - mean) * rule.SurroundBetterThanAverage) { continue; }
                        }

                        // SnapToWater stands the piece on the water surface at 30 instead of the
                        // ground, and GroundOffset applies either way.
                        height = (rule.SnapToWater ? ZoneLand.WaterLevel : height) + rule.GroundOffset;
                        // ChanceToUseGroundTilt: lean the piece into the terrain's normal plane,
                        // which also replaces the yaw.
                        if (rule.ChanceToUseGroundTilt > 0f && rnd.Value() <= rule.ChanceToUseGroundTilt)
                        {
                            // The chance draw before this is taken only when the chance is
                            // positive. On success, the random tilts drawn earlier are replaced.
                            probe.Normal(x, z, out float gnx, out float gny, out float gnz);
                            GroundTilt(gnx, gny, gnz, ref pieceYaw, out tiltX, out tiltZ);
                        }

                        // Yaw and tilts are stored in radians.
                        float yawRadians = pieceYaw * Deg2Rad;
                        if (rule.TreeType >= 0)
                        {
                            output.Add(new TreeInstance
                            {
                                Type = (byte)rule.TreeType,
                                X = x, Y = height, Z = z,
                                Yaw = yawRadians,
                                Scale = pieceScale,
                                TiltX = tiltX * Deg2Rad,
                                TiltZ = tiltZ * Deg2Rad,
                            });
                        }
                        // A footprint blocks the spots later BlockCheck rules would take.
                        if (rule.Footprint != null)
                        {
                            // Footprints are recorded even for rules with no trunk.
                            placed.Add((x, z, yawRadians, pieceScale, rule.Footprint));
                        }
                        // DrawOnMake: draws taken on placement that the trees themselves do not use.
                        for (int draw = 0; draw < rule.DrawsOnMake; draw++) { rnd.Value(); }
                        // One placed member is enough to count the group.
                        placedGroup = true;
                    }
                    if (placedGroup) { placedTrees++; }
                    if (placedTrees >= count) { break; }
                }
            }
        }

        /// <summary>Tilts a piece into the terrain's normal plane: the resulting Euler tilts
        /// (X = pitch, Z = roll) and the heading the projection gives.</summary>
        public static void GroundTilt(
            float nx, float ny, float nz, ref float yawDegrees, out float tiltX, out float tiltZ)
        {
            // This works in double throughout, and only the results are narrowed to float.
            double s = Math.Sin(yawDegrees * Deg2RadExact), c = Math.Cos(yawDegrees * Deg2RadExact);
            // The heading's axis projected into the normal's tangent plane.
            double ax = ny * c, ay = nz * s - nx * c, az = -ny * s;
            // For normals from ZoneLand.Normal, ny is positive, so the length is at least ny and
            // never zero.
            double length = Math.Sqrt(ax * ax + ay * ay + az * az);
            ax /= length; ay /= length; az /= length;
            double hx = nz * ax - nx * az;
            // The clamp keeps Asin in its domain when rounding pushes -ay just past ±1.
            tiltX = (float)(Math.Asin(Math.Max(-1, Math.Min(1, -ay))) * Rad2Deg);
            tiltZ = (float)(Math.Atan2(hx, ny) * Rad2Deg);
            double heading = Math.Atan2(ax, az) * Rad2Deg;
            // Atan2 gives (-180, 180], so negative headings are moved up into [0, 360).
            yawDegrees = (float)(heading < 0 ? heading + 360 : heading);
        }

        static bool Blocked(List<(float X, float Z, float Yaw, float Scale, Footprint Footprint)> placed, float x, float z)
        {
            // This scans every footprint placed so far in the zone, testing the spot relative to
            // each footprint's position.
            foreach (var p in placed)
            {
                if (p.Footprint.Covers(x - p.X, z - p.Z, p.Yaw, p.Scale)) { return true; }
            }
            return false;
        }
    }
}
