using System;
using UnityEngine;

namespace FarLands;

/// <summary>
/// A cone cast along the sun down a <see cref="HeightField"/>, for the island's own cast shadow.
/// </summary>
/// <remarks>
/// Steps outwards from the point, each one a little longer than the last.
/// </remarks>
public static class ShadowMath
{
  /// <summary>How far the first tap is out, in texels.</summary>
  public const float FirstStep = 1.5f;

  /// <summary>How much longer each step is than the last.</summary>
  public const float Growth = 1.08f;

  /// <summary>
  /// How far the ray is followed.
  /// </summary>
  public const float MaxDistance = 4000f;

  /// <summary>
  /// How fast the penumbra widens with the distance to what casts it.
  /// </summary>
  public const float SunSpread = 0.0093f;

  /// <summary>The floor under the penumbra, so a nearly flat terrain keeps some of one.</summary>
  public const float MinSoftness = 2f;

  /// <summary>
  /// Metres given in the point's favour, so the ground does not shadow itself.
  /// </summary>
  public const float Bias = 1f;

  /// <summary>
  /// More of the bias for each metre the point is from the eye.
  /// </summary>
  public const float BiasPerMetre = 1e-3f;

  /// <summary>
  /// Follows the ray towards the sun across the field and gives back the highest height the point would have to clear,
  /// and in <paramref name="occluder"/> how far out it was found. -10000 when nothing is in the way.
  /// </summary>
  public static float ShadowHeight(HeightField field, float x, float z, float sunX, float sunY, float sunZ, out float occluder)
  {
    // Zero when nothing was found or the sun is overhead.
    occluder = 0f;
    float horizontal = (float)Math.Sqrt(sunX * sunX + sunZ * sunZ);
    if (horizontal < 0.0001f) return -10000f;                       // the sun is straight overhead

    // Along the ray: stepping out by a distance costs the sun's height over its own horizontal stretch.
    float slope = sunY / horizontal;
    float dirX = sunX / horizontal;
    float dirZ = sunZ / horizontal;

    float shadow = -10000f;
    float found = 0f;
    float reachX0 = field.OriginX, reachX1 = field.OriginX + field.Size * field.Texel;
    float reachZ0 = field.OriginZ, reachZ1 = field.OriginZ + field.Size * field.Texel;

    // Ends at MaxDistance or the field's edge, whichever comes first.
    for (float distance = FirstStep * field.Texel; distance <= MaxDistance;)
    {
      float tx = x + dirX * distance;
      float tz = z + dirZ * distance;
      if (tx < reachX0 || tx > reachX1 || tz < reachZ0 || tz > reachZ1) break;   // only where the field covers

      float ground = field.Sample(tx, tz);
      // Samples at or below -9999 mark no ground and are skipped.
      if (!(ground <= -9999f))
      {
        float blocker = ground - distance * slope;              // the height the point would have to clear
        if (blocker > shadow) { shadow = blocker; found = distance; }
      }

      // Each step is at least half a texel longer: at a texel of 1, taps fall at 1.5, 2.12, 2.79.
      distance = distance * Growth + 0.5f * field.Texel;
    }

    occluder = found;
    return shadow;
  }

  /// <summary>How lit a point is, from 0 in full shadow to 1 in full sun, given the ray's shadow height and hit distance.</summary>
  public static float Lit(float y, float shadow, float occluder, float eyeDistance)
  {
    // An occluder 1000 out gives 9.3; closer than about 215 the floor of 2 holds.
    float softness = Math.Max(MinSoftness, occluder * SunSpread);
    // A point at the shadow height, eye 0, softness 2: (1 + 2) / 2 = 1.5, clamped to fully lit;
    // full shadow starts softness below shadow minus bias.
    float lit = (y - shadow + Bias + BiasPerMetre * eyeDistance + softness) / softness;
    lit = Math.Max(0f, Math.Min(1f, lit));
    // Smoothstep, so the edge eases in and out without a kink.
    return lit * lit * (3f - 2f * lit);
  }
}
