/*
 * Returns the drawn far terrain, or the game's ground using a terrain hide distance refreshed at
 * most once per second.
 */
using UnityEngine;

namespace FarLands;

/// <summary>
/// The surface far objects stand on: the built far terrain once it is drawn, else the game's ground with
/// its terrain hide distance, read again once a second.
/// </summary>
internal sealed class LandSurface
{
    private float _next;
    public FarSurface Now()
    {
        // _next starts at 0, so the first call reads at once; unscaled time keeps refreshing while
        // the game is paused.
        if (Time.unscaledTime >= _next)
        {
            _next = Time.unscaledTime + 1f;
            _gameHide = TerrainHide.Distance();
        }
        return FarTerrain.Drawn ?? FarSurface.Game(_gameHide);
    }
    /// <summary>The game's terrain hide distance, used until the far terrain is drawn.</summary>
    private float _gameHide = 128f;
}
