/*
 * Swaps the game's linear fog end for 1e7 while far land is drawn and puts the game's value back
 * afterwards. Hold(true) saves the current end once and writes the far value; Hold(false) or
 * Restore writes the saved value back, but only when the far value is still in place. NaN in
 * `_game` means nothing is held.
 */
using UnityEngine;

namespace FarLands;

/// <summary>
/// Pushes the linear fog's end out of reach while far land is drawn, and gives the game's own end back afterwards.
/// </summary>
/// <remarks>
/// Only the linear density is touched.  The exponential one has no end to set, and must not be changed any other
/// way.
/// </remarks>
internal sealed class LinearFogEnd
{
    // Farther than any camera's clip plane, and an ordinary finite number for a shader to take.
    private const float OutOfReach = 1e7f;
    /// <summary>
    /// The game's end as it was before the swap, or NaN when nothing is held.
    /// </summary>
    private float _game = float.NaN;

    public void Hold(bool drawing)
    {
        if (!drawing)
        {
            Restore();
            return;
        }
        // If the far value is still there, the saved game value is kept instead of being
        // overwritten with 1e7.
        if (RenderSettings.fogEndDistance == OutOfReach) return;
        _game = RenderSettings.fogEndDistance;
        RenderSettings.fogEndDistance = OutOfReach;
    }

    public void Restore()
    {
        // Back only what was put there: the game moves the fog on its own between the two events.
        if (!float.IsNaN(_game) && RenderSettings.fogEndDistance == OutOfReach)
            RenderSettings.fogEndDistance = _game;
        // Cleared either way, so a later Restore has nothing to write.
        _game = float.NaN;
    }
}
