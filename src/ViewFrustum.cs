using UnityEngine;

namespace FarLands
{
    // The camera's view frustum, made once a frame per camera, widened by a slack and by the camera's
    // turn since the last frame, so what turns into view is not culled.
    internal static class ViewFrustum
    {
        // Three degrees of slack either side, half as much again as the last turn, and never wider
        // than eighty-five degrees from the axis.
        private const float SlackDegrees = 3f;
        private const float TurnShare = 1.5f;
        private const float MaxHalfDegrees = 85f;

        /// <summary>
        /// One shared cache. The caller's array must hold at least six planes.
        /// </summary>
        private static readonly Plane[] Planes = new Plane[6];
        private static int s_frame = -1;
        private static Camera s_camera;
        private static Quaternion s_rotation;

        public static void Calculate(Camera camera, Plane[] planes)
        {
            // Planes are rebuilt once per frame per camera. Two cameras alternating in a frame
            // rebuild each time.
            if (camera != s_camera || Time.frameCount != s_frame)
                Make(camera);

            System.Array.Copy(Planes, planes, Planes.Length);
        }

        private static void Make(Camera camera)
        {
            Quaternion rotation = camera.transform.rotation;
            // The turn is measured only against the same camera's last frame. A new or switched
            // camera counts no turn.
            float turned = camera == s_camera ? Quaternion.Angle(s_rotation, rotation) : 0f;
            s_camera = camera;
            s_frame = Time.frameCount;
            s_rotation = rotation;

            Matrix4x4 projection = camera.projectionMatrix;
            // Orthographic cameras keep their own planes unwidened.
            if (!camera.orthographic)
            {
                // For example, a 2 degree turn opens each side by 3 + 1.5 × 2 = 6 degrees.
                float open = (SlackDegrees + TurnShare * turned) * Mathf.Deg2Rad;
                projection.m00 = Widened(projection.m00, open);
                projection.m11 = Widened(projection.m11, open);
            }
            GeometryUtility.CalculateFrustumPlanes(projection * camera.worldToCameraMatrix, Planes);
        }

        // Its half-angle opened by the slack, at most eighty-five degrees; the scale is its tangent's
        // reciprocal (the matrix's own scalar).
        private static float Widened(float scale, float open)
            => 1f / Mathf.Tan(Mathf.Min(Mathf.Atan(1f / scale) + open, MaxHalfDegrees * Mathf.Deg2Rad));
    }
}
