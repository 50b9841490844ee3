// The mod loader's part, and no more: a stand-in world from a seed, the plug-in made the way the
// loader makes it, then Awake, Start and frames until it has loaded; the plug-in's log and what each
// of its parts holds are printed. "server" as the third argument starts it as a headless server.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using FarLands;
using UnityEngine;

int seed = args.Length > 0 ? int.Parse(args[0]) : 1234;
int frames = args.Length > 1 ? int.Parse(args[1]) : 600;
bool server = args.Length > 2 && args[2] == "server";
Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "farlands-host-" + Environment.ProcessId);
BepInEx.Logging.Logger.LogEvent += (_, e) => Console.WriteLine(e);
Debug.Logged += (type, message) => Console.WriteLine("[" + type + ": Unity] " + message);

StandInWorld.Make(seed, headless: server);
var plugin = StandInWorld.Start();
StandInWorld.Frames(plugin, frames);
if (!server) StandInWorld.Settle(plugin);

if (server)
{
    // A client's ask, as it comes over the network: a place in a zone the server generated, and one
    // in a zone it never did; the answer names the far leviathans that are gone.
    var ask = new ZPackage();
    ask.Write(2);
    ask.Write(100f); ask.Write(100f);
    ask.Write(5000f); ask.Write(5000f);
    ZRoutedRpc.instance.Register<ZPackage>("FarLands_LeviathanGone", (sender, answer) =>
        Console.WriteLine($"Headless server: settings bound {FarLandsPlugin.TerrainDistance != null}, far land built " +
            $"{StandInWorld.Field(plugin, "_terrain") != null}; only the far leviathans are served: of 2 asked, {answer.ReadInt()} gone"));
    ZRoutedRpc.instance.InvokeRoutedRPC("FarLands_LeviathanAsk", ask);
}
else
{
    Console.WriteLine($"FarLands {FarLandsPlugin.Version}: {plugin.Config.Keys.Count()} settings in {plugin.Config.ConfigFilePath}");
    foreach (var line in StandInWorld.Report(plugin)) Console.WriteLine(line);
    Console.WriteLine($"World radius {TileGrid.WorldRadius} m, after {Time.frameCount} frames");
}
StandInWorld.Send(plugin, "OnDestroy");
Directory.Delete(Paths.BepInExRootPath, true);
