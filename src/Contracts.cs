using System.IO;
using UnityEngine;

namespace FarLands
{
    // The small contracts and records that the far layers share: what a tile store's codec, the
    // land and the vegetation layout read, and the records one layer hands to another.

    /// <summary>Turns a store's values into bytes and back, and names each value's tile.</summary>
    public interface ITileCodec<T>
    {
        TileKey KeyOf(T value);
        void Encode(T value, Stream to);
        T Decode(byte[] data, int length);
    }

    /// <summary>The land as the tiles are generated from it: biomes, heights with their mask, sector colours.</summary>
    public interface IHeightSource
    {
        int Biome(float x, float z);
        float BiomeHeight(int biome, float x, float z, out uint mask);
        uint SectorColor(float x, float z);
    }

    /// <summary>The world as the vegetation layout reads it.</summary>
    public interface IVegetationWorld
    {
        int Biome(float x, float z);
        float BiomeHeight(int biome, float x, float z, out float vegetationMask);
        float ForestFactor(float x, float z);
        bool AltBiomeAllows(string vegetationName, string altBiomeParent, float x, float z);
        uint AltBiomes(float x, float z);
    }

    /// <summary>One tree or rock of a forest cell: its type, place, turn, scale and tilt.</summary>
    public struct TreeInstance
    {
        public byte Type;
        public float X, Y, Z, Yaw, Scale, TiltX, TiltZ;
    }

    /// <summary>A tree seen standing in a loaded zone, with the ground under it (NaN when not known).</summary>
    public struct SeenTree
    {
        public TreeInstance Tree;
        public float Ground;
    }

    /// <summary>Kinds of models drawn far off: their parts and how they are lit.</summary>
    internal interface IMeshKinds
    {
        int First { get; }
        int Count { get; }
        MeshPart[] Parts { get; }
        bool Distant(int kind);
        float Shade { get; }
        float Smoothness { get; }
        bool Snow { get; }
    }

    /// <summary>One sub-mesh of a kind with its material, placed relative to the prefab's root.</summary>
    public struct MeshPart
    {
        public int Kind;
        public Mesh Mesh;
        public int SubMesh;
        public Material Material;
        public int Layer;
        public Matrix4x4 Local;
        public Texture RecolorMask;
        public Vector4[] Recolor;
    }

    /// <summary>The bounds of one prefab's pieces in a zone, and its LOD size at the largest scale.</summary>
    public struct LodBox
    {
        public float MinX, MinY, MinZ, MaxX, MaxY, MaxZ, LodSize;
    }

    /// <summary>One uploaded merged mesh of a building cell and its renderer.</summary>
    public sealed class MergedMesh
    {
        public Mesh Mesh;
        public Material Material;
        public int Layer;
        public Bounds Bounds;
        public MeshRenderer Renderer;
    }

    /// <summary>A tile that eases between levels.</summary>
    public interface IEasedTile
    {
        TileKey Key { get; }
        TerrainTile Tile { get; }
        bool Morphing { get; }
        float PrepareMorph(TerrainTile other, bool toOther);
        void ApplyMorphStart();
        void StartMorph(float now, float seconds);
        bool StepMorph(float now);
    }

    /// <summary>Where the easing reports its pops and timings.</summary>
    public interface IEasingStats
    {
        void Pop(int levelA, int levelB, float metres);
        void Started(int folds, int unfolds, double ms);
        void Stepped(double ms);
    }

    public enum Quality { Low, Medium, High, Custom }

    public enum Haze { Clear, Light, Standard, Thick, Custom }

    /// <summary>How much of the far grass past 50 m is left out.</summary>
    public enum GrassThinning { Off, Light, Strong }
}

namespace BrateRix.Shared
{
    /// <summary>A forecast day's differing parts.</summary>
    internal struct DayVariation
    {
        public float CloudCover, CloudType, SunsetWarmth, PrecipitationScale, MorningMist;
    }

    /// <summary>A post-processing profile's fog switch; Key names the profile.</summary>
    internal interface IFogSwitch
    {
        bool FogEnabled { get; set; }
        object Key { get; }
    }
}
