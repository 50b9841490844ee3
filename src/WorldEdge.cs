using UnityEngine;

namespace FarLands
{
    // Where the world's sea ends, as the game's water surface draws it.
    internal static class WorldEdge
    {
        private static readonly int WaterEdge = Shader.PropertyToID("_WaterEdge");

        // The nearest the edge is taken to be.
        private const float MinRadius = 10500f;

        // The water surface's `_WaterEdge`, never nearer than MinRadius, or MinRadius when the surface or
        // its value cannot be found; NaN while there is no environment.
        public static float Radius()
        {
            EnvMan env = EnvMan.instance;
            // NaN lets callers tell a missing environment from a found edge.
            if (env == null)
                return float.NaN;

            // The surface is found by child names. A missing link anywhere gives MinRadius.
            Transform surface = env.transform.Find("WaterPlane");
            surface = surface != null ? surface.Find("watersurface") : null;
            MeshRenderer renderer = surface != null ? surface.GetComponent<MeshRenderer>() : null;
            Material material = renderer != null ? renderer.sharedMaterial : null;
            if (material == null || !material.HasFloat(WaterEdge))
                return MinRadius;

            // A smaller edge on the material is raised to MinRadius.
            return Mathf.Max(MinRadius, material.GetFloat(WaterEdge));
        }

        // The box that far draws are culled against: the world out to its edge, as tall as it is wide.
        public static Bounds DrawBounds()
        {
            float radius = Radius();
            if (float.IsNaN(radius))
                radius = MinRadius;
            return new Bounds(Vector3.zero, Vector3.one * (radius * 2f));
        }
    }
}
