namespace FarLands;

/// <summary>The `could not be read` / `could not be written` lines for a cache a session read or
/// wrote, shared by the caches' readers.</summary>
internal static class CacheLog
{
    /// <summary>Logs any news in `builder`'s cache session; returns whether the cache was rejected
    /// this session, and null if the session had no news at all.</summary>
    public static bool? Report<T>(TileBuilder<T> builder, string name, string things) where T : class
    {
        // Null means the session had nothing to report.
        if (!builder.TakeCacheNews(out string error, out bool rejected, out bool write)) return null;
        // A rejected cache is a warning. A write error is also a warning. Any other error is
        // informational.
        if (rejected) FarLandsPlugin.Log.LogWarning($"{name}: {error}; {things} generated without it this session.");
        else if (error != null && write) FarLandsPlugin.Log.LogWarning($"{name}: {error}");
        else if (error != null) FarLandsPlugin.Log.LogInfo($"{name}: {error}");
        return rejected;
    }
}
