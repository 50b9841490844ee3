using UnityEngine;

namespace FarLands
{
  // How a model drawn far off is lit: the kinds' own values, unless the diagnostics override them.

  internal static class MeshKindsLook
  {
    /// <summary>
    /// NaN in a diagnostics field means no override; any other value replaces the kind's own.
    /// </summary>
    public static float DrawnShade(this IMeshKinds kinds) =>
      float.IsNaN(FarLandsDiagnostics.MeshShade) ? kinds.Shade : FarLandsDiagnostics.MeshShade;

    public static float DrawnSmoothness(this IMeshKinds kinds) =>
      float.IsNaN(FarLandsDiagnostics.MeshSmoothness)
        ? kinds.Smoothness : FarLandsDiagnostics.MeshSmoothness;

    public static bool DrawnSnow(this IMeshKinds kinds) =>
      float.IsNaN(FarLandsDiagnostics.MeshSnow) ? kinds.Snow : FarLandsDiagnostics.MeshSnow > 0.5f;
  }
}
