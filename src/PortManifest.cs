/*
 * Fingerprints each game method listed in Ports and compares it with the print recorded for it, so
 * a game update that alters one is named in the log. Check walks Ports and has PrintOf hash every
 * bodied overload of the method. PrintOf turns each overload into text through Body, which reads
 * the IL through the Harmony method that FindRead locates once. The results go to the Changed
 * count and the Lines text, and each Check call replaces both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace FarLands
{
    // The vanilla methods FarLands follows by copying their code, with the
    // print each had when FarLands was checked against it. Every time the
    // game is started the prints are read again and compared, so a game whose
    // code has moved on announces which of them changed, by name, in its log.
    //
    // The body is read the way Harmony reads it to build a Transpiler's
    // CodeInstructions: PatchProcessor.GetOriginalInstructions. The print is
    // the opcodes with their operands: strings, types, methods, fields, locals
    // and numbers.
    internal static class PortManifest
    {
        /// <summary>
        /// Each entry pairs a type and method name with its recorded print and a description of the
        /// feature that follows it; a print of 0 counts as unrecorded, and two entries may share
        /// one description.
        /// </summary>
        private static readonly Port[] Ports =
        {
            new Port(typeof(ZoneSystem), "PlaceVegetation", 0x3814d3b7,
                "where the far forest and rocks stand (Vegetation)"),
            new Port(typeof(HeightmapBuilder), "Build", 0x037e3085,
                "the height of the far land made of the zones' own (ZoneLand)"),
            new Port(typeof(Heightmap), "GetBiomeColor", 0x9f991e78,
                "the far land's biome colours (ZoneLand)"),
            new Port(typeof(TerrainComp), "Load", 0x5e37b345,
                "the players' land edits under the far land and buildings (TerrainCompData)"),
            new Port(typeof(ClutterSystem), "GenerateVegPatch", 0x6d063c50,
                "the grass made off the main thread (GpuGrassBuild)"),
            new Port(typeof(ZNetScene), "CreateDestroyObjects", 0x317de213,
                "which zones' objects the game makes itself (LoadedZoneMask, GameAreaNow)"),
            new Port(typeof(ZDOMan), "FindSectorObjects", 0xf9415bab,
                "which zones' objects the game makes itself (LoadedZoneMask, GameAreaNow)"),
            new Port(typeof(Heightmap), "GetLodHideDistance", 0xed0ae929,
                "where the far land is sunk under the loaded zones (TerrainHide)"),
            new Port(typeof(Water), "ApplySettings", 0xa765d7f4,
                "how far the game draws its own water (FarSea)"),
        };

        /// <summary>
        /// Number of ports whose print differs from the recorded one, missing methods included, as
        /// of the last Check; ports that could not be read are not counted.
        /// </summary>
        public static int Changed { get; private set; }

        // One line per port, as the game has it this time, for anything that
        // wants to say what else changed besides the count.
        public static string Lines { get; private set; } = "";

        /// <summary>
        /// Reads the game's prints now and compares them with the recorded
        /// ones, logging the prints where any are unrecorded and a warning
        /// naming each one that changed.
        /// </summary>
        public static void Check()
        {
            StringBuilder lines = new StringBuilder();
            List<string> changed = new List<string>();
            int unset = 0;
            foreach (Port port in Ports)
            {
                uint now;
                try
                {
                    now = PrintOf(port.Type, port.Method);
                }
                catch (Exception ex)
                {
                    // A port whose body cannot be read is logged only at debug level and left out
                    // of both Lines and Changed.
                    FarLandsPlugin.Log.LogDebug($"Port manifest: {port.Type.Name}.{port.Method} could not be read ({ex.Message}).");
                    continue;
                }
                lines.Append(port.Type.Name).Append('.').Append(port.Method).Append(' ')
                    .Append(now.ToString("x8", CultureInfo.InvariantCulture)).Append('\n');
                // Unrecorded prints are counted and written out, never reported as changed.
                if (port.Print == 0) { unset++; continue; }
                if (now == port.Print) { continue; }
                // A print of 0 from PrintOf means no bodied method of that name was found.
                changed.Add(now == 0
                    ? port.Type.Name + "." + port.Method + " is gone: " + port.Follows
                    : port.Type.Name + "." + port.Method + ": " + port.Follows);
            }
            Lines = lines.ToString();
            Changed = changed.Count;
            if (unset > 0)
            {
                FarLandsPlugin.Log.LogDebug($"Port manifest: {unset} of the game's methods have no print recorded.\n" + Lines);
            }
            if (changed.Count > 0)
            {
                FarLandsPlugin.Log.LogWarning("This version of the game has changed methods FarLands follows in code of its own; until FarLands is updated for it, these may be off:\n  " + string.Join("\n  ", changed));
            }
        }

        // Every bodied method with this name on the type, its signature first
        // so two overloads do not share a body, hashed to one 32-bit print. The
        // overloads are read in full and sorted rather than taken "in whatever
        // order they come": Type.GetMethods promises no order at all, so
        // printing each as it came would have the same code hash differently
        // run to run.
        private static uint PrintOf(Type type, string name)
        {
            List<string> bodies = new List<string>();
            foreach (MethodInfo m in AccessTools.GetDeclaredMethods(type))
            {
                if (m.Name != name || m.GetMethodBody() is null) { continue; }
                // MethodInfo.ToString gives the signature, which heads each overload's text.
                bodies.Add(m + "\n" + Body(m));
            }
            if (bodies.Count == 0) { return 0; } // gone entirely, reported as such
            bodies.Sort(string.CompareOrdinal);
            unchecked
            {
                // 32-bit FNV-1a over every UTF-16 char of the sorted texts, with 2166136261 as
                // offset basis and 16777619 as prime; unchecked lets the multiply wrap.
                uint h = 2166136261;
                foreach (string body in bodies)
                {
                    for (int i = 0; i < body.Length; i++)
                    {
                        char c = body[i];
                        h = (h ^ c) * 16777619;
                    }
                }
                return h == 0 ? 1u : h; // zero means one of these is not recorded at all
            }
        }

        /// <summary>
        /// Looked up once as the class is set up; if FindRead finds no match it throws there.
        /// </summary>
        private static readonly MethodInfo s_read = FindRead();

        private static MethodInfo FindRead()
        {
            foreach (MethodInfo m in typeof(PatchProcessor).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] ps = m.GetParameters();
                // The overload is chosen by shape, not by exact signature: public, static, two
                // parameters, and a second one that is neither out nor by-ref, so Body can pass
                // null for it.
                if (m.Name == "GetOriginalInstructions" && ps.Length == 2 && !ps[1].IsOut && !ps[1].ParameterType.IsByRef)
                {
                    return m;
                }
            }
            throw new MissingMethodException("PatchProcessor.GetOriginalInstructions");
        }

        private static string Body(MethodBase method)
        {
            StringBuilder text = new StringBuilder();
            // Invoked with the method and null; each returned instruction becomes one line of the
            // text.
            foreach (CodeInstruction ci in (System.Collections.Generic.IEnumerable<CodeInstruction>)s_read.Invoke(null, new object[] { method, null }))
            {
                text.Append(ci.opcode.Name);
                object operand = ci.operand;
                // Type and MethodBase must be tested before MemberInfo because both are MemberInfo
                // too; fields and other members fall to the MemberInfo case.
                switch (operand)
                {
                    case null:
                        break;
                    case string s:
                        text.Append(" \"").Append(s).Append('"');
                        break;
                    case Type t:
                        text.Append(' ').Append(t.FullName);
                        break;
                    case MethodBase mb:
                        // A method prints with its full signature, so calls to different overloads
                        // give different text.
                        text.Append(' ').Append(mb.DeclaringType?.FullName).Append("::").Append(mb);
                        break;
                    case MemberInfo mi:
                        text.Append(' ').Append(mi.DeclaringType?.FullName).Append("::").Append(mi.Name);
                        break;
                    case LocalVariableInfo lv:
                        // A local prints as its index and type, for example "2:System.Int32".
                        text.Append(' ').Append(lv.LocalIndex).Append(':').Append(lv.LocalType?.FullName);
                        break;
                    case IFormattable num:
                        // CultureInfo.InvariantCulture rather than the process's
                        // own, so the print does not depend on the culture.
                        text.Append(' ').Append(num.ToString(null, CultureInfo.InvariantCulture));
                        break;
                    // Operands of any other kind add nothing beyond the opcode name.
                    default:
                        break;
                }
                text.Append('\n');
            }
            return text.ToString();
        }

        /// <summary>
        /// One followed method: the type, the method name, the recorded print and the description
        /// used in the warning.
        /// </summary>
        private readonly struct Port
        {
            public readonly Type Type;
            public readonly string Method;
            public readonly string Follows;

            /// <summary>
            /// 0 marks a print not yet recorded, which is why PrintOf never returns 0 for a method
            /// it found.
            /// </summary>
            public readonly uint Print;

            public Port(Type type, string method, uint print, string follows)
            {
                Type = type;
                Method = method;
                Print = print;
                Follows = follows;
            }
        }
    }
}
