/*
 * Resolves assembly references by name for Mono.Cecil, first through a fixed map of well-known
 * libraries and then by probing a list of folders built once per instance. Resolve checks the name
 * cache, asks Fixed for a known path, and otherwise walks the folder list, where names matched by
 * NotFromFolders are only accepted from the mod folder or its lib subfolder. Every outcome,
 * including a failed lookup stored as null, is cached until Dispose releases the loaded
 * definitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Cecil;

namespace UnderRailWorks.Internal
{
    // resolves referenced assemblies (BepInEx core, the FNA/Harmony shims inside the
    // game folder, the game itself, etc.) against the locations that actually exist
    // on this machine
    internal sealed class ModResolver : IAssemblyResolver, IDisposable
    {
        /// <summary>
        /// Keyed by simple assembly name ignoring case, so "FNA" and "fna" share one entry; values
        /// may be null, which records a lookup that already failed so it is not repeated.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, AssemblyDefinition> cache =
            new System.Collections.Generic.Dictionary<string, AssemblyDefinition>(
                StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Generic.List<string> dirs;
        private readonly string modFolder;
        private readonly string modLib;

        public ModResolver(string modFolder)
        {
            // The search folders are fixed at construction, so a folder created later is never
            // probed by this instance.
            this.dirs = System.Linq.Enumerable.ToList(Dirs(modFolder));
            // With a null mod folder both fields become empty strings, which never equal an entry
            // in dirs because Dirs drops empty names, so no folder counts as a mod folder.
            this.modFolder = modFolder ?? string.Empty;
            this.modLib = modFolder == null ? string.Empty : Path.Combine(modFolder, "lib");
        }

        /// <summary>
        /// Adds candidates in this order: runtime folder, Windows Forms folder, WorksHome.Folder
        /// and its xna subfolder, the mod folder and its lib subfolder, then the app domain base;
        /// Resolve takes the first folder holding a match. Empty or absent folders are dropped and
        /// case-insensitive duplicates removed.
        /// </summary>
        internal static IEnumerable<string> Dirs(string modFolder)
        {
            var list = new System.Collections.Generic.List<string>();
            list.Add(Path.GetDirectoryName(typeof(object).Assembly.Location));
            // the folder holding System.Windows.Forms
            try { list.Add(Path.GetDirectoryName(typeof(System.Windows.Forms.Form).Assembly.Location)); } catch { }
            list.Add(WorksHome.Folder);
            // the FNA assemblies live in xna\
            list.Add(Path.Combine(WorksHome.Folder, "xna"));
            if (modFolder != null)
            {
                list.Add(modFolder);
                list.Add(Path.Combine(modFolder, "lib"));
            }
            list.Add(AppDomain.CurrentDomain.BaseDirectory);
            return System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Where(list, d => !string.IsNullOrEmpty(d) && Directory.Exists(d)),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps well-known names to one exact path, and null means the folders must be searched.
        /// Example: "Microsoft.Xna.Framework.Graphics" gives
        /// WorksHome.Folder\xna\Microsoft.Xna.Framework.Graphics.dll when that file exists, else
        /// the file of the loaded assembly holding Vector2.
        /// </summary>
        private static string Fixed(string name)
        {
            Func<System.Reflection.Assembly, string> loc = a =>
            {
                try { return a.Location; }
                catch { return null; } // dynamic assemblies have no location
            };
            // These names point at files this process already loaded, so inspected mods see the
            // same Harmony, Cecil, host and FNA builds; when loc yields null, Resolve falls back
            // to the folder search.
            if (name.Equals("0Harmony", StringComparison.OrdinalIgnoreCase))
                return loc(typeof(HarmonyLib.Harmony).Assembly);
            if (name.Equals("Mono.Cecil", StringComparison.OrdinalIgnoreCase))
                return loc(typeof(Mono.Cecil.ModuleDefinition).Assembly);
            if (name.Equals("UnderRailWorks", StringComparison.OrdinalIgnoreCase))
                return loc(typeof(ModResolver).Assembly);
            if (name.Equals("FNA", StringComparison.OrdinalIgnoreCase))
                return loc(typeof(Microsoft.Xna.Framework.Vector2).Assembly);
            // Both names map to the file of the assembly that holds tb.
            if (name.Equals("underrail", StringComparison.OrdinalIgnoreCase)
                || name.Equals("UnderRail.Game", StringComparison.OrdinalIgnoreCase))
                return loc(typeof(tb).Assembly);
            // This path is built without checking the file; if it is missing, Resolve sees a
            // non-null path, skips the folder search, and caches null.
            if (name.Equals("BepInEx.Core", StringComparison.OrdinalIgnoreCase)
                || name.Equals("BepInEx.NET.Common", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(WorksHome.Folder, "bepinex",
                    (name.Equals("BepInEx.Core", StringComparison.OrdinalIgnoreCase) ? "BepInEx.Core" : "BepInEx.NET.Common") + ".dll");
            if (name.StartsWith("Microsoft.Xna.Framework", StringComparison.OrdinalIgnoreCase))
            {
                string shim = Path.Combine(WorksHome.Folder, "xna", name + ".dll");
                return File.Exists(shim) ? shim : loc(typeof(Microsoft.Xna.Framework.Vector2).Assembly);
            }
            return null;
        }

        /// <summary>
        /// Names such as "MonoMod.Utils" or "BepInEx.Preloader" are probed only in the mod folder
        /// and its lib subfolder. 0Harmony, Mono.Cecil and the two BepInEx core names normally get
        /// a path from Fixed first, so this mostly governs the remaining names.
        /// </summary>
        internal static bool NotFromFolders(string name)
        {
            return name.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("MonoMod", StringComparison.OrdinalIgnoreCase)
                || name.Equals("0Harmony", StringComparison.OrdinalIgnoreCase)
                || name.Equals("SemanticVersioning", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Mono.Cecil", StringComparison.OrdinalIgnoreCase);
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name)
        {
            return Resolve(name, new ReaderParameters());
        }

        public AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (name == null)
                return null;
            AssemblyDefinition def;
            // A hit returns even a cached null, so a name that failed once keeps failing for this
            // instance.
            if (cache.TryGetValue(name.Name, out def))
                return def;
            string path = Fixed(name.Name);
            if (path == null)
            {
                foreach (var dir in dirs)
                {
                    // Example: for "MonoMod.RuntimeDetour" every shared folder is skipped and only
                    // the mod folder and its lib subfolder are probed.
                    bool isModDir = dir.Equals(modFolder, StringComparison.OrdinalIgnoreCase)
                        || dir.Equals(modLib, StringComparison.OrdinalIgnoreCase);
                    if (NotFromFolders(name.Name) && !isModDir)
                        continue;
                    // Within each folder .dll is tried before .exe.
                    foreach (var ext in new[] { ".dll", ".exe" })
                    {
                        string candidate = Path.Combine(dir, name.Name + ext);
                        if (File.Exists(candidate)) { path = candidate; break; }
                    }
                    if (path != null)
                        break;
                }
            }
            def = null;
            if (path != null && File.Exists(path))
            {
                try
                {
                    // Passing this resolver sends the loaded assembly's own references through the
                    // same cache; Deferred mode reads metadata lazily, on access.
                    def = AssemblyDefinition.ReadAssembly(path, new ReaderParameters
                    {
                        AssemblyResolver = this,
                        ReadingMode = ReadingMode.Deferred,
                    });
                }
                catch (BadImageFormatException)
                {
                    // not a managed assembly
                }
            }
            // Stored even when null, so missing or unreadable assemblies are not searched again.
            cache[name.Name] = def;
            return def;
        }

        /// <summary>
        /// Disposes every definition loaded through this resolver, including those Cecil requested
        /// while reading other assemblies, then empties the cache so later Resolve calls reload
        /// from disk.
        /// </summary>
        public void Dispose()
        {
            foreach (var def in cache.Values)
                if (def != null)
                    def.Dispose();
            cache.Clear();
        }
    }
}
