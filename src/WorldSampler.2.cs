/*
 * Reads biome, biome height and colour data from the game's WorldGenerator, and caches the colour
 * that each biome sector and each biome draws. The constructor fills both colour tables, either
 * directly or inside SeasonsLink.AsTerrain when drawn terrain is needed. SectorColor then looks a
 * position's sector up in those tables. SameColours compares two samplers' tables to tell whether
 * they would draw the same. Colours are passed around packed into one uint, using Pack and Unpack.
 */
using System;
using System.Collections.Generic;
using UnityEngine;


namespace FarLands
{
    /// <summary>The game's own terrain, read from its world generator.</summary>
    internal sealed class WorldSampler : IHeightSource
    {
        /// <summary>
        /// Every Heightmap.Biome value, in Enum.GetValues order, which fixes the slot order of
        /// DrawnBiomeColours.
        /// </summary>
        private static readonly Heightmap.Biome[] Biomes = (Heightmap.Biome[])Enum.GetValues(typeof(Heightmap.Biome));

        private readonly WorldGenerator _world;
        /// <summary>
        /// Filled only by Add, with one entry per distinct sector.
        /// </summary>
        private readonly Dictionary<BiomeSector, uint> _sectorColors = new Dictionary<BiomeSector, uint>();
        private readonly Dictionary<Heightmap.Biome, uint> _biomeColors = new Dictionary<Heightmap.Biome, uint>();

        /// <param name="drawn">Whether to build what needs the game's drawn terrain.</param>
        public WorldSampler(WorldGenerator world, bool drawn = false)
        {
            _world = world;
            if (drawn)
            {
                // AddAll runs as the callback given to SeasonsLink.AsTerrain, so the colours are
                // read within that call.
                SeasonsLink.AsTerrain(AddAll);
                return;
            }

            AddAll();
        }

        private void AddAll()
        {
            // The four built-in empty sectors come first, so they have colours even when the world
            // holds no sector list.
            Add(BiomeSector.Empty);
            Add(BiomeSector.EmptyMeadows);
            Add(BiomeSector.EmptyBlackForest);
            Add(BiomeSector.EmptyEdge);
            // Either link may be null, and then only the empty sectors are kept.
            List<BiomeSector> sectors = _world.m_world?.m_biomeData?.Sectors;
            if (sectors != null)
            {
                foreach (BiomeSector sector in sectors)
                {
                    Add(sector);
                }
            }
        }

        /// <summary>Whether two read-outs draw the same colours.</summary>
        public bool SameColours(WorldSampler other)
        {
            // Keys are unique, so equal counts plus every key of this side being found with the
            // same colour in the other means the tables match.
            if (other._sectorColors.Count != _sectorColors.Count ||
                other._biomeColors.Count != _biomeColors.Count)
            {
                return false;
            }

            foreach (KeyValuePair<BiomeSector, uint> sector in _sectorColors)
            {
                if (!other._sectorColors.TryGetValue(sector.Key, out uint colour) || colour != sector.Value)
                {
                    return false;
                }
            }

            foreach (KeyValuePair<Heightmap.Biome, uint> biome in _biomeColors)
            {
                if (!other._biomeColors.TryGetValue(biome.Key, out uint colour) || colour != biome.Value)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The colours <see cref="Heightmap.GetBiomeColor"/> gives, one per biome.</summary>
        public static uint[] DrawnBiomeColours()
        {
            var colours = new uint[Biomes.Length];
            // The array is filled inside the callback and returned after the call.
            SeasonsLink.AsTerrain(() =>
            {
                for (int i = 0; i < Biomes.Length; i++)
                {
                    colours[i] = Pack(Heightmap.GetBiomeColor(Biomes[i]));
                }
            });
            return colours;
        }

        private void Add(BiomeSector sector)
        {
            // Null and already-seen sectors are skipped, so duplicates in the world's list add
            // nothing.
            if (sector == null || _sectorColors.ContainsKey(sector))
            {
                return;
            }

            _sectorColors.Add(sector, Pack(Heightmap.GetBiomeColor(sector)));
            // A biome's colour is recorded once, the first time any sector of that biome is added.
            if (!_biomeColors.ContainsKey(sector.Biome))
            {
                _biomeColors.Add(sector.Biome, Pack(Heightmap.GetBiomeColor(sector.Biome)));
            }
        }

        public int Biome(float x, float z)
        {
            return (int)_world.GetBiome(x, z);
        }

        public float BiomeHeight(int biome, float x, float z, out uint mask)
        {
            float height = _world.GetBiomeHeight((Heightmap.Biome)biome, x, z, out Color maskColour, false, true);
            // The mask colour is packed the same way as the cached colours.
            mask = Pack(maskColour);
            return height;
        }

        public uint SectorColor(float x, float z)
        {
            BiomeSector sector = _world.GetBiomeSector(x, z);
            if (_sectorColors.TryGetValue(sector, out uint colour))
            {
                return colour;
            }

            // A sector missing from the table falls back to its biome's colour. A biome never seen
            // falls back to 0, which unpacks to fully transparent black.
            return _biomeColors.TryGetValue(sector.Biome, out colour) ? colour : 0u;
        }

        internal static uint Pack(Color32 c)
        {
            // Red goes in the low byte and alpha in the high byte: Color32(1,2,3,4) packs to
            // 0x04030201, and Unpack reverses this.
            return c.r | ((uint)c.g << 8) | ((uint)c.b << 16) | ((uint)c.a << 24);
        }

        internal static Color32 Unpack(uint v)
        {
            return new Color32((byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24));
        }
    }
}
