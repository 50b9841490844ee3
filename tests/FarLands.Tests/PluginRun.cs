using System;
using System.IO;
using BepInEx;
using FarLands;
using Xunit;

// The plug-in's statics and the stand-in engine's scene are one per process: the runs take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One test's run of the plug-in over the stand-in world, in a settings and cache folder of its own.</summary>
public abstract class PluginRun : IDisposable
{
    protected FarLandsPlugin Plugin;

    protected PluginRun()
    {
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "farlands-test-" + Guid.NewGuid().ToString("N"));
    }

    /// <summary>The world, the plug-in made and started by the loader, and its frames until it has loaded.</summary>
    protected FarLandsPlugin Run(int seed, string settings = null, Action mods = null)
    {
        Start(seed, settings, mods: mods);
        StandInWorld.Settle(Plugin);
        return Plugin;
    }

    /// <summary>The world, the other mods the loader loads, and the plug-in's Awake and Start, without frames.</summary>
    protected FarLandsPlugin Start(int seed, string settings = null, bool headless = false, Action mods = null)
    {
        StandInWorld.Make(seed, headless);
        mods?.Invoke();
        if (settings != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, FarLandsPlugin.Guid + ".cfg"), settings);
        }
        return Plugin = StandInWorld.Start();
    }

    protected object Field(string path) => StandInWorld.Field(Plugin, path);

    protected void Frames(int frames) => StandInWorld.Frames(Plugin, frames);

    /// <summary>Frames until a part has done what is asked, for half a minute of the clock at most.</summary>
    protected bool Until(Func<bool> done) => StandInWorld.Until(Plugin, done, 30);

    protected void Stop()
    {
        if (Plugin != null) StandInWorld.Send(Plugin, "OnDestroy");
        Plugin = null;
    }

    public void Dispose()
    {
        Stop();
        if (Directory.Exists(Paths.BepInExRootPath)) Directory.Delete(Paths.BepInExRootPath, true);
    }
}
