/*
 * Finds the mods under the Mods folder (or the folder given by --mods-path), reads each mod.json
 * into a ModInfo and applies mods.ini's switches. It then marks duplicates, missing expansions,
 * failed patchers, unmet requirements and incompatibilities, and orders the mods that are left by
 * their dependencies and the player's @order. Init drives one pass at startup: read, check and
 * order, then load each mod's code through LoadCode, its content packs and its PostLoad, and
 * finally unload any mod whose requirement fell away. The static All list is the state that Find,
 * Rescan, the live switches and profile saving all read. mods.ini is the shared file: Disabled,
 * ReadPlayerOrder and CurrentProfile read it, while SetEnabled, SetLine, SetPlayerOrder and
 * ForgetAbsent rewrite it through WriteText. Named profiles in Mods/profiles use the same
 * key=value lines and are applied either at once (ApplyProfile) or for the next start
 * (UseProfile).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace UnderRailWorks {
    /// <summary>Loads UnderRail mods: every folder in UnderRail/Mods that has a mod.json (the
    /// schema is in docs/ModJson.md). Whichever mods are listed in mods.ini - written by the
    /// main menu's Mods screen, or switched on and off by hand - load in turn, each one's
    /// after what its mod.json asks for; a mod a requirement or an incompatible names is put
    /// out of reach.
    /// Run with --mods-path pointing at a Mods folder to keep the mods somewhere else: it's
    /// where the mods are looked for and where the list written from the main menu is kept.</summary>
    public static class ModLoader {
        /// <summary>Mods found in the Mods folder (whether or not installed and switched on).</summary>
        internal static readonly List<ModInfo> All = new List<ModInfo>();
        /// <summary>What in the Mods folder isn't a mod and why (a stray folder, a bare
        /// file at the top) - listed so the player sees it rather than a folder of nothing.</summary>
        internal static readonly List<ModInfo> Strays = new List<ModInfo>();
        /// <summary>
        /// A read-only wrapper over All itself, not a copy, so callers of Mods see every mod Init
        /// or Rescan adds later but cannot add or remove any.
        /// </summary>
        private static readonly ReadOnlyCollection<ModInfo> view = new ReadOnlyCollection<ModInfo>(All);
        // The spellings a mod.json uses: anything else (a typo, a field of a newer UnderRailWorks)
        // is reported in the log, so a misspelled "requires" doesn't quietly do nothing.
        private static readonly string[] ManifestKeys = { "id", "name", "version", "author", "description", "works", "requires", "optional", "sortAfter", "sortBefore", "incompatible", "homepage", "issues", "license", "game", "expansions", "updateKeys", "startsOff", "multiplayer", "entry", "patcher", "icon" };

        /// <summary>True when the game was started with --mods-path.</summary>
        public static readonly bool Managed = ModsFolderFromArgs() != null;

        /// <summary>The folder the mods are read from and whose switches are in force:
        /// --mods-path when it was given, otherwise Mods next to the game.</summary>
        public static readonly string ModsFolder = ModsFolderFromArgs()
            ?? Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Mods");

        /// <summary>mods.ini's @order key: the load order set from the main menu's Mods screen.
        /// Only the mods that take part are in it; the rest load where their mod.json put them.</summary>
        private const string OrderKey = "@order";

        /// <summary>The load order the player set in the main menu (the ids of the mods that
        /// take part, in order): the one thing a mod.json can't settle. Empty: the mods' own
        /// requires / sortAfter / sortBefore.</summary>
        internal static List<string> PlayerOrder = new List<string>();

        /// <summary>The XNA assembly names already noted in the log as answered with FNA.</summary>
        private static readonly HashSet<string> xnaNoted = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The Harmony id a mod's patches are made under.</summary>
        internal static string HarmonyId(string modId) {
            // Every way a mod's code is entered (a WorksMod class, OnLoad, or a mod.json entry)
            // builds its Harmony under this one id, so all of one mod's patches share an owner;
            // for a mod id "foo" that owner is "mod.foo".
            return "mod." + modId;
        }

        /// <summary>An expansion as a mod.json spells it -> the game's own id for it.</summary>
        internal static string ExpansionId(string s) {
            // Null becomes empty, then the value is trimmed, lowercased and stripped of spaces:
            // "Heavy Duty" becomes "heavyduty" and maps to "xphw", and "Expedition" maps to
            // "xpbl". Any other text passes through in its normalised form, so writing the id
            // itself ("XPBL" gives "xpbl") works too, and unknown names are left for Read to
            // report.
            string t = (s ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty);
            return t == "expedition" ? "xpbl" : t == "heavyduty" ? "xphw" : t;
        }

        /// <summary>UnderRail's own id -> the name its pause menu shows.</summary>
        internal static string ExpansionName(string id) => id == "xpbl" ? "Expedition" : id == "xphw" ? "Heavy Duty" : id;

        /// <summary>--mods-path's folder when one was given (as two arguments or as
        /// --mods-path=...); a path starting with '/' on Windows is taken as one on drive Z:.
        /// null when none was given.</summary>
        private static string ModsFolderFromArgs() {
            // Any exception while reading or resolving the argument (Path.GetFullPath throws on a
            // malformed path) ends in null, so the default Mods folder is used instead.
            try {
                string[] a = System.Environment.GetCommandLineArgs();
                for (int i = 0; i < a.Length; i++) {
                    string v = null;
                    // The two-argument form needs a following argument; a "--mods-path" that is
                    // the last argument gives no value and the loop goes on looking.
                    if (a[i] == "--mods-path" && i + 1 < a.Length) v = a[i + 1];
                    else if (a[i].StartsWith("--mods-path=")) v = a[i].Substring("--mods-path=".Length);
                    // An empty value, such as "--mods-path=", is skipped so a later occurrence can
                    // still be used; the first non-empty one returns at once.
                    if (string.IsNullOrEmpty(v)) continue;
                    // Surrounding quotes that reach the program as part of the argument are
                    // removed before the path is resolved.
                    v = v.Trim('"');
                    // Only where the directory separator is a backslash: "/home/x/Mods" becomes
                    // "Z:\home\x\Mods", and the result is then made absolute.
                    if (v.StartsWith("/") && Path.DirectorySeparatorChar == '\\') v = "Z:" + v.Replace('/', '\\');
                    return Path.GetFullPath(v);
                }
            } catch { }
            // Reached when no argument named a folder, which is how Managed turns out false and
            // ModsFolder falls back to Mods next to the game.
            return null;
        }

        /// <summary>mods.ini, in the folder the mods are read from.</summary>
        private static string ListPath { get { return Path.Combine(ModsFolder, "mods.ini"); } }

        /// <summary>
        /// After Init, All holds the load order first and then every other mod sorted by name; mods
        /// that Rescan finds later are appended at the end.
        /// </summary>
        public static IReadOnlyList<ModInfo> Mods { get { return view; } }

        public static ModInfo Find(string id) {
            // Matches the id case-insensitively and returns the first match in All. A duplicate id
            // stays in All with its error, and Init puts the load order first, so the copy that
            // takes part is the one found.
            return All.FirstOrDefault(m => m.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsLoaded(string id) {
            ModInfo m = Find(id);
            // An id with no mod in All counts as not loaded, the same as a mod that failed or is
            // switched off.
            return m != null && m.Loaded;
        }

        /// <summary>No mod or no valid one: the UI hooks still go in, and the fix assembly takes the patch table back.</summary>
        private static void NoMods() {
            // Even with nothing to load the UI hooks are installed, so the main menu's Mods screen
            // still exists. A failure there is recorded as the "interface" health failure and
            // logged, not thrown, and WorksPatches.Take still runs afterwards.
            UnderRailWorks.Internal.Log.Write("mods: none installed");
            try { UiHooks.Install(); }
            catch (Exception e) { UnderRailWorks.Internal.WorksHealth.Fail("interface"); UnderRailWorks.Internal.Log.Error("UnderRailWorks: UI hooks failed: " + e); }
            UnderRailWorks.Internal.WorksPatches.Take();
        }

        /// <summary>
        /// The order of the steps matters: mods.ini is read and pruned, then manifests are read,
        /// then errors are added in turn (duplicates, refused ids, expansions, patchers,
        /// requirements) before Order runs. Code loads only after the whole order is settled, and
        /// content packs and PostLoad only after every mod's Load has run.
        /// </summary>
        internal static void Init() {
            // The log line appears only when the folder differs from the default Mods next to the
            // game.
            if (ModsFolder != Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Mods")) {
                UnderRailWorks.Internal.Log.Write("mods: from " + ModsFolder + " (--mods-path)");
            }
            if (!Directory.Exists(ModsFolder)) {
                // A missing folder from --mods-path and a missing default folder are handled
                // differently: only the default one is created.
                if (ModsFolderFromArgs() != null) {
                    // A --mods-path that isn't a folder is a typo, not ours to invent:
                    // loading nothing (and saying so) beats making one.
                    UnderRailWorks.Internal.Log.Write("mods: " + ModsFolder + " (--mods-path) doesn't exist: no mods");
                    NoMods();
                    return;
                }
                // A default Mods folder that can't be created ends the start with no mods, through
                // the same NoMods path.
                try { Directory.CreateDirectory(ModsFolder); }
                catch (Exception e) { UnderRailWorks.Internal.Log.Warn("mods: can't make " + ModsFolder + ": " + e.Message); NoMods(); return; }
            }

            // switched holds the ids set to 0 or off; listed holds every key that has a line at
            // all, which the startsOff rule below needs in order to tell "never seen" from
            // "switched on".
            HashSet<string> switched = Disabled(out HashSet<string> listed);
            List<string> folders = ModFolders();
            // A folder gives one ModInfo, or one per plugin when it is a folder of foreign
            // plugins; ForeignMods.Find adds its own. Every later check runs on this list, and All
            // stays empty until the order is settled.
            var all = folders.SelectMany(ReadAll).Concat(UnderRailWorks.Internal.ForeignMods.Find()).ToList();
            // Runs before the switches are applied, but the switches were read above, so a line
            // dropped here only belonged to a mod that isn't in the list anyway.
            ForgetAbsent(all);
            // A mod is on unless mods.ini switches it off or a mod manager renamed its files to
            // .old (ManagedOff), which mods.ini cannot override.
            foreach (ModInfo m in all) m.Enabled = !switched.Contains(m.Id) && !m.ManagedOff;
            // Ids are grouped case-insensitively, and GroupBy keeps the order of first appearance,
            // so the first copy keeps its place and every later one gets the SameId error unless
            // it already had one. Folders are read in name order: with "A-Mod" and "B-Mod" both
            // declaring id "x", the copy in A-Mod wins. NoId mods are left out because their id is
            // only a folder name.
            foreach (var dup in all.Where(m => !m.NoId).GroupBy(m => m.Id, System.StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)) {
                foreach (ModInfo m in dup.Skip(1)) if (m.Error == null) m.Error = SameId(m, dup.First());
            }
            // Refused is asked twice for each refused mod, once to filter and once for the
            // message; mods that already carry an error keep it.
            foreach (ModInfo m in all.Where(m => m.Error == null && UnderRailWorks.Internal.ModIds.Refused(m.Id) != null)) m.Error = UnderRailWorks.Internal.ModIds.Refused(m.Id);
            UnderRailWorks.Internal.ForeignMods.Twins(all);
            // A snapshot of the errors known from reading alone, taken before the expansion,
            // patcher, requirement and order checks below add their own, so the two kinds stay
            // apart.
            foreach (ModInfo m in all) m.ReadError = m.Error;
            // A mod whose mod.json says startsOff and that mods.ini doesn't list yet starts switched off.
            foreach (ModInfo m in all.Where(m => m.StartsOff && !listed.Contains(m.Id))) {
                // Writing id=0 also makes the mod listed, so on later starts the startsOff rule no
                // longer applies and a player who switches it on keeps it on.
                m.Enabled = false;
                SetEnabled(m.Id, false);
                UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " starts switched off (switch it on from the main menu's Mods screen)");
            }
            // Strays don't count: a Mods folder that holds only stray folders or archives goes the
            // NoMods way.
            if (all.Count == 0) { NoMods(); return; }
            // IntPtr.Size is 8 only in a 64-bit process. Otherwise every mod, even a switched-off
            // one, gets the error and goes into All so the Mods screen can list it, and Init
            // returns before the UI hooks, the patch table or any mod code.
            if (IntPtr.Size != 8) {
                foreach (ModInfo m in all) m.Error = "needs the 64-bit mode";
                All.AddRange(all);
                UnderRailWorks.Internal.Log.Write("mods: not loaded, they need the 64-bit mode");
                return;
            }
            foreach (ModInfo m in all.Where(m => m.Enabled && m.Error == null && m.Expansions.Count > 0)) {
                // Only mods still in the running are checked. With both expansions missing the
                // message reads "needs the expansions Expedition and Heavy Duty"; with one missing
                // it reads "needs the expansion Heavy Duty".
                var missing = m.Expansions.Where(x => !Expansions.IsInstalled(x)).ToList();
                if (missing.Count > 0) m.Error = "needs the expansion" + (missing.Count > 1 ? "s " : " ") + string.Join(" and ", missing.Select(ExpansionName).ToArray());
            }
            // Patcher results come before the requirement check, so a mod whose patcher failed
            // also takes out the mods that require it.
            PatcherResults(all);
            CheckRequirements(all);
            // Must be read before Order, which ranks the mods that are free to load by their place
            // in PlayerOrder.
            PlayerOrder = ReadPlayerOrder();
            // Only mods that are on and error-free are ordered. Order may put a load-order-loop
            // error on some of them and leave them out of its result; those then fall into the
            // name-sorted second part of All with the off and failed ones.
            var takingPart = all.Where(m => m.Enabled && m.Error == null).ToList();
            var loadOrder = Order(takingPart);
            All.AddRange(loadOrder);
            All.AddRange(all.Except(loadOrder).OrderBy(m => m.Name, System.StringComparer.OrdinalIgnoreCase));
            UnderRailWorks.Internal.Log.Write("mods: load order: " + string.Join(", ", loadOrder.Select(m => m.Id).ToArray()));
            foreach (ModInfo m in all.Where(m => m.Error != null)) UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " not loaded: " + m.Error);
            foreach (ModInfo m in all.Where(m => !m.Enabled)) UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " is switched off");

            // A failure here is only logged, and startup carries on.
            try { GameNames.Check(); }
            catch (Exception e) { UnderRailWorks.Internal.Log.Error("UnderRailWorks: game names check failed: " + e); }

            Assembly hasAsm;
            try {
                // When getting Harmony's assembly throws, every mod in the load order is marked
                // "Harmony missing" and Init returns before the UI hooks, the patch table or any
                // mod code; mods already in error keep their own message.
                hasAsm = typeof(Harmony).Assembly;
            } catch (Exception e) {
                UnderRailWorks.Internal.Log.Warn("mods: can't load Harmony: " + e.Message);
                foreach (ModInfo m in loadOrder) m.Error = "Harmony missing";
                return;
            }
            UnderRailWorks.Internal.Log.Write("mods: Harmony " + hasAsm.GetName().Version);

            // Installed only after Harmony is known to be there, with the same failure handling as
            // in NoMods.
            try { UiHooks.Install(); }
            catch (Exception e) { UnderRailWorks.Internal.WorksHealth.Fail("interface"); UnderRailWorks.Internal.Log.Error("UnderRailWorks: UI hooks failed: " + e); }
            UnderRailWorks.Internal.WorksPatches.Take();
            // Before any mod loads: the XNA facades mods may reference.
            UnderRailWorks.Internal.XnaFacades.Load();
            // Mods' dependencies by name: our own copy of a shared library wins,
            // a mod's own copy of one is the next answer.
            AppDomain.CurrentDomain.AssemblyResolve += (object sender, ResolveEventArgs e) => {
                string wanted = new AssemblyName(e.Name).Name;
                // Works' own copy is checked first, so a mod that ships a different build of a
                // shared library still gets Works' copy.
                Assembly shared = UnderRailWorks.Internal.ModCode.SharedAssembly(wanted);
                if (shared != null) return shared;
                Assembly other;
                // Next comes an assembly already recorded in ModCode.ByName under that name, which
                // is how one mod's DLL can be found when another mod references it.
                if (UnderRailWorks.Internal.ModCode.ByName.TryGetValue(wanted, out other)) return other;
                // Returning null lets the runtime go on and report the failed load in the usual
                // way.
                return null;
            };
            UnderRailWorks.Internal.NativeDlls.Watch(null);
            // Only when a BepInEx plugin takes part are these two asked for ahead of any loading,
            // through the same SharedAssembly call the resolver uses.
            if (loadOrder.Any(m => m.Foreign != null && m.Foreign.Kind == "BepInEx plugin")) {
                // The interface a BepInEx plugin compiles against comes from these two.
                UnderRailWorks.Internal.ModCode.SharedAssembly("BepInEx.Core");
                UnderRailWorks.Internal.ModCode.SharedAssembly("BepInEx.NET.Common");
            }
            foreach (ModInfo m in loadOrder) {
                // Requirements are checked against what actually loaded: Order puts every
                // requirement earlier in loadOrder, so by this point each one has already been
                // tried, and one that failed makes this mod skip with its own error.
                ModInfo lost = m.Requires.Select(d => Find(d.Id)).FirstOrDefault(d => d != null && !d.Loaded);
                if (lost != null) {
                    m.Error = "needs " + lost.Name + " (it failed to load)";
                    UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " not loaded: " + m.Error);
                    continue;
                }
                try {
                    // FixSettings.HotReload decides whether the mod's assemblies are loaded
                    // collectible.
                    LoadCode(m, UnderRailWorks.Internal.FixSettings.HotReload);
                }
                catch (Exception e) {
                    // Catches what escapes LoadCode itself, such as a foreign plugin's Load or a
                    // missing folder; CallEntry and LoadEntries catch their own failures.
                    m.Error = "failed: " + e.Message;
                    m.Loaded = false;
                    UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " failed: " + e);
                    Unregister(m);
                }
                // Runs after every mod in the order, whether its load succeeded or not.
                UnderRailWorks.Internal.WorksPatches.CheckQuick("its Load", m);
            }

            // A failure to start the update check is only a warning.
            try { UnderRailWorks.Internal.UpdateCheck.Start(); }
            catch (Exception e) { UnderRailWorks.Internal.Log.Warn("updates: " + e.Message); }

            // The data files the loaded mods' folders ship: before PostLoad.
            try { UnderRailWorks.Internal.DataOverlayFiles.Use(loadOrder.Where(m => m.Loaded && m.Foreign == null)); }
            catch (Exception e) { UnderRailWorks.Internal.Log.Warn("data: " + e.Message); }

            // Count and Time are added up in LoadCode's check loop across every checked DLL of
            // every mod; the cast drops the fraction, so 12.9 ms is logged as 12.
            UnderRailWorks.Internal.Log.Write("mods: checked " + UnderRailWorks.Internal.ModCheck.Count + " DLLs against this Works in " + (int)UnderRailWorks.Internal.ModCheck.Time + " ms");
            // Each loaded mod's content packs and texture pack, from its folder.
            foreach (ModInfo m in loadOrder.Where(m => m.Loaded && m.Foreign == null)) {
                // ModScope.Current names the mod only while its content packs load and is cleared
                // before the texture-pack scan.
                UnderRailWorks.Internal.ModScope.Current = m.Id;
                try { ContentPacks.Load(m); } catch (Exception e) { UnderRailWorks.Internal.Log.Warn("content: " + m.Id + ": " + e.Message); }
                UnderRailWorks.Internal.ModScope.Current = null;
                try { UnderRailWorks.Internal.AssetStore.ScanTexturePack(m); } catch (Exception e) { UnderRailWorks.Internal.Log.Warn("assets: " + m.Id + ": " + e.Message); }
            }
            // PostLoad runs only after every mod's Load and content packs, in load order. A
            // failing PostLoad unloads its mod (Loaded false, Unregister), and the loop below then
            // carries that on to the mods that need it.
            foreach (ModInfo m in loadOrder.Where(m => m.Loaded && m.Instance != null)) {
                UnderRailWorks.Internal.ModScope.Current = m.Id;
                try { m.Instance.PostLoad(); }
                catch (Exception e) { m.Error = "PostLoad failed: " + e.Message; m.Loaded = false; UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " PostLoad failed: " + e); Unregister(m); }
                UnderRailWorks.Internal.WorksPatches.CheckQuick("its PostLoad", m);
            }
            // Cleared after the loop as well, since the catch above doesn't reset it.
            UnderRailWorks.Internal.ModScope.Current = null;
            Translations.Forget();

            // Each pass unloads the mods whose requirement is no longer loaded, and the loop stops
            // after a pass that unloads nothing. If A fails its PostLoad, B requires A and C
            // requires B, the first pass unloads B and then C (B comes before C in load order),
            // and the second pass finds nothing more.
            bool changed = true;
            while (changed) {
                changed = false;
                foreach (ModInfo m in loadOrder.Where(m => m.Loaded)) {
                    ModInfo lost = m.Requires.Select(d => Find(d.Id)).FirstOrDefault(d => d != null && !d.Loaded);
                    if (lost != null) {
                        m.Error = "needs " + lost.Name + " (it failed to load)";
                        m.Loaded = false;
                        changed = true;
                        UnderRailWorks.Internal.Log.Write("mods: " + m.Id + " unloaded: " + m.Error);
                        Unregister(m);
                    }
                }
            }
            // A LoadIndex of -1 marks every mod that isn't loaded, including those Order had
            // numbered but that failed later.
            foreach (ModInfo m in All.Where(m => !m.Loaded)) m.LoadIndex = -1;
            ListMods();
        }

        /// <summary>Installed mods, loaded ones in load order first, then the rest.</summary>
        private static void ListMods() {
            // Loaded mods by their load position, then the rest in the order All holds them.
            List<ModInfo> shown = All.Where(m => m.Loaded).OrderBy(m => m.LoadIndex).Concat(All.Where(m => !m.Loaded)).ToList();
            UnderRailWorks.Internal.Log.Always("mods: " + shown.Count(m => m.Loaded) + " of " + shown.Count + " installed loaded, from " + ModsFolder);
            // A mod that is off shows "(off)" even when it also carries an error; an enabled mod
            // that didn't load shows its error, or "?" when it has none.
            foreach (ModInfo m in shown)
                UnderRailWorks.Internal.Log.Always("mods:   " + m.Id + " " + m.VersionText + (m.Loaded ? string.Empty : (!m.Enabled ? " (off)" : " (not loaded: " + (m.Error ?? "?") + ")")));
        }

        /// <summary>Mod folders in Mods: those with a mod.json, or already installed under
        /// the leftover mod.json.old name (docs/ModJson.md). Strays recorded in Strays.</summary>
        private static List<string> ModFolders() {
            // Strays is emptied on each call, so Rescan's call replaces the list instead of adding
            // to it.
            var found = new List<string>();
            Strays.Clear();
            // Any IO error on a folder counts as no match, so an unreadable folder is neither a
            // mod nor an exception.
            System.Func<string, string, bool> has = (dir, pattern) => { try { return Directory.GetFiles(dir, pattern).Length > 0; } catch { return false; } };
            System.Func<string, string, bool> below = (dir, pattern) => { try { return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Length > 0; } catch { return false; } };
            // A folder is a mod when it directly holds mod.json, mod.json.old, a DLL, a .dll.old
            // or an exe, or when DLLs lie somewhere below and no mod.json or mod.json.old does. So
            // Mods/Foo/Foo/ holding mod.json and Foo.dll is not itself a mod: the mod.json below
            // rules it out, and its inner folder is then named in a stray message.
            System.Func<string, bool> probable = dir => has(dir, "mod.json") || has(dir, "mod.json.old") || has(dir, "*.dll") || has(dir, "*.dll.old") || has(dir, "*.exe")
                || below(dir, "*.dll") && !below(dir, "mod.json") && !below(dir, "mod.json.old");
            // Stray entries carry the reason in Error and Stray set; they only ever go into
            // Strays, never into the list of mods Init checks.
            System.Action<string, string> stray = (path, why) => {
                string name = Path.GetFileName(path);
                Strays.Add(new ModInfo { Id = name, Name = name, Folder = path, Error = why, Stray = true });
                UnderRailWorks.Internal.Log.Write("mods: " + name + " in " + ModsFolder + " isn't a mod: " + why);
            };
            // Sorted case-insensitively so which duplicate wins, and the log order, don't depend
            // on the order the file system lists folders in.
            foreach (string d in Directory.GetDirectories(ModsFolder).OrderBy(d => d, System.StringComparer.OrdinalIgnoreCase)) {
                string name = Path.GetFileName(d);
                if (probable(d)) { found.Add(d); continue; }
                // The profiles folder (where named profiles are kept) and dot-folders are skipped
                // silently.
                if (name.Equals("profiles", System.StringComparison.OrdinalIgnoreCase) || name.StartsWith(".")) continue;
                string[] entries;
                try { entries = Directory.GetFileSystemEntries(d); } catch { entries = new string[0]; }
                // An empty folder is only logged, not made a stray.
                if (entries.Length == 0) { UnderRailWorks.Internal.Log.Write("mods: " + name + " is an empty folder (not a mod)"); continue; }
                string[] subs; try { subs = Directory.GetDirectories(d); } catch { subs = new string[0]; }
                // Only the first probable subfolder is named in the message.
                string inner = subs.FirstOrDefault(probable);
                if (inner != null) stray(d, "the mod in it is one folder further down, in " + name + "/" + Path.GetFileName(inner) + " (a zip extracted with its own folder): move the " + Path.GetFileName(inner) + " folder into Mods");
                else stray(d, "a folder with no mod.json and no DLL in it: not a mod (a mod's own folder holds its mod.json)");
            }
            // Top-level files: archives and DLLs become strays, and everything else (mods.ini, its
            // .tmp) is ignored.
            foreach (string f in Directory.GetFiles(ModsFolder).OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase)) {
                string x = Path.GetExtension(f).ToLowerInvariant();
                if (x == ".zip" || x == ".7z" || x == ".rar") stray(f, "an archive, not extracted: extract it into Mods (each mod is a folder there, with its mod.json)");
                else if (x == ".dll") stray(f, "a DLL straight in Mods: a mod is a folder (Mods/" + Path.GetFileNameWithoutExtension(f) + "/ with the DLL and its mod.json)");
            }
            return found;
        }

        /// <summary>Reads a mod folder: a folder without mod.json may hold foreign plugins
        /// (one mod each); otherwise it is one mod.</summary>
        private static IEnumerable<ModInfo> ReadAll(string folder) {
            // A folder with a mod.json is always one mod, whatever plugins it holds. Without one,
            // its foreign plugins are used when any are found; otherwise Read reports the missing
            // mod.json or the .old state.
            if (!File.Exists(Path.Combine(folder, "mod.json"))) {
                List<ModInfo> foreign = UnderRailWorks.Internal.ForeignMods.InFolder(folder);
                if (foreign.Count > 0) return foreign;
            }
            return new[] { Read(folder) };
        }

        /// <summary>The error for a mod whose id another installed mod already has: names
        /// the folder of the first one, or where a foreign one is and its GUID.</summary>
        private static string SameId(ModInfo m, ModInfo first) {
            // Two native mods: the message names the first one's folder. When either one is
            // foreign, it names where the first one lives, and names both GUIDs only when both are
            // known and differ.
            if (m.Foreign == null && first.Foreign == null) return "the same id as the mod in " + Path.GetFileName(first.Folder) + " (remove one of the two folders)";
            return "the same mod id (" + m.Id + ") as " + first.Name + " in " + UnderRailWorks.Internal.ForeignMods.Where(first) + ": only that one loads" + (m.Foreign != null && m.Foreign.Guid != null && first.Foreign != null && first.Foreign.Guid != null && m.Foreign.Guid != first.Foreign.Guid ? " (GUIDs " + first.Foreign.Guid + " and " + m.Foreign.Guid + " give one mod id)" : " (remove one of the two)");
        }

        /// <summary>Reads one mod.json; an unusable one yields a mod with only the error set
        /// (there's no other way to say which mod wasn't loaded, or why).</summary>
        private static ModInfo Read(string folder) {
            // The folder name serves as id and name until mod.json says otherwise, and stays when
            // mod.json is missing or unreadable.
            ModInfo m = new ModInfo {
                Folder = folder,
                Id = Path.GetFileName(folder),
                Name = Path.GetFileName(folder)
            };
            string path = Path.Combine(folder, "mod.json");
            if (!File.Exists(path)) {
                string[] entries; try { entries = Directory.GetFiles(folder, "*", SearchOption.AllDirectories); } catch { entries = new string[0]; }
                // At least one file, and every file in the tree ending in .old: Foo.dll.old plus
                // mod.json.old qualifies, but Foo.dll next to mod.json.old does not and gets the
                // missing-mod.json error below.
                if (entries.Length > 0 && entries.All(f => f.EndsWith(".old", System.StringComparison.OrdinalIgnoreCase))) {
                    // Every file renamed to .old: switched off by a mod manager. The id, name
                    // and version come from mod.json.old when it can be read.
                    try {
                        // Only id, name and version are taken from the .old file; a parse failure
                        // or a value of the wrong type leaves the folder name in place.
                        var json = File.Exists(path + ".old") ? UnderRailWorks.Internal.Json.Parse(File.ReadAllText(path + ".old")) as Dictionary<string, object> : null;
                        object v;
                        if (json != null && json.TryGetValue("id", out v) && v is string) m.Id = (string)v;
                        if (json != null && json.TryGetValue("name", out v) && v is string) m.Name = (string)v;
                        else m.Name = m.Id; //needs the id settled above
                        if (json != null && json.TryGetValue("version", out v) && v is string) { m.Version = ModInfo.ParseVersion((string)v); m.VersionPre = UnderRailWorks.Internal.ModIds.PreOf((string)v); }
                    }
                    catch { /* back to the folder name: the .old file never parsed */ }
                    // ManagedOff makes Init leave the mod off whatever mods.ini says.
                    m.ManagedOff = true;
                    m.Error = "switched off in your mod manager";
                    return m;
                }
                // NoId mods are left out of the duplicate-id check in Init.
                m.NoId = true; //no mod.json, so no id of its own
                m.Error = "it has no mod.json: every mod needs one, with at least its \"id\" and \"works\" (docs/ModJson.md)";
                return m;
            }
            // Tells the catch below whether the failure came before the id was read.
            bool idKnown = false; //until "id" has been read
            try {
                Dictionary<string, object> json = UnderRailWorks.Internal.Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                // The top level must be an object; an array or a bare value casts to null and is
                // reported as not an object.
                if (json == null) throw new System.FormatException("not a JSON object");

                System.Func<string, string> str = key => {
                    // Missing keys and JSON null both give null. A non-string throws: "version":
                    // 1.2 is reported with the hint to quote it, while a true or false gets the
                    // message without the hint.
                    object v; if (!json.TryGetValue(key, out v) || v == null) return null;
                    if (v is string) return (string)v;
                    // the manifest's quoted types: a typed number next to them does nothing,
                    // so say what's expected instead of passing it off as not given
                    throw new System.FormatException("\"" + key + "\" must be text in quotes" + (v is double ? " (\"" + key + "\": \"...\", not a number)" : string.Empty));
                };
                System.Func<string, List<string>> list = key => {
                    // A missing key gives an empty list, never null, so Requires, Optional and the
                    // others are always lists; a plain string where a list belongs throws.
                    object v; if (!json.TryGetValue(key, out v) || v == null) return new List<string>();
                    List<object> a = v as List<object>;
                    if (a == null) throw new System.FormatException("\"" + key + "\" must be a list: [\"...\", \"...\"]");
                    if (a.Any(x => !(x is string))) throw new System.FormatException("\"" + key + "\": every entry must be text in quotes");
                    return a.Cast<string>().ToList();
                };
                System.Func<string, bool> flag = key => {
                    // Missing means false; "true" in quotes throws rather than being read as true.
                    object v; if (!json.TryGetValue(key, out v) || v == null) return false;
                    if (v is bool) return (bool)v;
                    throw new System.FormatException("\"" + key + "\" must be true or false (without quotes)");
                };

                //the id first: without one, the folder name is the next thing to tell
                //the mod apart, and an empty string would cost the mods after it theirs.
                if (string.IsNullOrEmpty(str("id"))) {
                    // NoId is set before throwing, so the catch doesn't also mark the mod
                    // IdUnread.
                    m.NoId = true;
                    throw new System.FormatException("no \"id\": every mod needs one (its folder's name changes with how it was installed, so it can't be the id)");
                }
                // Trimmed, so " foo " becomes "foo"; duplicate and lookup checks all use the
                // trimmed id.
                m.Id = str("id").Trim();
                idKnown = true;
                m.Works = str("works") == null ? null : str("works").Trim();
                // "works" is required and must parse as a Works version, e.g. "0.0.1" or
                // "0.0.2-dev".
                if (string.IsNullOrEmpty(m.Works)) throw new System.FormatException("no \"works\": the lowest UnderRailWorks version the mod needs (like \"0.0.1\"; every mod needs one)");
                if (UnderRailWorks.Internal.WorksVersion.Parse(m.Works) == null) throw new System.FormatException("works \"" + m.Works + "\" isn't a version (like 0.0.1 or 0.0.2-dev)");
                m.Error = WorksTooOld(m);
                // When Works is too old the remaining fields are read leniently (a value of the
                // wrong type is skipped) and nothing else is validated, so the mod's line reports
                // the version problem rather than a type error in a key this Works doesn't know.
                if (m.Error != null) {
                    // Names and versions only: enough for the line that says why it didn't load.
                    object v;
                    m.Name = json.TryGetValue("name", out v) && v is string ? (string)v : m.Id;
                    if (json.TryGetValue("author", out v) && v is string) m.Author = (string)v;
                    if (json.TryGetValue("description", out v) && v is string) m.Description = (string)v;
                    if (json.TryGetValue("version", out v) && v is string) { m.Version = ModInfo.ParseVersion((string)v); m.VersionPre = UnderRailWorks.Internal.ModIds.PreOf((string)v); }
                } else {
                    // Unknown keys are compared with the known list ignoring case; they are only
                    // logged, never an error.
                    List<string> named = json.Keys.Where(k => !System.Array.Exists(ManifestKeys, x => x.Equals(k, System.StringComparison.OrdinalIgnoreCase))).ToList();
                    if (named.Count > 0) UnderRailWorks.Internal.Log.Write("mods: " + Path.GetFileName(folder) + "/mod.json: unknown key" + (named.Count > 1 ? "s " : " ") + string.Join(", ", named.ToArray()) + " (ignored; known: " + string.Join(", ", ManifestKeys) + ")");
                    m.Name = str("name") ?? m.Id;
                    m.Author = str("author");
                    m.Description = str("description");
                    m.Version = ModInfo.ParseVersion(str("version"));
                    // VersionPre is set only when the version itself parsed.
                    m.VersionPre = m.Version == null ? null : UnderRailWorks.Internal.ModIds.PreOf(str("version"));
                    // Requires/Optional/Incompatible are mod ids that may carry a version;
                    // SortAfter/SortBefore are plain mod ids.
                    System.Func<string, List<ModDependency>> deps = key => list(key).Select(x => {
                        // A parse error is prefixed with its key, e.g. "requires: ...", so the
                        // player sees which list holds the bad entry.
                        try { return ModDependency.Parse(x); }
                        catch (System.FormatException e) { throw new System.FormatException(key + ": " + e.Message); }
                    }).ToList();
                    System.Func<string, List<string>> ids = key => {
                        List<string> v = list(key);
                        // Each entry is validated after trimming and returned trimmed; the first
                        // invalid one fails the whole manifest.
                        string bad = v.FirstOrDefault(x => !UnderRailWorks.Internal.ModIds.Valid(x.Trim()));
                        if (bad != null) throw new System.FormatException(key + ": \"" + bad + "\" isn't a mod id");
                        return v.Select(x => x.Trim()).ToList();
                    };
                    m.Requires = deps("requires");
                    m.Optional = deps("optional");
                    m.SortAfter = ids("sortAfter");
                    m.SortBefore = ids("sortBefore");
                    m.Incompatible = deps("incompatible");
                    m.Homepage = str("homepage");
                    m.StartsOff = flag("startsOff");
                    m.Issues = str("issues");
                    m.License = str("license");
                    // Case and surrounding spaces are ignored (" Client " counts as client); any
                    // other value is logged and taken as both.
                    string multiplayer = (str("multiplayer") ?? "both").Trim().ToLowerInvariant();
                    if (multiplayer != "both" && multiplayer != "client") UnderRailWorks.Internal.Log.Write("mods: " + m.Id + "/mod.json: multiplayer \"" + multiplayer + "\" isn't both or client (taken as both)");
                    m.ClientOnly = multiplayer == "client";
                    m.UpdateKeys = list("updateKeys");
                    m.Expansions = list("expansions").Select(ExpansionId).ToList();
                    // An unknown expansion is only logged and stays in the list, so Init's
                    // IsInstalled check still decides whether the mod can load.
                    foreach (string x in m.Expansions.Where(x => !Expansions.Known.Contains(x))) UnderRailWorks.Internal.Log.Write("mods: " + m.Id + "/mod.json: expansion \"" + x + "\" isn't one the game knows (Expedition, Heavy Duty)");
                    m.Game = str("game");
                    // A missing or empty entry or patcher becomes null, which is what LoadCode and
                    // PatcherResults test for.
                    m.Entry = string.IsNullOrEmpty(str("entry")) ? null : str("entry").Trim();
                    m.Patcher = string.IsNullOrEmpty(str("patcher")) ? null : str("patcher").Trim();
                    m.IconKey = str("icon");
                    // No dot, or only a leading one, means no type part; this is just logged here,
                    // and CallEntry later fails on it.
                    if (m.Entry != null && m.Entry.LastIndexOf('.') <= 0) UnderRailWorks.Internal.Log.Write("mods: " + m.Id + "/mod.json: entry \"" + m.Entry + "\" isn't Namespace.Type.Method");
                    // A version that doesn't parse is logged, and the main DLL's assembly version
                    // below is used instead.
                    if (str("version") != null && m.Version == null) UnderRailWorks.Internal.Log.Write("mods: " + m.Id + "/mod.json: version \"" + str("version") + "\" isn't a version (like 1.2.0)");
                }
            } catch (System.Exception e) {
                // Every failure in reading or validating lands here with a "mod.json: " prefix,
                // and fields read before the failure are kept.
                m.Error = "mod.json: " + e.Message;
                // IdUnread marks failures before the id was known (malformed JSON, a non-object)
                // that weren't the missing-id case; ForgetAbsent then leaves mods.ini alone.
                if (!idKnown && !m.NoId) m.IdUnread = true; // the reader doesn't know its own id
            }
            // No version in mod.json: the main DLL's assembly version.
            if (m.Version == null) {
                // Also runs for mods that ended with an error, so the Mods screen can still show a
                // version; an unreadable assembly name is ignored.
                string main = ModInfo.MainDll(folder, m.Id);
                if (main != null) { try { m.Version = ModInfo.Norm(AssemblyName.GetAssemblyName(main).Version); } catch { } }
            }
            return m;
        }

        /// <summary>The "works" complaint for a mod (null when this Works is new enough):
        /// the version the mod asks for against this Works' own.</summary>
        internal static string WorksTooOld(ModInfo m) {
            // Compares the parsed "works" value with this Works' own parsed version and returns
            // the complaint, or null when this Works is new enough.
            return UnderRailWorks.Internal.WorksVersion.TooOld(UnderRailWorks.Internal.WorksVersion.Parse(m.Works), FixVersion.Parsed);
        }

        internal static void NoteXna(string name) {
            // The lock guards the shared set. Add returns false for a name already noted (ignoring
            // case), so each XNA name is logged once however often it is asked for.
            lock (xnaNoted) if (xnaNoted.Add(name))
                UnderRailWorks.Internal.Log.Write("mods: " + name + " (XNA 4.0, asked for by a mod) is answered with FNA");
        }

        /// <summary>The results of mods' patchers: what each one wrote into
        /// UnderRailWorks.cache/patchers.txt while the game started.
        /// A patcher that failed or didn't run puts its mod out of reach.</summary>
        private static void PatcherResults(List<ModInfo> all) {
            // Keyed by the first field ignoring case; a later line for the same key replaces an
            // earlier one.
            var ran = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
            try {
                string path = UnderRailWorks.Internal.WorksHome.File(Path.Combine("UnderRailWorks.cache", "patchers.txt"));
                if (File.Exists(path)) foreach (string line in File.ReadAllLines(path)) {
                    // Split into at most three parts, so tabs inside the message stay in the
                    // third: "foo\tfailed\tbad\ttoken" gives "foo", "failed" and "bad\ttoken".
                    // Lines with fewer fields are ignored.
                    string[] t = line.Split(new[] { '\t' }, 3);
                    if (t.Length == 3) ran[t[0]] = t;
                }
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: reading the patchers' results: " + e.Message); }
            string[] stock;
            // A "tokens" line is a note about the patched game rather than a mod, and only gives a
            // warning.
            if (ran.TryGetValue("tokens", out stock)) UnderRailWorks.Internal.Log.Warn("mods: the patched game's stock metadata tokens weren't all kept: " + stock[2]);
            // Only mods that name a patcher and are still in the running are checked.
            foreach (ModInfo m in all.Where(m => m.Patcher != null && m.Enabled && m.Error == null)) {
                if (!ran.TryGetValue(m.Id, out stock)) { m.Error = "its patcher didn't run (it runs when the game starts: restart the game)"; continue; }
                // The second field decides: "failed" takes the mod out, "warning" keeps it loading
                // with a Warning, and any other value counts as a clean run.
                if (stock[1] == "failed") m.Error = "its patcher failed: " + stock[2];
                else if (stock[1] == "warning") { m.Warning = "its patcher: " + stock[2]; UnderRailWorks.Internal.Log.Warn("mods: " + m.Id + ": its patcher: " + stock[2]); }
                else UnderRailWorks.Internal.Log.Write("mods: " + m.Id + ": its patcher " + m.Patcher + " ran");
            }
        }

        /// <summary>Takes a mod out of reach when an incompatible one is taking part or a
        /// requirement is missing, off, too old or can't load; repeated until nothing changes.</summary>
        private static void CheckRequirements(List<ModInfo> all) {
            // Each pass applies incompatibilities, then requirements, and passes repeat until one
            // changes nothing. With A requiring B and B requiring a missing C, one pass errors B;
            // if A was checked before B, the next pass gives A "needs B (it can't load)", and the
            // pass after that changes nothing.
            bool cascade = true;
            while (cascade) {
                cascade = false;
                // The Where is evaluated lazily, so a mod errored earlier in the same pass is no
                // longer seen. When A and B list each other as incompatible, A (earlier in the
                // list) is taken out, and B then finds no conflict and stays.
                foreach (ModInfo m in all.Where(m => m.Enabled && m.Error == null)) {
                    foreach (ModDependency other in m.Incompatible) {
                        // A match must be another mod that is on, error-free, has that id, and
                        // that AtLeast accepts for the entry's version.
                        ModInfo o = all.FirstOrDefault(x => x.Enabled && x.Error == null && !ReferenceEquals(x, m) && x.Id.Equals(other.Id, System.StringComparison.OrdinalIgnoreCase) && x.AtLeast(other));
                        if (o != null) { m.Error = "incompatible with " + o.Name + " (switch one off)"; cascade = true; break; }
                    }
                }
                foreach (ModInfo m in all.Where(m => m.Enabled && m.Error == null)) {
                    foreach (ModDependency need in m.Requires) {
                        // The required mod is looked up among all mods, whatever their state, so
                        // the message can say why: checked in the order not installed, switched
                        // off, version (or "?" when none is known), then can't load.
                        ModInfo d = all.FirstOrDefault(x => x.Id.Equals(need.Id, System.StringComparison.OrdinalIgnoreCase));
                        string trouble = d == null ? "not installed" : !d.Enabled ? "switched off" : !d.AtLeast(need) ? "version " + (d.Version == null ? "?" : d.VersionText) + " installed" : d.Error != null ? "it can't load" : null;
                        if (trouble == null) continue;
                        // Only the first requirement in trouble is reported; break ends the inner
                        // loop.
                        m.Error = "needs " + need + " (" + trouble + ")";
                        cascade = true;
                        break;
                    }
                }
            }
        }

        /// <summary>The order the mods load in: a mod loads after what it requires and what
        /// its optional / sortAfter (and others' sortBefore) name; among the mods free to load,
        /// the player's @order (mods.ini) comes first, then the id. In a loop the soft links
        /// are dropped first; if that doesn't free it, the mods left get an error and don't load.</summary>
        internal static List<ModInfo> Order(List<ModInfo> mods) {
            // Looks only among the mods being ordered, so a named mod that isn't taking part adds
            // no ordering link.
            System.Func<string, ModInfo> byId = id => mods.FirstOrDefault(m => m.Id.Equals(id, System.StringComparison.OrdinalIgnoreCase));
            // mustAfter: things this mod has to load after; soft: the Optional/SortAfter/SortBefore subset, dropped first on a loop.
            var mustAfter = mods.ToDictionary(m => m, m => new HashSet<ModInfo>());
            var soft = mods.ToDictionary(m => m, m => new HashSet<ModInfo>());
            // SortBefore is a statement about another mod, not this one, so it
            // lands on the other mod's account (recorded as soft too).
            foreach (ModInfo m in mods) {
                // Requires are hard links, and a mod naming itself is ignored.
                foreach (string id in m.Requires.Select(d => d.Id)) {
                    ModInfo d = byId(id);
                    if (d != null && !ReferenceEquals(d, m)) { mustAfter[m].Add(d); soft[m].Remove(d); }
                }
                foreach (string id in m.Optional.Select(d => d.Id).Concat(m.SortAfter)) {
                    ModInfo d = byId(id);
                    // HashSet.Add returns false when the link is already there from requires, so
                    // only links that are new here are marked soft.
                    if (d != null && !ReferenceEquals(d, m) && mustAfter[m].Add(d)) soft[m].Add(d);
                }
                foreach (string id in m.SortBefore) {
                    ModInfo d = byId(id);
                    // m names d, so d must load after m: the link is recorded on d's sets.
                    if (d != null && !ReferenceEquals(d, m) && mustAfter[d].Add(m)) soft[d].Add(m);
                }
            }
            // A requires is never soft, whatever else also named the same mod.
            foreach (ModInfo m in mods) {
                // After this, no soft link is also a requires, so breaking a loop below can never
                // drop a requirement.
                foreach (string id in m.Requires.Select(d => d.Id)) { ModInfo d = byId(id); if (d != null) soft[m].Remove(d); }
            }
            // The player's order (mods.ini writes it) decides among the mods free to load.
            System.Func<ModInfo, int> playerPlace = m => { int i = PlayerOrder.FindIndex(x => x.Equals(m.Id, System.StringComparison.OrdinalIgnoreCase)); return i < 0 ? int.MaxValue : i; };

            var order = new List<ModInfo>();
            var left = new List<ModInfo>(mods);
            while (left.Count > 0) {
                // Each round places one mod whose must-after set is all placed already: the best
                // player place first, then the id ignoring case.
                ModInfo next = left.Where(m => mustAfter[m].All(order.Contains)).OrderBy(playerPlace).ThenBy(m => m.Id, System.StringComparer.OrdinalIgnoreCase).FirstOrDefault();
                if (next == null) {
                    // A cycle: dropping the soft links that close it is worth one retry;
                    // when there are none, the mods left are reported instead.
                    System.Func<ModInfo, ModInfo, bool> reaches = (from, to) => { var seen = new HashSet<ModInfo>(); var todo = new Stack<ModInfo>(); todo.Push(from); while (todo.Count > 0) { ModInfo x = todo.Pop(); if (!seen.Add(x)) continue; foreach (ModInfo n in mustAfter[x].Where(left.Contains)) { if (ReferenceEquals(n, to)) return true; todo.Push(n); } } return false; };
                    // A soft link m→o closes a cycle when o leads back to m. With A sortAfter B
                    // and B requiring A, the link A→B is soft and B reaches A, so it is dropped
                    // and logged as "B before A"; then A loads, then B.
                    var optional = left.SelectMany(m => soft[m].Where(o => left.Contains(o) && reaches(o, m)).Select(o => new KeyValuePair<ModInfo, ModInfo>(m, o))).ToList();
                    var names = optional.Select(kv => kv.Value.Id + " before " + kv.Key.Id).ToList();
                    if (names.Count > 0) {
                        foreach (var kv in optional) { mustAfter[kv.Key].Remove(kv.Value); soft[kv.Key].Remove(kv.Value); }
                        UnderRailWorks.Internal.Log.Write("mods: load order loop: ignored " + string.Join(", ", names.ToArray()) + " (sortAfter / sortBefore / optional)");
                        continue;
                    }
                    // Only hard links are left: every remaining mod gets the error, including mods
                    // merely waiting behind the loop, and none of them goes into the order.
                    foreach (ModInfo m in left) m.Error = "load order loop with " + string.Join(", ", mustAfter[m].Where(left.Contains).Select(x => x.Name).ToArray());
                    break;
                }
                // LoadIndex is the mod's place in the order, which ListMods and profile saving
                // sort by.
                next.LoadIndex = order.Count;
                order.Add(next);
                left.Remove(next);
            }
            // Where the mods' own orderings overrule the player's order, the log says so (up to 8 times).
            int notice = 0;
            // Only pairs where both mods are in @order are compared. The post-increment stops the
            // log after eight lines, while counting goes on.
            for (int i = 0; i < order.Count; i++)
                for (int j = i + 1; j < order.Count; j++)
                    if (playerPlace(order[i]) != int.MaxValue && playerPlace(order[j]) != int.MaxValue && playerPlace(order[i]) > playerPlace(order[j]) && notice++ < 8)
                        UnderRailWorks.Internal.Log.Write("mods: " + order[i].Id + " loads before " + order[j].Id + " although the player's order has it after (a requirement or sortBefore/sortAfter)");
            return order;
        }

        /// <summary>Rereads Mods: adds the mods that are new, and reports those whose folder is gone.</summary>
        internal static List<ModInfo> Rescan(out List<ModInfo> gone) {
            // With no Mods folder both lists come back empty and nothing is checked for being
            // gone.
            gone = new List<ModInfo>(); var found = new List<ModInfo>();
            if (!Directory.Exists(ModsFolder)) return found;
            var switched = Disabled(out HashSet<string> listed);
            // Known folders are compared as full paths ignoring case, so another spelling of the
            // same folder isn't read twice.
            var known = new HashSet<string>(All.Select(m => Path.GetFullPath(m.Folder)), System.StringComparer.OrdinalIgnoreCase);
            foreach (string folder in ModFolders()) {
                if (known.Contains(Path.GetFullPath(folder))) continue; //would be a second copy with the same id
                foreach (ModInfo m in ReadAll(folder)) {
                    // Only mods.ini's switch is applied here.
                    m.Enabled = !switched.Contains(m.Id);
                    // Checked against every mod in All, including ones added earlier in this same
                    // rescan.
                    if (m.Error == null && !m.NoId && Find(m.Id) != null) m.Error = SameId(m, Find(m.Id));
                    // Refused returns null for an accepted id, so Error stays null.
                    if (m.Error == null) m.Error = UnderRailWorks.Internal.ModIds.Refused(m.Id);
                    m.ReadError = m.Error;
                    // The same startsOff rule as at start: a mod not yet listed in mods.ini starts
                    // off and gets its id=0 line.
                    if (m.StartsOff && !listed.Contains(m.Id)) { m.Enabled = false; SetEnabled(m.Id, false); }
                    // Appended at the end of All with no load position; it only loads through a
                    // switch or the next start.
                    All.Add(m); found.Add(m);
                    UnderRailWorks.Internal.Log.Write("mods: found " + m.Id + (m.Error != null ? " (" + m.Error + ")" : string.Empty));
                }
            }
            // ToList because All is changed inside the loop. Mods that are loaded stay in All with
            // a warning; the others are removed. Strays are not looked at.
            foreach (ModInfo m in All.Where(m => !Directory.Exists(m.Folder)).ToList()) {
                gone.Add(m);
                if (m.Loaded) m.Warning = "its folder is gone: it keeps running until the game restarts"; else All.Remove(m);
                UnderRailWorks.Internal.Log.Write("mods: " + m.Id + "'s folder is gone");
            }
            return found;
        }

        /// <summary>Drops from mods.ini the switches and load-order places of mods whose
        /// folders are gone.</summary>
        private static void ForgetAbsent(List<ModInfo> all) {
            try {
                if (!File.Exists(ListPath)) return;
                // Only when every folder in Mods read fine: one that failed to read might itself be a mod,
                // and its place in the load order must not go with the folders known to be absent.
                if (all.Any(m => m.IdUnread)) return;
                // Both ids and folder names are kept, so a line keyed by either survives: folder
                // "FooMod" with id "foo" keeps "foo=0" as well as "FooMod=0".
                HashSet<string> here = new HashSet<string>(all.Select(m => m.Id).Concat(all.Select(m => Path.GetFileName(m.Folder))), System.StringComparer.OrdinalIgnoreCase);
                List<string> forgotten;
                List<string> lines = UnderRailWorks.Internal.ModsIni.Forget(File.ReadAllLines(ListPath), here, out forgotten);
                // An unchanged file is not rewritten.
                if (forgotten.Count == 0) return;
                WriteText(ListPath, string.Join("\n", lines.ToArray()) + "\n");
                foreach (string m in forgotten) UnderRailWorks.Internal.Log.Write("mods: forgot " + m + " (its folder is gone): its place in the load order and its on/off setting");
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: forgetting absent mods: " + e.Message); }
        }

        /// <summary>The load order from mods.ini's @order (empty when the line isn't there;
        /// the ini belongs to the mods' manager, so reading it is forgiving).</summary>
        private static List<string> ReadPlayerOrder() {
            try {
                if (!File.Exists(ListPath)) return new List<string>();
                // Only the first @order line counts, its key matched ignoring case after trimming.
                string line = File.ReadAllLines(ListPath).Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(OrderKey + "=", System.StringComparison.OrdinalIgnoreCase));
                // " b , ,a" gives ["b", "a"]: entries are trimmed and empty ones dropped.
                return line == null ? new List<string>() : line.Substring(OrderKey.Length + 1).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: mods.ini: " + e.Message); return new List<string>(); }
        }

        /// <summary>The ids to write as the new load order, with the places from the old one
        /// that are kept.</summary>
        internal static List<string> KeepPlaces(IList<string> ids, IList<string> old) {
            return UnderRailWorks.Internal.ModsIni.KeepPlaces(ids, old);
        }

        /// <summary>Writes the load order to mods.ini (the main menu's Mods screen) and
        /// remembers it: takes effect at the next game start. Null or empty puts
        /// the mods back to their own requires / sortAfter / sortBefore.
        /// @order is a comma-separated list of mod ids, with a comment line above it.</summary>
        internal static void SetPlayerOrder(IList<string> ids) {
            try {
                // A new file starts with the same header comment SetEnabled writes.
                var lines = File.Exists(ListPath) ? File.ReadAllLines(ListPath).ToList() : new List<string> { "; UnderRailWorks: which mods load. <mod id>=0 switches one off." };
                // The old line and its comment go.
                lines.RemoveAll(l => l.TrimStart().StartsWith(OrderKey + "=", System.StringComparison.OrdinalIgnoreCase) || l.TrimStart().StartsWith("; " + OrderKey, System.StringComparison.Ordinal));
                // Merged with the order currently in memory through ModsIni.KeepPlaces before
                // writing.
                ids = KeepPlaces(ids, PlayerOrder);
                // No ids means no @order line, which ReadPlayerOrder reads back as an empty order.
                if (ids != null && ids.Count > 0) {
                    lines.Add("; @order: the load order set in the main menu's Mods screen (first loads first; later has the final say). Delete the line for the mods' own order.");
                    lines.Add(OrderKey + "=" + string.Join(",", ids.ToArray()));
                }
                WriteText(ListPath, string.Join("\n", lines) + "\n");
                // PlayerOrder is updated in memory too, so a later call merges with this one; the
                // running game's load order does not change.
                PlayerOrder = ids == null ? new List<string>() : ids.ToList();
                UnderRailWorks.Internal.Log.Write("mods: load order set (next start): " + (ids == null || ids.Count == 0 ? "the mods' own" : string.Join(", ", ids.ToArray())));
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: could not write mods.ini: " + e.Message); }
        }

        // ---- mod setups (profiles): named kept in Mods/profiles/<name>.ini --------------
        // Each one is which mods should be on and in what order they load:
        // plain <mod id>=1 / <mod id>=0 lines and an @order line - the same
        // vocabulary as mods.ini, which it resembles (so it reads as a short mods.ini).

        /// <summary>The folder with the named profiles (<a name>.ini), inside the Mods folder.</summary>
        private static string ProfileFolder { get { return Path.Combine(ModsFolder, "profiles"); } }

        /// <summary>The profiles there are, by name (the file name without .ini).</summary>
        public static IList<string> Profiles() {
            try {
                // Names are file names without .ini, sorted ignoring case; a missing folder gives
                // an empty list, and an IO error gives an empty list plus a warning.
                return Directory.Exists(ProfileFolder) ? Directory.GetFiles(ProfileFolder, "*.ini").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList() : new List<string>();
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: profiles: " + e.Message); return new List<string>(); }
        }

        /// <summary>True when a profile of this name was saved.</summary>
        public static bool HasProfile(string name) { return Profiles().Contains(ProfileName(name) ?? string.Empty, System.StringComparer.OrdinalIgnoreCase); }

        /// <summary>The name a profile file is kept under (Mods/profiles/<name>.ini): trimmed,
        /// with the characters a file name can't hold replaced by '_'; null when nothing is left.</summary>
        internal static string ProfileName(string name) {
            // Null counts as empty. " a/b " becomes "a_b", since '/' can't be in a file name; a
            // name that is only spaces gives null.
            string n = (name ?? string.Empty).Trim();
            string clean = new string(n.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            return clean.Length == 0 ? null : clean;
        }

        /// <summary>The profile mods.ini says is in use (@profile), or null.</summary>
        public static string CurrentProfile {
            get {
                try {
                    // The first line starting "@profile=" (ignoring case) is used and its value
                    // trimmed; a read error gives null, and an empty value gives an empty string
                    // rather than null.
                    string l = File.Exists(ListPath) ? File.ReadAllLines(ListPath).FirstOrDefault(x => x.StartsWith("@profile=", System.StringComparison.OrdinalIgnoreCase)) : null;
                    return l == null ? null : l.Substring("@profile=".Length).Trim();
                } catch { return null; }
            }
        }

        /// <summary>Saves the current setup under a name: which mods are on plus the
        /// load order. Also says @profile.</summary>
        public static bool SaveProfile(string name) { return SaveProfile(name, All.Select(m => new KeyValuePair<string, bool>(m.Id, m.Loaded)), All.Where(m => m.Loaded).OrderBy(m => m.LoadIndex).Select(m => m.Id).ToList()); }

        /// <summary>Saves a given setup (the main menu's Mods screen's Save: the switches
        /// as they are there, which is what a save means, not the running game's):
        /// which mods are on plus the load order. Also says @profile.</summary>
        public static bool SaveProfile(string name, IEnumerable<KeyValuePair<string, bool>> mods, IList<string> order) { return SaveProfile(name, mods, order, true); }

        /// <summary>Saves the current setup under a name without making it the current
        /// profile (no @profile in mods.ini).</summary>
        internal static bool SaveProfileAside(string name) { return SaveProfile(name, All.Select(m => new KeyValuePair<string, bool>(m.Id, m.Loaded)), All.Where(m => m.Loaded).OrderBy(m => m.LoadIndex).Select(m => m.Id).ToList(), false); }
        /// <summary>
        /// The public overloads supply the switches: the parameterless one and SaveProfileAside
        /// take each mod's Loaded state and the loaded mods in LoadIndex order, while the Mods
        /// screen passes its own.
        /// </summary>
        private static bool SaveProfile(string name, IEnumerable<KeyValuePair<string, bool>> mods, IList<string> order, bool current) {
            name = ProfileName(name);
            // A name with nothing left after cleaning saves nothing and returns false.
            if (name == null) return false;
            try {
                Directory.CreateDirectory(ProfileFolder);
                var lines = new List<string> { "; UnderRailWorks mod profile \"" + name + "\": which mods are on (<id>=1/0) and their load order. Main menu -> Mods -> Profiles." };
                // Null mods leave just the header; each id becomes one line such as "foo=1" or
                // "bar=0", on when any copy of it is (a refused duplicate doesn't switch it off).
                lines.AddRange((mods ?? new KeyValuePair<string, bool>[0]).GroupBy(kv => kv.Key, System.StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Key + "=" + (g.Any(kv => kv.Value) ? "1" : "0")));
                // The order line is written only when there is an order.
                if (order != null && order.Count > 0) lines.Add(OrderKey + "=" + string.Join(",", order.ToArray()));
                // A profile of the same name is replaced whole.
                WriteText(Path.Combine(ProfileFolder, name + ".ini"), string.Join("\n", lines) + "\n");
                if (current) SetLine("@profile", name); //noted in the manager's ini which one's in use
                UnderRailWorks.Internal.Log.Write("mods: profile " + name + " saved" + (current ? string.Empty : " (not made the current profile)"));
                return true;
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: profile " + name + ": " + e.Message); return false; }
        }

        /// <summary>Reads a profile: which mods should be on and the load order; null when
        /// there's no such profile or it can't be read.</summary>
        public static ModProfile ReadProfile(string name) {
            // The name is cleaned the same way as when saving, so "a/b" reads a_b.ini.
            string path = Path.Combine(ProfileFolder, (ProfileName(name) ?? string.Empty) + ".ini");
            if (!File.Exists(path)) return null;
            var on = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            string[] lines;
            try { lines = File.ReadAllLines(path); } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: profile " + path + ": " + e.Message); return null; }
            foreach (string l in lines) {
                // Blank lines, comment lines and lines without '=' are skipped.
                string t = l.Trim(); int i = t.IndexOf('=');
                if (t.Length == 0 || t[0] == ';' || i < 0) continue;
                string key = t.Substring(0, i).Trim(), value = t.Substring(i + 1).Trim();
                // @order is split like mods.ini's; other @ keys are ignored, and a later line for
                // the same key wins.
                if (key.Equals(OrderKey, System.StringComparison.OrdinalIgnoreCase)) order = value.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                else if (!key.StartsWith("@")) on[key] = !(value == "0" || value.Equals("off", System.StringComparison.OrdinalIgnoreCase)); //mods.ini's spelling for a switched off mod
            }
            // The profile carries the cleaned name, the same one used in its file name and in
            // @profile.
            return new ModProfile(ProfileName(name), on, order);
        }

        /// <summary>Applies a profile: switches off the mods it has off, then on the ones
        /// it has on (in its load order), then sets the load order and @profile. Not while
        /// a game is running. Returns null on success, otherwise what couldn't be switched.</summary>
        public static string ApplyProfile(string name) {
            // Refused whenever Hud.Exists; nothing is switched or written then.
            if (Hud.Exists) return "mods are switched on and off from the main menu";
            ModProfile profile = ReadProfile(name);
            if (profile == null) return "no profile " + name;
            var problems = new List<string>();
            // Offs come first, only for mods that are installed and on; a failure is collected and
            // the rest carry on.
            foreach (var kv in profile.Switches.Where(kv => !kv.Value)) {
                ModInfo m = Find(kv.Key);
                if (m == null || !m.Enabled) continue;
                string error = SwitchOff(m.Id);
                if (error != null) problems.Add(m.Id + ": " + error);
            }
            // Switched on in the profile's load order.
            IList<string> wanted = profile.Order;
            // Ons follow the profile's order, and mods it doesn't list come last; with order c,a
            // and switches a, b, c on, the calls go c, a, b. Mods not installed are skipped
            // silently.
            foreach (var kv in profile.Switches.Where(kv => kv.Value).OrderBy(kv => { int i = wanted.ToList().FindIndex(x => x.Equals(kv.Key, System.StringComparison.OrdinalIgnoreCase)); return i < 0 ? int.MaxValue : i; })) {
                ModInfo m = Find(kv.Key);
                // Mods that are already on are left as they are.
                if (m == null || m.Enabled) continue;
                string error = SwitchOn(m.Id);
                if (error != null) problems.Add(m.Id + ": " + error);
            }
            // An empty order in the profile clears @order, handing the order back to the mods' own
            // rules.
            SetPlayerOrder(profile.Order.Count > 0 ? profile.Order.ToList() : null);
            SetLine("@profile", profile.Name); //the one in use (Mods\profiles\<it>.ini)
            UnderRailWorks.Internal.Log.Write("mods: profile " + profile.Name + " applied" + (problems.Count > 0 ? " (couldn't switch: " + string.Join("; ", problems.ToArray()) + ")" : string.Empty));
            // Null only when every switch went through; otherwise the collected problems joined by
            // "; ".
            return problems.Count == 0 ? null : string.Join("; ", problems.ToArray());
        }

        /// <summary>Puts a profile into mods.ini only (its switches for the installed mods,
        /// its load order and @profile), for the next start; nothing is switched now.
        /// False when there's no such profile.</summary>
        internal static bool UseProfile(string name) {
            ModProfile profile = ReadProfile(name);
            if (profile == null) return false;
            // Only installed mods' switches are written; nothing in the running game changes.
            foreach (var kv in profile.Switches) if (Find(kv.Key) != null) SetEnabled(kv.Key, kv.Value);
            SetPlayerOrder(profile.Order.Count > 0 ? profile.Order.ToList() : null);
            SetLine("@profile", profile.Name);
            UnderRailWorks.Internal.Log.Write("mods: profile " + name + " used");
            return true;
        }

        public static bool DeleteProfile(string name) {
            try {
                string path = Path.Combine(ProfileFolder, (ProfileName(name) ?? string.Empty) + ".ini");
                if (!File.Exists(path)) return false;
                File.Delete(path);
                // @profile is removed only when it names the profile being deleted.
                if (string.Equals(CurrentProfile, ProfileName(name), System.StringComparison.OrdinalIgnoreCase)) SetLine("@profile", null);
                UnderRailWorks.Internal.Log.Write("mods: profile " + name + " deleted");
                return true;
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: profile " + name + ": " + e.Message); return false; }
        }

        /// <summary>The switched-off ids in the list file, and all the ids it lists.</summary>
        private static HashSet<string> Disabled(out HashSet<string> listed) {
            var off = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            listed = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try {
                if (File.Exists(ListPath)) {
                    foreach (string raw in File.ReadAllLines(ListPath)) {
                        string line = raw.Trim();
                        // Blank lines, comments and lines with no '=' are skipped; keys and states
                        // are trimmed.
                        int eq = line.IndexOf('=');
                        if (line.Length == 0 || line[0] == ';' || eq < 0) continue;
                        string state = line.Substring(eq + 1).Trim();
                        // Every key goes into listed, @order and @profile included; only "0" or
                        // "off" (ignoring case) go into the off set.
                        listed.Add(line.Substring(0, eq).Trim());
                        if (state == "0" || state.Equals("off", System.StringComparison.OrdinalIgnoreCase)) off.Add(line.Substring(0, eq).Trim());
                    }
                }
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: mods.ini: " + e.Message); }
            return off;
        }

        /// <summary>Switches a mod on while the game runs (the main menu's Mods screen).
        /// Null when turned on, otherwise why it couldn't be. alsoSwitched gets the ids
        /// of any other mods switched along with it.</summary>
        public static string SwitchOn(string id, IList<string> alsoSwitched = null) {
            ModInfo m = Find(id);
            if (m == null) return "no mod " + id;
            // Switched runs when the call actually loaded this mod or took other mods along;
            // switching on a mod that was already loaded, with nothing else switched, changes
            // nothing the menu shows.
            bool wasLoaded = m.Loaded;
            var also = new List<ModInfo>();
            string error = UnderRailWorks.Internal.ModReloader.SwitchOn(m, also);
            if (alsoSwitched != null) foreach (ModInfo x in also) alsoSwitched.Add(x.Id);
            if (also.Count > 0 || (error == null && !wasLoaded)) Switched();
            return error;
        }

        /// <summary>Switches a mod off while the game runs. Null when turned off,
        /// otherwise the why. alsoSwitched gets the ids of any other mods switched
        /// along with it.</summary>
        public static string SwitchOff(string id, IList<string> alsoSwitched = null) {
            ModInfo m = Find(id);
            if (m == null) return "no mod " + id;
            // Mirrors SwitchOn: Switched runs when a loaded mod was switched off, or when other
            // mods were switched along with it.
            bool wasLoaded = m.Loaded;
            var also = new List<ModInfo>();
            string error = UnderRailWorks.Internal.ModReloader.SwitchOff(m, also);
            if (alsoSwitched != null) foreach (ModInfo x in also) alsoSwitched.Add(x.Id);
            if (also.Count > 0 || (error == null && wasLoaded)) Switched();
            return error;
        }

        /// <summary>After a switch: the data overlays follow the loaded mods, and the menu is told.</summary>
        private static void Switched() {
            // The data overlays are rebuilt from every mod loaded now, then the menu is told; a
            // failure in the overlays still lets the menu update.
            try { UnderRailWorks.Internal.DataOverlayFiles.Use(All.Where(m => m.Loaded)); } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("data: " + e.Message); }
            UnderRailWorks.Internal.ModManager.MenuChanged();
        }

        /// <summary>Rewrites one key= line of the list file: a changed value replaces it,
        /// a null value removes the line (comments and everything else kept as they are).</summary>
        private static void SetLine(string key, string value) {
            try {
                var lines = File.Exists(ListPath) ? File.ReadAllLines(ListPath).ToList() : new List<string>();
                // Every line with the key is removed and the new one goes at the end, so the line
                // moves to the bottom; a null value only removes.
                lines.RemoveAll(l => l.TrimStart().StartsWith(key + "=", System.StringComparison.OrdinalIgnoreCase));
                if (value != null) lines.Add(key + "=" + value);
                WriteText(ListPath, string.Join("\n", lines) + "\n");
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: could not write mods.ini: " + e.Message); }
        }

        /// <summary>Writes a mod's id=1/0 line in the list file: where its line was, or
        /// appended.</summary>
        internal static void SetEnabled(string id, bool on) {
            try {
                var lines = File.Exists(ListPath) ? File.ReadAllLines(ListPath).ToList() : new List<string> { "; UnderRailWorks: which mods load. <mod id>=0 switches one off." };
                // A line is this mod's when it is not a comment and its trimmed key equals the id
                // ignoring case; eq > 0 means a line starting with '=' has no key.
                System.Func<string, bool> mine = l => {
                    string s = l.Trim();
                    int eq = s.IndexOf('=');
                    return eq > 0 && s[0] != ';' && s.Substring(0, eq).Trim().Equals(id, System.StringComparison.OrdinalIgnoreCase);
                };
                // The removal only touches lines at or after the first match, so at still points
                // at the same place: [";…", "a=1", "foo=1", "b=0"] switched off becomes [";…",
                // "a=1", "foo=0", "b=0"], and every duplicate foo line is gone.
                int at = lines.FindIndex(l => mine(l));
                string wanted = id + "=" + (on ? "1" : "0");
                lines.RemoveAll(l => mine(l));
                // Where the switch sat in the ini survives the move to the other state.
                if (at >= 0) lines.Insert(System.Math.Min(at, lines.Count), wanted); else lines.Add(wanted);
                WriteText(ListPath, string.Join("\n", lines) + "\n");
                UnderRailWorks.Internal.Log.Write("mods: " + id + (on ? " on" : " off") + " in mods.ini");
            }
            catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: could not write mods.ini: " + e.Message); }
        }

        /// <summary>Writes through a temporary file and a retried replace, so a mods.ini
        /// being read by the mods' manager never catches a half-written file first.</summary>
        private static void WriteText(string path, string text) {
            // The temporary file is always path plus ".tmp", so one left from an earlier write is
            // overwritten.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            UnderRailWorks.Internal.FileRetry.Replace(tmp, path);
        }

        /// <summary>Takes back what a failed mod managed to register before it failed,
        /// and its data overlays.</summary>
        private static void Unregister(ModInfo mod) {
            try {
                // Instance is cleared once ModReloader.Forget returns; a failure there is a
                // warning and leaves Instance as it was.
                int forgot = UnderRailWorks.Internal.ModReloader.Forget(mod);
                mod.Instance = null;
                UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": what it registered before failing was removed");
            } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("mods: " + mod.Id + ": removing what it registered failed: " + e.Message); }
            // In its own try, so a failure in the step above doesn't skip removing the data
            // overlays, nor the other way round.
            try { UnderRailWorks.Internal.DataOverlayFiles.ForgetFolder(mod.Id); } catch (System.Exception e) { UnderRailWorks.Internal.Log.Warn("data: " + e.Message); }
        }

        /// <summary>Loads a mod's code: if mod.json names an "entry" (Namespace.Type.Method),
        /// that static method is called; otherwise the mod's DLLs are searched for a
        /// non-abstract WorksMod subclass (or one with an OnLoad(Harmony) entry point).
        /// collectible: the mod's assemblies are loaded so they can be let go again.</summary>
        internal static void LoadCode(ModInfo mod, bool collectible) {
            // Foreign plugins get a MinValue stamp, run with ModScope set to their id (restored in
            // the finally even when Load throws, which then reaches Init's catch), and are
            // unregistered when they come back not loaded.
            if (mod.Foreign != null) {
                // No stamp: mod.json's size & date can't vouch for a plugin DLL.
                UnderRailWorks.Internal.ModCode.Stamps[mod.Id] = System.DateTime.MinValue;
                string forWhom = UnderRailWorks.Internal.ModScope.Current; UnderRailWorks.Internal.ModScope.Current = mod.Id;
                UnderRailWorks.Internal.Log.Write("mods: loading " + mod.Id + " (" + UnderRailWorks.Internal.ForeignMods.Where(mod) + ")");
                try { UnderRailWorks.Internal.ForeignMods.Load(mod); }
                finally { UnderRailWorks.Internal.ModScope.Current = forWhom; }
                if (!mod.Loaded) Unregister(mod);
                return;
            }
            Type harmonyType = typeof(Harmony);
            // Only DLLs directly in the mod's folder, sorted ignoring case; lib DLLs are only
            // checked below.
            List<string> dlls = Directory.GetFiles(mod.Folder, "*.dll").OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase).ToList();
            List<string> managed = dlls.Where(ModInfo.IsManaged).ToList();
            // A DLL Works ships itself (SharedAssembly) is skipped whole: Works' copy is used.
            foreach (string dll in managed.Where(d => UnderRailWorks.Internal.ModCode.Shared(Path.GetFileNameWithoutExtension(d))).ToList()) {
                managed.Remove(dll); dlls.Remove(dll);
                UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": " + Path.GetFileName(dll) + " is Works' own (" + Path.GetFileNameWithoutExtension(dll) + "): Works' copy is used, not the mod's");
            }
            // Native DLLs are only logged and left where they are.
            foreach (string dll in dlls.Except(managed)) UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": " + Path.GetFileName(dll) + " is a native library, not .NET code: not loaded as code (its DllImports find it)");
            // A mod with no .NET code counts as loaded right away, with no stamp and no check.
            if (managed.Count == 0) { mod.Loaded = true; UnderRailWorks.Internal.Log.Write("mods: loaded " + mod.Id + " (no code)"); return; }
            // Recorded only now, once the mod has DLLs to load.
            UnderRailWorks.Internal.ModCode.Stamps[mod.Id] = UnderRailWorks.Internal.ModCode.Stamp(mod);

            // DLLs in a mod's lib folder are checked too, along with its own,
            // before anything of it is loaded.
            List<string> warnings = new List<string>();
            // lib DLLs are checked only, not loaded here; Works' own shared ones are left out as
            // in the main folder.
            List<string> lib = new List<string>();
            string libFolder = Path.Combine(mod.Folder, "lib");
            if (Directory.Exists(libFolder)) lib = Directory.GetFiles(libFolder, "*.dll").OrderBy(f => f, System.StringComparer.OrdinalIgnoreCase).Where(d => ModInfo.IsManaged(d) && !UnderRailWorks.Internal.ModCode.Shared(Path.GetFileNameWithoutExtension(d))).ToList();
            // Every file is checked before any is loaded. The first check that throws or returns
            // an error stops the mod with nothing of it loaded; Count and Time grow only for
            // checks that returned.
            foreach (string file in managed.Concat(lib)) {
                UnderRailWorks.Internal.ModCheck.Result check; Stopwatch timed = Stopwatch.StartNew();
                // A lib file is shown as "lib/Foo.dll", others by file name only.
                string shown = file.StartsWith(libFolder + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase) ? "lib/" + Path.GetFileName(file) : Path.GetFileName(file);
                try { check = UnderRailWorks.Internal.ModCheck.Scan(mod, file); }
                catch (System.Exception e) { mod.Error = "couldn't check " + shown + " against this Works (" + e.Message + "): not loaded, so nothing of it runs unchecked"; UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " not loaded: " + mod.Error); return; }
                UnderRailWorks.Internal.ModCheck.Time += timed.Elapsed.TotalMilliseconds; UnderRailWorks.Internal.ModCheck.Count++;
                if (check.Error != null) { mod.Error = check.Error; UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " not loaded (" + shown + "): " + check.Error); return; }
                warnings.AddRange(check.Warnings);
            }
            // Repeated warnings from several DLLs are merged into one line.
            if (warnings.Count > 0) { mod.Warning = string.Join("; ", warnings.Distinct().ToArray()); UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": " + mod.Warning); }

            UnderRailWorks.Internal.Log.Write("mods: loading " + mod.Id + " (" + string.Join(", ", managed.Select(Path.GetFileName).ToArray()) + ")");
            // Every DLL, loaded once, before any entry point is looked for, so the
            // look-up can find its type in any of them.
            var dlls2 = new List<KeyValuePair<string, Assembly>>();
            // All DLLs load before any entry is looked for. One that fails stops the mod, and the
            // DLLs already loaded stay loaded.
            foreach (string file in managed) {
                try { dlls2.Add(new KeyValuePair<string, Assembly>(file, UnderRailWorks.Internal.ModCode.Load(mod, file, collectible))); }
                catch (System.Exception e) { mod.Error = "failed: " + e.Message; UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " failed (" + Path.GetFileName(file) + "): " + e); return; }
            }
            // ModScope.Current names the mod while its entry runs and is restored afterwards, even
            // on an exception.
            string forMod = UnderRailWorks.Internal.ModScope.Current; UnderRailWorks.Internal.ModScope.Current = mod.Id;
            try {
                // A declared entry replaces the class search entirely.
                if (mod.Entry != null) CallEntry(mod, dlls2.Select(kv => kv.Value).ToList(), harmonyType);
                else {
                    // The main DLL (the one named after the mod) is searched first.
                    string main = ModInfo.MainDll(mod.Folder, mod.Id);
                    // OrderBy is stable, so after the main DLL the others keep their name order.
                    foreach (var dll in dlls2.OrderBy(kv => string.Equals(kv.Key, main, System.StringComparison.OrdinalIgnoreCase) ? 0 : 1)) {
                        // A failure in an earlier DLL ends the search.
                        if (mod.Error != null) break;
                        bool isMain = string.Equals(dll.Key, main, System.StringComparison.OrdinalIgnoreCase);
                        // Once the main DLL has loaded the mod, the other DLLs are its libraries.
                        if (!isMain && main != null && mod.Loaded) break;
                        // Without a main DLL every DLL is searched, and all of its WorksMod or
                        // OnLoad entries may run.
                        LoadEntries(mod, dll.Key, dll.Value, harmonyType, isMain);
                    }
                }
            }
            finally { UnderRailWorks.Internal.ModScope.Current = forMod; }
            // Error paths in CallEntry and LoadEntries set their own error; this one covers a
            // search that simply found nothing.
            if (!mod.Loaded && mod.Error == null) mod.Error = "no WorksMod class in its DLL";
        }

        /// <summary>Calls the mod's declared entry point (Namespace.Type.Method). The
        /// type may be in any of the mod's DLLs.</summary>
        private static void CallEntry(ModInfo mod, List<Assembly> assemblies, Type harmonyType) {
            // "A.B.Init" gives type "A.B" and method "Init"; with no usable dot both are null and
            // the error below names the whole entry.
            int split = mod.Entry.LastIndexOf('.');
            string typeName = split > 0 ? mod.Entry.Substring(0, split) : null, methodName = split > 0 ? mod.Entry.Substring(split + 1) : null;
            // The first of the mod's assemblies, in load order, that defines the type is used.
            Type t = typeName == null ? null : assemblies.Select(a => a.GetType(typeName, false)).FirstOrDefault(x => x != null);
            if (t == null) { mod.Error = "entry " + mod.Entry + ": no class " + (typeName ?? mod.Entry) + " in its DLLs"; UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " not loaded: " + mod.Error); return; }
            // a public static method, (), (Harmony), (string) or (WorksMod)
            MethodInfo method = t.GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Where(m => m.Name == methodName)
                .FirstOrDefault(m => { ParameterInfo[] p = m.GetParameters(); return p.Length == 0 || p.Length == 1 && (p[0].ParameterType == harmonyType || p[0].ParameterType == typeof(string) || p[0].ParameterType == typeof(WorksMod)); });
            // No public static method of that name with an accepted signature: the mod is reported
            // and not loaded.
            if (method == null) { mod.Error = "entry " + mod.Entry + ": no public static " + methodName + "() (or " + methodName + "(Harmony), " + methodName + "(string), " + methodName + "(WorksMod)) in " + typeName; UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " not loaded: " + mod.Error); return; }

            try {
                // The mod's instance is made first: a WorksMod argument is it, a Harmony
                // argument is a new Harmony under the mod's id, a string is "UnderRailWorks".
                WorksMod instance = ContentPacks.Mod(mod); if (instance.Harmony == null) instance.Harmony = new Harmony(ModLoader.HarmonyId(mod.Id)); mod.Instance = instance;
                ParameterInfo[] parameters = method.GetParameters();
                object harmony = null;
                // No parameters: no arguments; a string gets "UnderRailWorks"; a WorksMod gets the
                // instance; a Harmony gets a new Harmony, separate from instance.Harmony but under
                // the same id.
                object[] args = parameters.Length == 0 ? null : parameters[0].ParameterType == typeof(string) ? new object[] { "UnderRailWorks" }
                    : parameters[0].ParameterType == typeof(WorksMod) ? new object[] { instance }
                    : new object[] { harmony = Activator.CreateInstance(harmonyType, ModLoader.HarmonyId(mod.Id)) };
                method.Invoke(null, args);
                // For a WorksMod entry the patch list comes from the instance's Harmony; a () or
                // (string) entry logs no patches.
                if (harmony == null && parameters.Length == 1 && parameters[0].ParameterType == typeof(WorksMod)) harmony = instance.Harmony;
                mod.Loaded = true;
                ModConfig.Register(mod, t.Assembly);
                // GetPatchedMethods is called through reflection on whichever Harmony object the
                // entry was given, and each patched method is listed as Type.Method.
                string[] patched = harmony == null ? new string[0] : ((IEnumerable<MethodBase>)harmonyType.GetMethod("GetPatchedMethods", Type.EmptyTypes).Invoke(harmony, null)).Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
                UnderRailWorks.Internal.Log.Write("mods: loaded " + mod.Id + " " + mod.VersionText + " (entry " + mod.Entry + ")"
                    + (patched.Length > 0 ? ", patched: " + string.Join(", ", patched) : string.Empty));
            } catch (System.Exception e) {
                // Invoke wraps the mod's own exception in a TargetInvocationException, so the
                // inner one gives the message.
                System.Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                mod.Error = "failed: " + inner.Message;
                mod.Loaded = false;
                UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " failed (entry " + mod.Entry + "): " + inner);
                Unregister(mod);
            }
        }

        /// <summary>Looks for a mod entry point in one DLL. The WorksMod subclass is the
        /// modding API: the loader fills it in and calls Load() once. An OnLoad(Harmony) static
        /// entry point is the older way; OnLoad(Harmony, log) takes a log writer too
        /// (each line is prefixed "mods: <ModId>:").</summary>
        private static void LoadEntries(ModInfo mod, string dll, Assembly assembly, Type harmonyType, bool isMain) {
            // A DLL other than the main one whose types can't be read is taken as a library.
            Type[] types;
            // The main DLL's types are read inside the try below, so a failure there fails the
            // mod; for another DLL a failure means it is taken as a library and the search returns
            // with no error.
            if (isMain) types = null;
            else try { types = assembly.GetExportedTypes(); }
            catch (System.Exception e) { System.Exception c = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e; UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": " + Path.GetFileName(dll) + ": its types can't all be read (" + c.GetType().Name + ": " + c.Message + "): taken as a library the mod ships, not searched for its entry point"); return; }
            try {
                if (types == null) types = assembly.GetExportedTypes();
                // Version: when mod.json has none, the assembly version of the DLL with the
                // WorksMod class (the main DLL's, when there is one).
                if (mod.Version == null && (isMain || ModInfo.MainDll(mod.Folder, mod.Id) == null) && types.Any(t => typeof(WorksMod).IsAssignableFrom(t))) mod.Version = ModInfo.Norm(assembly.GetName().Version);

                // Counts the entry points run in this DLL, only to log when there are none.
                int entryPoints = 0;
                foreach (Type t in types) {
                    // Only the first concrete WorksMod subclass, across all of the mod's DLLs,
                    // becomes the mod; a later one is logged and skipped.
                    if (typeof(WorksMod).IsAssignableFrom(t) && !t.IsAbstract) {
                        if (mod.Instance != null) { UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": a second WorksMod class (" + t.FullName + ") is ignored"); continue; }
                        // Activator.CreateInstance(Type) needs a public parameterless constructor;
                        // one that is missing throws, and the catch below fails the mod.
                        WorksMod instance = (WorksMod)Activator.CreateInstance(t);
                        instance.Info = mod;
                        instance.Log = new ModLog(mod.Id);
                        instance.Harmony = new Harmony(ModLoader.HarmonyId(mod.Id));
                        // Info, Log and Harmony are filled and Instance is set before Load, so
                        // Load can use them, Unregister can reach a half-loaded mod, and a second
                        // class is refused.
                        mod.Instance = instance;
                        instance.Load();
                        mod.Loaded = true;
                        // After Load: its [Config] fields' values are settled then.
                        ModConfig.Register(mod, assembly);
                        // Patches are listed from the instance's Harmony after Load, once Load's
                        // patches are in.
                        string[] patchedNames = instance.Harmony.GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray();
                        UnderRailWorks.Internal.Log.Write("mods: loaded " + mod.Id + " " + mod.VersionText + " (" + Path.GetFileName(dll) + ", " + t.FullName + ")"
                            + (patchedNames.Length > 0 ? ", patched: " + string.Join(", ", patchedNames) : string.Empty));
                        entryPoints++;
                        // continue keeps a WorksMod type from also being tried as an OnLoad
                        // holder.
                        continue;
                    }
                    // Looked up by name only; several public static OnLoad overloads in one type
                    // make GetMethod throw, and the catch turns that into a mod failure.
                    MethodInfo onLoad = t.GetMethod("OnLoad", BindingFlags.Static | BindingFlags.Public);
                    if (onLoad == null) continue;
                    ParameterInfo[] p = onLoad.GetParameters();
                    // The first parameter must be Harmony, with at most one more, which receives
                    // the log writer.
                    if (p.Length == 0 || p[0].ParameterType != harmonyType || p.Length > 2) continue;
                    // Each OnLoad type gets its own Harmony under the mod's id.
                    object harmony = Activator.CreateInstance(harmonyType, ModLoader.HarmonyId(mod.Id));
                    string id = mod.Id;
                    Action<string> log = line => UnderRailWorks.Internal.Log.Write("mods: " + id + ": " + line);
                    onLoad.Invoke(null, p.Length == 1 ? new object[] { harmony } : new object[] { harmony, log });
                    IEnumerable<MethodBase> patched = (IEnumerable<MethodBase>)harmonyType.GetMethod("GetPatchedMethods", Type.EmptyTypes).Invoke(harmony, null);
                    mod.Loaded = true;
                    // The DLL's [Config] types once, with its first entry point.
                    if (entryPoints == 0) ModConfig.Register(mod, assembly);
                    UnderRailWorks.Internal.Log.Write("mods: loaded " + mod.Id + " " + mod.VersionText + " (" + Path.GetFileName(dll) + ", " + t.FullName + "), patched: " + string.Join(", ", patched.Select(m => m.DeclaringType.Name + "." + m.Name).ToArray()));
                    // Every OnLoad type in the DLL runs, and each one counts.
                    entryPoints++;
                }
                // Only logged here: LoadCode gives the error when no DLL loaded the mod.
                if (entryPoints == 0) UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + ": no WorksMod class or OnLoad(Harmony) in " + Path.GetFileName(dll));
            }
            catch (System.Exception e) {
                // Any failure in this DLL fails the whole mod: the TargetInvocationException
                // wrapper is removed for the message, the mod is marked not loaded, and what it
                // had registered is taken back.
                System.Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                mod.Error = "failed: " + inner.Message;
                mod.Loaded = false;
                UnderRailWorks.Internal.Log.Write("mods: " + mod.Id + " failed (" + Path.GetFileName(dll) + "): " + inner);
                Unregister(mod);
            }
        }

    }
}
