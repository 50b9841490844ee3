using System;

namespace BrateRix.Shared;

/// <summary>
///   Eases the values the weather drives across their joins, so a change in the inputs is
///   not a cut: the view distance in log space, the rest linearly.
/// </summary>
internal sealed class AirEase
{
    /// <summary>Real seconds for the gap to close to 1/e of itself.</summary>
    public const float Seconds = 8f;

    /// <summary>The view distance this frame (m), eased in log space.</summary>
    public float View { get; private set; }
    /// <summary>The mist's fade height this frame.</summary>
    public float Height { get; private set; }
    /// <summary>The mist figure this frame.</summary>
    public float Mist { get; private set; }
    /// <summary>
    ///   The height field's descent this frame, eased the same way. 0 unless a caller passes it.
    /// </summary>
    public float Sea { get; private set; }
    private bool _have;

    /// <summary>Closes the gap towards this frame's inputs; the first call settles everything at once. Inputs with a NaN or a view that isn't positive are ignored.</summary>
    public void Step(float view, float height, float mist, float dt, float sea = 0f)
    {
        // Checked before the first settle too, so a bad first input settles nothing.
        if (float.IsNaN(view) || float.IsNaN(height) || float.IsNaN(mist) || float.IsNaN(sea) || !(view > 0f)) return;
        if (!_have) { View = view; Height = height; Mist = mist; Sea = sea; _have = true; return; }
        // A negative or NaN dt leaves every value where it was.
        if (!(dt >= 0f)) return;                        // NaN too: settled
        // a = 1 − e^(−dt/8). A dt of 8 s closes about 0.63 of the gap, and dt 0 moves nothing. dt
        // is capped at 10000 s, where a is already 1.
        float a = 1f - (float)Math.Exp(-Math.Min(dt, 10000f) / Seconds);
        // Eased on the logarithm: from 100 m toward 10000 m at a = 0.5 gives 1000 m, not 5050 m.
        View = (float)Math.Exp(Math.Log(View) + (Math.Log(view) - Math.Log(View)) * a);
        Height += (height - Height) * a;
        Mist += (mist - Mist) * a;
        Sea += (sea - Sea) * a;
    }

    /// <summary>Asks for the next Step to settle at once.</summary>
    public void Reset()
    {
        _have = false;
    }
}
