using UnityEngine;
using UnityEngine.Rendering;

namespace BrateRix.Shared;

/// <summary>
///   Deliberately dead: every question answers no, every call does nothing.
/// </summary>
internal static class GrassCheck
{
    /// <summary>
    /// A constant, so callers' branches on it are fixed at compile time.
    /// </summary>
    internal const bool Exists = false;

    internal static bool GameLogicToo => false;

    internal static bool BuffersCheck => false;

    internal static bool Frame => false;

    /// <summary>
    ///   Known not to exist in any build.
    /// </summary>
    internal static Camera Gpu => null;

    internal static void ResetState()
    {
    }

    internal static void BeginPass()
    {
    }

    internal static void LateUpdate()
    {
    }

    /// <summary>
    /// Draws nothing; the mesh, materials and matrices are not touched.
    /// </summary>
    internal static void DrawGame(Mesh mesh, Material material, Material copy, Matrix4x4[] matrices,
        int count, ShadowCastingMode shadows, bool receive, int layer)
    {
    }
}
