/*
 * Loads the embedded bundle on the first Load call and caches it. _attempted stops repeated
 * loading after a failure until Retry or Unload clears it. Until the bundle loads, Load returns
 * null for every asset.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace FarLands;

/// <summary>
/// The far land's asset bundle, embedded in the plugin's own DLL, one per platform (Linux, macOS, else
/// Windows). Loaded once on first use; where it does not load, a warning is logged and nothing is loaded
/// from it.
/// </summary>
internal static class ShaderBundle
{
    private static AssetBundle _bundle;
    private static bool _attempted;
    public static T Load<T>(string asset) where T : UnityEngine.Object
    {
        if (!_attempted)
        {
            _attempted = true;
            _bundle = Open();
        }
        return _bundle == null ? null : _bundle.LoadAsset<T>(asset);
    }

    private static AssetBundle Open()
    {
        // The choice follows the player platform, so the editor and every other platform get the
        // Windows bundle.
        string resource = Application.platform == RuntimePlatform.LinuxPlayer ? "farlands-linux.bundle"
            : Application.platform == RuntimePlatform.OSXPlayer ? "farlands-mac.bundle" : "farlands.bundle";
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FarLands." + resource)
                ?? throw new InvalidOperationException("missing embedded " + resource);
            // The buffer matches the resource's full length. Read may return fewer bytes than
            // asked, so it loops, and an early 0 means the data is cut short and goes to the
            // warning.
            byte[] bytes = new byte[stream.Length];
            int read = 0;
            while (read < bytes.Length)
            {
                int more = stream.Read(bytes, read, bytes.Length - read);
                if (more == 0) throw new EndOfStreamException();
                read += more;
            }
            // A null bundle is turned into an exception so that one warning path covers every
            // failure.
            return AssetBundle.LoadFromMemory(bytes) ?? throw new InvalidOperationException("Unity could not load " + resource);
        }
        catch (Exception ex)
        {
            FarLandsPlugin.Log.LogWarning("FarLands' shader bundle is unavailable (" + ex.Message + "): the far land is drawn as the game draws it (dark past 400 m); the far forest, sea, air and shadows stay off until the next world.");
            return null;
        }
    }

    /// <summary>Tries the bundle once more (the next world), unless it loaded.</summary>
    public static void Retry()
    {
        // A loaded bundle is kept; only a failed one is tried again.
        if (_bundle == null) _attempted = false;
    }

    /// <summary>Unloads the bundle with its assets and resets the load attempt.</summary>
    public static void Unload()
    {
        // Unload(true) also destroys the assets loaded from it, so objects returned by Load become
        // invalid.
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null;
        _attempted = false;
    }
}
