/*
 * Captures the colour each biome sector and biome is drawn with, packed into one uint each, and
 * answers per-point biome, height and sector-colour queries against a world generator. The
 * constructor fills both colour tables through AddAll, either directly or as a callback handed to
 * SeasonsLink.AsTerrain when drawn is set. SectorColor looks a sector up in the first table, then
 * falls back to its biome's colour and finally to 0. SameColours compares two captures table by
 * table, so a caller can tell whether drawing with the other would change any colour.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Reads the actual world: biomes, heights and the colours a tile is drawn with. The
    /// colours are read once, up front, and looked up per sample.
    /// </summary>
    internal sealed class WorldSampler : IHeightSource
    {
        private readonly WorldGenerator _world;
        /// <summary>
        /// Keyed by the sector object and filled only through Add, so each sector's colour is taken
        /// once per capture.
        /// </summary>
        private readonly Dictionary<BiomeSector, uint> _sectorColors = new();
        /// <summary>
        /// Filled alongside the sectors, one entry per biome that any added sector belongs to.
        /// </summary>
        private readonly Dictionary<Heightmap.Biome, uint> _biomeColors = new();

        // Every biome, read once rather than per call.
        private static readonly Heightmap.Biome[] Biomes = (Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome));

        /// <summary>
        /// Reads the colours this map draws with. With <paramref name="drawn"/> they are read
        /// through Seasons, as the terrain sees them.
        /// </summary>
        public WorldSampler(WorldGenerator world, bool drawn = false)
        {
            // Must be set before AddAll runs, since AddAll reads the world's biome data from it.
            _world = world;

            if (drawn)
            {
                // The fill is passed as a callback rather than run here, so it happens under
                // whatever state AsTerrain sets up around it.
                SeasonsLink.AsTerrain(AddAll);
            }
            else
            {
                AddAll();
            }
        }

        private void AddAll()
        {
            // The four empty sectors are added first, so they have a colour even when the world
            // holds no biome data.
            Add(BiomeSector.Empty);
            Add(BiomeSector.EmptyMeadows);
            Add(BiomeSector.EmptyBlackForest);
            Add(BiomeSector.EmptyEdge);

            // Either link may be null, in which case only the empty sectors above are read.
            var sectors = _world.m_world?.m_biomeData?.Sectors;
            if (sectors != null)
            {
                foreach (var sector in sectors)
                {
                    Add(sector);
                }
            }
        }

        /// <summary>
        /// Whether two captures will draw the land the same way.
        /// </summary>
        public bool SameColours(WorldSampler other)
        {
            // Differing counts settle it early; with equal counts, every entry of this capture
            // matching the other is enough for the two to be equal both ways.
            if (other._sectorColors.Count != _sectorColors.Count || other._biomeColors.Count != _biomeColors.Count)
            {
                return false;
            }

            foreach (var entry in _sectorColors)
            {
                if (!other._sectorColors.TryGetValue(entry.Key, out uint colour) || colour != entry.Value)
                {
                    return false;
                }
            }

            foreach (var entry in _biomeColors)
            {
                if (!other._biomeColors.TryGetValue(entry.Key, out uint colour) || colour != entry.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Every biome's colour, in the order of the biome list, read through Seasons.
        /// </summary>
        public static uint[] DrawnBiomeColours()
        {
            // Indexed like Biomes, in the order Enum.GetValues gives.
            var colours = new uint[Biomes.Length];
            SeasonsLink.AsTerrain(() =>
            {
                for (int b = 0; b < Biomes.Length; b++)
                {
                    colours[b] = Pack(Heightmap.GetBiomeColor(Biomes[b]));
                }
            });
            return colours;
        }

        private void Add(BiomeSector sector)
        {
            // Null and already-added sectors are ignored, so a sector met twice keeps its first
            // colour.
            if (sector is null || _sectorColors.ContainsKey(sector))
            {
                return;
            }

            _sectorColors.Add(sector, Pack(Heightmap.GetBiomeColor(sector)));

            // A biome's colour is read only the first time one of its sectors is added.
            if (!_biomeColors.ContainsKey(sector.Biome))
            {
                _biomeColors.Add(sector.Biome, Pack(Heightmap.GetBiomeColor(sector.Biome)));
            }
        }

        public int Biome(float x, float z)
        {
            // The enum value is returned as an int, so IHeightSource callers work with plain
            // numbers.
            return (int)_world.GetBiome(x, z, 0.02f);
        }

        public float BiomeHeight(int biome, float x, float z, out uint mask)
        {
            // The colour GetBiomeHeight writes out comes back through mask, packed in the same
            // layout as the tables.
            float height = _world.GetBiomeHeight((Heightmap.Biome)biome, x, z, out var c, false, true);
            mask = Pack(c);
            return height;
        }

        public uint SectorColor(float x, float z)
        {
            var sector = _world.GetBiomeSector(x, z);

            if (_sectorColors.TryGetValue(sector, out uint colour))
            {
                return colour;
            }

            // A sector not read up front falls back to its biome's colour.
            return _biomeColors.TryGetValue(sector.Biome, out colour) ? colour : 0;
        }

        internal static uint Pack(Color32 c)
        {
            // Packs r into the low byte and a into the high byte: Color32(10, 20, 30, 255) becomes
            // 0xFF1E140A.
            return c.r | ((uint)c.g << 8) | ((uint)c.b << 16) | ((uint)c.a << 24);
        }

        internal static Color32 Unpack(uint v)
        {
            // Exact inverse of Pack: each byte is shifted back down and truncated.
            return new Color32((byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24));
        }
    }
}
