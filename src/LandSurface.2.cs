using UnityEngine;

namespace FarLands;

/// <summary>Where the far land starts: the far terrain's drawn surface, or the
/// game's own land edge when none is drawn, read once a second.</summary>
internal sealed class LandSurface
{
    // When the settings are read next.
    private float _next;
    private float _gameHide = 128f;

    public FarSurface Now()
    {
        // Unscaled time keeps the once-a-second reading going whatever the time scale.
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 1f;
            _gameHide = FarLandsDiagnostics.TerrainHideDistance = TerrainHide.Distance();
        }
        FarSurface? drawn = FarTerrain.Drawn;
        // The drawn far terrain wins; the game's edge is used only when none is drawn.
        return drawn ?? FarSurface.Game(_gameHide);
    }
}
