/*
 * Maps real names to the game assembly's type and member names and back, from a tab-separated file
 * that Load reads once under a lock. Type, Field and Method go through the forward tables, then
 * pick among same-named members by their Key or Sig text. NameOf goes the other way through
 * byScrambled and memberNames. Every table stays null when the file is missing or unreadable, and
 * each unresolved name is logged once. Aliases let a renamed type's new name reach member rows
 * that are kept under its oldest name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;

//
// looks up UnderRail's scrambled types and members by their real names, read from the name map
// UnderRailWorks-names.tsv; the map is used only when it was made for the running game version
//
namespace UnderRailWorks
{
    public static class GameCode
    {
        /// <summary>
        /// Kind is 'f' for a field and 'm' for a method or constructor. Extra holds the field's Key
        /// or the method's Sig, which tells same-named members apart.
        /// </summary>
        private sealed class Entry { public char Kind; public string Scrambled, Extra; }

        /// <summary>
        /// With DeclaredOnly, inherited members aren't searched, so a member must be mapped on the
        /// type that declares it.
        /// </summary>
        private const BindingFlags Every = BindingFlags.DeclaredOnly | BindingFlags.Instance |
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly object gate = new object();
        /// <summary>
        /// Missing records every name it has logged here, and CheckAll locks this set too.
        /// </summary>
        private static readonly HashSet<string> told = new HashSet<string>();
        /// <summary>
        /// Maps a real type name to the scrambled full name. A renamed type has an entry under each
        /// of its real names.
        /// </summary>
        private static Dictionary<string, string> types;
        /// <summary>
        /// Maps a scrambled full name to the first real name read for it.
        /// </summary>
        private static Dictionary<string, string> byScrambled;
        /// <summary>
        /// Keyed by the type name as written in the map and the member name, joined by a newline.
        /// </summary>
        private static Dictionary<string, Entry> members;
        /// <summary>
        /// Keyed by real type, kind, scrambled name and extra, joined by newlines, and it gives the
        /// first real member name read for that key.
        /// </summary>
        private static Dictionary<string, string> memberNames;
        /// <summary>
        /// Maps a later real type name to the first one, which is the name member rows are stored
        /// under.
        /// </summary>
        private static Dictionary<string, string> typeAliases;
        /// <summary>
        /// This is set from the header even when the version check fails, so MapVersion still shows
        /// which game the unused map was made for.
        /// </summary>
        private static string mapVersion;
        private static volatile bool loaded;

        /// <summary>
        /// This is false when the map is missing, unreadable or made for another version.
        /// </summary>
        public static bool Available { get { Load(); return types != null; } }

        public static string MapVersion { get { Load(); return mapVersion; } }

        // by real name, null when the game doesn't have one by this name
        public static Type Type(string name)
        {
            Load();
            // Without a map, or for an unknown name, the lookup is logged once through Missing and
            // returns null.
            if (types == null || name == null) return Missing(name, null);
            string scrambled;
            if (!types.TryGetValue(name, out scrambled)) return Missing(name, null);
            // The scrambled full name is looked up in the game assembly without throwing.
            var t = Game.GetType(scrambled, false);
            return t ?? Missing(name, null);
        }

        // by the member's (and its type's) real name; parameter types disambiguate overloads
        public static FieldInfo Field(string type, string field)
        {
            // Type returns null whenever no map is loaded, so members is read only once the tables
            // exist.
            Type t = Type(type);
            Entry entry;
            if (t == null || !members.TryGetValue(FirstName(type) + "\n" + field, out entry) || entry.Kind != 'f')
            {
                if (t != null) Missing(type + "." + field, null);
                return null;
            }
            var all = t.GetFields(Every).Where(f => f.Name == entry.Scrambled).ToList();
            // A field whose Key equals the map's extra is preferred. If none matches, a lone field
            // with that scrambled name is taken anyway, and several fields with no match give
            // null.
            var f2 = all.FirstOrDefault(f => Key(f.FieldType) == entry.Extra) ??
                (all.Count == 1 ? all[0] : null);
            if (f2 == null) Missing(type + "." + field, null);
            return f2;
        }

        public static MethodBase Method(string type, string method)
        {
            Type t = Type(type);
            Entry entry;
            if (t == null || !members.TryGetValue(FirstName(type) + "\n" + method, out entry) || entry.Kind != 'm')
            {
                if (t != null) Missing(type + "." + method, null);
                return null;
            }
            // Constructors are searched too, so a row for a constructor resolves to a
            // ConstructorInfo.
            var all = t.GetMethods(Every).Cast<MethodBase>().Concat(t.GetConstructors(Every))
                .Where(m => m.Name == entry.Scrambled).ToList();
            // The choice works as in Field: the matching Sig first, otherwise the only candidate.
            var m2 = all.FirstOrDefault(m => Sig(m) == entry.Extra) ?? (all.Count == 1 ? all[0] : null);
            if (m2 == null) Missing(type + "." + method, null);
            return m2;
        }

        public static string NameOf(Type t)
        {
            Load();
            string name;
            // Only types from the game assembly are looked up, by FullName, so nested types use
            // the + form.
            return t != null && byScrambled != null && t.Assembly == Game &&
                byScrambled.TryGetValue(t.FullName, out name) ? name : null;
        }

        public static string NameOf(MemberInfo m)
        {
            if (m == null) return null;
            if (m is Type) return NameOf((Type)m);
            // Only members of types the map names are found. Properties and events produce no key
            // and give null.
            string type = NameOf(m.DeclaringType);
            if (type == null) return null;
            string key = m is FieldInfo ? "f\n" + m.Name + "\n" + Key(((FieldInfo)m).FieldType) :
                m is MethodBase ? "m\n" + m.Name + "\n" + Sig((MethodBase)m) : null;
            string name;
            // For example, a field b of type int on the type mapped to Foo looks up Foo, f, b and
            // System.Int32, and returns "Foo." plus the field's real name.
            return key != null && memberNames.TryGetValue(type + "\n" + key, out name) ? type + "." + name : null;
        }

        // Works-side probes for mod load-time diagnostics; null when the map doesn't load
        internal static bool? Has(string type, string member)
        {
            Load();
            if (types == null) return null;
            // An unknown type gives false, and a known type with a null member gives true. Only
            // the map is consulted, not the running game.
            if (type == null || !types.ContainsKey(type)) return false;
            return member == null || members.ContainsKey(FirstName(type) + "\n" + member);
        }

        // resolves everything in the map and logs what's missing; for checking a map against a game version
        internal static string CheckAll()
        {
            Load();
            if (types == null) return "no map for this game";
            int tok = 0, moks = 0;
            var gone = new List<string>();
            foreach (var name in types.Keys)
                if (Game.GetType(types[name], false) != null) tok++;
                else gone.Add(name);
            // The told lock is held across the whole loop. Missing takes the same lock on this
            // thread, which Monitor allows, so each miss is also logged there.
            lock (told)
                foreach (var pair in members)
                {
                    // Member keys are the type and member joined by a newline, so splitting gives
                    // both back.
                    var sep = pair.Key.Split('\n');
                    var got = pair.Value.Kind == 'f' ? Field(sep[0], sep[1]) : (object)Method(sep[0], sep[1]);
                    if (got != null) moks++; else gone.Add(sep[0] + "." + sep[1] + " (" + pair.Value.Scrambled + " " + pair.Value.Extra + ")");
                }
            // Only the first 40 misses go into this line. The returned text counts all of them,
            // for example "types 120/122, members 300/310, not found 12".
            if (gone.Count > 0) Log.Write("gamecode: not found: " + string.Join("; ", gone.Take(40).ToArray()));
            return "types " + tok + "/" + types.Count + ", members " + moks + "/" + members.Count + ", not found " + gone.Count;
        }

        private static string FirstName(string type)
        {
            string alias;
            // Names without an alias pass through unchanged.
            return type != null && typeAliases != null && typeAliases.TryGetValue(type, out alias) ? alias : type;
        }

        private static Assembly Game { get { return typeof(cnk).Assembly; } }

        private static void Load()
        {
            // Loading is double-checked: loaded is tested before the lock and again inside it.
            if (loaded) return;
            lock (gate)
            {
                if (loaded) return;
                // This flag is set once reading has finished, so a missing, mismatched or failing
                // map is never retried in this process.
                var path = WorksHome.File("UnderRailWorks-names.tsv");
                try
                {
                    if (!File.Exists(path))
                    {
                        Log.Write("gamecode: no name map (" + Path.GetFileName(path) + ")");
                        return;
                    }
                    var realTypes = new Dictionary<string, string>();
                    var scrambledTypes = new Dictionary<string, string>();
                    var realMembers = new Dictionary<string, Entry>();
                    var realNames = new Dictionary<string, string>();
                    var oldestName = new Dictionary<string, string>();
                    foreach (var raw in File.ReadLines(path))
                    {
                        // The header's second tab field is the map's game version, and a header
                        // without one gives "?".
                        if (raw.StartsWith("# UnderRailWorks game names"))
                        {
                            var h = raw.Split('\t');
                            mapVersion = h.Length > 1 ? h[1] : "?";
                            continue;
                        }
                        if (raw.Length == 0 || raw[0] == '#') continue;
                        var c = raw.Split('\t');
                        // Rows need at least five fields, and a seventh field of "gone" drops the
                        // row.
                        if (c.Length < 5) continue;
                        if (c.Length > 6 && c[6] == "gone") continue;
                        // kind, type's real name, member's real name, scrambled name, extra
                        if (c[0] == "type")
                        {
                            // A later row for the same real name replaces the earlier one.
                            realTypes[c[1]] = c[3];
                            string second;
                            // A scrambled name already seen means this row gives the type a newer
                            // real name. For example, rows "type A … x" and then "type B … x" give
                            // byScrambled x→A and the alias B→A.
                            if (scrambledTypes.TryGetValue(c[3], out second))
                                oldestName[c[1]] = second; // the later real name of a renamed type
                            else
                                scrambledTypes[c[3]] = c[1];
                        }
                        else
                        {
                            // Any kind other than "field" counts as a method.
                            char kind = c[0] == "field" ? 'f' : 'm';
                            // A later row for the same type and member pair replaces the earlier
                            // one, while realNames keeps the first name.
                            realMembers[c[1] + "\n" + c[2]] = new Entry { Kind = kind, Scrambled = c[3], Extra = c[4] };
                            string second;
                            string memberKey = c[1] + "\n" + kind + "\n" + c[3] + "\n" + c[4];
                            if (!realNames.TryGetValue(memberKey, out second)) // oldest first, stays stable after renames
                                realNames[memberKey] = c[2];
                        }
                    }
                    string version = WorksApi.GameVersion;
                    // The versions are compared as plain strings. On a mismatch, the tables built
                    // above are discarded.
                    if (mapVersion != version)
                    {
                        Log.Write("gamecode: the name map is for game " + mapVersion + ", this is " + version +
                            ": names unavailable until Works has this game's map");
                        return;
                    }
                    types = realTypes;
                    byScrambled = scrambledTypes;
                    members = realMembers;
                    memberNames = realNames;
                    typeAliases = oldestName;
                    Log.Write("gamecode: name map for " + mapVersion + ", " + realTypes.Count + " types, " +
                        realMembers.Count + " members");
                }
                catch (Exception e)
                {
                    Log.Warn("gamecode: name map unreadable: " + e.Message);
                    // A null types is what marks the map as unusable for every public member.
                    types = null;
                }
                finally
                {
                    loaded = true;
                }
            }
        }

        /// <summary>
        /// Each name is logged only on its first miss. The method returns none so callers can
        /// return it in a single expression.
        /// </summary>
        private static Type Missing(string name, Type none)
        {
            lock (told)
            {
                if (told.Add(name ?? "(null)"))
                    Log.Write("gamecode: no '" + name + "' in this game's map" +
                        (types == null ? " (no map for this game)" : string.Empty));
            }
            return none;
        }

        // the name map's type notation: namespace.name (nested: Game.a+b), !n / !!n parameters,
        // arrays [], pointers *, byref &, X<args> generics
        internal static string Key(Type t)
        {
            // For example, int[,] gives System.Int32[,], a by-ref int gives System.Int32&, a
            // method's first type parameter gives !!0, and a type's gives !0.
            if (t == null) return "?";
            if (t.IsByRef) return Key(t.GetElementType()) + "&";
            if (t.IsPointer) return Key(t.GetElementType()) + "*";
            if (t.IsArray) return Key(t.GetElementType()) + "[" + new string(',', t.GetArrayRank() - 1) + "]";
            if (t.IsGenericParameter) return (t.DeclaringMethod != null ? "!!" : "!") + t.GenericParameterPosition;
            // A closed generic is written as its definition's FullName plus its arguments. For
            // example, List<int> gives System.Collections.Generic.List`1<System.Int32>.
            if (t.IsGenericType && !t.IsGenericTypeDefinition)
                return Key(t.GetGenericTypeDefinition()) + "<" +
                    string.Join(",", t.GetGenericArguments().Select(Key).ToArray()) + ">";
            return t.FullName ?? (t.Namespace == null ? string.Empty : t.Namespace + ".") + t.Name;
        }

        // method signature: return type, parameter types, generic arity (`2)
        internal static string Sig(MethodBase m)
        {
            // Constructors have no return type and are given System.Void. For example, a
            // constructor taking an int gives System.Void(System.Int32), and a generic method with
            // two type parameters ends in `2.
            string ret = m is MethodInfo ? Key(((MethodInfo)m).ReturnType) : "System.Void";
            string arity = m.IsGenericMethodDefinition ? "`" + m.GetGenericArguments().Length : string.Empty;
            return ret + "(" + string.Join(",", m.GetParameters().Select(p => Key(p.ParameterType)).ToArray()) + ")" + arity;
        }
    }
}
