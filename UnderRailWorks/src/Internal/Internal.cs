/*
 * Tracks which mod's code is running and what each mod adds, so its changes and interface can be
 * undone, and loads each mod's assemblies into its own load context. When that context fails to
 * find a name, ModCode.Resolve looks among the shared game, engine and patching assemblies, then
 * the mod's folder, then its dependencies', then any loaded mod. NativeDlls does the same for
 * native libraries, using ModCode's record of which mod an assembly was loaded for. The
 * load-context API is reached by reflection, so each step falls back or does nothing where that
 * API is missing. Release clears a mod's tables and unloads its context, so a later Load starts a
 * fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks.Internal {
    // The mod whose code is running (Current). What it adds to shared tables (Leaves) and the UI
    // it puts up (Own) are recorded, so they can be taken back when it is switched off or reloaded
    // (RemoveUi). As runs a piece of code under a given mod's name. Hooks holds what was applied
    // on a mod's behalf.
    internal static class ModScope {
        /// <summary>
        /// Thread-static, so each thread has its own running mod; null when no mod's code is
        /// running.
        /// </summary>
        [ThreadStatic] internal static string Current;
        internal static string Reloading;
        /// <summary>
        /// Mod ids are compared without case, so "MyMod" and "mymod" share one set.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> leaves = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null or empty mods and the loader's own id are ignored, so only mods' changes are
        /// recorded; the set drops duplicate entries.
        /// </summary>
        internal static void Leaves(string mod, string what) {
            if (string.IsNullOrEmpty(mod) || mod == "UnderRailWorks") return;
            lock (leaves) {
                HashSet<string> s;
                if (!leaves.TryGetValue(mod, out s)) leaves[mod] = s = new HashSet<string>();
                s.Add(what);
            }
        }

        /// <summary>
        /// Returns a sorted copy taken under the lock, or an empty array for a mod that recorded
        /// nothing, so callers never get null.
        /// </summary>
        internal static string[] LeftBy(string mod) {
            lock (leaves) {
                HashSet<string> s;
                return leaves.TryGetValue(mod, out s) ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(s, x => x)) : new string[0];
            }
        }

        /// <summary>
        /// For example, with old = "A" and mod = "B", Current is "B" during call and is set back to
        /// "A" in finally, even when call throws. This lets nested As calls unwind in order.
        /// </summary>
        internal static void As(string mod, Delegate code, Action call) {
            string old = Current;
            // With no mod given, the code runs as the mod that declared the delegate's method,
            // or else as the mod already running.
            string who = mod ?? (code == null ? null : ModErrors.ModOf(code.Method.DeclaringType)) ?? old;
            Current = who;
            try { call(); }
            finally { Current = old; }
        }

        internal static readonly List<IModOwned> Hooks = new List<IModOwned>();
        /// <summary>
        /// Weak references, so recording an element doesn't keep it alive after the UI lets it go.
        /// </summary>
        private static readonly Dictionary<string, List<WeakReference>> owned = new Dictionary<string, List<WeakReference>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The owner is the thread's Current mod; elements created outside any mod, or by the
        /// loader itself, are not recorded.
        /// </summary>
        internal static void Own(UiElement element) {
            string id = Current;
            if (id == null || element == null || id == "UnderRailWorks") return;
            List<WeakReference> list;
            if (!owned.TryGetValue(id, out list)) owned[id] = list = new List<WeakReference>();
            // Once a mod's list passes 64 entries, entries that were collected or fail the same
            // check RemoveUi uses are pruned before the next add. This keeps the list from growing
            // without bound.
            if (list.Count > 64) list.RemoveAll(w => { var e = w.Target as UiElement; return e == null || e.Control.ag() == null; });
            list.Add(new WeakReference(element));
        }

        /// <summary>
        /// The mod's entry is dropped before any element is removed, so a second call returns 0.
        /// Elements that are already gone are skipped, and a failed removal is logged and not
        /// counted.
        /// </summary>
        internal static int RemoveUi(string mod) {
            List<WeakReference> list;
            if (!owned.TryGetValue(mod, out list)) return 0;
            owned.Remove(mod);
            int done = 0;
            foreach (WeakReference w in list) {
                var e = w.Target as UiElement;
                if (e == null || e.Control.ag() == null) continue;
                try { Ui.Remove(e); done++; }
                catch (Exception ex) { Log.Warn("reload: " + mod + ": removing an element: " + ex.Message); }
            }
            return done;
        }
    }

    internal static class ModCode {
        /// <summary>
        /// The load-context type and its members are found by reflection on the core library, so
        /// the same code runs where they don't exist; each one is then null.
        /// </summary>
        private static readonly Type Alc = typeof(object).Assembly.GetType("System.Runtime.Loader.AssemblyLoadContext");
        private static readonly System.Reflection.MethodInfo FromStream = Alc == null ? null : Alc.GetMethod("LoadFromStream", new[] { typeof(System.IO.Stream), typeof(System.IO.Stream) });
        private static readonly System.Reflection.MethodInfo FromPath = Alc == null ? null : Alc.GetMethod("LoadFromAssemblyPath", new[] { typeof(string) });
        private static readonly System.Reflection.MethodInfo UnloadMethod = Alc == null ? null : Alc.GetMethod("Unload", Type.EmptyTypes);
        private static readonly System.Reflection.PropertyInfo IsCollectible = Alc == null ? null : Alc.GetProperty("IsCollectible");
        private static readonly System.Reflection.MethodInfo ContextOf = Alc == null ? null : Alc.GetMethod("GetLoadContext", new[] { typeof(System.Reflection.Assembly) });
        // Reloading needs load contexts that can load from memory and be unloaded.
        internal static bool CanReload { get { return FromStream != null && UnloadMethod != null; } }

        // The file an assembly was loaded from, and the mod it was first loaded for.
        internal static string FileOf(System.Reflection.Assembly a) {
            if (a == null) return null;
            lock (files) { string p; return files.TryGetValue(a, out p) ? p : null; }
        }

        internal static void Note(System.Reflection.Assembly a, string mod) {
            if (a == null) return;
            // Only the first record for an assembly is kept, and a null mod is stored as "?".
            // ConditionalWeakTable doesn't keep the assembly alive.
            lock (ever) { string _; if (!ever.TryGetValue(a, out _)) ever.Add(a, mod ?? "?"); }
        }
        internal static string ModOf(System.Reflection.Assembly a) {
            if (a == null) return null;
            lock (ever) { string m; return ever.TryGetValue(a, out m) ? m : null; }
        }

        // Assemblies mods share with the game and the loader instead of loading copies of their own.
        internal static bool Shared(string name) {
            // Matching ignores case, and any name starting with the XNA prefix counts as shared.
            // SharedAssembly must give an answer for each of these names.
            return name.Equals("BepInEx.Core", StringComparison.OrdinalIgnoreCase) || name.Equals("BepInEx.NET.Common", StringComparison.OrdinalIgnoreCase)
                || name.Equals("0Harmony", StringComparison.OrdinalIgnoreCase) || name.Equals("UnderRailWorks", StringComparison.OrdinalIgnoreCase)
                || name.Equals("FNA", StringComparison.OrdinalIgnoreCase) || name.Equals("underrail", StringComparison.OrdinalIgnoreCase)
                || name.Equals("UnderRail.Game", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Microsoft.Xna.Framework", StringComparison.OrdinalIgnoreCase);
        }

        internal static System.Reflection.Assembly SharedAssembly(string name) {
            // Each shared name is answered with the assembly already loaded in the loader's own
            // process, so mod code and game code see the same types.
            if (name.Equals("0Harmony", StringComparison.OrdinalIgnoreCase)) return typeof(HarmonyLib.Harmony).Assembly;
            if (name.Equals("BepInEx.Core", StringComparison.OrdinalIgnoreCase) || name.Equals("BepInEx.NET.Common", StringComparison.OrdinalIgnoreCase)) return BepInExShim(name);
            if (name.Equals("UnderRailWorks", StringComparison.OrdinalIgnoreCase)) return typeof(ModCode).Assembly;
            if (name.Equals("FNA", StringComparison.OrdinalIgnoreCase)) return typeof(Microsoft.Xna.Framework.Graphics.GraphicsDevice).Assembly;
            // XNA names are answered with a known facade, or else with the game's FNA itself.
            if (name.StartsWith("Microsoft.Xna.Framework", StringComparison.OrdinalIgnoreCase)) {
                System.Reflection.Assembly found = XnaFacades.Find(name);
                if (found != null) return found;
                // The unknown XNA name is reported to ModLoader before FNA is handed out in its
                // place.
                ModLoader.NoteXna(name);
                return typeof(Microsoft.Xna.Framework.Graphics.GraphicsDevice).Assembly;
            }
            // Both of the game's names map to the assembly that declares tb; any name not listed
            // yields null, so the caller goes on to search mod folders.
            if (name.Equals("underrail", StringComparison.OrdinalIgnoreCase) || name.Equals("UnderRail.Game", StringComparison.OrdinalIgnoreCase)) return typeof(tb).Assembly;
            return null;
        }

        // BepInEx plugins get the copies shipped in the loader's bepinex folder, loaded once per
        // name; a missing file is warned about and answered with nothing from then on.
        private static readonly Dictionary<string, System.Reflection.Assembly> shims = new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);

        private static System.Reflection.Assembly BepInExShim(string name) {
            lock (shims) {
                System.Reflection.Assembly have;
                // A cached null is returned as well, so a missing file is warned about only once
                // per name.
                if (shims.TryGetValue(name, out have)) return have;
                string path = System.IO.Path.Combine(WorksHome.Folder, "bepinex", (name.Equals("BepInEx.Core", StringComparison.OrdinalIgnoreCase) ? "BepInEx.Core" : "BepInEx.NET.Common") + ".dll");
                have = System.IO.File.Exists(path) ? System.Reflection.Assembly.LoadFrom(path) : null;
                if (have == null) Log.Warn("mods: " + path + " is missing: BepInEx plugins can't load (extract Works again)");
                return shims[name] = have;
            }
        }
        // The newest change time of a mod's own dlls; MinValue when there are none or they can't be read.
        internal static DateTime Stamp(ModInfo mod) {
            // Dlls in subfolders such as lib are not counted. DefaultIfEmpty makes an empty folder
            // give MinValue instead of throwing in Max.
            try { return System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(System.IO.Directory.GetFiles(mod.Folder, "*.dll"), System.IO.File.GetLastWriteTimeUtc), DateTime.MinValue).Max(); }
            catch { return DateTime.MinValue; }
        }

        internal static readonly Dictionary<string, DateTime> Stamps = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        // Each mod's load context and assemblies. A name a mod asks for is looked up among the
        // shared assemblies, then in the mod's own folder, then in its requirements', and last in
        // any loaded mod (with a warning).
        private static readonly Dictionary<string, object> contexts = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each context back to its mod id so Resolve, which gets only the context, knows
        /// whose search to run.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> contextMod = new System.Runtime.CompilerServices.ConditionalWeakTable<object, string>();
        internal static readonly Dictionary<string, List<System.Reflection.Assembly>> Assemblies = new Dictionary<string, List<System.Reflection.Assembly>>(StringComparer.OrdinalIgnoreCase);
        // Every mod an assembly was ever loaded for (first loader if several).
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Reflection.Assembly, string> ever = new System.Runtime.CompilerServices.ConditionalWeakTable<System.Reflection.Assembly, string>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Reflection.Assembly, string> files = new System.Runtime.CompilerServices.ConditionalWeakTable<System.Reflection.Assembly, string>();
        // The copy loaded for a foreign mod's file per full path, so a later request gets it back.
        private static readonly Dictionary<string, System.Reflection.Assembly> foreignFiles = new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// For each foreign file's full path, the mod it was first loaded and adapted for; Load
        /// copies that mod's findings to later users.
        /// </summary>
        private static readonly Dictionary<string, ModInfo> foreignAdaptedFor = new Dictionary<string, ModInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One context per mod id, reused until Release removes it. A reloaded mod therefore gets a
        /// new context, and the tick count keeps its name apart from the old one.
        /// </summary>
        private static object Context(ModInfo mod, bool collectible) {
            object context;
            if (contexts.TryGetValue(mod.Id, out context)) return context;
            // A context is collectible only if the caller asks for it and reloading is possible at
            // all.
            contexts[mod.Id] = context = Activator.CreateInstance(Alc, new object[] { ModLoader.HarmonyId(mod.Id) + "." + DateTime.UtcNow.Ticks, collectible && CanReload });
            lock (contextMod) contextMod.Add(context, mod.Id);
            System.Reflection.EventInfo ev = Alc.GetEvent("Resolving");
            // Resolving is raised only after the context's own lookup fails. It is wired to
            // ModCode.Resolve below, which is found by name, so renaming that method breaks
            // resolution.
            ev.AddEventHandler(context, Delegate.CreateDelegate(ev.EventHandlerType, typeof(ModCode).GetMethod("Resolve", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            // Native imports from this context are looked up in mod folders through NativeDlls.
            NativeDlls.Watch(context);
            return context;
        }

        internal static bool Collectible(System.Reflection.Assembly a) {
            try {
                object context = ContextOf == null ? null : ContextOf.Invoke(null, new object[] { a });
                // False when the context API is missing, when the assembly belongs to no context,
                // or when the lookup throws.
                return context != null && (bool)IsCollectible.GetValue(context, null);
            }
            catch { return false; }
        }

        internal static System.Reflection.Assembly Load(ModInfo mod, string dll, bool collectible) {
            System.Reflection.Assembly a;
            List<System.Reflection.Assembly> list;
            // A foreign file already loaded for another mod is handed back instead of loaded
            // twice. The asking mod still records it in its own list.
            if (mod.Foreign != null) {
                lock (foreignFiles) {
                    string known = System.IO.Path.GetFullPath(dll);
                    if (foreignFiles.TryGetValue(known, out a)) {
                        if (!Assemblies.TryGetValue(mod.Id, out list)) Assemblies[mod.Id] = list = new List<System.Reflection.Assembly>();
                        if (!list.Contains(a)) list.Add(a);
                        // The mod reusing another's adapted copy takes on what was found about it.
                        ModInfo first;
                        // LeftOut and CantRun are merged without duplicates, and both are locked
                        // for the whole copy.
                        if (foreignAdaptedFor.TryGetValue(known, out first) && first != mod) {
                            lock (first.LeftOut) lock (mod.LeftOut)
                                foreach (string s in first.LeftOut) if (!mod.LeftOut.Contains(s)) mod.LeftOut.Add(s);
                            lock (first.CantRun) lock (mod.CantRun)
                                foreach (string s in first.CantRun) if (!mod.CantRun.Contains(s)) mod.CantRun.Add(s);
                        }
                        return a;
                    }
                }
            }
            // Without load contexts every dll goes into the process's shared space by path, and
            // nothing can be unloaded.
            if (Alc == null) a = System.Reflection.Assembly.LoadFrom(dll);
            else {
                object context = Context(mod, collectible);
                // Collectibility is read from the context, not from the argument, because a
                // context created earlier keeps the setting it was made with.
                bool unloadable = (bool)IsCollectible.GetValue(context, null);
                ModCompat.Adapted adapted = null;
                // A failed rewrite is logged and the file is loaded unchanged. A null result also
                // means loading unchanged.
                try { adapted = ModCompat.Rewrite(mod, dll, unloadable); }
                catch (Exception e) { Log.Warn("mods: " + mod.Id + ": " + System.IO.Path.GetFileName(dll) + " couldn't be checked for HarmonyX or .NET Framework calls (" + e.Message + "): loaded as it is"); }
                // The rewritten image and its optional symbols are loaded from memory, since they
                // exist only as bytes.
                if (adapted != null) {
                    using (var code = new System.IO.MemoryStream(adapted.Dll))
                    using (var symbols = adapted.Pdb == null ? null : new System.IO.MemoryStream(adapted.Pdb))
                        a = (System.Reflection.Assembly)FromStream.Invoke(context, new object[] { code, symbols });
                }
                else if (unloadable) {
                    // A collectible context gets the file's bytes. Symbols are passed only if a
                    // pdb exists and reads as non-empty; an unreadable pdb becomes an empty array,
                    // and then null.
                    string pdb = System.IO.Path.ChangeExtension(dll, ".pdb");
                    using (var code = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(dll)))
                    using (var symbols = System.IO.File.Exists(pdb) ? new System.IO.MemoryStream(ReadOrNull(pdb) ?? new byte[0]) : null)
                        a = (System.Reflection.Assembly)FromStream.Invoke(context, new object[] { code, symbols != null && symbols.Length > 0 ? symbols : null });
                }
                else a = (System.Reflection.Assembly)FromPath.Invoke(context, new object[] { System.IO.Path.GetFullPath(dll) });
            }
            // ByName keeps the latest assembly for a simple name, across all mods.
            ByName[a.GetName().Name] = a;
            Note(a, mod.Id);
            string full = System.IO.Path.GetFullPath(dll);
            // Only the first path seen for an assembly is kept.
            lock (files) { string p; if (!files.TryGetValue(a, out p)) files.Add(a, full); }
            if (mod.Foreign != null) {
                lock (foreignFiles) {
                    // Later loads of this full path, by any foreign mod, get this assembly back
                    // through the branch at the top.
                    foreignFiles[full] = a;
                    foreignAdaptedFor[full] = mod;
                }
            }
            // The list skips duplicates, so loading the same assembly twice leaves a single entry.
            if (!Assemblies.TryGetValue(mod.Id, out list)) Assemblies[mod.Id] = list = new List<System.Reflection.Assembly>();
            if (!list.Contains(a)) list.Add(a);
            return a;
        }

        private static byte[] ReadOrNull(string path) {
            try { return System.IO.File.ReadAllBytes(path); }
            catch { return null; }
        }

        // A mod's own copy of a name: loaded already, or found in its folder or its lib folder.
        private static System.Reflection.Assembly FromMod(ModInfo mod, string name) {
            List<System.Reflection.Assembly> all;
            // An assembly already loaded for the mod wins over any file on disk.
            System.Reflection.Assembly have = Assemblies.TryGetValue(mod.Id, out all)
                ? all.FirstOrDefault(x => x.GetName().Name.Equals(name, StringComparison.OrdinalIgnoreCase)) : null;
            if (have != null) return have;
            // A mod that is neither loaded nor being loaded (no context yet) lends nothing. This
            // stops switched-off mods' folders from supplying code.
            if (!mod.Loaded && !contexts.ContainsKey(mod.Id)) return null;
            foreach (string dir in new[] { mod.Folder, System.IO.Path.Combine(mod.Folder, "lib") }) {
                string dll = System.IO.Path.Combine(dir, name + ".dll");
                // Only managed dlls are taken; native ones with the same name are left to
                // NativeDlls.
                if (!System.IO.File.Exists(dll) || !ModInfo.IsManaged(dll)) continue;
                string full = System.IO.Path.GetFullPath(dll);
                // Another mod's foreign file is left to that mod, unless it is this mod's own too.
                bool foreignToOthers = ModLoader.All.Any(o => o != mod && o.Foreign != null && System.IO.Path.GetFullPath(o.Foreign.File).Equals(full, StringComparison.OrdinalIgnoreCase));
                // For example, if mod B's foreign file is A's folder/x.dll, A asking for x gets
                // null here unless x.dll is also A's own foreign file.
                if (foreignToOthers && (mod.Foreign == null || !System.IO.Path.GetFullPath(mod.Foreign.File).Equals(full, StringComparison.OrdinalIgnoreCase))) return null;
                object context;
                // Without an existing context this is false, so Load makes a non-collectible one.
                bool collectible = contexts.TryGetValue(mod.Id, out context) && (bool)IsCollectible.GetValue(context, null);
                System.Reflection.Assembly loaded = Load(mod, dll, collectible);
                Log.Write("mods: " + mod.Id + ": " + System.IO.Path.GetFileName(dll) + " loaded when it was asked for");
                return loaded;
            }
            return null;
        }

        private static System.Reflection.Assembly Resolve(object context, System.Reflection.AssemblyName name) {
            try {
                string id;
                // Contexts not made by Context are not in contextMod, and they get null.
                lock (contextMod) { if (!contextMod.TryGetValue(context, out id)) return null; }
                System.Reflection.Assembly shared = SharedAssembly(name.Name);
                // A shared answer under another name counts as not found. For example, an XNA name
                // with no facade maps to FNA, whose name differs, so null is returned. The mod
                // folders are not searched either.
                if (shared != null) return shared.GetName().Name.Equals(name.Name, StringComparison.OrdinalIgnoreCase) ? shared : null;
                ModInfo mod = ModLoader.Find(id);
                if (mod == null) return null;
                System.Reflection.Assembly own = FromMod(mod, name.Name);
                if (own != null) return own;
                // Required dependencies are tried before optional ones, and the first that has the
                // name wins.
                foreach (ModInfo needed in mod.Requires.Concat(mod.Optional).Select(d => ModLoader.Find(d.Id)).Where(d => d != null && d != mod)) {
                    System.Reflection.Assembly theirs = FromMod(needed, name.Name);
                    if (theirs == null) continue;
                    // A dependency's code that can be unloaded, used from a context that can't be,
                    // is warned about each time it is resolved.
                    if (Collectible(theirs) && !(bool)IsCollectible.GetValue(context, null))
                        Log.Warn("mods: " + id + " uses " + needed.Id + "'s " + name.Name + ", which was loaded again in this session: " + id + " must be loaded again too (it is when " + needed.Id + " is reloaded or switched on)");
                    return theirs;
                }
                // Last resort: any loaded mod. The warning is given once per asking mod and name.
                foreach (ModInfo other in ModLoader.Mods.Where(m => m.Loaded && m != mod)) {
                    System.Reflection.Assembly theirs = FromMod(other, name.Name);
                    if (theirs == null) continue;
                    lock (warned) {
                        if (warned.Add(id + "/" + name.Name))
                            Log.Warn("mods: " + id + " uses " + other.Id + "'s " + name.Name + ".dll without naming " + other.Id + " in mod.json \"requires\" or \"optional\"");
                    }
                    return theirs;
                }
                // Shares the warned set with the warning above, so each mod and name pair is
                // logged at most once either way.
                lock (warned) {
                    if (warned.Add(id + "/" + name.Name))
                        Log.Write("mods: " + id + " asked for " + name.FullName + ": not found in its folder or its requirements'");
                }
            }
            catch (Exception e) { Log.Warn("mods: finding " + name + ": " + e.Message); }
            return null;
        }

        // The loaded mods, other than this one, whose assemblies reference any of the given names.
        internal static List<ModInfo> UsersOf(ModInfo mod, IEnumerable<string> names) {
            var mine = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            var users = new List<ModInfo>();
            if (mine.Count == 0) return users;
            foreach (ModInfo m in ModLoader.Mods.Where(m => m.Loaded && m != mod)) {
                List<System.Reflection.Assembly> all;
                if (!Assemblies.TryGetValue(m.Id, out all)) continue;
                // Matches by the simple names of referenced assemblies, so any version of a named
                // assembly counts.
                if (all.Any(a => a.GetReferencedAssemblies().Any(r => mine.Contains(r.Name)))) users.Add(m);
            }
            return users;
        }
        // The names of the assemblies loaded for a mod.
        internal static List<string> NamesOf(ModInfo mod) {
            List<System.Reflection.Assembly> all;
            return Assemblies.TryGetValue(mod.Id, out all) ? all.Select(a => a.GetName().Name).ToList() : new List<string>();
        }

        // Dropping a mod's assemblies and context from the tables, unloading the context when it is
        // collectible. Its memory is freed only once nothing references the mod's code any more.
        internal static List<System.Reflection.Assembly> Release(ModInfo mod) {
            List<System.Reflection.Assembly> all;
            // A mod with no assemblies still has its context released, and an empty list is
            // returned.
            if (!Assemblies.TryGetValue(mod.Id, out all)) all = new List<System.Reflection.Assembly>();
            Assemblies.Remove(mod.Id);
            foreach (var a in all) {
                System.Reflection.Assembly held;
                // Removed only if ByName still points at this mod's copy, since another mod may
                // have loaded the same name since.
                if (ByName.TryGetValue(a.GetName().Name, out held) && held == a) ByName.Remove(a.GetName().Name);
            }
            object context;
            if (contexts.TryGetValue(mod.Id, out context)) {
                // The context is dropped from the table before unloading, so a failed unload is
                // only logged and the next Load gets a new context.
                contexts.Remove(mod.Id);
                if ((bool)IsCollectible.GetValue(context, null)) {
                    try { UnloadMethod.Invoke(context, null); }
                    catch (Exception e) { Log.Warn("reload: " + mod.Id + ": unloading its old code: " + e.Message); }
                }
            }
            return all;
        }

        internal static readonly Dictionary<string, System.Reflection.Assembly> ByName = new Dictionary<string, System.Reflection.Assembly>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    internal static class NativeDlls {
        private static readonly Type Alc = typeof(object).Assembly.GetType("System.Runtime.Loader.AssemblyLoadContext");
        /// <summary>
        /// Null where NativeLibrary doesn't exist, and then Watch does nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo LoadNative = typeof(object).Assembly.GetType("System.Runtime.InteropServices.NativeLibrary") == null
            ? null : typeof(object).Assembly.GetType("System.Runtime.InteropServices.NativeLibrary").GetMethod("Load", new[] { typeof(string) });

        private static bool defaultWatched;

        // Native libraries a mod's code imports are looked for in the mod's folder and its x64 and
        // native subfolders; with no context given, the default context is watched, once.
        internal static void Watch(object context) {
            try {
                if (Alc == null || LoadNative == null) return;
                if (context == null) {
                    // The default context is hooked at most once, because a handler added twice
                    // would run twice.
                    if (defaultWatched) return;
                    defaultWatched = true;
                    context = Alc.GetProperty("Default").GetValue(null, null);
                }
                System.Reflection.EventInfo ev = Alc.GetEvent("ResolvingUnmanagedDll");
                // Wired by name to NativeDlls.Resolve below, which must keep that name and
                // signature.
                ev.AddEventHandler(context, Delegate.CreateDelegate(ev.EventHandlerType, typeof(NativeDlls).GetMethod("Resolve", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
            }
            catch (Exception ex) { Log.Warn("mods: native libraries in mod folders won't be found from mods loaded from memory: " + ex.Message); }
        }

        private static IntPtr Resolve(System.Reflection.Assembly from, string name) {
            try {
                // The importing assembly's mod comes from ModCode.Note; assemblies not loaded for
                // a mod get IntPtr.Zero, and the runtime goes on with its other lookups.
                string id = ModCode.ModOf(from);
                ModInfo mod = id == null ? null : ModLoader.Find(id);
                if (mod == null || string.IsNullOrEmpty(name)) return IntPtr.Zero;
                // Any directory part of the import is dropped, so only the mod's folders are
                // searched.
                string bare = System.IO.Path.GetFileName(name);
                var tried = new List<string> { bare };
                if (!bare.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) tried.Add(bare + ".dll");
                // For example, "foo" gives foo, foo.dll, libfoo.so and foo.so, tried in that order
                // in the mod folder, then x64, then native. The first file that exists is loaded.
                if (!bare.StartsWith("lib")) tried.Add("lib" + bare + ".so");
                tried.Add(bare + ".so");
                foreach (string dir in new[] { mod.Folder, System.IO.Path.Combine(mod.Folder, "x64"), System.IO.Path.Combine(mod.Folder, "native") })
                    foreach (string t in tried) {
                        string file = System.IO.Path.Combine(dir, t);
                        if (!System.IO.File.Exists(file)) continue;
                        // A library that exists but fails to load throws; it is caught below,
                        // logged, and answered with IntPtr.Zero, and later candidates are not
                        // tried.
                        IntPtr handle = (IntPtr)LoadNative.Invoke(null, new object[] { file });
                        Log.Write("mods: " + mod.Id + ": native library " + name + " found at " + file);
                        return handle;
                    }
            }
            catch (Exception ex) { Log.Warn("mods: native library " + name + ": " + ex.Message); }
            return IntPtr.Zero;
        }
    }
}
