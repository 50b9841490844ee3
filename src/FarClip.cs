/*
 * Keeps a camera's far clip plane large enough to hold a circle of far land seen from the eye, and
 * gives the camera back its own value afterwards. Ensure follows one camera at a time and restores
 * the previous camera first when a new one arrives. It compares the plane with the last value it
 * wrote to tell its own changes from outside ones.
 */
using UnityEngine;

namespace FarLands
{
    /// <summary>
    /// Grows the camera's far plane just enough to keep the far land inside it, and puts it back.
    /// The far plane is never set below the value it had when first seen. A value set by someone else in the meantime becomes the new original.
    /// </summary>
    internal sealed class FarClip
    {
        /// <summary>The far plane is only ever a whole number of these, and at least the one it had when first seen.</summary>
        private const float Step = 64f;

        /// <summary>
        /// Added to the eye's absolute height to give the vertical extent the far plane must cover.
        /// </summary>
        private const float LandHeight = 400f;

        private Camera _camera;
        private float _original;
        private float _set = float.NaN;

        /// <summary>
        /// Raises the far plane if the view and the land would need it, and does nothing otherwise. <paramref name="centreX"/>/<paramref name="centreZ"/> are where
        /// the far land's circle is centred, and <paramref name="reach"/> is how far that circle extends.
        /// </summary>
        public void Ensure(Camera camera, float centreX, float centreZ, float reach)
        {
            if (camera != _camera)
            {
                Restore();

                _camera = camera;
                _original = camera.farClipPlane;
            }
            else if (!float.IsNaN(_set) && camera.farClipPlane != _set)
            {
                // Not ours: another mod's change, to keep.
                _original = camera.farClipPlane;
            }

            Vector3 eye = camera.transform.position;

            // With no centre on an axis, only the reach counts on it; for example, eye x 1000,
            // centre x 200 and reach 3000 give dx 3800.
            float dx = (float.IsNaN(centreX) ? 0f : Mathf.Abs(eye.x - centreX)) + reach;
            float dz = (float.IsNaN(centreZ) ? 0f : Mathf.Abs(eye.z - centreZ)) + reach;
            float up = Mathf.Abs(eye.y) + LandHeight;

            // Rounded up to a whole Step, so small moves do not resize it every frame.
            float extent = Mathf.Ceil(Mathf.Sqrt(dx * dx + dz * dz + up * up) / Step) * Step;

            // Example: dx 3800, dz 3000 and eye height 50 (up 450) give a root of about 4862.35,
            // which is 75.97 steps, rounded up to 76 × 64 = 4864.
            float wanted = Mathf.Max(_original, extent);

            if (camera.farClipPlane == wanted)
            {
                return;
            }

            camera.farClipPlane = wanted;
            _set = wanted;
        }

        public void Restore()
        {
            // If the plane no longer holds the value written here, someone else set it and their
            // value is left alone.
            if (_camera != null && !float.IsNaN(_set) && _camera.farClipPlane == _set)
            {
                _camera.farClipPlane = _original;
            }

            _camera = null;
            _set = float.NaN;
        }
    }
}
