using UnityEngine;

namespace FarLands;

/// <summary>
/// The main camera's far clip plane, pushed out so the far land is drawn.
///
/// Only ever pushed out past what the camera had, and put back when the camera changes or on Restore -
/// unless someone else has set the plane since.
/// </summary>
internal sealed class FarClip
{
    private const float Step = 64f;
    /// <summary>
    /// Added to the eye's height, so land below the eye stays inside the plane.
    /// </summary>
    private const float LandHeight = 400f;

    private UnityEngine.Camera _camera;
    private float _original;
    private float _set = float.NaN;

    /// <summary>
    /// Pushes the plane out to the farthest corner of the reach around the centre, rounded up to
    /// whole steps.
    /// </summary>
    public void Ensure(Camera camera, float centreX, float centreZ, float reach)
    {
        if (camera != _camera)
        {
            Restore();
            _camera = camera;
            // Kept so Restore can put back what this camera had.
            _original = camera.farClipPlane;
        }
        else if (!float.IsNaN(_set) && camera.farClipPlane != _set)
        {
            // Someone else changed it: that's the new vanilla.
            _original = camera.farClipPlane;
        }
        var eye = camera.transform.position;
        // With no centre, only the reach counts on that axis.
        var x = (float.IsNaN(centreX) ? 0f : Mathf.Abs(eye.x - centreX)) + reach;
        var z = (float.IsNaN(centreZ) ? 0f : Mathf.Abs(eye.z - centreZ)) + reach;
        var y = Mathf.Abs(eye.y) + LandHeight;
        // Reach 2500 with the eye at the centre, 50 up: sqrt(2500² + 2500² + 450²) ≈ 3564, rounded
        // up to 3584.
        var need = Mathf.Ceil(Mathf.Sqrt(x * x + z * z + y * y) / Step) * Step;
        var push = Mathf.Max(_original, need);
        if (camera.farClipPlane == push) return;
        camera.farClipPlane = push;
        _set = push;
    }

    public void Restore()
    {
        // Put back only if the plane still holds what was set here.
        if (_camera != null && !float.IsNaN(_set) && _camera.farClipPlane == _set)
        {
            _camera.farClipPlane = _original;
        }
        _camera = null;
        _set = float.NaN;
    }
}
