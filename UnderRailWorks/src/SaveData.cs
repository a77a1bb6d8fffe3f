/*
 * Keeps each mod's values in its own section of the current save and finds each mod's translated
 * texts. SaveData instances are cached per section name: writable ones from Of(mod) and
 * CharacterOf(mod), and read-only views from Of(modId). Every access goes through Section, which
 * looks up SaveFiles.Current again, so an instance always sees the save that is current at that
 * moment. Writes are checked recursively before storing, and Get converts stored values back into
 * the requested types. Translations builds an ordered list of JSON files for each mod and
 * language, and caches both that list and each file's parsed texts under one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Data a mod keeps for itself, kept in sections named after the mod.
    /// Keys that begin with <c>works_</c> or <c>newgame.</c> are Works' own,
    /// and a mod cannot write them.
    /// <para>
    /// <c>Of(this)</c> gives the mod's own data in the save.
    /// </para>
    /// <para>
    /// <c>CharacterOf(this)</c> gives the mod's own data kept under a separate section.
    /// </para>
    /// Values are strings, bools, numbers, and lists and dictionaries of these.
    /// </summary>
    public sealed class SaveData
    {
        /// <summary>
        /// Section name in SaveFiles.Current and SaveFiles.Versions: the mod id, or
        /// character:&lt;id&gt; for CharacterOf.
        /// </summary>
        private readonly string mod;

        /// <summary>
        /// True only for instances made by Of(string). Writing checks it before Set, Remove and
        /// Clear change anything.
        /// </summary>
        private readonly bool readOnly;

        private SaveData(string mod, bool readOnly)
        {
            this.mod = mod;
            this.readOnly = readOnly;
        }

        /// <summary>
        /// The mod's own writable data.
        /// </summary>
        public static SaveData Of(WorksMod mod)
        {
            return Store(mod.Id);
        }

        /// <summary>
        /// Another mod's data, read-only, under that mod's id. Reads are not cached:
        /// read again to see what the other mod wrote meanwhile.
        /// </summary>
        public static SaveData Of(string modId)
        {
            if (string.IsNullOrEmpty(modId)) throw new ArgumentException("no mod id", "modId");
            // Views are cached per id regardless of case, so Of("Foo") and Of("foo") return one
            // instance. Views live in a dictionary apart from stores, so even a mod's own id gives
            // a read-only view here. A view holds no values, so caching it does not cache reads.
            SaveData view; if (!views.TryGetValue(modId, out view)) views[modId] = view = new SaveData(modId, true);
            return view;
        }

        /// <summary>
        /// Whether the data belongs to another mod and cannot be written:
        /// <c>Of(otherModId)</c>. A mod's own data is in
        /// <c>SaveData.Of(this)</c> or <c>SaveData.CharacterOf(this)</c>, which are writable.
        /// </summary>
        public bool IsReadOnly { get { return readOnly; } }

        private void Writing()
        {
            // Each writing method calls this first, so a read-only instance throws before any
            // argument check or change.
            if (readOnly) throw new InvalidOperationException("SaveData.Of(\"" + mod + "\") is read-only: only the mod writes its own data");
        }

        /// <summary>
        /// The mod's own writable data kept under the section <c>character:&lt;Id&gt;</c>.
        /// </summary>
        public static SaveData CharacterOf(WorksMod mod)
        {
            return Store("character:" + mod.Id);
        }

        /// <summary>
        /// Writable instances keyed by section name regardless of case. Mod ids and
        /// character:&lt;id&gt; names share this dictionary, which gives one instance per section.
        /// </summary>
        private static readonly Dictionary<string, SaveData> stores =
            new Dictionary<string, SaveData>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, SaveData> views =
            new Dictionary<string, SaveData>(StringComparer.OrdinalIgnoreCase);

        private static SaveData Store(string key)
        {
            SaveData store; if (!stores.TryGetValue(key, out store)) stores[key] = store = new SaveData(key, false); return store;
        }

        private Dictionary<string, object> Section
        {
            // If the save has no entry for this section, or the entry is not a Dictionary<string,
            // object>, a new case-insensitive dictionary replaces it in SaveFiles.Current. This
            // means even Has, Get and read-only views create an empty section.
            get { object section; if (!SaveFiles.Current.TryGetValue(mod, out section) || !(section is Dictionary<string, object>)) SaveFiles.Current[mod] = section = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); return (Dictionary<string, object>)section; }
        }

        /// <summary>
        /// What the mod saved under <paramref name="key"/>, converted to <typeparamref name="T"/>
        /// where it can be: numbers are stored as doubles and can be read as <c>int</c> and the like,
        /// lists as arrays or lists of the asked item type, dictionaries with string keys as
        /// dictionaries of the asked value type. <paramref name="fallback"/> if the key has not
        /// been saved or cannot be converted.
        /// </summary>
        public T Get<T>(string key, T fallback = default(T))
        {
            // A stored null reads like a missing key and returns the fallback.
            object value; if (!Section.TryGetValue(key, out value) || value == null) return fallback;
            // An exact type match skips conversion, so a stored double read as double comes back
            // as it is.
            if (value is T) return (T)value;
            // Lists and dictionaries come back as the types the mod asks for.
            object converted; return ConvertTo(value, typeof(T), out converted) ? (T)converted : fallback;
        }

        /// <summary>
        /// Recursively converts a stored value into t, returning false instead of throwing when any
        /// part fails. Example: a stored list of 1.0 and 2.0 asked as int[] gives item type int.
        /// Each double goes through Convert.ChangeType to 1 and 2, is collected in a
        /// List&lt;int&gt;, and is copied into a new int[2].
        /// </summary>
        private static bool ConvertTo(object v, Type t, out object result)
        {
            result = null;
            // Reached for null items inside lists and dictionaries. It succeeds only for reference
            // types and Nullable<T>, so a null inside a list asked as int[] makes the whole Get
            // return the fallback.
            if (v == null) return !t.IsValueType || Nullable.GetUnderlyingType(t) != null;
            if (t.IsInstanceOfType(v)) { result = v; return true; }
            IList list = v as IList;
            IDictionary<string, object> dict = v as IDictionary<string, object>;
            if (list != null && !(v is string))
            {
                // Only arrays, List<T> and the listed generic interfaces are accepted. Any other
                // target, such as a HashSet, leaves item null and the conversion fails.
                Type item = t.IsArray ? t.GetElementType()
                    : t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(IList<>)
                        || t.GetGenericTypeDefinition() == typeof(IEnumerable<>) || t.GetGenericTypeDefinition() == typeof(ICollection<>)
                        || t.GetGenericTypeDefinition() == typeof(IReadOnlyList<>)) ? t.GetGenericArguments()[0] : null;
                if (item == null) return false;
                // A List<T> of the item type satisfies every accepted interface. One element that
                // fails to convert fails the whole list, so no partial result is returned.
                IList r = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(item));
                foreach (object e in list) { object c; if (!ConvertTo(e, item, out c)) return false; r.Add(c); }
                if (t.IsArray) { Array a = Array.CreateInstance(item, r.Count); r.CopyTo(a, 0); result = a; } else result = r;
                return true;
            }
            if (dict != null)
            {
                if (!t.IsGenericType) return false;
                Type g = t.GetGenericTypeDefinition();
                // Only dictionaries with string keys.
                if ((g != typeof(Dictionary<,>) && g != typeof(IDictionary<,>) && g != typeof(IReadOnlyDictionary<,>))
                    || t.GetGenericArguments()[0] != typeof(string)) return false;
                Type vt = t.GetGenericArguments()[1];
                // The result ignores key case like the section does. One value that fails to
                // convert fails the whole dictionary.
                IDictionary r = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(typeof(string), vt), StringComparer.OrdinalIgnoreCase);
                foreach (KeyValuePair<string, object> e in dict) { object c; if (!ConvertTo(e.Value, vt, out c)) return false; r[e.Key] = c; }
                result = r;
                return true;
            }
            // Scalars go through Convert.ChangeType in the invariant culture, using the underlying
            // type for Nullable<T>. For example, a stored 3.7 asked as int gives 4, and the text
            // "abc" asked as int throws, which is caught, so Get returns its fallback.
            try { result = Convert.ChangeType(v, Nullable.GetUnderlyingType(t) ?? t, CultureInfo.InvariantCulture); return true; }
            catch { return false; }
        }

        /// <summary>The raw value saved under <paramref name="key"/>, or null.</summary>
        public object Get(string key)
        {
            // Unlike Get<T>, this returns the stored shape, for example a double for any saved
            // number.
            object value; return Section.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Saves a value under <paramref name="key"/>, overwriting what was saved under it.
        /// Values are strings, bools and finite numbers (every number is saved as a double),
        /// lists and dictionaries (dictionaries have to have string keys) of these, inside one
        /// another too. Keys starting with "works_" or "newgame." are Works'.
        /// </summary>
        public void Set(string key, object value)
        {
            Writing();
            if (key == null) throw new ArgumentNullException("key");
            // The prefix test ignores case, so "Works_x" is refused too.
            if (IsWorksKey(key)) throw new ArgumentException("save data: \"" + key + "\" starts with \"works_\" or \"newgame.\": those keys are Works' own (what it keeps for the mod: new-game options, recipes known, abilities' cooldowns, map markers, custom stats); use another name", "key");
            SetOwn(key, value);
        }

        // Saves without the check for Works' own keys, so Works can write them.
        internal void SetOwn(string key, object value)
        {
            if (key == null) throw new ArgumentNullException("key");
            // Check runs before anything is stored, so an invalid value throws and leaves the
            // previous value under the key in place.
            Check(value, key);
            // Integer types and float become doubles, while a double is kept as it is. Other
            // collections are written with Json.Write and parsed back with Json.Parse, so what is
            // stored is what the parser makes of them.
            if (value is int || value is long || value is float || value is short || value is byte || value is uint) value = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            else if (value is IEnumerable && !(value is string)) value = Json.Parse(Json.Write(value, false));
            Section[key] = value;
        }

        /// <summary>
        /// Walks the value recursively and builds a path in where for messages. Example: key stats
        /// holding a dictionary whose hp list has NaN third throws "save data: stats.hp[2] is NaN
        /// (only finite numbers)". Decimals and other unlisted types throw from the last branch.
        /// </summary>
        private static void Check(object v, string @where)
        {
            if (v == null || v is string || v is bool) return;
            if (v is double || v is float || v is int || v is long || v is short || v is byte || v is uint)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                if (double.IsNaN(d) || double.IsInfinity(d)) throw new ArgumentException("save data: " + @where + " is " + d + " (only finite numbers)");
            }
            else if (v is IDictionary)
            {
                // Dictionaries are tested before the general IEnumerable branch, since a
                // dictionary is also enumerable. The first key that is not a string throws.
                foreach (DictionaryEntry e in (IDictionary)v) { if (!(e.Key is string)) throw new ArgumentException("save data: " + @where + ": dictionary keys must be strings"); Check(e.Value, @where + "." + e.Key); }
            }
            else if (v is IEnumerable)
            {
                int i = 0; foreach (object e in (IEnumerable)v) Check(e, @where + "[" + i++ + "]");
            }
            else throw new ArgumentException("save data: " + @where + ": holds strings, bools, numbers, lists and dictionaries, not " + v.GetType().Name);
        }

        /// <summary>Whether something was saved under <paramref name="key"/>.</summary>
        public bool Has(string key)
        {
            return Section.ContainsKey(key);
        }

        /// <summary>Forgets what was saved under <paramref name="key"/>, if anything.</summary>
        public void Remove(string key)
        {
            Writing();
            Section.Remove(key);
        }

        /// <summary>
        /// The keys the mod has saved, without Works' own keys.
        /// </summary>
        public IList<string> Keys
        {
            // Returns a new list each time, so changing it does not touch the section.
            get { return Section.Keys.Where(k => !IsWorksKey(k)).ToList(); }
        }

        /// <summary>Forgets everything the mod has saved here (Works' own keys are left alone).</summary>
        public void Clear()
        {
            Writing();
            // ToList copies the keys first, because removing entries while enumerating
            // Section.Keys would throw.
            foreach (string k in Section.Keys.Where(k => !IsWorksKey(k)).ToList()) Section.Remove(k);
        }

        /// <summary>
        /// Whether <paramref name="key"/> is one Works keeps for itself: it starts with
        /// <c>works_</c> or <c>newgame.</c>. A mod cannot save under such a key, and
        /// <see cref="Keys"/> and <see cref="Clear"/> leave it to Works.
        /// </summary>
        public static bool IsWorksKey(string key)
        {
            // Null is never a Works key, and both prefix tests ignore case.
            return key != null && (key.StartsWith("works_", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("newgame.", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The version of Works recorded for this data, or null if none was recorded.
        /// </summary>
        public Version WrittenBy
        {
            // The version text recorded under this section name is parsed by ModInfo.ParseVersion.
            get { string written; return SaveFiles.Versions.TryGetValue(mod, out written) ? ModInfo.ParseVersion(written) : null; }
        }
    }

    /// <summary>
    /// The texts of a mod, in <c>i18n\&lt;language&gt;.json</c> files (a dictionary of
    /// keys to texts). A language with no text for a key falls back to <c>english.json</c>,
    /// then <c>en.json</c>. <see cref="AddFor"/> adds a translation for another mod, and a
    /// loaded mod's <c>i18n\&lt;mod id&gt;\&lt;language&gt;.json</c> translates that mod too.
    /// A key with no text shows as the key itself.
    /// </summary>
    public static class Translations
    {
        /// <summary>
        /// The field is looked up once, and Language reads its static value on every call.
        /// </summary>
        private static readonly System.Reflection.FieldInfo ActiveField = typeof(aji).GetField("a");

        /// <summary>
        /// Parsed texts per file path, regardless of case. This dictionary is also the lock that
        /// guards added and sources.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> loaded =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Translator entries in the order AddFor was called. Sources walks them backwards so the
        /// latest added comes first.
        /// </summary>
        private static readonly List<Added> added = new List<Added>();

        /// <summary>The language the player plays in, lower case; english if none is set.</summary>
        public static string Language
        {
            // Uses english when the value is null, is not of the expected type, or its text is
            // empty. Otherwise it lowercases the text, just as AddFor lowercases the languages it
            // stores.
            get { evo active = ActiveField.GetValue(null) as evo; return active == null || string.IsNullOrEmpty(active.a) ? "english" : active.a.ToLowerInvariant(); }
        }

        internal static void Forget()
        {
            // Drops parsed files and cached file lists but keeps added translations, so the next
            // lookup reads the files from disk again.
            lock (loaded) { loaded.Clear(); sources.Clear(); }
        }

        internal static void Forget(string translator)
        {
            lock (loaded)
            {
                // Removes only this translator's entries. Files already parsed stay cached in
                // loaded.
                added.RemoveAll(x => x.Translator.Equals(translator, StringComparison.OrdinalIgnoreCase));
                sources.Clear();
            }
        }

        /// <summary>
        /// File lists keyed "modId|language", for example "mymod|german", regardless of case. They
        /// are cleared whenever added changes.
        /// </summary>
        private static readonly Dictionary<string, List<string>> sources =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        private sealed class Added
        {
            public string Translator;
            public string Mod;
            public string Language;
            public string File;
        }

        /// <summary>
        /// The text of <paramref name="key"/> in <paramref name="language"/> of the mod
        /// <paramref name="modId"/>, looked for in this order: what translators added with
        /// <see cref="AddFor"/> (the latest added first), what other loaded mods ship in
        /// their <c>i18n</c> folders for it (the latest loaded first), and the mod's own
        /// <c>i18n</c> folder. Null if none of them has the key.
        /// </summary>
        public static string Text(string modId, string language, string key)
        {
            // An empty key is allowed; only a null key returns null here.
            if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(language) || key == null) return null;
            // The first file that has the key wins. A file missing from disk parses to an empty
            // dictionary and is passed over.
            foreach (string file in Sources(modId, language))
            {
                string text = Lookup(file, key);
                if (text != null) return text;
            }
            return null;
        }

        /// <summary>
        /// <paramref name="translator"/> translates the mod <paramref name="modId"/>
        /// into <paramref name="language"/>, from its own <paramref name="file"/> relative
        /// to the translator's folder. Its texts come before the mod's own.
        /// </summary>
        public static void AddFor(WorksMod translator, string modId, string language, string file)
        {
            if (translator == null) throw new ArgumentNullException("translator");
            if (string.IsNullOrEmpty(modId)) throw new ArgumentException("no mod id", "modId");
            if (string.IsNullOrEmpty(language)) throw new ArgumentException("no language", "language");
            string full = ModFiles.Resolve(translator, file, "translation of " + modId + " (" + language + ")");
            lock (loaded)
            {
                // Duplicate adds are all kept and each one appears in the file lists.
                added.Add(new Added { Translator = translator.Id, Mod = modId, Language = language.ToLowerInvariant(), File = full });
                sources.Clear();
            }
            // Logs the file as the translator gave it, not the resolved path.
            Log.Write("i18n: " + translator.Id + " translates " + modId + " into " + language + " (" + file + ")");
        }

        // The files a text is looked for in, in order: added translations, other
        // loaded mods' folders, and the mod's own folder last.
        private static List<string> Sources(string modId, string language)
        {
            string key = modId + "|" + language;
            lock (loaded)
            {
                List<string> sections;
                if (sources.TryGetValue(key, out sections)) return sections;
                sections = new List<string>();
                // Example: translators A then B both add german for mymod. The list becomes B's
                // file and A's file, then other loaded mods' i18n/mymod/german.json, then mymod's
                // own i18n/german.json.
                for (int i = added.Count - 1; i >= 0; i--)
                    if (added[i].Mod.Equals(modId, StringComparison.OrdinalIgnoreCase) && added[i].Language.Equals(language, StringComparison.OrdinalIgnoreCase))
                        sections.Add(added[i].File);
                // A loaded mod's folder, the latest loaded one first.
                foreach (ModInfo m in ModLoader.Mods.Where(m => m.Loaded && !m.Id.Equals(modId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(m => m.LoadIndex))
                {
                    // Other mods' files are listed only if they exist. The mod's own file below is
                    // listed without that test, and Lookup treats a missing file as empty.
                    string source = Path.Combine(m.Folder, "i18n", modId, language + ".json"); if (File.Exists(source)) sections.Add(source);
                }
                // An id with no known mod adds no own folder, so only added and other mods' files
                // are searched.
                ModInfo mod = ModLoader.Find(modId);
                if (mod != null) sections.Add(Path.Combine(mod.Folder, "i18n", language + ".json"));
                sources[key] = sections;
                return sections;
            }
        }

        // What Mod.Text(key, args) shows, in the player's language, then english,
        // formatted with the arguments. What the mod does not have in its i18n
        // folder shows as the key itself.
        internal static string Get(WorksMod mod, string key, params object[] args)
        {
            // Example: with german set, this searches german, then english, then en. With english
            // set, english is searched twice, and the second search reuses the cached file list
            // and parsed files.
            string text = Text(mod.Id, Language, key) ?? Text(mod.Id, "english", key) ?? Text(mod.Id, "en", key);
            if (text == null)
            {
                // warned.Add is true only the first time for each mod, so each mod logs at most
                // one missing-text warning, and only if it has an i18n folder.
                if (warned.Add(mod.Id) && Directory.Exists(Path.Combine(mod.Info.Folder, "i18n"))) Log.Write("i18n: " + mod.Id + ": no text for \"" + key + "\" in i18n/" + (Language == "english" ? string.Empty : Language + ".json or i18n/") + "english.json (shown: the key)");
                text = key;
            }
            if (args == null || args.Length == 0) return text;
            // A malformed format string, or placeholders beyond the arguments given, throws
            // FormatException and falls back to the unformatted text.
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { return text; }
        }

        private static readonly HashSet<string> warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string Lookup(string file, string key)
        {
            Dictionary<string, string> texts;
            lock (loaded)
            {
                // Each file is parsed at most once until Forget. A missing, unreadable or
                // non-object file caches an empty dictionary, so its warning is logged only once.
                if (!loaded.TryGetValue(file, out texts))
                {
                    texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (File.Exists(file)) try
                    {
                        // Values are kept as text, keys as they are.
                        if (Json.Parse(File.ReadAllText(file)) is Dictionary<string, object> document)
                            foreach (KeyValuePair<string, object> e in document) texts[e.Key] = Convert.ToString(e.Value, CultureInfo.InvariantCulture);
                    }
                    catch (Exception e) { Log.Warn("i18n: " + file + ": " + e.Message); }
                    loaded[file] = texts;
                }
            }
            string value;
            // Key lookup ignores case because texts was created with OrdinalIgnoreCase.
            return texts.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>
    /// Carries a mod id and whether it is switched on. Only this assembly can create an instance or
    /// set its values.
    /// </summary>
    public sealed class ReloadedMod
    {
        internal ReloadedMod() { }
        public string Id { get; internal set; }
        public bool SwitchedOn { get; internal set; }
    }
}
