using System.Collections.Generic;
using UnityEngine;

namespace FarLands;

/// <summary>One request per consumer, one Camera flag behind.</summary>
internal static class CameraDepth
{
    private static readonly Dictionary<Camera, HashSet<object>> Wanted = [];

    // The cameras whose depth was turned on here: one that already had it is never turned off.
    private static readonly HashSet<Camera> Added = [];

    public static void Want(Camera camera, object who)
    {
        if (camera == null) return;
        if (!Wanted.TryGetValue(camera, out var wanting)) Wanted[camera] = wanting = [];
        wanting.Add(who);
        // Depth that was on before the first request is not recorded in Added, so it is left on
        // when released.
        if ((camera.depthTextureMode & DepthTextureMode.Depth) != 0) return;
        camera.depthTextureMode |= DepthTextureMode.Depth;
        Added.Add(camera);
    }

    public static void Release(Camera camera, object who)
    {
        // `is null` skips Unity's destroyed-object check, so a destroyed camera's entries are
        // still cleared.
        if (camera is null || !Wanted.TryGetValue(camera, out var who2) || !who2.Remove(who) || who2.Count > 0) return;
        Wanted.Remove(camera);
        // Only the last releaser turns depth off, and only when depth was turned on here and the
        // camera is still alive.
        if (Added.Remove(camera) && camera != null) camera.depthTextureMode &= ~DepthTextureMode.Depth;
    }
}
