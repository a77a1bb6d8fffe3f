/*
 * Keeps the game working when it runs on FNA. Startup, run once early, points native loading at
 * the x64 folder, hooks FNA's log and sets FNA3D_FORCE_DRIVER. Ready later compares the driver
 * FNA3D logged with the requested one and lists the loaded FNA3D.dll and SDL3.dll. SaveTypeName
 * and SavedName rewrite assembly-qualified names going into and out of saves, so that Xna assembly
 * names read as FNA's and FNA's are written as the Xna assembly for the type. FrameworkNames does
 * further work when CoreCompat.Active.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
    // Under the Core build of the game, which is FNA rather than Xna: saved
    // type names are kept in Xna's spelling, the native libraries are loaded
    // from the x64 folder, FNA's log is routed to ours and a graphics driver
    // is chosen. On Xna none of this runs.
    public static class FnaMode
    {
        /// <summary>
        /// Decided once, from the name of the assembly that holds Game.
        /// </summary>
        public static readonly bool Active =
            typeof(Game).Assembly.GetName().Name == "FNA";

        /// <summary>
        /// FNA's full assembly name; it is the text matched and replaced in saved names.
        /// </summary>
        private static readonly string Fna = typeof(Game).Assembly.FullName;
        // A saved name that names one of Xna's assemblies is read as FNA's.
        public static string SaveTypeName(string name)
        {
            if (name == null) return name;
            if (CoreCompat.Active) name = FrameworkNames.Read(name);
            return Active && Xna.IsMatch(name) ? Xna.Replace(name, Fna) : name;
        }

        public static void SavedName(Type type, ref string typeName, ref string assembly)
        {
            // SaveGuard.Check runs for every type first, even a null one and even when neither
            // mode is on.
            SaveGuard.Check(type);
            if (!Active && !CoreCompat.Active || type == null) return;
            // The serializer left both names unset: the whole name is ours
            // to write, and only where FNA's types are involved.
            if (assembly == null && typeName == null)
            {
                if (!InvolvesFna(type)) return;
                string wt = WrittenTypeName(type);
                string wa = WrittenAssembly(type);
                // Names are set only when they differ from the type's own, so a type needing no
                // rewrite leaves both null.
                if (wt != type.FullName || wa != type.Assembly.FullName)
                {
                    typeName = wt;
                    assembly = wa;
                }
                return;
            }
            // An assembly already set to FNA's is mapped by namespace and type name, e.g.
            // Microsoft.Xna.Framework.Graphics.Texture2D is written with
            // Microsoft.Xna.Framework.Graphics.
            if (assembly == Fna) assembly = XnaAssembly(type.Namespace, type.Name);
            if (CoreCompat.Active)
            {
                assembly = FrameworkNames.Fix(assembly);
                typeName = FrameworkNames.Comparer(type, FrameworkNames.Fix(typeName));
            }
            // If the assembly is still the type's own after FrameworkNames.Fix, WrittenAssembly
            // supplies the name to write instead.
            if (assembly != null && CoreCompat.Active && assembly == type.Assembly.FullName)
                assembly = WrittenAssembly(type);
            // FNA's name can sit inside a type name's generic arguments; each "Namespace.Type,
            // <FNA>" in it becomes the same type with its Xna assembly.
            if (typeName != null && Active && typeName.Contains(Fna))
                typeName = FnaName.Replace(typeName, m => m.Groups[1].Value + "." + m.Groups[2].Value + ", " + XnaAssembly(m.Groups[1].Value, m.Groups[2].Value));
        }

        public static string WrittenAssembly(Type type)
        {
            string own = type.Assembly.FullName;
            if (Active && own == Fna) return XnaAssembly(type.Namespace, type.Name);
            // Types not in FNA go through FrameworkNames.Assembly, and fall back to their own
            // assembly name when that gives null.
            return FrameworkNames.Assembly(type) ?? own;
        }

        public static string WrittenTypeName(Type type)
        {
            if (CoreCompat.Active) return FrameworkNames.Name(type, WrittenAssembly);
            string n = type.FullName;
            return Active && n != null && n.Contains(Fna) ? FnaName.Replace(n, m => m.Groups[1].Value + "." + m.Groups[2].Value + ", " + XnaAssembly(m.Groups[1].Value, m.Groups[2].Value)) : n;
        }
        // One of Fna's own, or one with one of them among its own types'
        // (arguments and elements', to any depth).
        private static bool InvolvesFna(Type t)
        {
            if (!Active) return false;
            while (t.IsArray) t = t.GetElementType();
            if (t.Assembly.FullName == Fna) return true;
            return t.IsGenericType && Array.Exists(t.GetGenericArguments(), InvolvesFna);
        }
        private static readonly Regex Xna = new Regex(@"(Microsoft\.Xna\.Framework(\.\w+)?|WineMono\.FNA), Version=[\d.]+, Culture=neutral, PublicKeyToken=\w+");
        /// <summary>
        /// Group 1 is the namespace and group 2 the type name; escaping Fna keeps the dots and
        /// commas of the full name literal.
        /// </summary>
        private static readonly Regex FnaName = new Regex(@"(Microsoft\.Xna\.Framework(?:\.\w+)*)\.(\w+), " + Regex.Escape(Fna));
        private static string XnaAssembly(string ns, string name)
        {
            // Any namespace under Graphics maps to the Graphics assembly, and Game* types,
            // GraphicsDeviceManager and DrawableGameComponent in the root namespace map to Game.
            // Everything else, Input and Audio included, maps to the base assembly.
            string lib = ns != null && ns.StartsWith("Microsoft.Xna.Framework.Graphics") ? "Microsoft.Xna.Framework.Graphics"
                : ns == "Microsoft.Xna.Framework" && (name.StartsWith("Game") || name == "GraphicsDeviceManager"
                    || name == "DrawableGameComponent") ? "Microsoft.Xna.Framework.Game" : "Microsoft.Xna.Framework";
            return lib + ", Version=4.0.0.0, Culture=neutral, PublicKeyToken=842cf8be1de50553";
        }

        /// <summary>
        /// Adds the folder to Windows' DLL search, so it must be set before SDL3 or FNA3D is first
        /// loaded.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);
        /// <summary>
        /// The return is marshalled as one byte to match SDL3's bool.
        /// </summary>
        [DllImport("SDL3", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_SetHintWithPriority(string name, string value, int priority);
        [DllImport("SDL3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SDL_GetHint(string name);

        // The driver FNA3D reports, the one requested and who requested it.
        private static string fnaDriver, requested, requestedBy;

        /// <summary>
        /// This keeps Ready to one report per process.
        /// </summary>
        private static bool ready;

        // Written once, when the game is ready: the driver FNA3D reported
        // against the one requested.
        internal static void Ready()
        {
            if (ready || !Active) return;
            ready = true;
            string told = SdlHint("FNA3D_FORCE_DRIVER");
            string header = "graphics: FNA3D driver " + (fnaDriver ?? "SDLGPU (no \"FNA3D Driver\" line from FNA3D, which its SDL_GPU driver doesn't write)") + "; requested " + requested + " (" + requestedBy + "), SDL hint " + (told ?? "none") + "; " + Natives();
            // It counts as a match only when FNA3D named a driver and that name equals, ignoring
            // case, SDL's hint, or the requested one when there's no hint. So "D3D11" against a
            // hint of "d3d11" logs plainly, while no "FNA3D Driver" line always warns.
            if (fnaDriver != null && string.Equals(fnaDriver, told ?? requested, StringComparison.OrdinalIgnoreCase))
                Log.Write(header);
            else Log.Warn(header + ": not the driver requested (lines or flickering tiles in the world: docs Troubleshooting)");
        }

        // The native libraries actually loaded, with their versions.
        private static string Natives()
        {
            try
            {
                List<string> got = new List<string>();
                foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                {
                    string file = Path.GetFileName(m.FileName);
                    if (file.Equals("FNA3D.dll", StringComparison.OrdinalIgnoreCase)
                        || file.Equals("SDL3.dll", StringComparison.OrdinalIgnoreCase))
                        got.Add(m.FileName + (string.IsNullOrEmpty(m.FileVersionInfo.FileVersion) ? string.Empty : " " + m.FileVersionInfo.FileVersion));
                }
                return got.Count == 0 ? "FNA3D.dll/SDL3.dll not found among the loaded modules" : string.Join(", ", got);
            }
            catch (Exception e) { return "loaded modules unreadable (" + e.GetType().Name + ")"; }
        }

        // SDL's hint of that name, null where there isn't one, unreadable
        // said as such.
        private static string SdlHint(string name)
        {
            try
            {
                IntPtr p = SDL_GetHint(name);
                // A null pointer means no hint; otherwise the text is read as ANSI. A missing SDL3
                // or entry point lands in the catch, so callers always get text, not an exception.
                return p == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(p);
            }
            catch (Exception e) { return "unreadable (" + e.GetType().Name + ")"; }
        }

        public static void Startup()
        {
            if (!Active) return;
            // This runs before any native call so SDL3 and FNA3D are found in x64. RouteFnaLog
            // must run before FNA3D starts, or its "FNA3D Driver" line is missed and Ready warns.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) SetDllDirectory(Path.Combine(WorksHome.Folder, "x64"));
            Log.Write("64-bit FNA mode: " + Fna);
            RouteFnaLog();
            ForceDriver();
            DiagnosticsSettings();
        }

        // FNA's log into ours, prefixed; the driver FNA3D names is kept for
        // Ready.
        private static void RouteFnaLog()
        {
            FNALoggerEXT.LogInfo = m =>
            {
                // Only info messages are scanned; the driver is the rest of the line, trimmed,
                // e.g. "FNA3D Driver: D3D11" gives "D3D11".
                if (m != null && m.StartsWith("FNA3D Driver: ", StringComparison.Ordinal)) fnaDriver = m.Substring("FNA3D Driver: ".Length).Trim();
                Log.Write("fna: " + m);
            };
            FNALoggerEXT.LogWarn = m => Log.Warn("fna: " + m);
            FNALoggerEXT.LogError = m => Log.Error("fna: " + m);
        }

        // D3D11 unless the launch option -gldevice or the environment
        // variable names another driver.
        private static void ForceDriver()
        {
            string wanted = null;
            try
            {
                Microsoft.Xna.Framework.LaunchParameters lp = new Microsoft.Xna.Framework.LaunchParameters();
                // TryGetValue leaves wanted null when the option wasn't given.
                lp.TryGetValue("gldevice", out wanted);
            }
            catch (Exception e)
            {
                Log.Warn("FNA3D driver: the launch options can't be read (" + e.GetType().Name + ": " + e.Message + ")");
            }

            string env = Environment.GetEnvironmentVariable("FNA3D_FORCE_DRIVER");
            // The launch option beats the environment variable, which beats the D3D11 default.
            // Only the default is written, to the environment and SDL's hint, so a driver chosen
            // by the user is never overridden.
            if (!string.IsNullOrEmpty(wanted)) { requested = wanted; requestedBy = "launch option -gldevice"; }
            else if (!string.IsNullOrEmpty(env)) { requested = env; requestedBy = "set before the game started"; }
            else
            {
                requested = "D3D11"; requestedBy = "set by Works";
                Environment.SetEnvironmentVariable("FNA3D_FORCE_DRIVER", requested);
                try { SDL_SetHintWithPriority("FNA3D_FORCE_DRIVER", requested, 1); }
                catch (Exception e)
                {
                    Log.Warn("FNA3D driver: the SDL hint can't be set (" + e.GetType().Name + ": " + e.Message + "); only the environment variable");
                }
            }
            // The hint is read back at once so the log shows what SDL actually holds, or the
            // unreadable text when SDL3 can't be reached.
            string told = SdlHint("FNA3D_FORCE_DRIVER");
            Log.Write("FNA3D_FORCE_DRIVER " + requested + " (" + requestedBy + "); SDL's FNA3D_FORCE_DRIVER hint: " + (told ?? "none"));
        }

        // The diagnostics settings section is read once; where it can't be,
        // that's reported and the runtime is told to use the defaults.
        private static void DiagnosticsSettings()
        {
            // A successful read returns here; only a failing one goes on to the reflection below.
            try { ConfigurationManager.GetSection("system.diagnostics"); return; }
            catch (Exception e)
            {
                Log.Warn("diagnostics settings can't be loaded (" + e.GetBaseException().Message + "); using the defaults");
            }
            try
            {
                // This reaches a private static field of DiagnosticsConfiguration by reflection; a
                // failure there is logged, not thrown.
                Type dc = typeof(Trace).Assembly.GetType("System.Diagnostics.DiagnosticsConfiguration");
                FieldInfo f = dc.GetField("initState", BindingFlags.NonPublic | BindingFlags.Static);
                f.SetValue(null, Enum.ToObject(f.FieldType, 2));
            }
            catch (Exception e) { Log.Warn("diagnostics settings: " + e.Message); }
        }
    }
}
