using System.IO;
using System.Reflection;
using UnityEngine;

namespace BrateRix.Shared;

/// <summary>
///   The compute grass' assets, one bundle per platform, embedded in the plugin.
/// </summary>
internal static class GrassBundle
{
    private static AssetBundle _bundle;

    internal static Shader Shader { get; private set; }

    internal static Shader Snapshot { get; private set; }

    internal static Shader OwnShade { get; private set; }
    internal static ComputeShader Kernels { get; private set; }

    /// <summary>
    ///   Reads the bundle or says why not: null when everything loaded.
    /// </summary>
    internal static string Load()
    {
        // Checked first: without compute shaders the kernels could not run, so the bundle is not
        // even read.
        if (!SystemInfo.supportsComputeShaders)
            return "no compute shader support";

        // Only the Linux and macOS players get a bundle of their own; Windows and every other
        // platform, editors included, take grass.bundle.
        string file = Application.platform == RuntimePlatform.LinuxPlayer ? "grass-linux.bundle"
            : Application.platform == RuntimePlatform.OSXPlayer ? "grass-mac.bundle"
            : "grass.bundle";

        // Embedded in the plugin's assembly rather than read beside it: one file to install.
        Assembly plugin = Assembly.GetExecutingAssembly();
        // The resource name is the assembly's name, a dot, then the file name.
        using (Stream resource = plugin.GetManifestResourceStream(plugin.GetName().Name + "." + file))
        {
            if (resource == null)
                return "missing embedded " + file;
            byte[] buffer = new byte[resource.Length];
            // Stream.Read may return fewer bytes than asked, so reading repeats until the buffer
            // is full; a zero read before then means the stream ended early.
            for (int done = 0; done < buffer.Length;)
            {
                int read = resource.Read(buffer, done, buffer.Length - done);
                if (read == 0)
                    return "truncated embedded " + file;
                done += read;
            }
            _bundle = AssetBundle.LoadFromMemory(buffer);    // not disposable: Unload hands it back
        }

        if (_bundle == null)
            return file + " does not load on this platform";

        Shader = _bundle.LoadAsset<Shader>("Assets/Shaders/Grass.shader");
        Snapshot = _bundle.LoadAsset<Shader>("Assets/Shaders/GrassSnapshot.shader");
        OwnShade = _bundle.LoadAsset<Shader>("Assets/Shaders/GrassOwnShade.shader");
        Kernels = _bundle.LoadAsset<ComputeShader>("Assets/Shaders/GrassGpu.compute");
        // Snapshot and OwnShade may come back null without failing the load.
        if (Shader == null || Kernels == null)
            return "shader or kernels missing from " + file;
        if (!Shader.isSupported)
            return "grass shader not supported on " + SystemInfo.graphicsDeviceType;
        return null;
    }

    /// <summary>
    ///   Hands the bundle back, shaders and all.
    /// </summary>
    internal static void Unload()
    {
        // Unload(true) also destroys the loaded assets, so every shader reference is cleared with
        // it.
        if (_bundle != null) _bundle.Unload(true);
        _bundle = null;
        Shader = null;
        Snapshot = null;
        OwnShade = null;
        Kernels = null;
    }
}
