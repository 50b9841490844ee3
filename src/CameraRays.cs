using UnityEngine;

namespace FarLands;

/// <summary>One camera's rays toward a point on its picture.</summary>
internal static class CameraRays
{
    /// <summary>One camera's view ray at one point of its picture (0..1, either corner's axis).</summary>
    public static Vector3 At(Camera cam, float x, float y)
    {
        Matrix4x4 p = cam.projectionMatrix;
        // Inverts the projection's scale and off-centre terms at depth -1, where Unity's camera
        // looks down -Z. On a symmetric projection, (0.5, 0.5) gives (0, 0, -1), straight ahead.
        // The ray is not normalized.
        Vector3 camSpace = new((x * 2 - 1 + p.m02) / p.m00, (y * 2 - 1 + p.m12) / p.m11, -1);
        // MultiplyVector drops the camera's position and keeps only direction.
        return cam.cameraToWorldMatrix.MultiplyVector(camSpace);
    }

    /// <summary>The four corners, the shader's reading order.</summary>
    public static void Corners(Camera cam, out Vector3 ray00, out Vector3 ray10, out Vector3 ray01, out Vector3 ray11)
    {
        ray00 = At(cam, 0, 0);
        ray10 = At(cam, 1, 0);
        ray01 = At(cam, 0, 1);
        ray11 = At(cam, 1, 1);
    }
}
