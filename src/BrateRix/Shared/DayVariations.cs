using System;

namespace BrateRix.Shared;

/// <summary>
///   A day's forecast: its differing parts, drawn per day number from a pure function of
///   the world seed, the day and the environment.
///
///   Fixed draws: a world reloaded on day N gets back the same day N, so a draw may not
///   move to another purpose. Every draw stream is seeded from a hash of the world seed,
///   the key and the environment, mixed with the use.
/// </summary>
internal static class DayVariations
{
    /// <summary>The draw streams: one per purpose, so no purpose can move another's values.</summary>
    internal enum Use { Day, DayAir, Look, Storms, CumulusDrift, CongestusDrift, StrikesFar,
        StrikesNear, CloudFlashes, Stratosphere, SunsetColours }

    /// <summary>The forecast day's differing parts.</summary>
    public static DayVariation For(int worldSeed, int day, string environment)
    {
        // Fixed draw order — reordering these shifts a seeded world's weather.
        Unity.Mathematics.Random r = Draws(worldSeed, day, environment, Use.Day);
        float cloud = r.NextFloat();                            // 0 ‥ 1, the bracket
        float cloudType = r.NextFloat();
        float sunsetWarmth = r.NextFloat();
        float precipitationScale = r.NextFloat();
        // A draw below 0.4 gives a misty morning, so about two days in five have one.
        float mist = r.NextFloat();
        return new DayVariation
        {
            CloudCover = 0.25f + 0.5f * cloud,                  // 0.25 ‥ 0.75
            CloudType = cloudType,
            SunsetWarmth = sunsetWarmth,                        // 0 ‥ 1
            PrecipitationScale = 0.7f + 0.6f * precipitationScale, // 0.7 ‥ 1.3
            MorningMist = mist < 0.4f ? 1f : 0f,                // the morning mist, whole days only
        };
    }

    /// <summary>Today's air draw in [0,1), from a stream of its own.</summary>
    public static float Air(int worldSeed, int day)
    {
        // A lane of its own, so it shares no value with the forecast's draws.
        return Draws(worldSeed, day, null, Use.DayAir).NextFloat();
    }

    /// <summary>
    ///   The draw stream for one purpose: a hash of the world seed, the key's low and high
    ///   halves and the environment's stable hash, mixed with the use.
    /// </summary>
    internal static Unity.Mathematics.Random Draws(int worldSeed, long key, string environment, Use use)
    {
        // A null environment hashes as 0. The stable hash keeps the value across runs, which
        // string.GetHashCode does not promise.
        int envHash = environment != null ? environment.GetStableHashCode() : 0;
        // The key goes in as its low and high 32 bits, so keys beyond the int range stay distinct.
        uint mixed = Unity.Mathematics.math.hash(new Unity.Mathematics.int4(
            worldSeed, (int)key, (int)(key >> 32), envHash));
        // The Use's number is hashed in, so a new purpose goes at the end of Use; inserting one
        // renumbers and reseeds every purpose after it.
        return Unity.Mathematics.Random.CreateFromIndex(Unity.Mathematics.math.hash(
            new Unity.Mathematics.uint2(mixed, (uint)use)));
    }
}
