using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;

namespace FarLands
{
    /// <summary>
    /// The game's own methods FarLands' own code copies from, fingerprinted against the installed
    /// build, so a game update that changes one of them is reported in the log.
    /// </summary>
    internal static class PortManifest
    {
        /// <summary>A game method FarLands copies from, its recorded print, and what depends on it.</summary>
        readonly struct Port
        {
            public readonly Type Type;
            public readonly string Method;
            public readonly string Follows;
            public readonly uint Print;

            public Port(Type type, string method, uint print, string follows)
            {
                Type = type;
                Method = method;
                Print = print;
                Follows = follows;
            }
        }

        // The game's methods FarLands copies from, and the print each was last compared against; a print
        // of 0 is unrecorded.
        static readonly Port[] Ports = new[]
        {
            new Port(typeof(ZoneSystem), "PlaceVegetation", 940889015, "where the far forest and rocks stand (Vegetation)"),
            new Port(typeof(HeightmapBuilder), "Build", 58601605, "the height of the far land made of the zones' own (ZoneLand)"),
            new Port(typeof(Heightmap), "GetBiomeColor", 2677612152, "the far land's biome colours (ZoneLand)"),
            new Port(typeof(TerrainComp), "Load", 1580708677, "the players' land edits under the far land and buildings (TerrainCompData)"),
            new Port(typeof(ClutterSystem), "GenerateVegPatch", 1829125200, "the grass made off the main thread (GpuGrassBuild)"),
            new Port(typeof(ZNetScene), "CreateDestroyObjects", 830333459, "which zones' objects the game makes itself (LoadedZoneMask, GameAreaNow)"),
            new Port(typeof(ZDOMan), "FindSectorObjects", 4181810091, "which zones' objects the game makes itself (LoadedZoneMask, GameAreaNow)"),
            new Port(typeof(Heightmap), "GetLodHideDistance", 3976915241, "where the far land is sunk under the loaded zones (TerrainHide)"),
            new Port(typeof(Water), "ApplySettings", 2808469492, "how far the game draws its own water (FarSea)")
        };

        /// <summary>The manifest: one line per method with its current print.</summary>
        public static string Lines { get; private set; } = "";

        /// <summary>Methods whose print no longer matches their recorded one.</summary>
        public static int Changed { get; private set; }

        public static void Check()
        {
            var report = new StringBuilder();
            var changed = new List<string>();
            int unrecorded = 0;
            foreach (Port port in Ports)
            {
                uint print;
                try
                {
                    print = PrintOf(port.Type, port.Method);
                }
                catch (Exception failure)
                {
                    // A method that can't be read is left out of the manifest.
                    FarLandsPlugin.Log.LogDebug("Port manifest: " + port.Type.Name + "." + port.Method + " could not be read (" + failure.Message + ").");
                    continue;
                }
                // Each line is Type.Method followed by the print as eight zero-padded lowercase
                // hex digits.
                report.Append(port.Type.Name).Append('.').Append(port.Method).Append(' ').Append(print.ToString("x8", CultureInfo.InvariantCulture)).Append('\n');
                // An unrecorded port is listed in the manifest but never reported as changed.
                if (port.Print == 0)
                {
                    unrecorded++;
                    continue;
                }
                // A print of 0 means no overload with a body was found, so the method is reported
                // as gone.
                if (print != port.Print)
                    changed.Add(print == 0
                        ? port.Type.Name + "." + port.Method + " is gone: " + port.Follows
                        : port.Type.Name + "." + port.Method + ": " + port.Follows);
            }
            // Lines and Changed are replaced on every Check, not added to.
            Lines = report.ToString();
            FarLandsDiagnostics.PortPrints = Lines;
            Changed = changed.Count;

            // The full manifest is logged alongside the count, and it holds each method's current
            // print.
            if (unrecorded > 0)
                FarLandsPlugin.Log.LogDebug(string.Format("Port manifest: {0} of the game's methods have no print recorded.\n{1}", unrecorded, Lines));
            if (changed.Count > 0)
                FarLandsPlugin.Log.LogWarning("This version of the game has changed methods FarLands follows in code of its own; until FarLands is updated for it, these may be off:\n  " + string.Join("\n  ", changed));
        }

        /// <summary>
        /// An FNV-1a hash over every declared overload of the name that has a body, each its signature and
        /// instructions, in ordinal order; 0 if there is none, never 0 otherwise.
        /// </summary>
        static uint PrintOf(Type type, string name)
        {
            var bodies = new List<string>();
            foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
                if (method.Name == name && method.GetMethodBody() != null)
                    bodies.Add(method + "\n" + Body(method));
            if (bodies.Count == 0) return 0; // gone, the same as a mistyped name
            // Sorting keeps the order in which reflection returns overloads from changing the
            // print.
            bodies.Sort(StringComparer.Ordinal);

            // The 32-bit FNV-1a offset basis and prime.
            const uint seed = 2166136261, prime = 16777619;
            uint hash = seed;
            foreach (string body in bodies)
                for (int i = 0; i < body.Length; i++)
                {
                    // Each UTF-16 char is xored in whole rather than byte by byte, then
                    // multiplied; the uint product wraps on overflow.
                    hash ^= body[i];
                    hash *= prime;
                }
            // 0 is kept for a missing method, so a real hash of 0 is taken as 1.
            return hash == 0 ? 1 : hash;
        }

        /// <summary>
        /// `PatchProcessor.GetOriginalInstructions`'s public static two-parameter overload whose second
        /// parameter is neither `out` nor by reference, found by its shape.
        /// </summary>
        static readonly MethodInfo s_read = FindRead();

        static MethodInfo FindRead()
        {
            foreach (MethodInfo candidate in typeof(PatchProcessor).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] parameters = candidate.GetParameters();
                // The overload is matched by name and shape rather than by exact parameter types;
                // FindRead throws if none fits.
                if (candidate.Name == "GetOriginalInstructions" && parameters.Length == 2 && !parameters[1].IsOut && !parameters[1].ParameterType.IsByRef)
                    return candidate;
            }
            throw new MissingMethodException("PatchProcessor.GetOriginalInstructions");
        }

        /// <summary>The method's own reading, one line an instruction with its operand's names spelled out, and nothing about any instruction's position.</summary>
        static string Body(MethodBase method)
        {
            var builder = new StringBuilder();
            // These are the method's instructions as shipped, not as patched.
            foreach (CodeInstruction instruction in s_read.Invoke(null, new object[] { method, null }) as IEnumerable<CodeInstruction>)
            {
                builder.Append(instruction.opcode.Name);
                switch (instruction.operand)
                {
                    case null:
                        break;
                    case string s:
                        builder.Append(" \"").Append(s).Append('"');
                        break;
                    case Type t:
                        builder.Append(' ').Append(t.FullName);
                        break;
                    // MethodBase has to come before MemberInfo, which it derives from. Methods
                    // carry their signature so overloads differ, while other members carry only
                    // their name.
                    case MethodBase m:
                        builder.Append(' ').Append(m.DeclaringType?.FullName).Append("::").Append(m);
                        break;
                    case MemberInfo m:
                        builder.Append(' ').Append(m.DeclaringType?.FullName).Append("::").Append(m.Name);
                        break;
                    // Locals are written by index and type, not by name.
                    case LocalVariableInfo local:
                        builder.Append(' ').Append(local.LocalIndex).Append(':').Append(local.LocalType?.FullName);
                        break;
                    case IFormattable formattable:
                        // Numbers, written the same in every culture; labels and label lists are left out.
                        builder.Append(' ').Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                        break;
                }
                builder.Append('\n');
            }
            return builder.ToString();
        }
    }
}
