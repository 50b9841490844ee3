using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrateRix.Shared;

/// <summary>
///   Lifts the LOD distance limit of small, shadowless clutter prefabs, so their grain is
///   not ended by distance while the grass circle is claimed, and puts the originals back.
/// </summary>
internal static class GrassLimits
{
    /// <summary>What a lifted prefab's limit becomes.</summary>
    internal const float NoLimit = 999f;

    /// <summary>The floor: below it, the prefab's limit is left be.</summary>
    private const float LeastLimit = 90f;

    /// <summary>
    ///   The ceiling: a prefab whose mesh has more vertices is left be.
    /// </summary>
    private const int MostVertices = 200;

    /// <summary>
    ///   Each lifted prefab's own limit, as it was, for Restore.
    /// </summary>
    private static readonly Dictionary<InstanceRenderer, float> Limits = new();

    /// <summary>
    ///   Lifts every qualifying prefab's limit and keeps the originals for Restore: true when
    ///   at least one prefab was lifted, which is when the grass wants one rebuild. Prefabs
    ///   already taken are left be.
    /// </summary>
    internal static bool Lift(ClutterSystem cs)
    {
        bool lifted = false;
        foreach (ClutterSystem.Clutter clutter in cs.m_clutter)
        {
            InstanceRenderer ir = clutter.m_prefab != null ? clutter.m_prefab.GetComponent<InstanceRenderer>() : null;
            // Qualifies only with LOD on, not yet held, a limit from 90 up to but not including
            // 999, at most 200 vertices and no shadows. The upper bound keeps a lifted limit from
            // being taken as an original.
            if (ir == null || !ir.m_useLod || Limits.ContainsKey(ir)
                || ir.m_lodMaxDistance < LeastLimit || ir.m_lodMaxDistance >= NoLimit || ir.m_mesh == null
                || ir.m_mesh.vertexCount > MostVertices || ir.m_shadowCasting != ShadowCastingMode.Off) continue;
            Limits[ir] = ir.m_lodMaxDistance;
            ir.m_lodMaxDistance = NoLimit;
            lifted = true;
        }
        return lifted;
    }

    /// <summary>
    ///   Puts the prefabs' own limits back: true when some prefab's limit had been lifted,
    ///   so the caller rebuilds once on the way back too.
    /// </summary>
    internal static bool Restore()
    {
        bool had = Limits.Count > 0;
        foreach (KeyValuePair<InstanceRenderer, float> l in Limits)
            if (l.Key != null) l.Key.m_lodMaxDistance = l.Value;
        Limits.Clear();
        return had;
    }
}
