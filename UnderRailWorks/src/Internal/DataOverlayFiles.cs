/*
 * Keeps a table of the files mods lay over game data paths, and the first time a file is laid it
 * rewrites every game method that calls File, StreamReader, Directory or the eoq and bk3 readers
 * so those calls go to the public static methods here; ContentManager.OpenStream also gets a
 * prefix. Use and Add fill folderEntries and added under the lock on added, and Rebuild turns both
 * into ordered, files and dirs. Every replacement reads those three without taking the lock. Map
 * is the one place a path becomes a mod's file, and the Directory replacements add mod files to
 * listings. Install has to be called before the first Use or Add that lays a file, because
 * EnsureInstalled does nothing while no patcher is known.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Microsoft.Xna.Framework.Content;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// A mod can lay files of its own over the game's data.
    /// When one of those files is there, the game reads it instead of its own;
    /// when it isn't, the game's own file is read. Nobody's files are copied away
    /// or left behind, and a path that no mod lays gives back exactly
    /// what it gave before.
    /// </summary>
    public static class DataOverlayFiles
    {
        // What mods overlay: their own data from 'data\', and the files they add
        // one by one at run time.
        static List<KeyValuePair<string, string>> roots = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Entries from mods' data folders, with Folder set; each Use replaces the whole list.
        /// </summary>
        static List<Entry> folderEntries = new List<Entry>();
        /// <summary>
        /// Entries laid one at a time by Add. The list is also the lock that guards roots,
        /// folderEntries, added and every Rebuild, so it is never reassigned.
        /// </summary>
        static readonly List<Entry> added = new List<Entry>();

        // Over it all: the same game path can be laid over several times, one
        // over another, down the load order. Whoever's lay last is the file the
        // game gets. Worked out whenever a mod is loaded or one asks to lay a file.
        static Dictionary<string, Entry> files = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Includes entries shadowed by a later one, which is why AllUnder and GetFiles walk this
        /// and not files.
        /// </summary>
        static List<Entry> ordered = new List<Entry>();   // all of it, in load order
        /// <summary>
        /// Every ancestor folder of a laid file, relative to game data. For example,
        /// "maps\x\a.udat" adds "maps\x" and "maps". DirectoryExists and GetDirectories use it to
        /// report folders that only mods have.
        /// </summary>
        static HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static readonly StringComparison Ci = StringComparison.OrdinalIgnoreCase;
        /// <summary>
        /// Game paths Map has already logged, so each served path is logged once. It has its own
        /// lock because Map runs on whatever thread the game reads from.
        /// </summary>
        static readonly HashSet<string> told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rel is the normalised path relative to the game's data folder, File is the mod's file on
        /// disk, and Folder marks an entry that came from a data folder rather than from Add.
        /// </summary>
        sealed class Entry { public string Mod, Rel, File; public bool Folder; }

        static string gameData;
        static string GameData
        {
            // The data folder beside the executable, as a full path with no trailing separator.
            // Relative depends on that when it tests the character just after this root.
            get { return gameData ?? (gameData = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data")).TrimEnd('\\', '/')); }
        }

        /// <summary>Which is which, for the console's data list: each mod's id and its data folder.</summary>
        internal static IList<KeyValuePair<string, string>> Roots { get { return roots.ToList(); } }

        static string Norm(string rel)
        {
            // Turns both slash kinds into the platform separator and strips separators at both
            // ends, so "/maps/a.udat" becomes "maps\a.udat" on Windows. It does not resolve ".."
            // and does not change case.
            return rel.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar)
                      .Trim(Path.DirectorySeparatorChar);
        }

        /// <summary>Lays every mod's files from its data folder over the game's own from now on.</summary>
        internal static void Use(IEnumerable<ModInfo> mods)
        {
            // New lists are built here and swapped in under the lock, so folder entries from an
            // earlier Use are dropped completely. Entries laid by Add are kept.
            var r = new List<KeyValuePair<string, string>>();
            var f = new List<Entry>();
            // Records which mod last laid each relative path, in the order the mods are given. It
            // is used only for the collision log and warning.
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mod in mods)
            {
                string dir = Path.Combine(mod.Folder, "data");
                if (!Directory.Exists(dir)) continue;
                // Trimmed, so that file.Substring(dir.Length) leaves "\sub\a.xml", which Norm then
                // cleans to "sub\a.xml".
                dir = Path.GetFullPath(dir).TrimEnd('\\', '/');
                r.Add(new KeyValuePair<string, string>(mod.Id, dir));

                int laid = 0, atop = 0;
                foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    string rel = Norm(file.Substring(dir.Length));
                    laid++;
                    f.Add(new Entry { Mod = mod.Id, Rel = rel, File = file, Folder = true });
                    // Counts mod files that have a game counterpart. The count is only for the log
                    // line.
                    if (File.Exists(Path.Combine(GameData, rel))) atop++;
                    string owner;
                    if (seen.TryGetValue(rel, out owner))
                    {
                        Log.Write("data: " + owner + " and " + mod.Id + " both have data\\" + rel
                                  + ": " + mod.Id + "'s is used (later in the load order)");
                        // A mod keeps only its first warning, even when it collides with several
                        // mods or files.
                        if (mod.Warning == null)
                            mod.Warning = "replaces files " + owner + " also replaces (data\\" + rel + "...); this mod's are used";
                    }
                    seen[rel] = mod.Id;
                }
                Log.Write("data: " + mod.Id + " lays " + laid + " file(s) over the game's data ("
                          + atop + " replacing the game's, " + (laid - atop) + " new)");
            }
            lock (added) { roots = r; folderEntries = f; Rebuild(); }
            // Patching starts only once some mod file exists. Data folders that are empty do not
            // trigger it.
            if (f.Count > 0) EnsureInstalled();
        }

        /// <summary>Lays one file over a path in the game's data at run time.</summary>
        internal static void Add(string mod, string gamePath, string file)
        {
            if (string.IsNullOrWhiteSpace(gamePath))
                throw new ArgumentException("data file: no game path");
            string rel = Norm(gamePath.Trim());
            // IsPathRooted is tested on the raw gamePath, so "/maps/a.xml" is rejected even though
            // Norm would strip the slash. "maps/../x" is rejected by its ".." segment, and "/" or
            // "." end up empty or as "." and are rejected too.
            if (rel.Length == 0 || Path.IsPathRooted(gamePath) || rel.Split(Path.DirectorySeparatorChar).Any(p => p == ".." || p == "."))
                throw new ArgumentException("data file: " + gamePath + ": a path relative to the game's data folder");
            lock (added)
            {
                // The same mod laying the same file again changes what it lays, not twice over
                added.RemoveAll(e => e.Rel.Equals(rel, Ci) && e.Mod.Equals(mod, Ci));
                // The file is not checked for existence here. Map checks it on every read, so a
                // missing file falls back to the game's own.
                added.Add(new Entry { Mod = mod, Rel = rel, File = file });
                Rebuild();
            }
            // Runs outside the lock, because patching scans and rewrites the whole game assembly.
            EnsureInstalled();
            Log.Write("data: " + mod + " lays " + file + " over data\\" + rel);
        }

        internal static void Forget(string mod)
        {
            // Drops only the files this mod laid through Add; its data folder entries stay.
            // Rebuild runs only when something was actually removed.
            lock (added) { if (added.RemoveAll(e => e.Mod.Equals(mod, Ci)) > 0) Rebuild(); }
        }

        internal static void ForgetFolder(string mod)
        {
            lock (added) {
                // A mod with no data folder leaves everything as it was and logs nothing.
                if (!roots.Any(r => r.Key.Equals(mod, Ci))) return;
                roots = roots.Where(r => !r.Key.Equals(mod, Ci)).ToList();
                folderEntries = folderEntries.Where(e => !e.Mod.Equals(mod, Ci)).ToList();
                Rebuild();
            }
            Log.Write("data: " + mod + "'s data folder no longer counts (it failed to load)");
        }

        /// <summary>
        /// Puts the files that lie over the game's data in order - each mod's
        /// down the load order - and settles who wins: the mod later in the
        /// order wins a file laid over the same place twice.
        /// </summary>
        static void Rebuild()
        {
            // The load order as ModLoader knows it; a mod it doesn't know goes last.
            var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Ranks are cached for this one Rebuild. A mod ModLoader doesn't find, or one with a
            // negative LoadIndex, gets int.MaxValue / 2, which sorts after every known mod.
            Func<string, int> at = id => {
                int r;
                if (!rank.TryGetValue(id, out r)) {
                    ModInfo m = ModLoader.Find(id);
                    rank[id] = r = m == null || m.LoadIndex < 0 ? int.MaxValue / 2 : m.LoadIndex; }
                return r;
            };
            // Each entry's original position i is kept as the last tie-break. For example, mod A
            // at rank 2 lays x from its folder, and mod B at rank 1 lays x by Add. B sorts first
            // and A second, so A's x wins.
            var all = folderEntries.Concat(added)
                .Select((e, i) => new { e, i })
                .OrderBy(x => at(x.e.Mod))
                .ThenBy(x => x.e.Folder ? 0 : 1)     // within a mod, a file laid by hand wins over one from its data folder
                .ThenBy(x => x.i)
                .Select(x => x.e).ToList();

            var win = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in all)
            {
                // Assigning in sorted order means the last entry for a path stays in win.
                win[e.Rel] = e;   // later in the order, the same file is laid again: it wins
                // GetDirectoryName of a top-level "a.xml" is "", so a top-level file adds no
                // folders.
                for (string d = Path.GetDirectoryName(e.Rel); !string.IsNullOrEmpty(d);
                     d = Path.GetDirectoryName(d))
                    folders.Add(d);
            }
            // Fresh collections replace the old ones rather than being changed in place, so a
            // reader without the lock sees either the old set or the new one, never a set that is
            // half built.
            ordered = all;
            files = win;
            dirs = folders;
        }

        /// <summary>The files mods laid, for the console's data list: one per game path, the one the game reads.</summary>
        internal static IList<OverlayFile> Winners()
        {
            // Sorted by game path so the console list has a stable order. files holds only
            // winners, so each game path appears once.
            return files.Values
                        .OrderBy(e => e.Rel, StringComparer.OrdinalIgnoreCase)
                        .Select(e => new OverlayFile { Mod = e.Mod, GamePath = e.Rel, File = e.File, FromFolder = e.Folder })
                        .ToList();
        }

        /// <summary>
        /// Every file a mod laid in one folder of the game's data with the given
        /// extension, in load order: mod id, game path and file.
        /// </summary>
        internal static IList<string[]> AllUnder(string relFolder, string extension)
        {
            string dir = Norm(relFolder);
            // Only direct children of the folder match, because the folder is compared with
            // GetDirectoryName. Shadowed entries are included, so one game path can come back once
            // per mod that laid it, in load order. Passing "" for relFolder matches top-level
            // files.
            return ordered.Where(e => string.Equals(Path.GetDirectoryName(e.Rel), dir, Ci)
                                      && e.Rel.EndsWith(extension, Ci))
                          .Select(e => new[] { e.Mod, e.Rel, e.File }).ToList();
        }

        // ---- the replacements -----------------------------------------------
        // Each one steps in front of a member of File, of StreamReader, of
        // Directory or of the game's deserialisers and rewrites the game's
        // data-folder paths: to the mod's own file when there is one, to the
        // path it asked for when there isn't. Any other path is left alone.

        /// <summary>The path relative to the game's data folder, or null when it lies outside it.</summary>
        static string Relative(string path)
        {
            // Returns null at once while nothing is laid, so every replacement goes straight to
            // the original call. A path GetFullPath rejects also gives null, and the original call
            // then meets the same path.
            if (string.IsNullOrEmpty(path) || files.Count == 0) return null;
            string full;
            try { full = Path.GetFullPath(path); } catch { return null; }
            string root = GameData;
            // With root C:\G\data, "C:\G\database\x" starts with the root but the next character
            // is 'b', so it gives null. "C:\G\data" itself has the same length as the root and
            // also gives null.
            if (full.Length <= root.Length || !full.StartsWith(root, Ci)
                || (full[root.Length] != '\\' && full[root.Length] != '/')) return null;
            return Norm(full.Substring(root.Length + 1));
        }

        /// <summary>The path to hand the game for one it asked for: the mod's own file when there is one.</summary>
        /// <remarks>
        /// A path into the game's own data that no mod laid, and one outside it,
        /// comes back unchanged - so a general File.Exists(path) is exactly what
        /// it was. Which mod served it comes out through <paramref name="mod"/>.
        /// </remarks>
        internal static string Map(string path, out string mod)
        {
            mod = null;
            string rel = Relative(path);
            if (rel == null) return path;
            Entry e;
            // The mod's file is checked on every call, so a file deleted after it was laid falls
            // back to the game's path.
            if (!files.TryGetValue(rel, out e) || !File.Exists(e.File)) return path;
            mod = e.Mod;
            lock (told) if (told.Add(rel)) Log.Write("data: data\\" + rel + " from " + mod);
            // Counts every read answered from a mod's file.
            System.Threading.Interlocked.Increment(ref Served);
            return e.File;
        }

        internal static int Served;
        /// <summary>
        /// The form used by the replacements that don't need to know which mod answered.
        /// </summary>
        static string Map(string path) { return Map(path, out _); }

        // File
        public static FileStream OpenRead(string path) { return File.OpenRead(Map(path)); }
        /// <summary>
        /// Gives true for a game path a mod laid, even when the game has no such file. Any other
        /// path gets exactly File.Exists of the path passed in.
        /// </summary>
        public static bool Exists(string path) { return File.Exists(Map(path)); }
        public static string ReadAllText(string path) { return File.ReadAllText(Map(path)); }
        public static string ReadAllText(string path, Encoding e) { return File.ReadAllText(Map(path), e); }
        public static byte[] ReadAllBytes(string path) { return File.ReadAllBytes(Map(path)); }
        public static string[] ReadAllLines(string path) { return File.ReadAllLines(Map(path)); }
        public static string[] ReadAllLines(string path, Encoding e) { return File.ReadAllLines(Map(path), e); }

        // StreamReader
        public static StreamReader NewStreamReader(string path) { return new StreamReader(Map(path)); }
        public static StreamReader NewStreamReader(string path, Encoding e) { return new StreamReader(Map(path), e); }

        // the game's own generic readers: the call is swapped for the same method
        // here, which maps the path and hands it on.
        public static T DeserializeFromXmlFile<T>(string filePath, Type[] extraTypes)
            { return eoq.DeserializeFromXmlFile<T>(Map(filePath), extraTypes); }
        /// <summary>
        /// Rewrite finds these by the same name as the eoq or bk3 method and closes them with that
        /// call's type arguments, so the names must stay identical to those in GenericReaders.
        /// </summary>
        public static T DeserializeFromBinaryFile<T>(string filePath, System.Runtime.Serialization.SerializationBinder binder, bool tryToRetrieveDataModelVersion)
            { return eoq.DeserializeFromBinaryFile<T>(Map(filePath), binder, tryToRetrieveDataModelVersion); }
        public static T DeserializeFromBinaryFileCompressed<T>(string filePath, System.Runtime.Serialization.SerializationBinder binder, bool tryToRetrieveDataModelVersion)
            { return eoq.DeserializeFromBinaryFileCompressed<T>(Map(filePath), binder, tryToRetrieveDataModelVersion); }
        public static T DeserializeNetDataContractFromFile<T>(string filePath, System.Runtime.Serialization.SerializationBinder binder)
            { return eoq.DeserializeNetDataContractFromFile<T>(Map(filePath), binder); }
        public static T LoadFromBinaryFile<T>(string filePath) where T : bk3 { return bk3.LoadFromBinaryFile<T>(Map(filePath)); }

        // Directory: a folder's listing gets the files and folders mods laid in it too
        public static bool DirectoryExists(string path)
        {
            // A real folder answers first. Otherwise, a folder inside data counts when it is an
            // ancestor of some laid file.
            if (Directory.Exists(path)) return true;
            string rel = Relative(path);
            return rel != null && dirs.Contains(rel);
        }

        /// <summary>
        /// Both short overloads pass the defaults that Directory.GetFiles uses, so one body handles
        /// all three.
        /// </summary>
        public static string[] GetFiles(string path) { return GetFiles(path, "*", SearchOption.TopDirectoryOnly); }
        public static string[] GetFiles(string path, string pattern) { return GetFiles(path, pattern, SearchOption.TopDirectoryOnly); }
        public static string[] GetFiles(string path, string pattern, SearchOption option)
        {
            string rel = Relative(path);
            // Paths outside the data folder get the untouched listing.
            if (rel == null) return Directory.GetFiles(path, pattern, option);
            // A folder that exists only in mods lists only mod files.
            string[] own = Directory.Exists(path) ? Directory.GetFiles(path, pattern, option) : new string[0];
            // The game's own entries, keyed by their part below the asked folder (for example
            // "sub\a.xml" with AllDirectories), so a mod file with the same name is not listed
            // twice. The game's path is kept, and reads through it still go through Map.
            var have = new HashSet<string>(own.Select(f => Tail(f, path)), StringComparer.OrdinalIgnoreCase);
            var more = new List<string>();
            Func<string, bool> match = Pattern(pattern);
            foreach (var e in ordered)
            {
                string sub = Under(e.Rel, rel, option);
                // The pattern is tested on the file name alone, not on the subfolder part.
                if (sub == null || !match(Path.GetFileName(sub))) continue;
                // Mod-only files follow the game's own in load order, and each is combined with
                // path in the form the caller gave it.
                if (have.Add(sub)) more.Add(Path.Combine(path, sub));
            }
            return more.Count == 0 ? own : own.Concat(more).ToArray();
        }

        public static string[] GetDirectories(string path) { return GetDirectories(path, "*", SearchOption.TopDirectoryOnly); }
        public static string[] GetDirectories(string path, string pattern) { return GetDirectories(path, pattern, SearchOption.TopDirectoryOnly); }
        public static string[] GetDirectories(string path, string pattern, SearchOption option)
        {
            string rel = Relative(path);
            if (rel == null) return Directory.GetDirectories(path, pattern, option);
            // Same merge as GetFiles, but drawn from dirs.
            string[] own = Directory.Exists(path) ? Directory.GetDirectories(path, pattern, option) : new string[0];
            var have = new HashSet<string>(own.Select(f => Tail(f, path)), StringComparer.OrdinalIgnoreCase);
            var more = new List<string>();
            Func<string, bool> match = Pattern(pattern);
            // dirs is a HashSet with no order, so it is sorted to give listings a stable order.
            foreach (string d in dirs.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                string sub = Under(d, rel, option);
                if (sub == null || !match(Path.GetFileName(sub))) continue;
                if (have.Add(sub)) more.Add(Path.Combine(path, sub));
            }
            return more.Count == 0 ? own : own.Concat(more).ToArray();
        }

        /// <summary>The part of a game path below a folder, or null when it isn't below it (or is deeper than asked for).</summary>
        static string Under(string item, string folder, SearchOption option)
        {
            // The separator test stops "mapsx\a" from counting as below "maps".
            if (item.Length <= folder.Length + 1 || !item.StartsWith(folder, Ci)
                || item[folder.Length] != Path.DirectorySeparatorChar) return null;
            string rest = item.Substring(folder.Length + 1);
            // For item "maps\x\a.udat" under "maps", the rest is "x\a.udat". TopDirectoryOnly
            // rejects it because it contains a separator, and AllDirectories returns it.
            return option == SearchOption.TopDirectoryOnly && rest.IndexOf(Path.DirectorySeparatorChar) >= 0 ? null : rest;
        }

        /// <summary>A search pattern with * and ? as a test on a file name.</summary>
        static Func<string, bool> Pattern(string pattern)
        {
            if (string.IsNullOrEmpty(pattern) || pattern == "*" || pattern == "*.*") return n => true;
            // "*.xml" becomes ^.*\.xml$ with case ignored. Each * or ? in the pattern is escaped
            // and then turned back into a wildcard.
            var rx = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
            return n => rx.IsMatch(n);
        }

        static string Tail(string full, string dir)
        {
            // Strips the asked folder from a path that Directory returned, which begins with the
            // folder as it was passed in.
            return full.Substring(dir.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
        }

        // the game's generic readers, by name
        static readonly string[] GenericReaders = { "DeserializeFromXmlFile", "DeserializeFromBinaryFile",
            "DeserializeFromBinaryFileCompressed", "DeserializeNetDataContractFromFile", "LoadFromBinaryFile" };

        /// <summary>
        /// Maps a member key in KeyOf's format to its replacement here. InstallNow fills it, and
        /// the Cecil scan and Rewrite both read it.
        /// </summary>
        static readonly Dictionary<string, MethodInfo> Replacements = new Dictionary<string, MethodInfo>();

        static void Add(string key, string mine, params Type[] args)
        {
            // GetMethod with a name and types finds only public methods, so each replacement must
            // stay public and have exactly these parameter types.
            Replacements[key] = typeof(DataOverlayFiles).GetMethod(mine, args);
        }

        /// <summary>The name a replacement is looked up by, from the member the game asks for.</summary>
        static string KeyOf(MethodBase m)
        {
            // Must give the same string the Cecil scan builds from a MethodReference, for example
            // "System.IO.File::ReadAllText(System.String,System.Text.Encoding)". Constructors are
            // ".ctor" in both.
            return m.DeclaringType.FullName + "::"
                 + (m.IsConstructor ? ".ctor" : m.Name)
                 + "(" + string.Join(",", m.GetParameters().Select(p => p.ParameterType.FullName).ToArray()) + ")";
        }

        static HarmonyLib.Harmony patcher;   // the Harmony instance to patch with once a mod lays a file
        static bool installed;

        /// <summary>Remembers which patcher is putting this in; the game is rewritten when the first mod lays a file.</summary>
        internal static void Install(HarmonyLib.Harmony harmony) { patcher = harmony; }

        /// <summary>Patches the game's reads the first time a mod lays a file; it costs nothing if nobody does.</summary>
        static void EnsureInstalled()
        {
            if (installed || patcher == null) return;
            // Set before trying, so a failed install is reported once and is not retried on every
            // later Add.
            installed = true;
            try { InstallNow(patcher); WorksPatches.Added(); }
            catch (Exception e) { WorksHealth.Fail("data overlay"); Log.Error("UnderRailWorks: data overlay failed: " + e); }
        }

        static void InstallNow(HarmonyLib.Harmony harmony)
        {
            Add("System.IO.File::OpenRead(System.String)", "OpenRead", typeof(string));
            Add("System.IO.File::Exists(System.String)", "Exists", typeof(string));
            Add("System.IO.File::ReadAllText(System.String)", "ReadAllText", typeof(string));
            Add("System.IO.File::ReadAllText(System.String,System.Text.Encoding)", "ReadAllText", typeof(string), typeof(Encoding));
            Add("System.IO.File::ReadAllBytes(System.String)", "ReadAllBytes", typeof(string));
            Add("System.IO.File::ReadAllLines(System.String)", "ReadAllLines", typeof(string));
            Add("System.IO.File::ReadAllLines(System.String,System.Text.Encoding)", "ReadAllLines", typeof(string), typeof(Encoding));
            Add("System.IO.StreamReader::.ctor(System.String)", "NewStreamReader", typeof(string));
            Add("System.IO.StreamReader::.ctor(System.String,System.Text.Encoding)", "NewStreamReader", typeof(string), typeof(Encoding));
            Add("System.IO.Directory::Exists(System.String)", "DirectoryExists", typeof(string));
            Add("System.IO.Directory::GetFiles(System.String)", "GetFiles", typeof(string));
            Add("System.IO.Directory::GetFiles(System.String,System.String)", "GetFiles", typeof(string), typeof(string));
            Add("System.IO.Directory::GetFiles(System.String,System.String,System.IO.SearchOption)", "GetFiles", typeof(string), typeof(string), typeof(SearchOption));
            Add("System.IO.Directory::GetDirectories(System.String)", "GetDirectories", typeof(string));
            Add("System.IO.Directory::GetDirectories(System.String,System.String)", "GetDirectories", typeof(string), typeof(string));
            Add("System.IO.Directory::GetDirectories(System.String,System.String,System.IO.SearchOption)", "GetDirectories", typeof(string), typeof(string), typeof(SearchOption));

            // Go over every method of the game once with Cecil to find the ones that
            // call any of these (or one of the game's generic readers), resolve each
            // to the method running, and rewrite its calls with Harmony.
            var assembly = typeof(cnk).Assembly;
            var targets = new List<MethodBase>();
            using (var module = ModuleDefinition.ReadModule(assembly.Location))
                foreach (var type in module.GetTypes())
                    foreach (var method in type.Methods)
                    {
                        // Methods with generic parameters, and methods in generic types, are
                        // skipped and keep their original calls.
                        if (!method.HasBody || method.HasGenericParameters || type.HasGenericParameters) continue;
                        bool uses = false;
                        foreach (var ins in method.Body.Instructions)
                        {
                            var target = ins.Operand as MethodReference;
                            // The File and Directory members are static and reached by call, and a
                            // StreamReader is reached by newobj. Other opcodes are ignored.
                            if (target == null || (ins.OpCode.Code != Mono.Cecil.Cil.Code.Call && ins.OpCode.Code != Mono.Cecil.Cil.Code.Newobj))
                                continue;
                            // A reader call matches by the declaring type's name and the method's
                            // name only, whatever its type arguments are.
                            if (target is GenericInstanceMethod && IsReaderType(target.DeclaringType.Name)
                                && GenericReaders.Contains(target.Name)) { uses = true; break; }
                            string key = target.DeclaringType.FullName + "::" + target.Name + "("
                                       + string.Join(",", target.Parameters.Select(p => p.ParameterType.FullName).ToArray()) + ")";
                            if (Replacements.ContainsKey(key)) { uses = true; break; }
                        }
                        if (!uses) continue;
                        // The Cecil metadata token picks out the same method in the loaded
                        // assembly. This relies on the file at Location being that assembly.
                        try { targets.Add(assembly.ManifestModule.ResolveMethod(method.MetadataToken.ToInt32())); }
                        catch (Exception e) { Log.Warn("data: " + type.FullName + "." + method.Name + " not found at run time: " + e.Message); }
                    }

            // Found by name as a non-public static method, so Rewrite must keep that name.
            var pass = new HarmonyMethod(typeof(DataOverlayFiles).GetMethod("Rewrite", BindingFlags.Static | BindingFlags.NonPublic));
            int done = 0;
            // Each method is patched on its own, so one failure costs only that method.
            foreach (var method in targets)
                try { harmony.Patch(method, transpiler: pass); done++; }
                catch (Exception e) { Log.Warn("data: " + method.DeclaringType.FullName + "." + method.Name + " couldn't be rewritten: " + e.Message); }
            Log.Write("data: " + done + " of " + targets.Count + " game methods that read files rewritten");

            // Textures, sound and anything else through the game's own content
            // reader: the content manager opens an asset's file with OpenStream, so
            // putting the file laid on top in front of it gives every mod's .xnb to
            // the game.
            var open = typeof(ContentManager).GetMethod("OpenStream",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null,
                new[] { typeof(string) }, null);
            // When OpenStream can't be found, only content assets lose the overlay; the file and
            // folder reads stay rewritten.
            if (open != null)
                harmony.Patch(open, prefix: new HarmonyMethod(
                    typeof(DataOverlayFiles).GetMethod("OpenContent", BindingFlags.Static | BindingFlags.NonPublic)));
            else
                Log.Write("data: ContentManager.OpenStream not found: textures and sounds aren't overlaid");
        }

        /// <summary>The game's own readers under one of their generic names.</summary>
        static bool IsReaderType(string name) { return name == "eoq" || name == "bk3"; }

        /// <summary>
        /// Instructions are changed in place, one operand at a time. The argument stack stays as it
        /// was, because each replacement takes the same parameters in the same order and returns
        /// the same type.
        /// </summary>
        static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> code)
        {
            foreach (var i in code)
            {
                var target = i.operand as MethodBase;

                // A call to one of the game's generic readers goes to the same method
                // here, with the same type arguments.
                var generic = target as MethodInfo;
                // Only a closed generic instance reached by call qualifies. Its type arguments
                // carry over to this class's method of the same name.
                if (generic != null && generic.IsGenericMethod && !generic.IsGenericMethodDefinition
                    && (generic.DeclaringType == typeof(eoq) || generic.DeclaringType == typeof(bk3))
                    && GenericReaders.Contains(generic.Name) && i.opcode == System.Reflection.Emit.OpCodes.Call)
                {
                    // The generic readers here have distinct names, so a lookup by name alone
                    // finds one method.
                    var mine = typeof(DataOverlayFiles).GetMethod(generic.Name);
                    if (mine != null) { i.operand = mine.MakeGenericMethod(generic.GetGenericArguments()); yield return i; continue; }
                }
                if (target != null && (i.opcode == System.Reflection.Emit.OpCodes.Call || i.opcode == System.Reflection.Emit.OpCodes.Newobj))
                {
                    MethodInfo mine;
                    // A constructor (new StreamReader) becomes a call to a static method returning the object.
                    if (Replacements.TryGetValue(KeyOf(target), out mine)) { i.opcode = System.Reflection.Emit.OpCodes.Call; i.operand = mine; }
                }
                yield return i;
            }
        }

        /// <summary>
        /// Through the game's content reader: a texture, a mesh, a sound. An asset
        /// no mod laid goes on to the content manager as it always did.
        /// </summary>
        static bool OpenContent(ContentManager __instance, string assetName, ref Stream __result)
        {
            // Nothing is laid, so the original OpenStream runs.
            if (files.Count == 0) return true;
            // For example, with RootDirectory "data" and asset "textures\x", this gives
            // <base>\data\textures\x.xnb, which Relative turns into "textures\x.xnb".
            string path = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, __instance.RootDirectory ?? string.Empty), assetName + ".xnb");
            string mod;
            string mine = Map(path, out mod);
            // No mod has a file here, or its file is missing, so the content manager opens the
            // asset itself.
            if (mod == null) return true;
            __result = File.OpenRead(mine);
            // Returning false skips the original OpenStream, and the game gets the mod file's
            // stream as the result.
            return false;
        }
    }
}
