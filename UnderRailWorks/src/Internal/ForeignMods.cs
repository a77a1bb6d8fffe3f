/*
 * Collects mods made for another loader from two kinds of files and later runs them inside the
 * game process. Find scans the BepInEx plugins folder and, unless a mod manager profile is in use,
 * the game folder's executables. InFolder applies the same two readers to a pack's folder.
 * ReadPlugin and ReadLauncher inspect files with Mono.Cecil without loading them, building one
 * ModInfo per mod with a ForeignMod record of kind, file and class names. Twins then marks a
 * launcher that duplicates an enabled plugin, and Load runs each accepted mod, counting Harmony's
 * patch owners before and after so a failing mod's new patches can be removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Mono.Cecil;

namespace UnderRailWorks.Internal
{
    // Mods made for other loaders: BepInEx plugins (a [BepInPlugin] class deriving from BepInEx's BasePlugin),
    // registered through BepInEx's PluginInfo and loaded, and launcher mods (an .exe that references
    // Underrail and calls Assembly.EntryPoint), whose entry point Works runs inside the game.
    internal static class ForeignMods
    {
        /// <summary>
        /// These two strings are stored in ForeignMod.Kind and compared in Twins and Load to choose
        /// how a mod is matched and started; they also appear in log lines.
        /// </summary>
        internal const string Plugin = "BepInEx plugin";
        internal const string Launcher = "launcher";

        // the BepInEx folder beside the mods folder
        internal static string BepInExRoot
        {
            // Built from the mods folder's full path, so a relative mods folder still resolves to
            // a BepInEx folder in the mods folder's parent.
            get { return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ModLoader.ModsFolder)), "BepInEx"); }
        }

        // BepInEx's own libraries and those it ships with: never plugins of their own.
        private static readonly HashSet<string> BepInExOwn = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BepInEx", "BepInEx.Core", "BepInEx.NET.Common", "BepInEx.NET.CoreCLR", "BepInEx.NET.Framework.Launcher",
            "BepInEx.Preloader", "BepInEx.Preloader.Core", "BepInEx.Preloader.Unity", "BepInEx.Unity", "BepInEx.Unity.Mono",
            "BepInEx.Unity.Mono.Preloader", "BepInEx.Unity.IL2CPP", "BepInEx.Harmony", "BepInEx.Debug",
            "SemanticVersioning", "HarmonyXInterop", "0Harmony20"
        };

        private static bool NotAPlugin(string name)
        {
            // The file name is matched without its extension. The MonoMod and Mono.Cecil checks
            // are prefixes, so any assembly whose name starts with them is skipped, as are names
            // ModCode.Shared reports and names in the fixed set above.
            return ModCode.Shared(name) || BepInExOwn.Contains(name)
                || name.StartsWith("MonoMod", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Mono.Cecil", StringComparison.OrdinalIgnoreCase);
        }

        // a plugin's id from its name: characters that aren't id characters become '_', capped at 64.
        internal static string IdFor(string text)
        {
            string s = text ?? string.Empty;
            // Each character failing ModIds.IdChar becomes '_'.
            char[] kept = s.Select(c => ModIds.IdChar(c) ? c : '_').ToArray();
            // Leading and trailing underscores left by that replacement are removed.
            string id = new string(kept).Trim('_');
            // An empty result, or one not starting with a letter or digit, gets a "p" prefix, so
            // null or a guid made only of replaced characters gives "p".
            if (id.Length == 0 || !char.IsLetterOrDigit(id[0])) id = "p" + id;
            // The cap is applied after the prefix: a 70-character id keeps its first 64
            // characters.
            return id.Length > 64 ? id.Substring(0, 64) : id;
        }

        internal static List<ModInfo> Find()
        {
            List<ModInfo> found = new List<ModInfo>();

            // BepInEx's plugins folder beside the mods folder.
            string plugins = Path.Combine(BepInExRoot, "plugins");
            // A missing plugins folder only skips this block; the patchers check and the launcher
            // scan below still run.
            if (Directory.Exists(plugins))
            {
                Log.Write("mods: BepInEx plugins from " + plugins);
                string[] dlls;
                // A listing failure is logged and treated as an empty folder, so the scan goes on.
                try { dlls = Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories); }
                catch (Exception e) { Log.Warn("mods: " + plugins + ": " + e.Message); dlls = new string[0]; }
                // Sorting case-insensitively keeps the order of found mods the same from run to
                // run, whatever order the file system returns.
                foreach (string dll in dlls.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    List<ModInfo> plugin = ReadPlugin(dll);
                    // ReadPlugin gives null for a file that is not a plugin, and otherwise a list,
                    // because one DLL may declare several plugins.
                    if (plugin != null) found.AddRange(plugin);
                }
            }
            // The patchers folder is only reported, never read. Any error while checking it is
            // swallowed, since it can only affect a warning.
            try
            {
                string patchers = Path.Combine(BepInExRoot, "patchers");
                if (Directory.Exists(patchers) && Directory.GetFiles(patchers, "*.dll", SearchOption.AllDirectories).Length > 0)
                    Log.Warn("mods: " + patchers + " has BepInEx preloader patchers: Works doesn't run them (only plugins)");
            }
            catch { }

            // the game's own folder's launchers: a mod manager profile gets its launchers through its own
            // profile folder (--mods-path), never through the game folder.
            string gameFolder = AppDomain.CurrentDomain.BaseDirectory;
            // In managed mode the game folder's executables are never scanned, and the game
            // folder's own plugins folder is only counted for the log message.
            if (ModLoader.Managed)
            {
                string gamePlugins = Path.Combine(gameFolder, "BepInEx", "plugins");
                int inGame = 0;
                try
                {
                    // The count is taken only when the game folder's plugins folder differs from
                    // the one already scanned. Both are compared as full paths without trailing
                    // separators and ignoring case, so the scanned folder is not reported as
                    // unused.
                    if (Directory.Exists(gamePlugins)
                        && !Path.GetFullPath(gamePlugins).TrimEnd('\\', '/').Equals(
                            Path.GetFullPath(plugins).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                        inGame = Directory.GetFiles(gamePlugins, "*.dll", SearchOption.AllDirectories).Length;
                }
                catch { }
                Log.Write(inGame > 0
                    ? "mods: " + gamePlugins + " (" + inGame + " DLLs) and the game folder's launcher exes aren't used: a mod manager profile (--mods-path) has its own BepInEx\\plugins"
                    : "mods: the game folder's launcher exes aren't used: a mod manager profile (--mods-path) holds its own mods");
            }
            else
            {
                string[] exes;
                // If the game folder can't be listed, no launchers are found.
                try { exes = Directory.GetFiles(gameFolder, "*.exe"); } catch { exes = new string[0]; }
                foreach (string exe in exes.OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
                {
                    // Passing true marks the launcher as found in the game folder, which makes
                    // ReadLauncher give it StartsOff.
                    ModInfo launcher = ReadLauncher(exe, true); // no Works pack beside it: it's a game-folder launcher mod
                    if (launcher != null) found.Add(launcher);
                }
            }
            return found;
        }

        // the foreign mods among a folder's files (a Works pack's "code" folder): the same readings.
        internal static List<ModInfo> InFolder(string folder)
        {
            // Any exception, a missing folder included, ends the scan with a warning, and the mods
            // read up to that point are still returned.
            List<ModInfo> found = new List<ModInfo>();
            try
            {
                // DLLs are searched in all subfolders, but executables are taken only from the
                // folder's top level.
                foreach (string file in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    List<ModInfo> plugin = ReadPlugin(file);
                    if (plugin != null) found.AddRange(plugin);
                }
                foreach (string file in Directory.GetFiles(folder, "*.exe").OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    // Passing false means a launcher inside a pack does not start switched off.
                    ModInfo launcher = ReadLauncher(file, false); // inside a pack: an add-on of a Works mod (or a manager pack): ordinary
                    if (launcher != null) found.Add(launcher);
                }
            }
            catch (Exception e) { Log.Warn("mods: " + folder + ": " + e.Message); }
            return found;
        }

        // whether a file is worth reading: not empty, not a library of BepInEx's or Works', a managed assembly
        private static bool Readable(string file)
        {
            // A zero-length file, or one whose size can't be read, is rejected before the name and
            // managed-assembly checks run.
            try { if (new FileInfo(file).Length == 0) return false; } catch { return false; }
            if (NotAPlugin(Path.GetFileNameWithoutExtension(file)))
            {
                Log.Debug("mods: " + file + ": BepInEx's, HarmonyX's or Works' own library, not a plugin");
                return false;
            }
            // Passing this check doesn't guarantee the file reads: both readers still catch
            // reading failures themselves.
            return ModInfo.IsManaged(file);
        }

        // whether a type is BepInEx's own BasePlugin (by name and by the assembly it comes from)
        private static bool IsBasePlugin(TypeReference t)
        {
            // Both the full type name and the scope name must match, so a class with the same name
            // in another assembly is not taken for BasePlugin.
            return t != null && t.FullName == "BepInEx.NET.Common.BasePlugin"
                && t.Scope != null && t.Scope.Name == "BepInEx.NET.Common";
        }

        // one mod per [BepInPlugin] class deriving from BasePlugin (a DLL can carry more than one plugin), or null
        private static List<ModInfo> ReadPlugin(string dll)
        {
            if (!Readable(dll)) return null;
            try
            {
                // The resolver looks in the DLL's own folder, and deferred reading loads metadata
                // only as it is touched. Both are disposed on every exit, the early null return
                // included.
                using (ModResolver resolver = new ModResolver(Path.GetDirectoryName(dll)))
                using (ModuleDefinition m = ModuleDefinition.ReadModule(dll, new ReaderParameters { ReadingMode = ReadingMode.Deferred, AssemblyResolver = resolver }))
                {
                    List<TypeDefinition> classes = new List<TypeDefinition>();
                    // GetTypes also lists nested types, so a nested plugin class is found too.
                    foreach (TypeDefinition t in m.GetTypes())
                    {
                        // Abstract classes and classes without [BepInPlugin] are skipped.
                        if (t.IsAbstract || !t.CustomAttributes.Any(a => a.AttributeType.FullName == "BepInEx.BepInPlugin")) continue;
                        TypeReference b = t.BaseType;
                        int depth = 0;
                        // Walks up the base-type chain for at most about 20 steps. A base type is
                        // resolved only when it belongs to this module, so a chain that reaches a
                        // class from another assembly ends there unless that class is BasePlugin
                        // itself.
                        while (b != null && !IsBasePlugin(b) && depth++ < 20)
                        {
                            TypeDefinition parent = b.Scope == m ? b.Resolve() : null;
                            b = parent != null ? parent.BaseType : null;
                        }
                        if (IsBasePlugin(b)) classes.Add(t);
                    }
                    // A DLL with no qualifying class gives null, like an unreadable one, so
                    // callers add nothing.
                    if (classes.Count == 0) return null;
                    List<ModInfo> all = new List<ModInfo>();
                    foreach (TypeDefinition cls in classes)
                    {
                        CustomAttribute meta = cls.CustomAttributes.First(a => a.AttributeType.FullName == "BepInEx.BepInPlugin");
                        // Reads a constructor argument as a string, giving null when it is absent
                        // or not a string. Position 0 is the guid, 1 the name and 2 the version.
                        Func<int, string> arg = i => meta.ConstructorArguments.Count > i ? meta.ConstructorArguments[i].Value as string : null;
                        // Without a guid the DLL's file name is used; that value also becomes Name
                        // when the attribute gives none.
                        string guid = arg(0) ?? Path.GetFileNameWithoutExtension(dll);
                        ModInfo mod = new ModInfo
                        {
                            Id = IdFor(guid),
                            Name = arg(1) ?? guid,
                            Folder = Path.GetDirectoryName(dll),
                            Version = ModInfo.ParseVersion(arg(2)),
                            VersionPre = ModIds.PreOf(arg(2)),
                            Author = AssemblyText(m, "System.Reflection.AssemblyCompanyAttribute"),
                            Description = AssemblyText(m, "System.Reflection.AssemblyDescriptionAttribute") ?? "A BepInEx plugin (" + Shown(dll) + ")"
                        };
                        // Types holds this one class's full name, so Load creates exactly this
                        // class. Several plugins in one DLL share File, but each gets its own
                        // record.
                        mod.Foreign = new ForeignMod { Kind = Plugin, File = dll, Guid = guid };
                        mod.Foreign.Types.Add(cls.FullName);
                        // the attributes' ids (plain ids, what the rest of Works compares)
                        List<ModDependency> requires = new List<ModDependency>(), optional = new List<ModDependency>(), incompatible = new List<ModDependency>();
                        List<string> processes = new List<string>();
                        foreach (CustomAttribute a in cls.CustomAttributes)
                        {
                            Mono.Collections.Generic.Collection<CustomAttributeArgument> args;
                            // Reading an attribute's arguments can throw; a failure skips only
                            // that attribute, with a warning, and the others are still read.
                            try { args = a.ConstructorArguments; }
                            catch (Exception e) { Log.Warn("mods: " + Shown(dll) + ": " + cls.Name + "'s [" + a.AttributeType.Name + "] couldn't be read (" + e.Message + "): ignored"); continue; }
                            string v = args.Count > 0 ? args[0].Value as string : null;
                            // Only attributes whose first argument is a string are considered.
                            if (v == null) continue;
                            switch (a.AttributeType.FullName)
                            {
                                case "BepInEx.BepInDependency":
                                    // The dependency is optional when the second argument is an
                                    // int with the 2 bit set; otherwise, including when there is
                                    // no second argument, it is required. Ids go through IdFor so
                                    // they compare equal to the Ids given to plugins.
                                    bool soft = args.Count > 1 && args[1].Value is int && ((int)args[1].Value & 2) != 0;
                                    (soft ? optional : requires).Add(new ModDependency { Id = IdFor(v) });
                                    break;
                                case "BepInEx.BepInIncompatibility": incompatible.Add(new ModDependency { Id = IdFor(v) }); break;
                                case "BepInEx.BepInProcess": processes.Add(v); break; // e.g. [BepInProcess("Underrail.exe")]
                            }
                        }
                        mod.Requires = requires;
                        mod.Optional = optional;
                        mod.Incompatible = incompatible;
                        // Process names are compared without extension and ignoring case. No
                        // process attribute at all means no restriction, while a list naming only
                        // other programs gives the mod an error rather than dropping it, so it
                        // still appears with a reason.
                        if (processes.Count > 0 && !processes.Any(p => Path.GetFileNameWithoutExtension(p).Equals("underrail", StringComparison.OrdinalIgnoreCase)))
                            mod.Error = "a BepInEx plugin for another program (" + string.Join(", ", processes.ToArray()) + ")";
                        all.Add(mod);
                    }
                    // Several plugins from one DLL are logged once, listing every id.
                    if (classes.Count > 1) Log.Write("mods: " + Shown(dll) + " has " + classes.Count + " plugins (" + string.Join(", ", all.Select(x => x.Id).ToArray()) + "): each is a mod of its own");
                    return all;
                }
            }
            catch (Exception e)
            {
                // Any reading failure becomes a warning and null, so one bad DLL doesn't stop the
                // scan.
                Log.Warn("mods: " + Shown(dll) + " couldn't be read (" + e.Message + "): not loaded");
                return null;
            }
        }

        // an exe that references the game and calls Assembly.EntryPoint: a launcher mod, or null
        private static ModInfo ReadLauncher(string exe, bool inGameFolder)
        {
            string name = Path.GetFileNameWithoutExtension(exe);
            // The game's own executable, matched by name ignoring case, is never treated as a
            // launcher.
            if (name.Equals("underrail", StringComparison.OrdinalIgnoreCase)) return null;
            if (!Readable(exe)) return null;
            try
            {
                // No resolver is given here: the checks below read only the module's own
                // references and metadata.
                using (ModuleDefinition m = ModuleDefinition.ReadModule(exe, new ReaderParameters { ReadingMode = ReadingMode.Deferred }))
                {
                    // a game launcher: it imports the game's assembly and gets its entry point
                    bool gameLauncher = m.EntryPoint != null
                        && m.AssemblyReferences.Any(a => a.Name.Equals("underrail", StringComparison.OrdinalIgnoreCase))
                        && m.GetMemberReferences().Any(r => r.Name == "get_EntryPoint" && r.DeclaringType != null && r.DeclaringType.FullName == "System.Reflection.Assembly");
                    if (!gameLauncher) return null;
                    ModInfo mod = new ModInfo
                    {
                        Id = IdFor(name),
                        Name = AssemblyText(m, "System.Reflection.AssemblyTitleAttribute") ?? AssemblyText(m, "System.Reflection.AssemblyProductAttribute") ?? name,
                        Folder = Path.GetDirectoryName(exe),
                        Version = ModInfo.Norm(m.Assembly.Name.Version),
                        Author = AssemblyText(m, "System.Reflection.AssemblyCompanyAttribute"),
                        Description = "A launcher mod (" + Path.GetFileName(exe) + "): Works runs it inside the game, so start the game as usual"
                    };
                    mod.Foreign = new ForeignMod { Kind = Launcher, File = exe };
                    // A launcher found in the game folder starts switched off; one inside a pack
                    // starts normally.
                    mod.StartsOff = inGameFolder;
                    if (inGameFolder) mod.Description += " (in the game folder: starts switched off; switch it on here)";
                    return mod;
                }
            }
            catch (Exception e) { Log.Debug("mods: " + exe + ": " + e.Message); return null; }
        }

        private static string AssemblyText(ModuleDefinition module, string attribute)
        {
            // Takes the first assembly attribute with that name and reads its first constructor
            // argument as a string.
            CustomAttribute a = module.Assembly.CustomAttributes.FirstOrDefault(x => x.AttributeType.FullName == attribute);
            string v = a != null && a.ConstructorArguments.Count > 0 ? a.ConstructorArguments[0].Value as string : null;
            // Blank text gives null, so callers fall through to their next choice with ??; other
            // text is trimmed.
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }

        // for the log only: a path under the game folder (the mods folder's "..") is shown relative to it
        internal static string Shown(string file)
        {
            // For example, with a mods folder Game\Mods, the folder becomes Game\, and
            // Game\BepInEx\plugins\a.dll is shown as BepInEx\plugins\a.dll. The trailing separator
            // keeps a path like Game2\a.dll from matching, and a file outside the folder shows its
            // full path.
            string folder = Path.GetFullPath(Path.GetDirectoryName(Path.GetFullPath(ModLoader.ModsFolder))).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(file);
            return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase) ? full.Substring(folder.Length) : full;
        }

        // a launcher that patches with the same Harmony id as an enabled plugin is the same mod twice:
        // the plugin runs, the launcher gets an error.
        internal static void Twins(List<ModInfo> all)
        {
            // Only launchers without an error, and enabled plugins without an error, take part; if
            // either list is empty, no file is read.
            List<ModInfo> launchers = all.Where(m => m.Foreign != null && m.Foreign.Kind == Launcher && m.Error == null).ToList();
            if (launchers.Count == 0) return;
            List<ModInfo> plugins = all.Where(m => m.Foreign != null && m.Foreign.Kind == Plugin && m.Enabled && m.Error == null).ToList();
            if (plugins.Count == 0) return;
            Dictionary<string, HashSet<string>> idsOf = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Caches each file's Harmony ids, so a DLL holding several plugins, or compared
            // against every launcher, is read only once.
            Func<string, HashSet<string>> ids = file => { HashSet<string> v; if (!idsOf.TryGetValue(file, out v)) idsOf[file] = v = HarmonyIds(file); return v; };
            foreach (ModInfo l in launchers)
            {
                HashSet<string> mine = ids(l.Foreign.File);
                // A launcher in which no Harmony id was found can't be matched to a plugin.
                if (mine.Count == 0) continue;
                foreach (ModInfo p in plugins)
                {
                    // Matches when a launcher id equals the plugin's guid, or the guid with the
                    // "BepInEx.Plugin." prefix, or any id built in the plugin's DLL. For example,
                    // guid "a.b" matches a launcher id "BepInEx.Plugin.a.b".
                    string shared = mine.FirstOrDefault(x => x == p.Foreign.Guid || x == "BepInEx.Plugin." + p.Foreign.Guid || ids(p.Foreign.File).Contains(x));
                    if (shared == null) continue;
                    // Only the launcher gets the error; the plugin is left as it is, and the first
                    // matching plugin ends the search for this launcher.
                    l.Error = "the same mod as the BepInEx plugin " + p.Name + " (both patch with Harmony id " + shared + "): only the plugin runs; remove " + Path.GetFileName(l.Foreign.File) + " (" + Where(l) + ")";
                    break;
                }
            }
        }

        // the Harmony ids of one DLL's new Harmony("...") (one level deep: what `Harmony harmony = new Harmony(ID)` gets)
        private static HashSet<string> HarmonyIds(string file)
        {
            // Ordinal comparison, so ids that differ only in case stay distinct.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                using (ModuleDefinition m = ModuleDefinition.ReadModule(file, new ReaderParameters { ReadingMode = ReadingMode.Deferred }))
                    foreach (TypeDefinition t in m.GetTypes())
                        foreach (MethodDefinition me in t.Methods.Where(x => x.HasBody))
                        {
                            Mono.Collections.Generic.Collection<Mono.Cecil.Cil.Instruction> ins = me.Body.Instructions;
                            // Starts at 1 so the previous instruction always exists.
                            for (int i = 1; i < ins.Count; i++)
                            {
                                MethodReference ctor = ins[i].Operand as MethodReference;
                                // Only a newobj calling a constructor of HarmonyLib.Harmony is
                                // considered.
                                if (ins[i].OpCode.Code != Mono.Cecil.Cil.Code.Newobj || ctor == null || ctor.DeclaringType.FullName != "HarmonyLib.Harmony") continue;
                                // The id counts only when a string literal is loaded immediately
                                // before the constructor call; an id computed at run time or read
                                // from a field is not found.
                                if (ins[i - 1].OpCode.Code == Mono.Cecil.Cil.Code.Ldstr) ids.Add((string)ins[i - 1].Operand);
                            }
                        }
            }
            catch (Exception e) { Log.Debug("mods: " + file + ": Harmony ids not read: " + e.Message); }
            // On a read failure, the ids collected so far are returned, possibly none.
            return ids;
        }

        // for the log: where a mod is
        internal static string Where(ModInfo m)
        {
            // A foreign mod is shown by its file; any other mod by its folder's name.
            return m.Foreign != null ? Shown(m.Foreign.File) : Path.GetFileName(m.Folder);
        }

        // called once a mod has been accepted: the code runs, a failure is caught and reported on the
        // mod's card (the rest of the game goes on)
        internal static void Load(ModInfo mod)
        {
            // The steps run in order: scan, load the assembly, set the instance, snapshot patch
            // owners, run the code and compare owners. Every failure sets mod.Error and returns
            // without throwing.
            ForeignMod f = mod.Foreign;

            // the mod's own scan (before its code runs: an incompatible mod is a report, not a crash)
            ModCheck.Result found;
            // An exception from the scan and a scan that reports an error both stop loading before
            // any of the mod's code is loaded.
            try { found = ModCheck.Scan(mod, f.File); }
            catch (Exception e) { mod.Error = "couldn't check " + Path.GetFileName(f.File) + " against this Works (" + e.Message + ")"; Log.Write("mods: " + mod.Id + " not loaded: " + mod.Error); return; }
            if (found.Error != null) { mod.Error = found.Error; Log.Write("mods: " + mod.Id + " not loaded (" + Path.GetFileName(f.File) + "): " + found.Error); return; }
            // Warnings are deduplicated and joined with "; " but don't stop loading.
            if (found.Warnings.Count > 0) mod.Warning = string.Join("; ", found.Warnings.Distinct().ToArray());

            Assembly assembly;
            // A load failure logs the whole exception but puts only its message on the mod.
            try { assembly = ModCode.Load(mod, f.File, false); }
            catch (Exception e) { mod.Error = "failed: " + e.Message; Log.Write("mods: " + mod.Id + " failed (" + Path.GetFileName(f.File) + "): " + e); return; }

            // the mod's own object for the code that asks for one
            object pack = mod.Instance = ContentPacks.Mod(mod);
            // The snapshot is taken after the assembly loads and just before its code runs, so
            // only patches made by the mod's own code count as new.
            Dictionary<string, int> before = Owners();
            try
            {
                if (f.Kind == Launcher)
                {
                    MethodInfo entry = assembly.EntryPoint;
                    if (entry == null) throw new InvalidOperationException("no entry point");
                    // An entry point without parameters gets no arguments; otherwise it gets one
                    // empty string array, as Main(string[]) expects.
                    entry.Invoke(null, entry.GetParameters().Length == 0 ? null : new object[] { new string[0] });
                }
                else
                {
                    // each plugin class is registered with BepInEx's PluginInfo, then its Load runs
                    Assembly bepInEx = ModCode.SharedAssembly("BepInEx.Core");
                    // Found through BepInEx.Core as ModCode.SharedAssembly returns it; a missing
                    // type or method fails here and is reported as the mod's error.
                    Type pluginInfo = bepInEx.GetType("BepInEx.PluginInfo");
                    MethodInfo register = pluginInfo.GetMethod("Register");
                    foreach (string typeName in f.Types)
                    {
                        // Passing true makes a missing class throw rather than return null; Cecil's
                        // nested name Outer/Inner is Outer+Inner to reflection.
                        Type type = assembly.GetType(typeName.Replace('/', '+'), true);
                        // Passing true also allows a non-public constructor; each plugin is
                        // registered with its file before its Load runs.
                        object plugin = Activator.CreateInstance(type, true);
                        register.Invoke(null, new object[] { plugin, f.File });
                        // Only a public, instance, parameterless Load is looked up.
                        type.GetMethod("Load", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null).Invoke(plugin, null);
                    }
                }
                mod.Loaded = true;
                // Ids that are new, or that now cover more patched methods than before, are
                // listed; this is used only for the log.
                List<string> fresh = Owners().Where(kv => !before.ContainsKey(kv.Key) || before[kv.Key] < kv.Value).Select(kv => kv.Key).ToList();
                Log.Write("mods: loaded " + mod.Id + " " + mod.VersionText + " (" + f.Kind + ", " + Shown(f.File) + ")" + (fresh.Count > 0 ? ", Harmony ids: " + string.Join(", ", fresh.ToArray()) : string.Empty));
            }
            catch (Exception e)
            {
                // Exceptions from the mod's code arrive wrapped in TargetInvocationException by
                // reflection, so the inner one is the one reported.
                Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                mod.Error = "failed: " + inner.Message;
                mod.Loaded = false;
                Log.Write("mods: " + mod.Id + " failed (" + f.Kind + ", " + Path.GetFileName(f.File) + "): " + inner);
                // its patches come back off (every Harmony id that wasn't patching before it ran)
                foreach (string id in Owners().Keys.Where(k => !before.ContainsKey(k)).ToList())
                {
                    // Only ids absent from the snapshot are removed; an id that already patched
                    // before keeps all of its patches, new ones included. Each id is tried
                    // separately, so one failure doesn't stop the rest.
                    try { new Harmony("UnderRailWorks.foreign").UnpatchAll(id); Log.Write("mods: " + mod.Id + ": its patches (Harmony id " + id + ") removed"); }
                    catch (Exception un) { Log.Warn("mods: " + mod.Id + ": unpatching " + id + ": " + un.Message); }
                }
            }
        }

        // Harmony ids mapped to how many method patches carry them
        private static Dictionary<string, int> Owners()
        {
            // Each patched method adds one to every owner id its patch info lists. Any error
            // yields whatever was counted up to that point.
            Dictionary<string, int> owners = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                foreach (MethodBase method in Harmony.GetAllPatchedMethods())
                {
                    Patches info = Harmony.GetPatchInfo(method);
                    if (info == null) continue;
                    foreach (string id in info.Owners) { int c = 0; owners.TryGetValue(id, out c); owners[id] = c + 1; }
                }
            }
            catch { }
            return owners;
        }
    }
}
