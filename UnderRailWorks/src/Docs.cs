/*
 * Gives mods one place to reach live game state. Variables reads and writes a property collection
 * that a delegate fetches fresh on every call. Quests registers mod quests, maps their short ids
 * to full ids, reads quest state from the log, and drives the quest controller with a thread-local
 * flag set. Text keeps mod-added strings in an owned stack. ContentHooks patches the game's text
 * lookup, dialog playback and quest start, complete and fail methods so that those strings and
 * short ids win before the game's own code runs. Notify and PackArgs handle showing lines to the
 * player and reading step arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Ouroboros.Common.Data;
using Ouroboros.Common.Serialization;

namespace UnderRailWorks
{
    // Game state for mods, in one place.
    //
    // Variables persist with the game save; Zone variables live with the current zone.
    public sealed class Variables
    {
        /// <summary>
        /// The delegate is called again on each member access, so one Variables object follows
        /// whatever game or zone is current. A null result means nothing is available, and every
        /// member treats it as "nothing set".
        /// </summary>
        private readonly Func<PropertyCollection> source;

        internal Variables(Func<PropertyCollection> source) { this.source = source; }

        // Global variables
        public static readonly Variables Global = new Variables(() =>
        {
            // This is null when there is no cnk service or its aqu() is null, so before a game is
            // loaded Available is false and every Set returns false.
            var state = bpo.GetService<cnk>();
            return state?.aqu() == null ? null : state.aqu().r();
        });

        // Variables of the zone you're in; unavailable outside a game.
        public static readonly Variables Zone = new Variables(() =>
        {
            // This is null whenever Areas.CurrentZone() returns none.
            var zone = Areas.CurrentZone();
            return zone == null ? null : zone.h();
        });

        /// <summary>
        /// Each read calls the delegate again, so the answer can change between two calls.
        /// </summary>
        public bool Available => source() != null;

        public bool Has(string name) { var p = source(); return p != null && p.HasProperty(name); }

        // Read a variable, or the fallback when it isn't set or isn't that type.
        public T Get<T>(string name, T fallback = default(T))
        {
            var p = source();
            var value = p?.GetPropertyValue(name);
            // An exact type match is returned as stored. A missing name or a missing collection
            // gives null and therefore the fallback.
            if (value is T) return (T)value;
            if (value == null) return fallback;
            try
            {
                // Other types are converted with the invariant culture. A stored true read as int
                // gives 1, and "7" read as int gives 7. "2.5" read as int throws inside
                // ChangeType, so the catch returns the fallback.
                return (T)Convert.ChangeType(value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Only these four types can be written, which are the same four that Snapshot keeps and
        /// SetValue accepts.
        /// </summary>
        public bool Set(string name, bool value) { return Put(name, value); }
        public bool Set(string name, int value)  { return Put(name, value); }
        public bool Set(string name, float value) { return Put(name, value); }
        public bool Set(string name, string value) { return Put(name, value); }

        public void Remove(string name) { var p = source(); if (p != null) p.RemoveProperty(name); }

        /// <summary>
        /// This returns false when there is no collection or the name is null. Otherwise the
        /// indexer overwrites any earlier value under that name.
        /// </summary>
        private bool Put(string name, object value)
        {
            var p = source();
            if (p == null || name == null) return false;
            p[name] = value;
            return true;
        }

        // Every variable of a simple type, so a save can keep them.
        public Dictionary<string, object> Snapshot()
        {
            // The ordinal comparer keeps names that differ only by case as separate keys. An
            // unavailable collection yields an empty dictionary, not null.
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            var p = source();
            if (p == null) return result;
            foreach (var item in p.Properties.ToList())
            {
                var v = item.Value;
                // Values of any other type are left out, so restoring through SetValue only ever
                // sees types it handles.
                if (v is bool || v is int || v is float || v is string) result[item.Name] = v;
            }
            return result;
        }

        /// <summary>
        /// This is the counterpart of Snapshot. A value of another type, such as a double 1.5, is
        /// ignored and not stored as a float. Unlike Set, it reports nothing when the collection is
        /// unavailable.
        /// </summary>
        public void SetValue(string name, object value)
        {
            if (value is bool) Set(name, (bool)value);
            else if (value is int) Set(name, (int)value);
            else if (value is float) Set(name, (float)value);
            else if (value is string) Set(name, (string)value);
        }
    }

    // A quest as the game defines it.
    public sealed class QuestInfo
    {
        /// <summary>
        /// Instances are made only inside this assembly, by Quests.Info and Quests.All.
        /// </summary>
        internal QuestInfo() { }

        public string Id { get; set; }
        public string Group { get; set; }
        public string Text { get; set; }       // the journal entry
        public int Xp { get; set; }
        public int OddityXp { get; set; }
        /// <summary>
        /// This is true when the id is in the set of quests added through Define.
        /// </summary>
        public bool FromMod { get; set; }
    }

    // A change to the quest log: a quest started, finished, or failed.
    //
    // State is that quest's state afterwards; Before is where it was, so a start is NotStarted to
    // Active.
    public sealed class QuestChange
    {
        internal QuestChange() { }

        public string Quest { get; internal set; }
        public QuestState State { get; internal set; }
        public QuestState Before { get; internal set; }
    }

    public static class Quests
    {
        // Set while we perform a change ourselves, whoever asked, so it isn't reported back.
        [ThreadStatic] private static bool byApi;

        // Ids this API added.
        private static readonly HashSet<string> modQuests = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The mod that gave each quest that id.
        private static readonly Dictionary<string, string> questOwners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Short id to full id, by the mod that set it.
        private static readonly Internal.OwnedStack<string> shortIds = Internal.Stacks.Make<string>("quest short id", null);
        /// <summary>
        /// Keys take the form owner|id, so each collision is logged once per mod and quest. Access
        /// is locked.
        /// </summary>
        private static readonly HashSet<string> warnedGameNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Short names already logged as resolved.
        private static readonly HashSet<string> resolvedNames = new HashSet<string>(StringComparer.Ordinal);

        // Quests the mods define.
        internal static IEnumerable<string> ModQuestIds => modQuests;

        internal static bool IsModQuest(string id) { return id != null && modQuests.Contains(id); }

        // Define `<Mod>.<id>` for this mod; returns the full id, or null when a quest of that id
        // already exists.
        public static string Add(WorksMod mod, string id, string group, string journalText, int xp = 0, int oddityXp = 0)
        {
            // A null mod throws. The id is checked by CheckContentId before it is qualified with
            // the mod's id.
            if (mod == null) throw new ArgumentException("a quest needs a mod");
            var qualified = Internal.ModIds.Qualified(mod.Id, Internal.ModIds.CheckContentId("quest", id));
            return Define(mod.Id, qualified, group, journalText, xp, oddityXp) ? qualified : null;
        }

        /// <summary>
        /// Steps run in a fixed order: validate, handle redefinition by the same owner, reject an
        /// existing id, then record the owner, register the quest, and add its text, membership and
        /// short id.
        /// </summary>
        internal static bool Define(string owner, string id, string group, string journalText, int xp, int oddityXp)
        {
            Internal.ModScope.Leaves(owner, "quests");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(journalText))
                throw new ArgumentException("a quest needs an id and journal text");

            string prior;
            // When the same owner defines the id again, only the journal text and short id are
            // refreshed. The group and XP from the first definition stay, because the registry is
            // not called again.
            if (modQuests.Contains(id) && questOwners.TryGetValue(id, out prior)
                && string.Equals(prior, owner, StringComparison.OrdinalIgnoreCase))
            {
                Text.Set(owner, "quests", id, journalText);
                NoteShortId(owner, id);
                return true;
            }
            // Any other existing entry is rejected. The message names the owning mod when
            // questOwners knows one, and "the game" otherwise.
            if (ao5.a(id) != null)
            {
                var holder = questOwners.TryGetValue(id, out prior) ? prior : "the game";
                Internal.ModProblems.ContentError(owner,
                    "quest " + id + " not added: " + holder + " already has a quest with that id", true);
                return false;
            }

            // The owner is recorded before the registry call, so questOwners can hold an id that
            // never reached modQuests if that call throws.
            questOwners[id] = owner;
            ao5.a(group ?? string.Empty, id, xp, oddityXp, journalText);
            Text.Set(owner, "quests", id, journalText);
            modQuests.Add(id);
            NoteShortId(owner, id);
            return true;
        }

        // A two-part id's short part, noted so game data can name the quest by it.
        private static void NoteShortId(string owner, string id)
        {
            // The short part begins after the first dot. "Foo.cave" gives "cave" and "A.b.c" gives
            // "b.c", while ".cave" and "Foo." are skipped.
            var dot = id.IndexOf('.');
            if (dot <= 0 || dot == id.Length - 1) return;
            var shortId = id.Substring(dot + 1);
            // The registry's spelling of the full id is stored, so resolution returns exactly what
            // the quest log compares against.
            shortIds.Set(owner, shortId, Canonical(id));
            CheckGameName(owner, id);
        }

        // A quest of the game's that already has this short name wins out in game data that
        // names it, so the mod is warned.
        private static void CheckGameName(string owner, string id)
        {
            var name = id.Substring(id.IndexOf('.') + 1);
            var game = ao5.a(name);
            // No such quest, or it is a mod's own.
            if (game == null || IsModQuest(game.c())) return;
            var warning = "quest " + name + " has the same name as a game quest: game data naming "
                        + name + " acts on the game's quest; write " + id + " in your data";

            // Only the first collision per owner and id is logged, but ContentWarning is reported
            // on every call.
            var first = false;
            lock (warnedGameNames) first = warnedGameNames.Add(owner + "|" + id);
            if (first) Internal.Log.Warn("mods: " + owner + ": " + warning);
            Internal.ModProblems.ContentWarning(owner, warning);
        }

        // Check every mod quest's short name again.
        internal static void CheckGameNames()
        {
            // The loop walks a copy, and entries whose id never reached modQuests are skipped.
            foreach (var pending in questOwners.ToList())
            {
                if (modQuests.Contains(pending.Key))
                    CheckGameName(pending.Value, pending.Key);
            }
        }

        // Drop a mod's short ids.
        internal static void Forget(string mod)
        {
            // Only short ids are dropped here. The quest stays in the registry, in modQuests and
            // in questOwners.
            shortIds.Forget(mod);
        }

        internal static bool HasShortIds => shortIds.Count > 0;

        // A quest id without a dot, in game data, is a mod's short id when the game has no
        // quest of that name and one mod has defined it.
        // By the API, a name is as written.
        internal static string ForGameData(string name)
        {
            // Names that contain a dot, names passed during an API call, and null pass through
            // unchanged.
            if (byApi || name == null || name.IndexOf('.') >= 0) return name;
            if (!HasShortIds) return name;
            // A game quest with this exact name always wins over a mod's short id.
            if (ao5.a(name) != null) return name;
            string full;
            // For example, if mod Foo defined Foo.cave and no game quest named "cave" exists,
            // "cave" becomes the stored full id, logged once with Foo as owner.
            if (!shortIds.TryGet(name, out full)) return name;
            bool first;
            lock (resolvedNames) first = resolvedNames.Add(name);
            if (first) Internal.Log.Debug("quests: game data's \"" + name + "\" is " + full + " (" + shortIds.OwnerOf(name) + "'s)");
            return full;
        }

        private static ex7 Controller
        {
            get
            {
                var state = bpo.GetService<cnk>();
                // This is null outside a game, which makes Start, Complete and Fail return false.
                return state?.aqu() == null ? null : state.aqz();
            }
        }

        // Start a quest.
        public static bool Start(string id, bool announce = true)
        {
            var controller = Controller;
            // Canonical returns null for null, so the null check after it covers both a missing id
            // and a missing controller.
            id = Canonical(id);
            if (controller == null || id == null) return false;
            // The flag makes the QuestName prefix on atb leave the id as given. Finally clears it
            // even if atb throws.
            byApi = true;
            try { return controller.atb(id, announce); }
            finally { byApi = false; }
        }

        // The id as the game's registry spells it, or the id as given.
        private static string Canonical(string id)
        {
            if (id == null) return null;
            // If the lookup throws, or the entry has an empty id, the id is returned as given.
            try { var q = ao5.a(id); return q == null || string.IsNullOrEmpty(q.c()) ? id : q.c(); }
            catch { return id; }
        }

        // Mark an active quest complete; any other quest is left as it is.
        public static bool Complete(string id, bool announce = true)
        {
            id = Canonical(id);
            var controller = Controller;
            // Only an Active quest is touched. The result is read back from the log, so a call
            // that changed nothing returns false.
            if (controller == null || State(id) != QuestState.Active) return false;
            byApi = true;
            try { controller.atc(id, announce); }
            finally { byApi = false; }
            return State(id) == QuestState.Completed;
        }

        // Mark an active quest failed.
        public static bool Fail(string id, bool announce = true)
        {
            id = Canonical(id);
            var controller = Controller;
            if (controller == null || State(id) != QuestState.Active) return false;
            byApi = true;
            try { controller.atd(id, announce); }
            finally { byApi = false; }
            return State(id) == QuestState.Failed;
        }

        // Start the next quest in a chain.
        public static void Advance(string fromId, string toId, bool announce = true)
        {
            // Start runs even when Complete returned false because the first quest was not active.
            Complete(fromId, announce);
            Start(toId, announce);
        }

        public static QuestState State(string id)
        {
            var log = Log;
            // Outside a game, or for a null id, the answer is NotStarted.
            if (log == null || id == null) return QuestState.NotStarted;
            id = Canonical(id);
            // Lists are checked in the order active, completed, failed, and the first match wins.
            if (log.c().Any(e => Same(e, id))) return QuestState.Active;
            if (log.a().Any(e => Same(e, id))) return QuestState.Completed;
            if (log.b().Any(e => Same(e, id))) return QuestState.Failed;
            return QuestState.NotStarted;
        }

        /// <summary>
        /// Each read copies the ids into a new array. Outside a game the array is empty.
        /// </summary>
        public static IList<string> Active { get { return Ids(l => l.c()); } }
        public static IList<string> Completed { get { return Ids(l => l.a()); } }
        public static IList<string> Failed { get { return Ids(l => l.b()); } }

        public static QuestInfo Info(string id)
        {
            // This returns null when ao5.a has no entry. Text goes through Text.Get, so text a mod
            // added for the path is returned first.
            var q = ao5.a(id);
            if (q == null) return null;
            return new QuestInfo
            {
                Id = q.c(), Group = q.a(),
                Text = Text.Get("quests/" + q.c()), Xp = q.e(), OddityXp = q.b(),
                FromMod = IsModQuest(q.c())
            };
        }

        // A journal entry's text, formatted for the player's character.
        public static string JournalText(string id)
        {
            // The result is an empty string when there is no text. It is raw text outside a game
            // or when formatting throws.
            var raw = Text.Get("quests/" + id);
            var state = bpo.GetService<cnk>();
            if (string.IsNullOrEmpty(raw) || state?.aqu() == null) return raw ?? string.Empty;
            try
            {
                var character = state.aqu().e();
                return eb2.a(character, new PropertyCollection(), raw);
            }
            catch { return raw; }
        }

        public static IList<QuestInfo> All
        {
            get
            {
                // The static field a of ao5 is read through reflection, and each entry becomes a
                // fresh QuestInfo in a new list.
                var registry = (Dictionary<string, eei>)Registry.GetValue(null);
                return registry.Values.Select(q => new QuestInfo
                {
                    Id = q.c(), Group = q.a(),
                    Text = Text.Get("quests/" + q.c()), Xp = q.e(), OddityXp = q.b(),
                    FromMod = IsModQuest(q.c())
                }).ToList();
            }
        }

        // The quest log, with the player, or null outside a game.
        internal static bmw Log
        {
            get
            {
                var state = bpo.GetService<cnk>();
                return state?.aqu() == null ? null : state.aqu().t();
            }
        }

        /// <summary>
        /// Comparison is ordinal and case-sensitive, which is why callers pass ids through
        /// Canonical first.
        /// </summary>
        private static bool Same(eza e, string id) { return e.d() == id; }

        private static IList<string> Ids(Func<bmw, List<eza>> list)
        {
            var log = Log;
            if (log == null) return new string[0];
            return list(log).Select(e => e.d()).ToArray();
        }

        public static readonly Hook<Action<QuestChange>> Changed = new Hook<Action<QuestChange>>("Quests.Changed");

        // The game's quest registry.
        private static readonly FieldInfo Registry = typeof(ao5).GetField("a", BindingFlags.Static | BindingFlags.Public);
    }

    // Game text, and the text mods add to it.
    public static class Text
    {
        // Game text by path; empty when there is none.
        public static string Get(string path)
        {
            // qv.b is patched by TextFirst, so mod-added text comes back here before the game's
            // own.
            return qv.b(path) ?? string.Empty;
        }

        // A count with the singular or plural form: `Text.Count(shots, "more shot", "more shots")`.
        // 1 and -1 take `one`; `many` defaults to one plus `s`.
        public static string Count(int n, string one, string many = null)
        {
            // Count(2, "more shot") gives "2 more shots" and Count(-1, "x") gives "-1 x". Zero
            // takes the plural form: "0 more shots".
            return n + " " + ((n == 1 || n == -1) ? one : (many ?? one + "s"));
        }

        // Text a mod adds, under `<category>/<key>`.
        public static void Set(WorksMod mod, string category, string key, string text)
        {
            Set(mod.Id, category, key, text);
        }

        /// <summary>
        /// The owner is whatever ModScope.Current holds at the time of the call.
        /// </summary>
        internal static void Set(string category, string key, string text) { Set(Internal.ModScope.Current, category, key, text); }
        internal static void Set(string owner, string category, string key, string text)
        {
            // Paths are category/key. Category "quests" and key "Foo.cave" give "quests/Foo.cave",
            // the path that Info and JournalText read. A null owner is stored as the empty string.
            added.Set(owner ?? string.Empty, category + "/" + key, text);
        }

        internal static void Forget(string mod)
        {
            added.Forget(mod);
        }

        internal static bool Lookup(string path, out string text)
        {
            // An empty stack answers at once, so every text lookup stays cheap while no mod has
            // added text.
            if (added.Count == 0) { text = null; return false; }
            return added.TryGet(path ?? string.Empty, out text);
        }

        // Text by path, with the mod that added it.
        private static readonly Internal.OwnedStack<string> added = Internal.Stacks.Make<string>("game text", null);
    }

    // Showing the player a line of text: in the chat, or over a character's head like barks and taunts.
    public static class Notify
    {
        // Colour for a line with none given.
        private static readonly Microsoft.Xna.Framework.Color Default = new Microsoft.Xna.Framework.Color(230, 200, 120);

        // One line in the chat log.
        public static void Log(string text, Microsoft.Xna.Framework.Color? color = null)
        {
            // When RouteMessage takes the line, nothing is written to the chat feed.
            if (PlayerScreens.RouteMessage(text, color ?? Default)) return;
            var line = new FeedLine { Feeds = new string[] { "Chat" }, NewBlock = true };
            line.Rows.Add(new List<FeedRun> { new FeedRun(text, color ?? Default) });
            AddFeedLine(line);
        }

        /// <summary>
        /// The first d53 constructor with four parameters is chosen and later invoked with text,
        /// colour, null and the big flag.
        /// </summary>
        private static readonly System.Reflection.ConstructorInfo FloatingCtor =
            typeof(d53).GetConstructors().First(c => c.GetParameters().Length == 4);

        // Above the player.
        public static void OverPlayer(string text, Microsoft.Xna.Framework.Color? color = null, bool big = false)
        {
            Over(World.Player, text, color, big);
        }

        // Text above any character's head in the world, the way barks and taunts appear.
        public static void Over(Character who, string text, Microsoft.Xna.Framework.Color? color = null, bool big = false)
        {
            // This returns without effect when the character or text is null, when there is no ps
            // service, or when the character is not in an area.
            if (who == null || text == null || bpo.GetService<ps>() == null || who.Area == null) return;
            bmj.a(who.Entity, (c3r)FloatingCtor.Invoke(new object[] { text, color ?? Default, null, big }));
        }

        // Add a line to the feeds it names.
        public static bool AddFeedLine(FeedLine line)
        {
            if (line == null) return false;
            // This returns false when the aha service is not an a96 or FeedHooks.Add was never
            // set.
            var feeds = bpo.GetService<aha>() as a96;
            if (feeds == null || Internal.FeedHooks.Add == null) return false;

            // Each row becomes a dl6 of runs. Every run is built from a pen made from feeds.v8()
            // and the run's colour, plus its text and null.
            var rows = new List<dl6>();
            foreach (var row in line.Rows)
            {
                rows.Add(new dl6(row.Select(x => (bph)Internal.FeedHooks.RunCtor
                    .Invoke(new object[] { Internal.FeedHooks.PenCtor.Invoke(new object[] { feeds.v8(), x.Color }), x.Text, null }))));
            }

            // Adding is true only for the duration of the call, and finally resets it even if Add
            // throws.
            Internal.FeedHooks.Adding = true;
            try { Internal.FeedHooks.Add.Invoke(feeds, new object[] { new Internal.FeedHooks.Given(line.Feeds.ToList(), line.NewBlock, new ecs(rows)) }); }
            finally { Internal.FeedHooks.Adding = false; }
            return true;
        }

        // Fired for a line added to the feeds.
        public static readonly Hook<Action<FeedLineAdd>> FeedLineAdded = new Hook<Action<FeedLineAdd>>("Notify.FeedLineAdded");
    }

    // Game text a mod serves by path, and dialogs a mod writes out.
    internal static class ContentHooks
    {
        /// <summary>
        /// All hook methods here are private static, so they are found with these flags.
        /// </summary>
        private const BindingFlags Stat = BindingFlags.Static | BindingFlags.NonPublic;

        internal static void Install(Harmony harmony)
        {
            // Only the public static b overload that takes one string is patched.
            var text = typeof(qv).GetMethod("b", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
            harmony.Patch(text, new HarmonyMethod(typeof(ContentHooks).GetMethod("TextFirst", Stat)));

            // The dialog played by name.
            var play = typeof(dka).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .First(m => m.Name == "amu" && m.GetParameters().Length == 10);
            harmony.Patch(play, new HarmonyMethod(typeof(ContentHooks).GetMethod("DialogByName", Stat)));

            // Starting, completing and failing a quest get its short id resolved first.
            var ahead = new HarmonyMethod(typeof(ContentHooks).GetMethod("QuestName", Stat)) { priority = 800 };
            foreach (var name in new[] { "atb", "atc", "atd" })
                harmony.Patch(typeof(ek2).GetMethod(name, BindingFlags.Instance | BindingFlags.Public), ahead);
        }

        // A short quest id in game data becomes the mod quest it names.
        private static void QuestName(ref string __0)
        {
            // Without short ids the id is left untouched. A failure is reported and the game runs
            // with the id as it was.
            try { if (!Quests.HasShortIds) return; __0 = Quests.ForGameData(__0); }
            catch (Exception e) { Internal.PatchGuard.Failed("Content.QuestName", e); }
        }

        // Mod dialogs get their say before the game plays one by name.
        private static bool DialogByName(dka __instance,
            ref string __0, b0b __1, b0b __2, List<ble> __3, bool __4, bool __5, bool __6, PropertyCollection __7, bool __8, bool __9, ref bool __result)
        {
            // Dialogs.Prefix decides whether the game's method runs. If it throws, the warning is
            // logged and true lets the game play its own dialog.
            try { return Dialogs.Prefix(__instance, ref __0, __1, __2, __3, __4, __5, __6, __7, __8, __9, ref __result); }
            catch (Exception e) { Internal.Log.Warn("dialogs: " + e); return true; }
        }

        // Game text a mod has added, served before the game's own.
        private static bool TextFirst(string __0, ref string __result)
        {
            try
            {
                string found;
                // Returning false skips the game's lookup and hands back the mod's text. Returning
                // true keeps the game's.
                if (!Text.Lookup(__0, out found)) return true;
                __result = found;
                return false;
            }
            catch (Exception e) { Internal.PatchGuard.Failed("Content.TextFirst", e); return true; }
        }
    }


    // A step's args, by key, read as text, a number or a flag.
    public sealed class PackArgs
    {
        /// <summary>
        /// The dictionary is held as given, not copied.
        /// </summary>
        internal readonly Dictionary<string, object> Values;
        internal PackArgs(Dictionary<string, object> values) { Values = values; }

        public bool Has(string key) { return Values.ContainsKey(key); }

        public string Text(string key, string fallback = null)
        {
            object v;
            // Values are rendered with the invariant culture, so a double 2.5 reads as "2.5" on
            // any locale.
            return Values.TryGetValue(key, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : fallback;
        }

        public double Number(string key, double fallback = 0)
        {
            object v;
            if (!Values.TryGetValue(key, out v) || v == null) return fallback;
            if (v is double) return (double)v;
            // Other types go through their invariant text. An int 3 becomes "3" and then 3.0, and
            // the string "1e3" becomes 1000.
            return double.Parse(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The cast truncates toward zero: 2.9 gives 2, and -2.9 gives -2.
        /// </summary>
        public int Int(string key, int fallback = 0) { return (int)Number(key, fallback); }

        public object Raw(string key)
        {
            object v;
            // A missing key gives null, just as a key stored with null does.
            return Values.TryGetValue(key, out v) ? v : null;
        }

        public bool Bool(string key, bool fallback = false)
        {
            object v;
            if (!Values.TryGetValue(key, out v) || v == null) return fallback;
            // A non-bool counts as true only when its text is "1" or "true" in any case. An int 1
            // gives true, while "yes" gives false.
            return v is bool ? (bool)v : Text(key) == "1" || string.Equals(Text(key), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
