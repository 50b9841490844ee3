using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FarLands;

/// <summary>The embedded asset bundle of the far land's shaders and assets, one
/// per platform, opened once on the first load.</summary>
internal static class ShaderBundle
{
    private static AssetBundle _bundle;
    private static bool _attempted;

    public static T Load<T>(string asset) where T : UnityEngine.Object
    {
        // A failed open leaves null for every load until Retry or Unload.
        if (!_attempted) { _attempted = true; _bundle = Open(); }
        return _bundle != null ? _bundle.LoadAsset<T>(asset) : null;
    }

    private static AssetBundle Open()
    {
        // Any other platform takes the default bundle. The resource name is "FarLands." followed
        // by the file name.
        string name = Application.platform == RuntimePlatform.LinuxPlayer ? "farlands-linux.bundle"
            : Application.platform == RuntimePlatform.OSXPlayer ? "farlands-mac.bundle"
            : "farlands.bundle";
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("FarLands." + name)
                ?? throw new InvalidOperationException("missing embedded " + name);
            byte[] bytes = new byte[stream.Length];
            // Read may return fewer bytes than asked, so it loops until the array is full. A zero
            // before that means the resource is short.
            for (int at = 0; at < bytes.Length;)
            {
                int read = stream.Read(bytes, at, bytes.Length - at);
                if (read == 0) throw new EndOfStreamException();
                at += read;
            }
            // A null from Unity becomes the logged warning below.
            return AssetBundle.LoadFromMemory(bytes)
                ?? throw new InvalidOperationException("Unity could not load " + name);
        }
        catch (Exception e)
        {
            FarLandsPlugin.Log.LogWarning("FarLands' shader bundle is unavailable (" + e.Message
                + "): the far land is drawn as the game draws it (dark past 400 m); the far "
                + "forest, sea, air and shadows stay off until the next world.");
            return null;
        }
    }

    // Lets the next load try again when the bundle did not open.
    public static void Retry()
    {
        // An opened bundle is kept; only a failed attempt is tried again.
        if (_bundle == null) _attempted = false;
    }

    // Unloads the bundle with its assets; the next load opens it again.
    public static void Unload()
    {
        // Passing true also unloads the assets already loaded from it.
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null; _attempted = false;
    }
}
