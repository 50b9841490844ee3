using System.Collections.Generic;
using System.Linq;
using FarLands;
using UnityEngine;
using Xunit;

public class FarPartsTests : PluginRun
{
    [Fact]
    public void TreeKindsStandOnlyInTheirBiomesBesideRocksAndUnderstorey()
    {
        Run(31);
        var types = (TreeTypes)Field("_types");
        var layer = (ImpostorLayer)Field("_forest._layer");
        // Each tree takes eight floats: X at 0, Z at 2, and the type index plus types.First at 5.
        // Entries whose value at 3 is not positive are skipped.
        var trees = new float[layer.Trees.count * 8];
        layer.Trees.GetData(trees);
        // Each kind stands only in zones where a corner has its biome, as the game places it.
        var wants = new Dictionary<string, Heightmap.Biome> { ["Beech1"] = Heightmap.Biome.Meadows, ["FirTree"] = Heightmap.Biome.BlackForest };
        var counts = new Dictionary<string, int>();
        for (int i = 0; i < trees.Length; i += 8)
        {
            if (trees[i + 3] <= 0f) continue;
            var name = types.Name((int)trees[i + 5] - types.First);
            counts[name] = counts.GetValueOrDefault(name) + 1;
            // Rounds to a 64-wide grid offset by 32: x = 100 gives floor(132 / 64) = 2, so x0 = 96
            // and the corners lie at 96 and 160.
            float x0 = Mathf.Floor((trees[i] + 32f) / 64f) * 64f - 32f, z0 = Mathf.Floor((trees[i + 2] + 32f) / 64f) * 64f - 32f;
            var corners = new[] { (x0, z0), (x0 + 64f, z0), (x0, z0 + 64f), (x0 + 64f, z0 + 64f) }
                .Select(c => WorldGenerator.instance.GetBiome(c.Item1, c.Item2));
            Assert.Contains(wants[name], corners);
        }
        // Both kinds must appear, so the biome check above has run for each.
        Assert.True(counts.GetValueOrDefault("Beech1") > 0 && counts.GetValueOrDefault("FirTree") > 0);
        Assert.True(((InstanceBuffer)Field("_forest._rockObjects")).Used > 0);
        Assert.True(((ImpostorLayer)Field("_forest._understorey._layer")).Used > 0);
    }

    [Fact]
    public void AnObservedZoneKeepsTheCellsClearings()
    {
        var cell = new ForestCell(new TileKey(0, 0, 0), new TreeInstance[0], 0, 7);
        // WithZone must carry the clearings value of 7 through unchanged.
        Assert.Equal(7u, cell.WithZone(0, 0, new[] { new TreeInstance { X = 1f, Z = 2f, Scale = 1f } }).Clearings);
    }

    [Fact]
    public void FarPiecesAreMergedAndANewPieceInALoadedZoneIsPickedUp()
    {
        Run(32);
        var zones = (System.Collections.IDictionary)Field("_buildings._zones");
        var far = ZoneSystem.GetZone(StandInWorld.FarBase);
        Assert.Contains(((int)far.x, (int)far.y), zones.Keys.Cast<(int, int)>());
        Assert.True(((BuildingMerges)Field("_buildings._merges")).Vertices > 0);
        var wall = ZNetScene.instance.GetPrefab("stone_wall_4x2");
        // The wall at (70, 0, 70) lies in zone (1, 1), since floor((70 + 32) / 64) = 1.
        StandInWorld.Save(wall, new Vector3(70f, 0f, 70f));
        Assert.True(Until(() => zones.Contains((1, 1))), string.Join(", ", zones.Keys.Cast<object>()));
    }

    [Fact]
    public void AFarFireBurnsAsALightAndTheBeaconHasItsBeam()
    {
        Run(33);
        var lights = ((System.Collections.IDictionary)Field("_buildings._lights._zones")).Values.Cast<object>()
            .SelectMany(zone => ((System.Collections.IEnumerable)StandInWorld.Field(zone, "Lights")).Cast<object>()).ToList();
        // Exactly one light is a fire, and it must be known, burning and given an index.
        var fire = Assert.Single(lights, l => ((GlowType)StandInWorld.Field(l, "Type")).Fire);
        Assert.Equal((true, true), ((bool)StandInWorld.Field(fire, "Known"), (bool)StandInWorld.Field(fire, "Burning")));
        Assert.True((int)StandInWorld.Field(fire, "Index") >= 0);
        // The other light is the beacon, whose type holds the prefab beam's own mesh, compared by
        // reference, and its materials.
        var beacon = (GlowType)StandInWorld.Field(Assert.Single(lights, l => l != fire), "Type");
        var beam = ZNetScene.instance.GetPrefab("beacon").transform.Find("beam");
        Assert.Same(beam.GetComponent<MeshFilter>().sharedMesh, beacon.BeamMesh);
        Assert.Equal(beam.GetComponent<MeshRenderer>().sharedMaterials, beacon.BeamMaterials);
    }
}
