using UnityEngine;

namespace FarLands;

/// <summary>
/// Pushes the game's fog end out of reach while the mod's skyline is drawn, and puts the game's value back otherwise.
/// </summary>
internal sealed class LinearFogEnd
{
    private const float OutOfReach = 10000000f;
    /// <summary>
    /// NaN means no game value is held.
    /// </summary>
    private float _game = float.NaN;

    public void Hold(bool drawing)
    {
        if (!drawing || FarLandsDiagnostics.KeepGameFogEnd)
        {
            Restore();
            return;
        }
        if (RenderSettings.fogEndDistance == OutOfReach) return;       // Ours already: the game wrote nothing, and capturing would lose the real value
        _game = RenderSettings.fogEndDistance;
        RenderSettings.fogEndDistance = OutOfReach;
    }

    public void Restore()
    {
        // Only puts the value back while it is still ours; if the game has written its own since,
        // that is left alone.
        if (!float.IsNaN(_game) && RenderSettings.fogEndDistance == OutOfReach) RenderSettings.fogEndDistance = _game;
        _game = float.NaN;
    }
}
