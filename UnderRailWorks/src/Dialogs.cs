/*
 * Keeps three kinds of mod state in static tables: patch actions for the game's stock
 * conversations, builders for conversations that mods add, and per-NPC override claims. A Harmony
 * postfix on aji.a, installed by InstallPatches, runs the registered patch actions on each model
 * passed through it. Prefix runs before the screen starts a conversation. It swaps in an override,
 * resolves short names and lets Starting handlers cancel or rename the conversation. It then
 * builds a mod's conversation through NodeMaker in place of the game's. Describe, NodeNames,
 * Questions and OptionsHolders walk the game's node graph with a seen set or id table, so loops
 * end, and the Forget methods take one mod back out of every table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Ouroboros.Common.Data;
using UnderRailWorks.Internal;

namespace UnderRailWorks {

    /// <summary>
    /// Talking to people. Write your own conversations, add options to the game's own ones, and let
    /// a mod's conversation stand in for an NPC's. Conversations can also be started from code, and
    /// any of the game's conversations can be written out as a readable outline.
    /// <para>A mod's conversation is lines and the options the player picks in reply. The game's node
    /// names are made with a fresh guid each time a conversation is built, so don't rely on them.
    /// A destination is the id of another line of the same conversation.</para>
    /// </summary>
    public static class Dialogs {
        // Set while the mods' patches run, so a patch that loads the dialog again is not patched twice.
        [ThreadStatic]
        private static int patching;

        /// <summary>
        /// Patch actions keyed by the dialog name after Norm, so "a/b" and "a\b\" share one entry.
        /// Each list keeps (mod id, action) pairs in the order they were registered, and Patched
        /// applies them in that order.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<string, Action<DialogPatch>>>> patches
            = new Dictionary<string, List<KeyValuePair<string, Action<DialogPatch>>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys of the form mod|dialog|text already reported by ToldByText, so each text match is
        /// logged once for the life of the process, however often the dialog loads.
        /// </summary>
        private static readonly HashSet<string> toldText = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Before a conversation starts. A handler can cancel it or change its name.</summary>
        public static readonly Hook<Action<DialogStart>> Starting = new Hook<Action<DialogStart>>("Dialogs.Starting");
        public static readonly Hook<Action<DialogInfo>> Started = new Hook<Action<DialogInfo>>("Dialogs.Started");
        public static readonly Hook<Action<DialogInfo>> Ended = new Hook<Action<DialogInfo>>("Dialogs.Ended");
        public static readonly Hook<Action<TalkLine>> LineShown = new Hook<Action<TalkLine>>("Dialogs.LineShown");

        /// <summary>
        /// An outline of one of the game's conversations, listing its lines, options, conditions and
        /// what they do. Returns null when the game has no such conversation.
        /// </summary>
        public static string Describe(string dialog) {
            azm model = bpo.GetServiceOrThrow<eve>().y3(dialog);
            if (model == null) return null;
            // Calling aji.a here runs the Patched postfix once InstallPatches has hooked it, so
            // the outline shows options added by mods' patches as well as the stock ones.
            aji.a(model, dialog);
            StringBuilder sb = new StringBuilder();
            sb.Append("Dialog ").Append(dialog).Append(model.c() ? string.Empty : " (Escape doesn't close it)").Append('\n');
            // The id table starts empty and is shared by the whole recursion. Nodes are numbered
            // 1, 2, 3 in the order they are first written, and a node reached again prints as a
            // back-reference.
            Describe(sb, model.b(), 0, new Dictionary<d55, int>());
            return sb.ToString();
        }

        /// <summary>Writes <see cref="Describe(string)"/> to a text file and returns its path, or null.</summary>
        public static string WriteDescription(string dialog) {
            string text = Describe(dialog);
            if (text == null) return null;
            // Slashes become underscores so the name cannot point into subfolders: "npcs/guard" is
            // written as UnderRailWorks-dialog-npcs_guard.txt in WorksHome.Folder. WriteAllText
            // replaces any earlier file of that name.
            string path = Path.Combine(WorksHome.Folder, "UnderRailWorks-dialog-" + dialog.Replace('\\', '_').Replace('/', '_') + ".txt");
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Writes one node per line, indented two spaces per level, then recurses into its
        /// children. The ids table doubles as the visited set: a node that already has a number is
        /// written as "-&gt; #id" plus a short text and is not expanded again, which keeps a
        /// looping conversation from recursing forever.
        /// </summary>
        private static void Describe(StringBuilder sb, d55 node, int depth, Dictionary<d55, int> ids) {
            if (node == null) return;
            string indent = new string(' ', depth * 2);
            int id;
            if (ids.TryGetValue(node, out id)) {
                // already written out: point back to it
                sb.Append(indent).Append("-> #").Append(id).Append(' ').Append(Short(node)).Append('\n');
                return;
            }
            // The first node gets ids.Count + 1 = 1. The entry is stored before any recursion, so
            // a path that loops back to this node finds it.
            ids[node] = id = ids.Count + 1;
            // Any node type other than these three is shown as JUNCTION.
            string kind = node is ad7 ? "NPC" : node is atr ? "PLAYER" : node is dzc ? "TEXT" : "JUNCTION";
            sb.Append(indent).Append('#').Append(id).Append(' ').Append(kind);
            if (node.i() != null) sb.Append(" [if ").Append(Value(node.i(), 0)).Append(']');
            atr option = node as atr;
            if (option != null && option.b() != null) sb.Append(" [greyed if ").Append(Value(option.b(), 0)).Append(']');
            dzc text = node as dzc;
            if (text != null) {
                sb.Append(": ").Append(OneLine(text.g()));
                if (text.e() != null && text.e().Count > 0)
                    sb.Append(" {does ").Append(string.Join("; ", text.e().Select(effect => Value(effect, 0)))).Append('}');
            }
            if (!string.IsNullOrEmpty(node.j())) sb.Append("  (node ").Append(node.j()).Append(')');
            sb.Append('\n');
            ad7 line = node as ad7;
            if (line != null) {
                // Options listed by a() are written before the node's k() children, one level
                // deeper, so a line's replies appear directly beneath it.
                foreach (atr o in line.a()) Describe(sb, o, depth + 1, ids);
            }
            foreach (d55 child in node.k()) Describe(sb, child, depth + 1, ids);
        }

        /// <summary>The node names of a conversation's NPC lines and player options, each marked as one or the other.</summary>
        internal static List<string> NodeNames(string dialog) {
            // Walks breadth-first from model.b() with a seen set, so each node is listed once even
            // when several paths lead to it or the graph loops. Only ad7 and atr nodes with a
            // non-empty j() are listed. An unknown conversation gives an empty list, not null.
            List<string> names = new List<string>();
            azm model = bpo.GetServiceOrThrow<eve>().y3(dialog);
            if (model == null) return names;
            HashSet<d55> seen = new HashSet<d55>();
            Queue<d55> queue = new Queue<d55>();
            queue.Enqueue(model.b());
            while (queue.Count > 0) {
                d55 node = queue.Dequeue();
                if (node == null || !seen.Add(node)) continue;
                if ((node is ad7 || node is atr) && !string.IsNullOrEmpty(node.j()))
                    names.Add((node is ad7 ? "NPC " : "PLAYER ") + node.j());
                ad7 line = node as ad7;
                if (line != null) {
                    foreach (atr o in line.a()) queue.Enqueue(o);
                }
                foreach (d55 child in node.k()) queue.Enqueue(child);
            }
            return names;
        }

        /// <summary>
        /// Text for a back-reference: a dzc node's text on one line, cut to 50 characters and put
        /// in brackets. Other node kinds give an empty string.
        /// </summary>
        private static string Short(d55 node) {
            dzc text = node as dzc;
            return text == null ? string.Empty : "(" + Trim(OneLine(text.g()), 50) + ")";
        }

        private static string OneLine(string s) {
            return (s ?? string.Empty).Replace('\n', ' ').Replace('\r', ' ');
        }

        private static string Trim(string s, int n) {
            // A 60-character text becomes its first 50 characters plus "...", 53 in all. Texts of
            // 50 or fewer characters are returned unchanged.
            return s.Length <= n ? s : s.Substring(0, n) + "...";
        }

        /// <summary>A condition, an effect or any other value as text. Its fields are shown a few levels deep.</summary>
        private static string Value(object o, int depth) {
            // Strings are returned before the IEnumerable test, because a string is enumerable and
            // would otherwise print as a list of characters.
            if (o == null) return "null";
            if (o is string) return (string)o;
            Type type = o.GetType();
            if (type.IsPrimitive || type.IsEnum || o is Guid || o is TimeSpan) return o.ToString();
            // The top call passes depth 0, so values are expanded down to depth 4 and anything
            // deeper prints as "...". This also stops an object that refers back to itself from
            // recursing forever.
            if (depth > 4) return "...";
            if (o is IEnumerable)
                return "[" + string.Join(", ", ((IEnumerable)o).Cast<object>().Select(x => Value(x, depth + 1))) + "]";
            // When the type carries an eiz attribute, its a() is used as the name; otherwise the
            // CLR type name is used.
            eiz named = type.GetCustomAttributes(typeof(eiz), false).FirstOrDefault() as eiz;
            string typeName = named != null ? named.a() : type.Name;
            List<string> fields = new List<string>();
            // Walks from the runtime type up through its base types with DeclaredOnly, so each
            // inherited field is read once, at the level that declares it.
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    // Non-serialized and delegate-typed fields are left out. A field whose read
                    // throws is skipped instead of failing the whole outline, and null fields are
                    // omitted.
                    if (field.IsNotSerialized || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    object value;
                    try {
                        value = field.GetValue(o);
                    } catch {
                        continue;
                    }
                    if (value == null) continue;
                    // Every "m_" in the field name is removed, so m_Amount prints as "Amount=...".
                    fields.Add(field.Name.Replace("m_", string.Empty) + "=" + Value(value, depth + 1));
                }
            }
            return typeName + "{" + string.Join(", ", fields) + "}";
        }

        /// <summary>
        /// Changes one of the game's own conversations whenever it is loaded, for example by adding
        /// options under its lines.
        /// </summary>
        public static void Patch(WorksMod mod, string dialog, Action<DialogPatch> patch) {
            Patch(mod.Id, dialog, patch);
        }

        internal static void Forget(string mod) {
            // Removes the mod's actions from every dialog's list but leaves emptied lists in the
            // table. Patched then finds the entry and applies nothing.
            foreach (List<KeyValuePair<string, Action<DialogPatch>>> list in patches.Values)
                list.RemoveAll(kv => kv.Key == mod);
        }

        internal static void Patch(string mod, string dialog, Action<DialogPatch> patch) {
            List<KeyValuePair<string, Action<DialogPatch>>> list;
            // The name goes through Norm both when storing here and when looking up in Patched, so
            // a lookup matches whichever slash style the mod wrote.
            if (!patches.TryGetValue(Norm(dialog), out list))
                patches[Norm(dialog)] = list = new List<KeyValuePair<string, Action<DialogPatch>>>();
            list.Add(new KeyValuePair<string, Action<DialogPatch>>(mod, patch));
        }

        /// <summary>The text of every NPC line in one of the game's conversations.</summary>
        public static IList<string> StockLines(string dialog) {
            azm model = bpo.GetServiceOrThrow<eve>().y3(dialog);
            if (model == null) return new List<string>();
            // aji.a runs first, so mods' patches are in the model before the NPC lines are read. A
            // null line text comes back as an empty string.
            aji.a(model, dialog);
            return Questions(model).Select(q => q.g() ?? string.Empty).ToList();
        }

        private static string Norm(string name) {
            // Forward slashes become backslashes, and leading and trailing ones are trimmed:
            // "/npcs/guard/" becomes "npcs\guard", and null becomes an empty string.
            return (name ?? string.Empty).Replace('/', '\\').Trim('\\');
        }

        /// <summary>Every NPC line reachable from the conversation's start, each once.</summary>
        internal static List<ad7> Questions(azm model) {
            // Depth-first from model.b() with a stack and a seen set. A node pushed twice is
            // skipped on its second pop, so loops end. Because the stack is last-in first-out,
            // lines come out in pop order, not breadth-first.
            HashSet<d55> seen = new HashSet<d55>();
            List<ad7> lines = new List<ad7>();
            Stack<d55> stack = new Stack<d55>();
            if (model.b() != null) stack.Push(model.b());
            while (stack.Count > 0) {
                d55 node = stack.Pop();
                if (node == null || !seen.Add(node)) continue;
                ad7 line = node as ad7;
                if (line != null) {
                    lines.Add(line);
                    // Options are pushed too, so lines reached only through a player's reply are
                    // found as well.
                    foreach (atr o in line.a()) stack.Push(o);
                }
                foreach (d55 child in node.k()) stack.Push(child);
            }
            return lines;
        }

        /// <summary>
        /// The lines whose options are the replies to <paramref name="q"/>. That is the line itself
        /// when it has options of its own or leads nowhere, otherwise the nearest lines after it that
        /// have options.
        /// </summary>
        internal static List<ad7> OptionsHolders(ad7 q) {
            // A line with options answers for itself. So does a line with no k() children, since
            // nothing follows it.
            if (q.a().Count > 0 || q.k().Count == 0) return new List<ad7> { q };
            List<ad7> holders = new List<ad7>();
            HashSet<d55> seen = new HashSet<d55> { q };
            Queue<d55> queue = new Queue<d55>(q.k());
            // The seen set already holds q, so the search stops after 50 distinct nodes. A large
            // graph with no option-holding line within that limit then falls back to q.
            while (queue.Count > 0 && seen.Count < 50) {
                d55 node = queue.Dequeue();
                if (node == null || !seen.Add(node)) continue;
                ad7 line = node as ad7;
                // A line with options is collected but not walked past, so only the nearest
                // holders along each path are returned.
                if (line != null && line.a().Count > 0) {
                    holders.Add(line);
                } else if (!(node is atr)) {
                    foreach (d55 child in node.k()) queue.Enqueue(child);
                }
            }
            // Callers always get at least one line: q itself when no holder was found.
            return holders.Count > 0 ? holders : new List<ad7> { q };
        }

        /// <summary>
        /// The items named <paramref name="at"/>, or whose name carries it as a guid. Failing that,
        /// the items whose text contains it, and then <paramref name="byText"/> is set.
        /// </summary>
        internal static List<T> Pick<T>(IEnumerable<T> items, Func<T, string> name, Func<T, string> text, string at, out bool byText) {
            byText = false;
            // A null or empty selector matches nothing and leaves byText false.
            if (string.IsNullOrEmpty(at)) return new List<T>();
            List<T> all = items.ToList();
            string guid = "(" + at + ")";
            // Name matches win. A name matches when it equals the selector, ignoring case, or, for
            // a selector of 32 or more characters, when it contains the selector in brackets.
            // NodeMaker names nodes as id plus " (guid)", so a copied guid picks out one node.
            List<T> byName = all.Where(x => string.Equals(name(x), at, StringComparison.OrdinalIgnoreCase)
                || at.Length >= 32 && (name(x) ?? string.Empty).IndexOf(guid, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (byName.Count > 0) return byName;
            // The text search runs only when no name matched. A selector "Hello" then matches
            // every item whose text contains "hello" in any case, and byText tells the caller the
            // match was by text.
            byText = true;
            return all.Where(x => (text(x) ?? string.Empty).IndexOf(at, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        internal static List<ad7> PickLines(IEnumerable<ad7> lines, string at, out bool byText) {
            return Pick(lines, q => q.j(), q => q.g(), at, out byText);
        }

        /// <summary>Warns, once per mod, dialog and text, that a line was found by its text rather than by its node name.</summary>
        internal static void ToldByText(string mod, string dialog, string at, IEnumerable<string> names) {
            // The lock guards the shared set only; the log message is built outside it.
            lock (toldText) {
                if (!toldText.Add(mod + "|" + dialog + "|" + at)) return;
            }
            // Empty names are dropped and duplicates merged, so the message either lists the node
            // names found or says the line has none.
            List<string> named = names.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            Log.Write("dialogs: " + mod + "'s patch of " + dialog + " picked \"" + at + "\" by its text, not a node name (fragile: a game patch rewording it, other languages)"
                + (named.Count > 0 ? "; node name" + (named.Count > 1 ? "s" : string.Empty) + ": " + string.Join(", ", named) : "; the line has no node name"));
        }

        // Harmony postfix on aji.a(model, name). The parameter names are Harmony's: the first and second argument.
        internal static void Patched(azm __0, string __1) {
            List<KeyValuePair<string, Action<DialogPatch>>> list;
            // Returns at once for null arguments, while patches are already running on this
            // thread, or when no mod patched this dialog. The thread guard stops a patch that
            // loads the dialog again through aji.a from being patched inside itself.
            if (__0 == null || __1 == null || patching > 0 || !patches.TryGetValue(Norm(__1), out list)) return;
            patching++;
            try {
                // The list is copied first, so a patch action that registers or forgets patches
                // cannot change the list while it is being walked.
                foreach (KeyValuePair<string, Action<DialogPatch>> entry in list.ToList()) Apply(entry, __0, __1);
            } finally {
                patching--;
            }
        }

        /// <summary>
        /// Each mod's action gets a fresh DialogPatch over the same model, so changes made by
        /// earlier entries are already in it. Any exception is caught and logged with the mod id,
        /// and Patched goes on to the next entry.
        /// </summary>
        private static void Apply(KeyValuePair<string, Action<DialogPatch>> entry, azm model, string dialog) {
            try {
                DialogPatch patch = new DialogPatch(model);
                entry.Value(patch);
                if (patch.Added.Count > 0) {
                    IList<StockLine> stock = patch.StockLines;
                    foreach (KeyValuePair<string, DialogOption> added in patch.Added) {
                        int count = 0;
                        // done is fresh for each added option. When two picked lines share a
                        // holder in OptionLines, the option is inserted under that holder only
                        // once.
                        HashSet<StockLine> done = new HashSet<StockLine>();
                        bool byText;
                        List<StockLine> picked = Pick(stock, x => x.Name, x => x.Text, added.Key, out byText);
                        // A text match is reported together with the picked lines' names, so the
                        // mod can switch to a node name.
                        if (byText && picked.Count > 0) ToldByText(entry.Key, dialog, added.Key, picked.Select(x => x.Name));
                        foreach (StockLine line in picked) {
                            foreach (StockLine holder in line.OptionLines) {
                                if (!done.Add(holder)) continue;
                                // Every insert passes int.MaxValue as the position, along with the
                                // picked line's Game.
                                patch.Insert(holder, int.MaxValue, added.Value, line.Game);
                                count++;
                            }
                        }
                        // A count of zero means no line matched or none had holders. This is only
                        // logged; the patch goes on with the other options and with Link.
                        if (count == 0)
                            Log.Write("dialogs: " + entry.Key + "'s patch of " + dialog + " found no line \"" + added.Key + "\" to add to");
                    }
                }
                // Link runs after all insertions, and also when the patch added nothing.
                patch.Link(entry.Key, dialog);
            } catch (Exception ex) {
                Log.Warn("dialogs: " + entry.Key + "'s patch of " + dialog + " failed: " + ex.Message);
            }
        }

        internal static void InstallPatches(Harmony harmony) {
            // The target is found by exact signature: the public static a(azm, string) on aji.
            // That is why Patched takes __0 and __1 by position. Only a postfix is installed, with
            // no prefix, transpiler or finalizer.
            MethodInfo target = typeof(aji).GetMethod("a", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(azm), typeof(string) }, null);
            HarmonyMethod postfix = new HarmonyMethod(typeof(Dialogs).GetMethod(nameof(Patched), BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(target, null, postfix, null, null);
        }

        /// <summary>
        /// Makes conversations of your own the game can run. Something has to start one --
        /// another conversation, a call for an NPC, or <see cref="Start"/> -- and an NPC's own
        /// conversations can be swapped for this one with <see cref="Override"/>. Returns the
        /// conversation's full name.
        /// </summary>
        public static string Add(WorksMod mod, string name, Action<DialogBuilder> build) {
            // Arguments and the id are checked before any table changes, so a rejected call
            // registers nothing.
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            if (build == null) throw new ArgumentNullException(nameof(build));
            ModIds.CheckContentId("dialog", name);
            string full = FullName(mod.Id, name);
            Define(mod.Id, full, build);
            // The short name is recorded under the mod after Define, so Resolve can later map it
            // to the full name.
            shortNames.Set(mod.Id, name, full);
            return full;
        }

        /// <summary>The conversation's name as the game knows it, with its mod's prefix.</summary>
        internal static string FullName(string modId, string name) {
            // The mod id goes through ModIds.Lower and is joined to the name with a slash, giving
            // names shaped like "mymod/BackStoryShop". Resolve relies on that slash to leave full
            // names alone.
            return ModIds.Lower(modId) + "/" + name;
        }

        /// <summary>
        /// Builder callbacks by full name, case-insensitive. Prefix runs the builder again each
        /// time the conversation starts, so each start gets a freshly built model.
        /// </summary>
        private static readonly Dictionary<string, Action<DialogBuilder>> defined
            = new Dictionary<string, Action<DialogBuilder>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Which mod each conversation is from, keyed like <see cref="defined"/>.</summary>
        private static readonly Dictionary<string, string> definedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A later Define of the same name replaces both the builder and the owner. A change of
        /// owner is logged, while the same owner redefining is silent. A null owner is stored as an
        /// empty string, which a later log shows as "another".
        /// </summary>
        private static void Define(string owner, string name, Action<DialogBuilder> build) {
            string existing;
            if (definedBy.TryGetValue(name, out existing)) {
                if (!string.Equals(existing, owner ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    Log.Write("dialogs: " + (owner ?? "?") + " replaces " + (existing.Length == 0 ? "another" : existing + "'s") + " conversation " + name);
            }
            defined[name] = build;
            definedBy[name] = owner ?? string.Empty;
        }

        internal static void ForgetDefined(string mod) {
            // Takes the mod out of three places: its NPC override claims, its defined
            // conversations and owners, and its short names.
            ForgetOverrides(mod);
            ForgetDefinedNames(mod);
            shortNames.Forget(mod);
        }

        private static void ForgetDefinedNames(string mod) {
            // The names are copied with ToList before removing, because removing from definedBy
            // while enumerating it would throw.
            foreach (string name in definedBy.Where(kv => string.Equals(kv.Value, mod, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList()) {
                defined.Remove(name);
                definedBy.Remove(name);
            }
        }

        /// <summary>Whether <paramref name="name"/> is a conversation a mod added.</summary>
        public static bool Exists(string name) {
            // Only names added by mods count, matched ignoring case. A full name is needed, so a
            // short name returns false until it has been passed through Resolve.
            return name != null && defined.ContainsKey(name);
        }

        private static readonly OwnedStack<string> shortNames = Stacks.Make<string>("dialog short name", null);

        // Short names already reported in the log.
        private static readonly HashSet<string> resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Turns a short name ("BackStoryShop") into the full one a mod's conversation is kept
        /// under ("mymod/BackStoryShop"). Names with a slash, and ones the game has itself, are
        /// left as they are.
        /// </summary>
        public static string Resolve(string name) {
            // Names already defined in full, names with either kind of slash, and every name while
            // no short names are registered come back unchanged, without touching the disk.
            if (name == null || defined.ContainsKey(name) || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || shortNames.Count == 0) return name;
            string full;
            // A conversation the game has on disk under the same name wins over a mod's short
            // name, so a mod's short name cannot shadow a stock conversation.
            if (!shortNames.TryGet(name, out full) || IsGameDialog(name)) return name;
            bool first;
            // resolved only affects logging. The first resolution of each name writes a debug line
            // naming the owning mod; later ones are quiet.
            lock (resolved) { first = resolved.Add(name); }
            if (first) Log.Debug("dialogs: \"" + name + "\" is " + full + " (" + shortNames.OwnerOf(name) + "'s)");
            return full;
        }

        /// <summary>Whether <paramref name="name"/> is a conversation the game has on disk.</summary>
        private static bool IsGameDialog(string name) {
            eve dialogs = bpo.GetService<eve>();
            if (dialogs == null) return false;
            try {
                // The path is y1() joined with the name plus ".udlg", passed through
                // DataOverlay.Resolve. Any exception, such as from a name with invalid path
                // characters, counts as not on disk.
                return File.Exists(DataOverlay.Resolve(Path.Combine(dialogs.y1(), name) + ".udlg"));
            } catch (Exception) { return false; }
        }


        /// <summary>
        /// From now on, talking to <paramref name="npc"/> opens this mod's conversation instead.
        /// Pass <c>null</c> to take the mod's claim off again.
        /// </summary>
        public static void Override(WorksMod mod, Character npc, string name) {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            // A null npc does nothing, while a null mod throws.
            if (npc == null) return;
            // One claim per mod. OverrideOf decides which of them stands.
            var mods = overrides.GetValue(npc.Entity, _ => new List<KeyValuePair<string, string>>());

            // Locked because OverrideOf and ForgetOverrides read and change this same list.
            lock (mods) {
                // Each mod holds at most one claim per NPC. Its old claim is removed, and a new
                // one is added only when name is not null, so passing null just withdraws it.
                mods.RemoveAll(kv => string.Equals(kv.Key, mod.Id, StringComparison.OrdinalIgnoreCase));

                if (name != null) mods.Add(new KeyValuePair<string, string>(mod.Id, name));

            }

            lock (overridden) {
                // Dead references are pruned on each call. The list is then registered once,
                // compared by reference, so ForgetOverrides can reach it later.
                overridden.RemoveAll(w => !w.IsAlive);

                if (!overridden.Any(w => w.Target == mods)) overridden.Add(new WeakReference(mods));

            }

        }

        /// <summary>
        /// The conversation that stands in for <paramref name="entity"/>'s. This is the claim of the
        /// mod that comes last in load order.
        /// </summary>
        private static string OverrideOf(b0b entity) {
            List<KeyValuePair<string, string>> mods;
            if (entity == null || !overrides.TryGetValue(entity, out mods)) return null;
            lock (mods) {
                // An NPC whose claims have all been withdrawn keeps an empty list, which gives
                // null just like having no list.
                if (mods.Count == 0) return null;

                // In load order, not in the order the claims were put on. An unknown mod comes
                // first, and a mod without a load index comes last.
                return mods.OrderBy(kv => {
                    ModInfo info = ModLoader.Find(kv.Key);

                    // Sort keys: -1 for an unknown mod, int.MaxValue for a negative LoadIndex,
                    // otherwise LoadIndex. With claims from mods at index 3 and index 1, Last
                    // picks index 3's claim. OrderBy is stable, so among equal keys the claim
                    // added last wins.
                    return info == null ? -1 : info.LoadIndex < 0 ? int.MaxValue : info.LoadIndex;

                }).Last().Value;

            }

        }

        internal static void ForgetOverrides(string mod) {
            List<WeakReference> live;
            // The weak references are copied under the overridden lock. Each list is then changed
            // under its own lock, the same one Override and OverrideOf take.
            lock (overridden) { live = overridden.ToList(); }
            foreach (WeakReference mods in live) {
                // A collected list has a null Target, fails the pattern match and is skipped.
                if (mods.Target is List<KeyValuePair<string, string>> claim) {
                    lock (claim) { claim.RemoveAll(kv => string.Equals(kv.Key, mod, StringComparison.OrdinalIgnoreCase)); }
                }
            }
        }

        // The mods' claims for each NPC. The table holds the NPC's entity weakly, so the entity
        // is not kept alive by it.
        private static readonly ConditionalWeakTable<b0b, List<KeyValuePair<string, string>>> overrides
            = new ConditionalWeakTable<b0b, List<KeyValuePair<string, string>>>();

        // Every list of claims that has been handed out. Unloading a mod goes back through these
        // to take its claims out. The references are weak, so a list that is gone is forgotten here too.
        private static readonly List<WeakReference> overridden = new List<WeakReference>();

        /// <summary>Starts the conversation <paramref name="npc"/> has of its own, if it has one.</summary>
        public static bool StartOwn(Character npc) {
            // Without a c5x entity or a j7 aspect, or with an empty fd(), nothing starts and false
            // is returned.
            j7 actor = (npc?.Entity as c5x)?.GetAspect<j7>();
            string name = actor == null ? null : actor.fd();
            return !string.IsNullOrEmpty(name) && Start(npc, name);
        }

        /// <summary>
        /// Starts a conversation between the player and <paramref name="npc"/> as the game
        /// would: the game's own name for the conversation, or one of this mod's.
        /// </summary>
        public static bool Start(Character npc, string name) {
            Character player = World.Player;
            ps conversations = bpo.GetService<ps>();
            // If the player, the npc or the ps service is missing, false is returned without
            // calling amu.
            if (player == null || npc == null || conversations == null) return false;
            List<ble> actors = Actors(player.Entity, npc.Entity);
            return conversations.amu(name, player.Entity, npc.Entity, actors, false, false, true, null, false, false);
        }

        /// <summary>The initiator's and the target's actors, and the ones the game lists for the
        /// target, without doubling up.</summary>
        private static List<ble> Actors(b0b initiator, b0b target) {
            // Collects the two entities' j7 aspects, then the characters a37.a gives for
            // target.ag(). Contains keeps each actor once, so an actor in both sets is added a
            // single time.
            List<ble> actors = new List<ble>();
            foreach (b0b e in new[] { initiator, target }) {
                j7 actor = (e as c5x)?.GetAspect<j7>();
                if (actor != null && !actors.Contains(actor)) actors.Add(actor);
            }
            if (target.ag() != null) {
                foreach (ble character in a37.a(target.ag()))
                    if (!actors.Contains(character)) actors.Add(character);
            }
            return actors;
        }

        // Runs before the screen starts a conversation. It puts in a mod's override, resolves
        // short names, and opens a mod's own conversation in place of the game's.
        internal static bool Prefix(dka screen, ref string name, b0b initiator, b0b target,
                                    List<ble> actors, bool ignoreCombat, bool barkMode, bool face,
                                    PropertyCollection temp, bool a8, bool ignoreHostility,
                                    ref bool result) {
            // On a mirror simulation outside Applying, every non-bark conversation is refused:
            // result is false, and false is returned.
            if (Simulation.IsMirror && !Simulation.Applying && !barkMode) { Simulation.Refuses("a conversation (" + name + ")"); result = false; return false; }
            // The override is looked up by target before Resolve runs, so a claim given as a short
            // name is resolved like any other name.
            string substituted = OverrideOf(target);
            if (substituted != null) name = substituted;

            // Short names become full ones. The party can still refuse the talk here.
            name = Resolve(name);
            // Bark-mode starts skip both the party check and the Starting hook.
            if (name != null && !barkMode) {
                if (initiator is c5x && !Party.Allows(PartyNeed.Talk, name, Character.Of(initiator))) {
                    result = false; return false;
                }
            }
            if (Starting.Any && name != null && !barkMode) {
                DialogStart args = new DialogStart { Name = name, With = target == null ? null : Character.Of(target) };

                Starting.Run(h => h(args));

                if (args.Cancelled) { result = false; return false; }
                // A handler may set Name to a short name, so it is resolved again after the hook.
                // A rename to a game conversation falls through to the true return below.
                name = Resolve(args.Name);
            }

            Action<DialogBuilder> builder;
            // This is the only path that returns true. It is taken when the name is not a mod's
            // conversation, leaving the start to the game under the possibly changed name.
            if (name == null || !defined.TryGetValue(name, out builder)) return true;
            azm model;
            try {
                // The target's actor id is used for the NPC side and the initiator's for the
                // player side. A builder that throws, or that made no lines, ends the start with
                // result false and a logged warning.
                model = Build(name, builder, ActorId(target), ActorId(initiator));
            } catch (Exception ex) {
                Log.Warn("dialogs: " + name + " failed to build: " + ex);
                result = false;
                return false;
            }

            // The built model goes to screen.amv with the caller's other arguments unchanged. Its
            // outcome becomes result, and false is returned as on every other path handled here.
            result = screen.amv(model, initiator, target, actors, ignoreCombat, barkMode, face, temp, a8, ignoreHostility);
            return false;
        }

        /// <summary>The actor id of an entity. It is "player" when the entity has none of its own.</summary>
        private static string ActorId(b0b e) {
            j7 player = (e as c5x)?.GetAspect<j7>();
            // An entity without a j7 aspect, including a null one, gets "player"; otherwise its
            // e9() is used.
            return player == null ? "player" : player.e9();
        }

        private static azm Build(string name, Action<DialogBuilder> build, string npcId, string playerId) {
            DialogBuilder b = new DialogBuilder();
            build(b);
            // A builder that added no lines leaves StartId null, which fails the build; Prefix
            // turns that exception into a refused start.
            if (b.StartId == null) throw new InvalidOperationException("the dialog has no lines");

            // The model gets one ax8 per side from the given ids, with the player's added first.
            // It takes the cancel setting from the builder and gets an a31 named "Start Element"
            // whose only child is the start node.
            azm model = new azm(name);
            ax8 npc = new ax8(npcId);
            ax8 player = new ax8(playerId);
            model.a().Add(player);
            model.a().Add(npc);
            model.b(b.CanCancel);

            a31 start = new a31("Start Element");
            // No external lookup is given here, so a destination that is not one of the builder's
            // ids throws and the conversation fails to build.
            start.k().Add(new NodeMaker(b, npc, player, null).Node(b.StartId));
            model.a(start);
            return model;
        }

        // Turns a builder's lines, options and branches into the game's nodes. Each line is made
        // once and shared wherever it is led to, so the graph stays a graph.
        internal sealed class NodeMaker {
            private readonly DialogBuilder b;
            private readonly ax8 npc;
            private readonly ax8 player;
            /// <summary>
            /// Optional lookup for ids the builder lacks. Nodes found through it are returned but
            /// never stored in made, so each request asks again.
            /// </summary>
            private readonly Func<string, d55> external;
            /// <summary>
            /// The node made for each builder id. An entry is stored before that node's options,
            /// branches and next line are made, so a line leading back to itself or to an earlier
            /// line gets the same node and the recursion ends.
            /// </summary>
            private readonly Dictionary<string, d55> made = new Dictionary<string, d55>();
            /// <summary>
            /// Counts the options this maker has made, giving their names a0, a1, a2 and so on
            /// before the guid.
            /// </summary>
            private int index;
            internal NodeMaker(DialogBuilder b, ax8 npc, ax8 player, Func<string, d55> external) {
                this.b = b; this.npc = npc; this.player = player;
                this.external = external;
            }
            internal atr Option(DialogOption o) {
                atr option = new atr("a" + (index++) + " (" + Guid.NewGuid() + ")");
                option.b(o.Text);
                if (o.When != null) option.b(new WorksCondition(o.When));
                // EnabledWhen is stored negated, so the option carries the condition under which
                // it is not enabled.
                if (o.EnabledWhen != null) option.a(new WorksCondition(Condition.Not(o.EnabledWhen)));
                if (o.Effects != null)
                    foreach (Outcome effect in o.Effects) option.e().Add(new WorksAction(effect));
                // GoTo goes through Node, so it shares the node that every other path to the same
                // id gets.
                if (o.GoTo != null) option.k().Add(Node(o.GoTo));
                return option;
            }
            internal d55 Node(string id) {
                d55 already;
                if (made.TryGetValue(id, out already)) return already;

                object spoken;
                if (!b.Nodes.TryGetValue(id, out spoken)) {
                    // Not one of the builder's: the caller may know a node by that name.
                    already = external == null ? null : external(id);
                    // An id that neither the builder nor external knows throws, with the id in the
                    // message.
                    if (already == null) throw new ArgumentException("no dialog node named " + id);

                    return already;
                }

                DialogLine line = spoken as DialogLine;
                if (line != null) {
                    ad7 q = new ad7(id + " (" + Guid.NewGuid() + ")");
                    q.b(npc);
                    q.a(player);
                    q.b(line.Text);
                    // Stored here, before the effects, options and next line are made, for the
                    // loop reason given on made.
                    made[id] = q;
                    foreach (Outcome effect in line.Effects) q.e().Add(new WorksAction(effect));
                    foreach (DialogOption o in line.Options) q.a().Add(Option(o));
                    // The next line is linked only when HasNext is set and NextId is not null.
                    if (line.HasNext && line.NextId != null)
                        q.k().Add(Node(line.NextId));
                    return q;
                }

                // A branch: one case per condition, each leading to its line. A case without a
                // condition gets none.
                DialogBranch branch = (DialogBranch)spoken;
                // Anything in Nodes that is not a DialogLine is cast to DialogBranch. Each case
                // becomes its own a31 under the branch node, in the order of Cases, and a case
                // with a null destination gets no child.
                a31 choose = new a31(id + " (" + Guid.NewGuid() + ")");
                made[id] = choose;
                foreach (KeyValuePair<Condition, string> c in branch.Cases) {
                    a31 item = new a31("case (" + Guid.NewGuid() + ")");
                    if (c.Key != null) item.b(new WorksCondition(c.Key));
                    if (c.Value != null) item.k().Add(Node(c.Value));
                    choose.k().Add(item);
                }
                return choose;
            }
        }
    }
}
