/*
 * Reads every *.json file in a mod's content folder in name order and hands each top-level section
 * to the loader registered under that name in ContentPack.Sections, with ModScope.Current set to
 * the mod while it runs. The built-in loaders check their entries and then register them with
 * Dialogs, Items, Stores, Loot, Crafting, StatusEffects and the event lists, so a malformed entry
 * fails at load with a message naming its file, section and entry. Conditions and effects become
 * Condition and Outcome objects whose closures read the player only when tested or run. Where tags
 * warnings and item references, which CheckReferences checks afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using UnderRail.AssetSystem;
using UnderRail.AI;
using UnderRail.Characters;
using UnderRail.Crafting;
using UnderRail.Dialog;
using UnderRail.Enums;
using UnderRail.Inventory;
using UnderRail.Items;
using UnderRail.Items.Containers;
using UnderRail.Journal;
using UnderRail.Menus;
using UnderRail.Skills;
using UnderRail.Zones;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>Data for mod authors: <c>content/*.json</c> files in the mod folder.
    /// Every file can have the sections of a pack, and every section is also open
    /// to C#: the same work through <see cref="ContentPack"/>.</summary>
    internal static class ContentPacks
    {
        /// <summary>
        /// Pairs of (item path or code, file that named it), filled by ItemRef and emptied by
        /// CheckReferences. The same pair may be added many times; CheckReferences reports each
        /// distinct pair once, so one unknown item named in two files is reported for both.
        /// </summary>
        private static readonly List<KeyValuePair<string, string>> itemRefs =
            new List<KeyValuePair<string, string>>();
        /// <summary>
        /// One parsed "change" of a dialog patch, built and checked at load and applied by
        /// ChangeOptions. At picks the lines and Option the options on them; at least one of the
        /// four actions is always set, because LoadDialogPatch refuses a change with none.
        /// </summary>
        private sealed class OptionChange
        {
            public string At;
            public string Option;
            public Condition HideIf;
            public Condition GrayIf;
            /// <summary>
            /// Null when no move was asked; otherwise the index written to each picked option.
            /// </summary>
            public int? Move;
            public bool Remove;
        }

        /// <summary>Filter for a character by id, blueprint path, or shown name
        /// (the names drift: translations, game patches, other mods).</summary>
        private sealed class CharacterFilter
        {
            /// <summary>
            /// Null when the filter was given no name, and then Matches accepts every character,
            /// even a null one.
            /// </summary>
            private readonly string want;
            /// <summary>
            /// Set only for a name containing a slash or backslash, in the form
            /// Character.NormBlueprint gives; when set, the id and shown name are never consulted.
            /// </summary>
            private readonly string blueprint;
            private readonly string where;
            /// <summary>
            /// True compares the shown name by substring (loot rules), false by whole name (death
            /// triggers); both ignore case.
            /// </summary>
            private readonly bool contains;
            /// <summary>
            /// Makes the log line about a pick by shown name appear once per filter, on its first
            /// hit, not on every event.
            /// </summary>
            private bool told;

            internal CharacterFilter(string want, bool contains, string where)
            {
                this.want = string.IsNullOrEmpty(want) ? null : want;
                this.contains = contains;
                this.where = where;
                if (this.want != null)
                {
                    // A blueprint path: matched by the blueprint alone.
                    if (want.IndexOf('\\') >= 0 || want.IndexOf('/') >= 0)
                    {
                        // NormBlueprint puts the path in the same form that Matches compares
                        // against KnownBlueprint.
                        blueprint = Character.NormBlueprint(want);
                        try
                        {
                            // The blueprint check runs once, when the filter is made. An unknown
                            // path is only a warning and the filter still stands. A failure while
                            // listing World.Blueprints is logged and does not stop the pack.
                            if (!World.Blueprints.Any(b => Character.NormBlueprint(b) == blueprint))
                                ContentPacks.Warning(Where, where +
                                    ": no blueprint \"" + want + "\" (the blueprint paths are in " +
                                    "UnderRailWorks-content.txt, works.content)");
                        }
                        catch (Exception e)
                        {
                            Log.Write("content: couldn't check blueprint " + want + ": " + e.Message);
                        }
                    }
                }
            }

            /// <summary>
            /// Order of tests: with no name, every character is accepted; a blueprint filter
            /// decides on the blueprint alone; otherwise the id is tried, then the shown name.
            /// Example: want "Raider", contains true, and a character with id "r1" shown as "Raider
            /// Scout": the id test fails and the substring test hits.
            /// </summary>
            internal bool Matches(Character c)
            {
                if (want == null) return true;
                if (c == null) return false;
                if (blueprint != null) return c.KnownBlueprint == blueprint;
                if (string.Equals(c.Id, want, StringComparison.OrdinalIgnoreCase)) return true;
                // An empty shown name matches neither way, since want is never empty at this
                // point.
                string shown = c.Name ?? string.Empty;
                bool hit = contains
                    ? shown.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0
                    : string.Equals(shown, want, StringComparison.OrdinalIgnoreCase);
                if (hit && !told)
                {
                    told = true;
                    Log.Write("content: " + where + " picked \"" + shown + "\" by its shown name \"" + want +
                        "\" (fragile: renamed by a game patch, shared by others, other languages); " +
                        "its blueprint: " + (c.KnownBlueprint ?? "none recorded") +
                        (string.IsNullOrEmpty(c.Id) ? string.Empty : ", its id: " + c.Id));
                }
                return hit;
            }
        }

        /// <summary>Install every pack in a mod's <c>content/</c> folder, before it opens.</summary>
        internal static void Load(ModInfo mod)
        {
            // A mod without a content folder is skipped quietly; that is not reported as a
            // problem.
            string dir = Path.Combine(mod.Folder, "content");
            if (!Directory.Exists(dir)) return;
            try
            {
                LoadFiles(mod, dir);
            }
            finally
            {
                // Where is cleared even when loading throws, so warnings and item references made
                // later aren't filed under this mod's last file; ItemRef then records "?".
                Where = null;
            }
        }

        /// <summary>
        /// The file being loaded, as "modId/content/name.json". Keys, ItemRef and CharacterFilter
        /// read it for their messages. It is static and shared, so it is only meaningful while
        /// LoadFiles runs.
        /// </summary>
        internal static string Where;
        /// <summary>
        /// WorksMod objects made by Mod for mods without an Instance: one per mod id, ignoring
        /// case, so every file and section of such a mod shares one.
        /// </summary>
        private static readonly Dictionary<string, WorksMod> packMods =
            new Dictionary<string, WorksMod>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty WorksMod subclass, so that a mod with only packs still has an object to
        /// register its content under.
        /// </summary>
        private sealed class PackMod : WorksMod { }

        private static void LoadFiles(ModInfo mod, string dir)
        {
            // Files load in name order, ignoring case, so "a.json" runs before "B.json". Only the
            // top folder is read; subfolders are not searched.
            string[] files = Directory.GetFiles(dir, "*.json")
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (string file in files)
            {
                // The label "modId/content/file.json" is the form that Problem and Warning split
                // at its first slash.
                string where = mod.Id + "/content/" + Path.GetFileName(file);
                Where = where;
                Dictionary<string, object> doc;
                try
                {
                    // Json.Parse's result is cast to an object. A top-level array or plain value
                    // becomes null and is reported just below; a parse exception skips the file
                    // and reports its message.
                    doc = Json.Parse(File.ReadAllText(file)) as Dictionary<string, object>;
                }
                catch (Exception e)
                {
                    Problem(where, "not valid JSON: " + e.Message);
                    continue;
                }
                if (doc == null)
                {
                    Problem(where, "the file must be a JSON object");
                    continue;
                }
                int count = 0;
                // Each section runs on its own: an unknown name or a throwing loader is reported,
                // and the next section still loads.
                foreach (KeyValuePair<string, object> section in doc)
                {
                    Action<PackSection> load;
                    if (!ContentPack.Sections.TryGetValue(section.Key, out load))
                    {
                        Problem(where, "unknown section \"" + section.Key + "\" (" +
                            ContentPack.Known(ContentPack.Sections) + ")");
                        continue;
                    }
                    // Mod(mod) gives the WorksMod that every section of this mod shares.
                    var args = new PackSection(Mod(mod), section.Key, section.Value, where);
                    // ModScope.Current is this mod for the loader's whole run and is put back
                    // afterwards, because PackName, StatusRef and NoteVariable read it when no mod
                    // is passed.
                    string saved = ModScope.Current;
                    ModScope.Current = mod.Id;
                    try
                    {
                        load(args);
                    }
                    catch (Exception e)
                    {
                        Problem(where, section.Key + ": " + e.Message);
                    }
                    finally
                    {
                        ModScope.Current = saved;
                        // Where is reset to this file whatever the loader did to it, so the next
                        // section and the count line still name this file.
                        Where = where;
                    }
                    // Entries is added even after a throw, so whatever the loader counted before
                    // it failed still shows in the total.
                    count += args.Entries;
                }
                Log.Write("content: " + where + ": " + count + " entries");
            }
        }

        /// <summary>Surface a content problem: the log and, when the pack belongs to
        /// a mod, that mod's errors.</summary>
        internal static void Problem(string where, string what)
        {
            // Every problem is logged. It also reaches ModProblems when where starts with a mod id
            // before a slash. Example: "abc/content/x.json" gives at = 3, so mod "abc" gets
            // "content pack content/x.json: ...". A null where, or one starting with a slash, is
            // only logged.
            Log.Warn("content: " + where + ": " + what);
            int at = where == null ? -1 : where.IndexOf('/');
            if (at > 0)
                ModProblems.ContentError(where.Substring(0, at),
                    "content pack " + where.Substring(at + 1) + ": " + what);
        }

        /// <summary>Surface a content warning: the log and, when the pack belongs to
        /// a mod, that mod's warnings.</summary>
        internal static void Warning(string where, string what)
        {
            Log.Warn("content: " + where + ": " + what);
            // Same split as Problem, but sent to the mod's warnings instead of its errors.
            int at = where == null ? -1 : where.IndexOf('/');
            if (at > 0)
                ModProblems.ContentWarning(where.Substring(0, at),
                    "content pack " + where.Substring(at + 1) + ": " + what);
        }

        // --- helpers for the content's readers
        internal static void Keys(Dictionary<string, object> d, string what, params string[] known)
        {
            // Keys only warns: an unknown key never stops an entry from loading. Keys are compared
            // ignoring case, and the warning is filed under Where; the what argument only labels
            // the message. Example: known "id" and "zone" with keys "Zone" and "zon" warns about
            // "zon" alone.
            if (d == null) return;
            var unknown = d.Keys.Where(k => !known.Any(x => x.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList();
            if (unknown.Count > 0)
                Warning(Where, what + ": unknown key" + (unknown.Count > 1 ? "s " : " ") +
                    string.Join(", ", unknown.Select(k => "\"" + k + "\"").ToArray()) +
                    " (it takes " + string.Join(", ", known) + ")");
        }

        /// <summary>The sections and trigger events every content pack knows.</summary>
        internal static void AddBuiltIns()
        {
            // Text is a flat object, not a list, so it bypasses Each. A bad key throws, which ends
            // the section at that key; LoadFiles reports it once.
            ContentPack.AddSection("text", s => s.Entries += LoadText(s.Value as Dictionary<string, object>, s.Mod));
            // Every section but text goes through s.Each or s.EachNamed, so a bad entry is
            // reported on its own and the rest of the section still loads.
            ContentPack.AddSection("quests", s => s.Each("quest", q => LoadQuest(s.Mod, q.Values)));
            ContentPack.AddSection("dialogs", s => s.EachNamed("dialog", (name, d) => LoadDialog(s.Mod, name, d.Values)));
            ContentPack.AddSection("placements", s => s.Each("placement", p => LoadPlacement(p.Values)));
            ContentPack.AddSection("dialogPatches", s => s.EachNamed("dialog patch", (name, d) => LoadDialogPatch(s.Mod, name, d.Values)));
            ContentPack.AddSection("triggers", s => s.Each("trigger", t => LoadTrigger(s.Mod, t.Values)));
            ContentPack.AddSection("items", s => s.Each("item", i => LoadItem(s.Mod, i.Values)));
            ContentPack.AddSection("itemEdits", s => s.Each("item edit", i => LoadItemEdit(s.Mod, i.Values)));
            ContentPack.AddSection("stores", s => s.Each("store entry", i => LoadStore(s.Mod, i.Values)));
            ContentPack.AddSection("loot", s => s.Each("loot rule", i => LoadLoot(s.Mod, i.Values)));
            ContentPack.AddSection("music", s => s.Each("song", i => LoadMusic(s.Mod, i.Values)));
            ContentPack.AddSection("sounds", s => s.Each("sound", i => LoadSound(s.Mod, i.Values)));
            ContentPack.AddSection("recipes", s => s.Each("recipe", i => LoadRecipe(s.Mod, i.Values)));
            ContentPack.AddSection("statuses", s => s.Each("status", i => LoadStatus(s.Mod, i.Values)));

            // Each trigger handler reads its filters once, when the trigger is attached, and
            // registers a listener under the mod. The listener checks each event against those
            // filters and calls t.Fire, which runs the act built in LoadTrigger.
            ContentPack.AddTrigger("zoneEntered", t =>
            {
                // An absent firstVisit leaves first null, and the trigger fires on every entry;
                // true or false limits it to the first visit or to later ones.
                bool? first = t.Args.Has("firstVisit") ? Bool(t.Args.Raw("firstVisit")) : (bool?)null;
                GameEvents.ZoneLoaded.Add(t.Mod, (ZoneLoad e) =>
                {
                    if (t.Matches("zone", e.Zone) && (first == null || first == e.FirstVisit))
                        t.Fire();
                });
            });
            ContentPack.AddTrigger("questChanged", t =>
            {
                // The quest name goes through PackName with the trigger's mod, the same as quests
                // the pack defines and text keys under "quests/", so a bare name matches the
                // pack's own quest.
                string quest = PackName(t.Args.Text("quest", null), t.Mod.Id);
                Quests.Changed.Add(t.Mod, (QuestChange e) =>
                {
                    if ((quest == null || string.Equals(quest, e.Quest, StringComparison.OrdinalIgnoreCase)) &&
                        t.Matches("state", e.State.ToString()))
                        t.Fire();
                });
            });
            ContentPack.AddTrigger("levelUp", t =>
            {
                // Int gives 0 for an absent "level", and every level is at least 0, so such a
                // trigger fires on every level-up.
                int min = Int(t.Args.Values, "level");
                Progression.LeveledUp.Add(t.Mod, (LevelUp e) =>
                {
                    if (e.Level >= min) t.Fire();
                });
            });
            ContentPack.AddTrigger("itemAdded", t =>
            {
                Inventory.ItemAdded.Add(t.Mod, (ItemAdd e) =>
                {
                    if (t.Matches("item", e.Item.Code)) t.Fire();
                });
            });
            ContentPack.AddTrigger("equipped", t =>
            {
                Equipment.Equipped.Add(t.Mod, (EquipChange e) =>
                {
                    // Equipping by any character other than the player is ignored.
                    if (e.Character.IsPlayer && t.Matches("item", e.Item.Code)) t.Fire();
                });
            });
            ContentPack.AddTrigger("statusApplied", t =>
            {
                string status = t.Args.Text("status", null);
                // The status name is resolved through StatusRef each time the event fires, so a
                // status registered after the trigger still matches. Without a filter, every
                // status the player gets fires the trigger.
                Func<string> want = status == null ? null : StatusRef(status, t.Mod.Id);
                StatusEffects.Applied.Add(t.Mod, (StatusChange s) =>
                {
                    if (s.Character != null && s.Character.IsPlayer &&
                        (want == null || string.Equals(want(), s.Code, StringComparison.OrdinalIgnoreCase)))
                        t.Fire();
                });
            });
            ContentPack.AddTrigger("characterDied", t =>
            {
                // Death triggers match the whole shown name (contains is false), unlike loot
                // rules, which match part of it. The label names the trigger by its id when it has
                // one.
                var who = new CharacterFilter(t.Args.Text("character", null), false,
                    t.Mod.Id + "'s trigger " + (t.Id ?? "characterDied"));
                Combat.Died.Add(t.Mod, (Death e) =>
                {
                    if (who.Matches(e.Character)) t.Fire();
                });
            });
            ContentPack.AddTrigger("dialogEnded", t =>
            {
                // The dialog name takes the same forms as a placement's: bare for the pack's own
                // dialog, "game:" for a game dialog, or a path.
                string dialog = PackDialog(t.Args.Text("dialog", null), t.Mod.Id);
                Dialogs.Ended.Add(t.Mod, (DialogInfo e) =>
                {
                    if (dialog == null || string.Equals(dialog, e.Name, StringComparison.OrdinalIgnoreCase))
                        t.Fire();
                });
            });
            // These events take no filters; only the trigger's own "if" decides whether it runs.
            ContentPack.AddTrigger("combatStarted", t => Combat.Started.Add(t.Mod, (CombatStart e) => t.Fire()));
            ContentPack.AddTrigger("combatEnded", t => Combat.Ended.Add(t.Mod, (CombatEnd e) => t.Fire()));
            ContentPack.AddTrigger("gameLoaded", t => GameEvents.GameLoaded.Add(t.Mod, (GameStart e) => t.Fire()));
            ContentPack.AddTrigger("newGame", t => GameEvents.NewGame.Add(t.Mod, (GameStart e) => t.Fire()));
        }

        /// <summary>Tell an item path from an item code: paths carry a slash or a
        /// backslash; codes are looked up over every item.</summary>
        private static Dictionary<string, string> pathsByCode;
        /// <summary>
        /// Example: "items/weapons/knife" becomes "items\weapons\knife" and is returned only if
        /// Items.Exists knows it. A code such as "knife" is looked up, ignoring case, in a table
        /// from code to path. Returns null when nothing matches.
        /// </summary>
        internal static string ItemPath(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            if (item.IndexOf('\\') >= 0 || item.IndexOf('/') >= 0)
            {
                string path = item.Replace('/', '\\');
                return Items.Exists(path) ? path : null;
            }
            string at;
            // The table is built on first use and rebuilt on every miss, so items added after it
            // was built are still found. An unknown code therefore costs a full pass over
            // Items.All() each time.
            if (pathsByCode == null || !pathsByCode.TryGetValue(item, out at))
            {
                var byCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string candidate in Items.All())
                {
                    string code = Items.Code(candidate);
                    // When two items share a code, the first one Items.All() lists keeps it.
                    if (!string.IsNullOrEmpty(code) && !byCode.ContainsKey(code))
                        byCode[code] = candidate;
                }
                pathsByCode = byCode;
                if (!byCode.TryGetValue(item, out at))
                    return null;
            }
            return at;
        }

        /// <summary>Remember an item named by a pack; <see cref="CheckReferences"/>
        /// reports the unknown ones.</summary>
        private static string ItemRef(string path)
        {
            // Null or empty names are not recorded. The name is returned unchanged, so any read
            // can be wrapped in ItemRef.
            if (!string.IsNullOrEmpty(path))
                itemRefs.Add(new KeyValuePair<string, string>(path, Where ?? "?"));
            return path;
        }

        /// <summary>Check every item a content pack named, over the full list of
        /// item paths and codes.</summary>
        internal static void CheckReferences()
        {
            int unknown = 0;
            // Distinct compares both the name and the file, so an unknown item named twice in one
            // file is reported once, and once for each file that names it.
            foreach (var r in itemRefs.Distinct().ToList())
            {
                bool known;
                // An entry whose lookup throws is skipped, with no report and no count.
                try { known = ItemPath(r.Key) != null; }
                catch { continue; }
                if (!known)
                {
                    unknown++;
                    Problem(r.Value, "no item \"" + r.Key + "\" (an item path or code, as works.content lists them)");
                }
            }
            // The list is emptied, so a later call checks only references made since this one.
            itemRefs.Clear();
            if (unknown > 0)
                Log.Warn("content: " + unknown + " unknown item path(s) (see above)");
        }

        /// <summary>Load the entries of a pack's list, each failing one told about on its own.</summary>
        internal static int Each(object list, string where, string what,
            Action<Dictionary<string, object>> load)
        {
            // n numbers every entry from 1, failing or not, so a message points at the entry's
            // place in the list; loaded counts only the entries that loaded.
            int loaded = 0, n = 0;
            // A missing section (null) loads nothing and reports nothing; any other value that
            // isn't a list is one problem for the whole section.
            if (list != null && !(list is List<object>))
            {
                Problem(where, "the " + what + " section must be a list [ ... ]");
                return 0;
            }
            foreach (object o in (list as List<object>) ?? new List<object>())
            {
                n++;
                var entry = o as Dictionary<string, object>;
                object name = null;
                // The "id", when present, is read before loading so that a failure can still name
                // the entry. Example: a third entry with id "bob" and no "zone" gives "placement 3
                // ("bob"): missing "zone"".
                if (entry != null) entry.TryGetValue("id", out name);
                try
                {
                    if (entry == null) throw new FormatException("must be an object { ... }");
                    load(entry);
                    loaded++;
                }
                catch (Exception e)
                {
                    Problem(where, what + " " + n + (name != null ? " (\"" + name + "\")" : string.Empty) +
                        ": " + e.Message);
                }
            }
            return loaded;
        }

        /// <summary>Load the entries of a section given as { "name": { ... } }.</summary>
        internal static int EachNamed(object map, string where, string what,
            Action<string, Dictionary<string, object>> load)
        {
            int loaded = 0;
            var d = map as Dictionary<string, object>;
            if (map != null && d == null)
            {
                Problem(where, "the " + what + " section must be an object { \"name\": { ... } }");
                return 0;
            }
            // Each failure names the entry by its key, and the remaining entries still load.
            foreach (KeyValuePair<string, object> kv in d ?? new Dictionary<string, object>())
                try
                {
                    var entry = kv.Value as Dictionary<string, object>;
                    if (entry == null) throw new FormatException("must be an object { ... }");
                    load(kv.Key, entry);
                    loaded++;
                }
                catch (Exception e)
                {
                    Problem(where, what + " \"" + kv.Key + "\": " + e.Message);
                }
            return loaded;
        }

        // --- text and quests

        /// <summary>Text entries keyed "category/key"; quest keys are the pack's own.</summary>
        private static int LoadText(Dictionary<string, object> text, WorksMod mod)
        {
            int count = 0;
            foreach (KeyValuePair<string, object> kv in text ?? new Dictionary<string, object>())
            {
                // Only the first slash splits, so "ui/menu/title" is category "ui" with key
                // "menu/title". A key with no slash, or one starting with a slash, throws.
                int slash = kv.Key.IndexOf('/');
                if (slash <= 0) throw new FormatException("text keys are \"category/key\": " + kv.Key);
                string category = kv.Key.Substring(0, slash);
                string key = kv.Key.Substring(slash + 1);
                // Quest text keys get the pack's naming, the same as LoadQuest's ids, so
                // "quests/intro" sets the text of the quest that PackName("intro", mod) names.
                // Other categories keep their keys as written.
                if (string.Equals(category, "quests", StringComparison.OrdinalIgnoreCase))
                    key = PackName(key, mod.Id);
                Text.Set(mod, category, key, Str(kv.Value));
                count++;
            }
            return count;
        }

        private static void LoadQuest(WorksMod mod, Dictionary<string, object> q)
        {
            Keys(q, "quest", "id", "group", "text", "xp", "oddityXp");
            // "group" defaults to empty; "xp" and "oddityXp" default to 0 when absent.
            Quests.Define(mod.Id, PackName(Req(q, "id"), mod.Id), Opt(q, "group") ?? string.Empty,
                Req(q, "text"), Int(q, "xp"), Int(q, "oddityXp"));
        }

        /// <summary>A pack's id for the game's matching keys.</summary>
        internal static string PackName(string name, string mod = null) =>
            ModIds.PackName(name, mod ?? ModScope.Current);

        // --- dialogs
        internal const string GameMarker = "game:";

        /// <summary>A dialog a pack names: its own (bare), a game one with the "game:"
        /// marker, or a path, which is taken as it is.</summary>
        internal static string PackDialog(string name, string mod)
        {
            // Null or empty comes back unchanged, so callers can pass an absent "dialog".
            if (string.IsNullOrEmpty(name)) return name;
            // "game:intro" gives "intro", a game dialog taken by its name; the marker is matched
            // ignoring case.
            if (name.StartsWith(GameMarker, StringComparison.OrdinalIgnoreCase))
                return name.Substring(GameMarker.Length);
            // A name with a slash or backslash is a path and is kept; so is any name when there is
            // no mod to qualify it with. Only a bare name with a mod goes through
            // Dialogs.FullName.
            if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || string.IsNullOrEmpty(mod))
                return name;
            return Dialogs.FullName(mod, name);
        }

        // --- placements

        private static void LoadPlacement(Dictionary<string, object> p)
        {
            Keys(p, "placement", "id", "zone", "area", "x", "y", "blueprint", "name", "dialog", "store", "friendly", "when");
            // The placement is registered under ModScope.Current, which LoadFiles set to the
            // pack's mod. "area" defaults to the zone and "friendly" to true. "when" is parsed
            // now, so a bad condition fails at load.
            World.Place(ModScope.Current, new Placement
            {
                Id = Req(p, "id"), Zone = Req(p, "zone"), Area = Opt(p, "area") ?? Req(p, "zone"),
                X = Int(p, "x"), Y = Int(p, "y"), Blueprint = Req(p, "blueprint"),
                Name = Opt(p, "name"), Dialog = PackDialog(Opt(p, "dialog"), ModScope.Current), Store = Opt(p, "store"),
                Friendly = !p.ContainsKey("friendly") || Bool(p["friendly"]),
                When = p.ContainsKey("when") ? Cond(p["when"]) : null
            });
        }

        private static void LoadDialog(WorksMod mod, string name, Dictionary<string, object> d)
        {
            if (d == null) throw new FormatException("dialog " + name + " must be an object");
            // A "nodes" value that isn't an object counts as no nodes.
            var nodes = d.ContainsKey("nodes") ? d["nodes"] as Dictionary<string, object> : null;
            if (nodes == null || nodes.Count == 0) throw new FormatException("dialog " + name + " has no nodes");
            // "start" is optional; when given, it must name a node, which is checked below.
            string start = Opt(d, "start");
            bool cancellable = !d.ContainsKey("cancellable") || Bool(d["cancellable"]);
            Keys(d, "dialog " + name, "start", "nodes", "cancellable");
            // The whole dialog is checked before anything is registered, so a broken node throws
            // here and the dialog isn't added at all.
            CheckNodes("dialog " + name, nodes, false);
            if (start != null && !nodes.ContainsKey(start))
                throw new FormatException("dialog " + name + ": \"start\" names no node \"" + start + "\"");
            // Dialogs runs this callback. InMod sets ModScope.Current to this mod around it, so
            // the names read inside Cond and Effects get this mod's naming whichever mod is
            // current when the callback runs.
            Dialogs.Add(mod, name, b =>
            {
                InMod(mod.Id, () =>
                {
                    b.Cancellable(cancellable);
                    AddNodes(b, nodes);
                    if (start != null) b.Start(start);
                });
            });
        }

        /// <summary>Check the shape of a dialog's nodes, naming the node if it fails.
        /// In a patch, a link starting with "@" goes back to the game's line.</summary>
        private static void CheckNodes(string what, Dictionary<string, object> nodes, bool patch)
        {
            // CheckNodes only throws or warns. The objects its Cond and Effects calls build are
            // thrown away; those calls run only for their errors.
            foreach (var kv in nodes)
            {
                var node = kv.Value as Dictionary<string, object>;
                if (node == null)
                    throw new FormatException(what + ": node \"" + kv.Key + "\" must be an object { ... }");
                string at = what + ": node " + kv.Key;
                // A branch node takes only "branch"; a case without "if" is later added as the
                // else.
                if (node.ContainsKey("branch"))
                {
                    Keys(node, at, "branch");
                    var cases = node["branch"] as List<object>;
                    if (cases == null) throw new FormatException(at + ": \"branch\" must be a list");
                    foreach (object c in cases)
                    {
                        var b = c as Dictionary<string, object>;
                        if (b == null) throw new FormatException(at + ": each branch case must be an object { \"if\", \"goto\" }");
                        Keys(b, at + ": branch case", "if", "goto");
                        if (b.ContainsKey("if")) Cond(b["if"]);
                        CheckLink(at, nodes, b, "goto", patch);
                    }
                    continue;
                }
                // Effects here also records item names and variable writers. AddNodes parses them
                // again; the repeats do no harm, since CheckReferences takes distinct pairs and
                // NoteVariable skips a mod it has already listed.
                Keys(node, at, "text", "do", "options", "next");
                Effects(node);
                CheckLink(at, nodes, node, "next", patch);
                var opts = node.ContainsKey("options") ? node["options"] as List<object> : null;
                if (node.ContainsKey("options") && opts == null)
                    throw new FormatException(at + ": \"options\" must be a list");
                foreach (object o in opts ?? new List<object>())
                {
                    var opt = o as Dictionary<string, object>;
                    if (opt == null) throw new FormatException(at + ": each option must be an object { \"text\", \"goto\" }");
                    Keys(opt, at + ": option", "text", "goto", "if", "enabledIf", "do");
                    // Each option must have non-empty text; "goto", "if", "enabledIf" and "do" are
                    // optional.
                    Req(opt, "text");
                    if (opt.ContainsKey("if")) Cond(opt["if"]);
                    if (opt.ContainsKey("enabledIf")) Cond(opt["enabledIf"]);
                    Effects(opt);
                    CheckLink(at, nodes, opt, "goto", patch);
                }
            }
        }

        private static void CheckLink(string at, Dictionary<string, object> nodes, Dictionary<string, object> d,
            string key, bool patch)
        {
            // An absent link is accepted, and so is a present but null one, since Opt returns null
            // for it.
            if (!d.ContainsKey(key)) return;
            string link = Opt(d, key);
            // In a patch, a link starting with "@" is left for the game's side and not checked
            // here.
            if (link == null || (patch && link.StartsWith("@", StringComparison.Ordinal))) return;
            // Otherwise the link must name a node in the same object. A patch without "nodes"
            // passes null, so every link but an "@" one fails.
            if (nodes == null || !nodes.ContainsKey(link))
                throw new FormatException(at + ": \"" + key + "\": no node \"" + link + "\"" +
                    (patch ? " (\"@\" goes back to the game's line)" : string.Empty));
        }

        /// <summary>
        /// AddNodes relies on CheckNodes: its casts hold only for nodes already checked. Each node
        /// becomes either a branch or a line on the builder, under its key.
        /// </summary>
        private static void AddNodes(DialogBuilder b, Dictionary<string, object> nodes)
        {
            foreach (var kv in nodes)
            {
                var n = kv.Value as Dictionary<string, object>;
                // Nodes that aren't objects are skipped rather than thrown on; CheckNodes has
                // already refused them.
                if (n == null) continue;
                if (n.ContainsKey("branch"))
                {
                    DialogBranch br = b.Branch(kv.Key);
                    foreach (object c in n["branch"] as List<object> ?? new List<object>())
                    {
                        var d = (Dictionary<string, object>)c;
                        if (d.ContainsKey("if")) br.If(Cond(d["if"]), Opt(d, "goto"));
                        else br.Else(Opt(d, "goto"));
                    }
                    continue;
                }
                DialogLine line = b.Line(kv.Key, n.ContainsKey("text") ? Str(n["text"]) : string.Empty, Effects(n));
                var opts = n.ContainsKey("options") ? n["options"] as List<object> : null;
                if (opts == null) opts = new List<object>();
                foreach (object o in opts)
                {
                    var d = (Dictionary<string, object>)o;
                    string go = d.ContainsKey("goto") ? Opt(d, "goto") : null;
                    // An option with "enabledIf" goes to OptionGrayed with that condition, and its
                    // "if" is not read. Otherwise it goes to Option, with its "if" condition or
                    // null.
                    if (d.ContainsKey("enabledIf"))
                        line.OptionGrayed(Req(d, "text"), go, Cond(d["enabledIf"]), Effects(d));
                    else
                        line.Option(Req(d, "text"), go, d.ContainsKey("if") ? Cond(d["if"]) : null, Effects(d));
                }
                // The line's "next" is set after its options.
                if (n.ContainsKey("next")) line.Next(Opt(n, "next"));
            }
        }

        private static void LoadDialogPatch(WorksMod mod, string dialog, Dictionary<string, object> d)
        {
            // A patch needs "add" or "change"; one that only adds nodes is refused.
            if (d == null || (!d.ContainsKey("add") && !d.ContainsKey("change")))
                throw new FormatException("a dialog patch needs \"add\" or \"change\"");
            // Check everything now: a failing edit surfaces the content errors at load.
            var adds = d.ContainsKey("add")
                ? ((List<object>)d["add"]).Cast<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();
            // A non-list "add", or an entry that isn't an object, throws a cast exception, which
            // EachNamed reports under the patch's name. Each add needs "at" and "text" before any
            // further check.
            foreach (var a in adds) { Req(a, "at"); Req(a, "text"); }
            var changes = new List<OptionChange>();
            if (d.ContainsKey("change"))
                foreach (var c in ((List<object>)d["change"]).Cast<Dictionary<string, object>>())
                {
                    // The conditions and the move index are parsed now; "move" must be a whole
                    // number.
                    var edit = new OptionChange
                    {
                        At = Req(c, "at"), Option = Req(c, "option"),
                        HideIf = c.ContainsKey("hideIf") ? Cond(c["hideIf"]) : null,
                        GrayIf = c.ContainsKey("grayIf") ? Cond(c["grayIf"]) : null,
                        Move = c.ContainsKey("move") ? (int?)WholeNum(c["move"]) : null,
                        Remove = c.ContainsKey("remove") && Bool(c["remove"])
                    };
                    // A change that does nothing is refused: it must hide, gray, move or remove.
                    if (edit.HideIf == null && edit.GrayIf == null && edit.Move == null && !edit.Remove)
                        throw new FormatException("a change needs \"hideIf\", \"grayIf\", \"move\" or \"remove\"");
                    changes.Add(edit);
                }
            // Nodes are optional in a patch; they are the targets that the adds' gotos and their
            // own links may name.
            var nodes = d.ContainsKey("nodes") ? d["nodes"] as Dictionary<string, object> : null;
            Keys(d, "dialog patch " + dialog, "add", "nodes", "change");
            foreach (var a in adds)
            {
                Keys(a, "dialog patch " + dialog + ": add", "at", "text", "goto", "if", "enabledIf", "do");
                // The adds' gotos are checked against the patch's own nodes, and "@" links are
                // allowed.
                CheckLink("dialog patch " + dialog, nodes, a, "goto", true);
                if (a.ContainsKey("if")) Cond(a["if"]);
                if (a.ContainsKey("enabledIf")) Cond(a["enabledIf"]);
                Effects(a);
            }
            if (d.ContainsKey("change"))
                foreach (var c in ((List<object>)d["change"]).Cast<Dictionary<string, object>>())
                    Keys(c, "dialog patch " + dialog + ": change", "at", "option", "hideIf", "grayIf", "move", "remove");
            // Patch nodes may link back to the game's line with "@".
            if (nodes != null) CheckNodes("dialog patch " + dialog, nodes, true);
            // At build time the patch's new nodes are added first, then the changes are applied,
            // then the added options; the changes pick from p.StockLines.
            Dialogs.Patch(mod, dialog, p =>
            {
                InMod(mod.Id, () =>
                {
                    if (nodes != null) AddNodes(p.Builder, nodes);
                    foreach (OptionChange edit in changes)
                        ChangeOptions(mod, dialog, p, edit);
                    foreach (var a in adds)
                    {
                        // "at" and "text" were checked by Req above, so Opt returns them here.
                        string go = a.ContainsKey("goto") ? Opt(a, "goto") : null;
                        if (a.ContainsKey("enabledIf"))
                            p.AddOptionGrayed(Opt(a, "at"), Opt(a, "text"), go, Cond(a["enabledIf"]), Effects(a));
                        else
                            p.AddOption(Opt(a, "at"), Opt(a, "text"), go,
                                a.ContainsKey("if") ? Cond(a["if"]) : null, Effects(a));
                    }
                });
            });
        }

        /// <summary>Run a dialog's build as the mod, so its names are the mod's own.</summary>
        private static void InMod(string mod, Action build)
        {
            // The previous mod is restored in finally, so a throwing build doesn't leave
            // ModScope.Current set to this mod.
            string saved = ModScope.Current;
            ModScope.Current = mod;
            try
            {
                build();
            }
            finally
            {
                ModScope.Current = saved;
            }
        }

        /// <summary>Apply a <c>change</c> to the options <c>at</c> the line. Several lines
        /// picked by that name all get the edit, and a pick by text is noted.</summary>
        private static void ChangeOptions(WorksMod mod, string dialog, DialogPatch p, OptionChange c)
        {
            // changed counts the options edited across all picked lines; zero is only logged, not
            // reported as a problem.
            int changed = 0;
            bool named;
            // Dialogs.Pick chooses lines by Name or by Text against c.At and can return several.
            // When its out flag is set and something was picked, ToldByText gets the names of what
            // was picked.
            List<StockLine> lines = Dialogs.Pick(p.StockLines, x => x.Name, x => x.Text, c.At, out named);
            if (named && lines.Count > 0)
                Dialogs.ToldByText(mod.Id, dialog, c.At, lines.Select(x => x.Name));
            foreach (StockLine line in lines)
            {
                bool optsNamed;
                // Options are picked the same way on each picked line, so one change can touch
                // several options on several lines.
                List<StockOption> opts = Dialogs.Pick(line.Options, x => x.Name, x => x.Text, c.Option, out optsNamed);
                if (optsNamed && opts.Count > 0)
                    Dialogs.ToldByText(mod.Id, dialog, c.Option, opts.Select(x => x.Name));
                foreach (StockOption o in opts)
                {
                    if (c.HideIf != null) o.HideWhen(c.HideIf);
                    if (c.GrayIf != null) o.GrayWhen(c.GrayIf);
                    // Every picked option gets the same index.
                    if (c.Move != null) o.Index = c.Move.Value;
                    if (c.Remove) o.Remove();
                    changed++;
                }
            }
            if (changed == 0)
                Log.Write("dialogs: " + mod.Id + "'s patch of " + dialog + " found no option \"" + c.Option +
                    "\" on a line \"" + c.At + "\" to change");
        }

        /// <summary>The WorksMod of a project: its code part when it has one, else one per pack.</summary>
        internal static WorksMod Mod(ModInfo info)
        {
            // A mod with a code part uses its own instance; otherwise one object per mod id is
            // made on the first call and reused after.
            if (info.Instance != null) return info.Instance;
            WorksMod mod;
            if (!packMods.TryGetValue(info.Id, out mod))
                packMods[info.Id] = mod = new PackMod { Info = info, Log = new ModLog(info.Id) };
            return mod;
        }

        // --- items

        private static void LoadItem(WorksMod mod, Dictionary<string, object> i)
        {
            // Top-level keys are the edit keys plus "id", "base", "icon" and "stats".
            Keys(i, "item", "id", "base", "name", "description", "value", "weight",
                "icon", "stats", "maxStack", "actionPoints", "critChance", "critDamage",
                "minStrength", "armorPenalty", "damage", "resistances");
            // The tables are checked at load; Edit, run inside Items.Add's callback, casts them
            // without checking.
            CheckEdit(i);
            if (i.ContainsKey("stats"))
            {
                var stats = i["stats"] as Dictionary<string, object>;
                if (stats == null) throw new FormatException("\"stats\" must be an object");
                Keys(stats, "item stats", EditKeys);
                // "stats" takes only the edit keys and is checked the same way.
                CheckEdit(stats);
            }
            string icon = Opt(i, "icon");
            // The base item is recorded through ItemRef for CheckReferences. The callback applies
            // the top-level keys first, then "stats", so a key given in both ends with the "stats"
            // value. Example: "value": 10 with "stats": { "value": 20 } gives 20.
            string code = Items.Add(mod, Req(i, "id"), ItemRef(Req(i, "base")),
                d =>
                {
                    Edit(d, i);
                    if (i.ContainsKey("stats")) Edit(d, (Dictionary<string, object>)i["stats"]);
                });
            // The icon is keyed by ModIds.ItemCode of the mod id and the entry's id.
            if (icon != null)
                Icons.SetItemIcon(mod, ModIds.ItemCode(mod.Id, Req(i, "id")), icon);
            Log.Write("content: " + mod.Id + " item " + code);
        }

        // Edits an item that already exists, named by its path.
        private static void LoadItemEdit(WorksMod mod, Dictionary<string, object> i)
        {
            // An edit takes "path" and the edit keys only; "id", "base", "icon" and "stats" belong
            // to new items.
            Keys(i, "item edit", new[] { "path" }.Concat(EditKeys).ToArray());
            CheckEdit(i);
            // The path is not recorded through ItemRef, so CheckReferences never reports an
            // unknown one.
            Items.EditDefinition(mod, Req(i, "path"), d => Edit(d, i));
        }

        /// <summary>Check the damage and resistance tables a content item carries.</summary>
        private static void CheckEdit(Dictionary<string, object> v)
        {
            // Each damage entry needs a "type", which is passed to ItemDefinition.DamageTypeOf
            // here, at load. "min" and "max" may be absent; Edit then reads them as 0 through Int.
            if (v.ContainsKey("damage"))
            {
                var list = v["damage"] as List<object>;
                if (list == null) throw new FormatException("\"damage\" must be a list of { \"type\", \"min\", \"max\" }");
                foreach (object o in list)
                {
                    var d = o as Dictionary<string, object>;
                    if (d == null) throw new FormatException("each \"damage\" entry must be an object { \"type\", \"min\", \"max\" }");
                    Keys(d, "damage", "type", "min", "max");
                    ItemDefinition.DamageTypeOf(Req(d, "type"));
                }
            }
            if (v.ContainsKey("resistances"))
            {
                var map = v["resistances"] as Dictionary<string, object>;
                if (map == null) throw new FormatException("\"resistances\" must be an object { \"Heat\": [threshold, percent] }");
                // Each resistance key is a damage type, and its value must be exactly two entries,
                // [threshold, percent]. Whether they are whole numbers is checked only when Edit
                // reads them.
                foreach (KeyValuePair<string, object> kv in map)
                {
                    ItemDefinition.DamageTypeOf(kv.Key);
                    var pair = kv.Value as List<object>;
                    if (pair == null || pair.Count != 2) throw new FormatException("resistance " + kv.Key + ": [threshold, percent]");
                }
            }
        }

        /// <summary>
        /// Only the keys present change the definition. "damage" replaces the whole list, while
        /// "resistances" calls SetResistance only for each type it names.
        /// </summary>
        private static void Edit(ItemDefinition d, Dictionary<string, object> v)
        {
            if (v.ContainsKey("name")) d.Name = Str(v["name"]);
            if (v.ContainsKey("description")) d.Description = Str(v["description"]);
            // "value", "weight", "critChance", "critDamage" and "armorPenalty" take any finite
            // number; "maxStack", "actionPoints" and "minStrength" must be whole.
            if (v.ContainsKey("value")) d.Value = Num(v["value"]);
            if (v.ContainsKey("weight")) d.Weight = Num(v["weight"]);
            if (v.ContainsKey("maxStack")) d.MaxStack = WholeNum(v["maxStack"]);
            if (v.ContainsKey("actionPoints")) d.ActionPoints = WholeNum(v["actionPoints"]);
            if (v.ContainsKey("critChance")) d.CritChance = Num(v["critChance"]);
            if (v.ContainsKey("critDamage")) d.CritDamage = Num(v["critDamage"]);
            if (v.ContainsKey("minStrength")) d.MinStrength = WholeNum(v["minStrength"]);
            if (v.ContainsKey("armorPenalty")) d.ArmorPenalty = Num(v["armorPenalty"]);
            if (v.ContainsKey("damage"))
                d.Damage = ((List<object>)v["damage"]).Cast<Dictionary<string, object>>()
                    .Select(x => new DamageRange { Type = Req(x, "type"), Min = Int(x, "min"), Max = Int(x, "max") }).ToList();
            if (v.ContainsKey("resistances"))
                foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)v["resistances"])
                {
                    var pair = (List<object>)kv.Value;
                    d.SetResistance(kv.Key, WholeNum(pair[0]), WholeNum(pair[1]));
                }
        }

        // --- stores: items somebody behind a counter has for sale

        /// <summary>{ "store": "...", "item": "...", "count": 3, "once": true }
        /// "once": stocked once; otherwise restocked.</summary>
        private static void LoadStore(WorksMod mod, Dictionary<string, object> s)
        {
            Keys(s, "store entry", "store", "item", "count", "once");
            string item = ItemRef(Req(s, "item"));
            // "count" defaults to 1 and is raised to 1 when zero or negative: Int gives 0 for an
            // absent key, and Math.Max(1, 0) = 1.
            int count = Math.Max(1, Int(s, "count"));
            // "once" true stocks the item a single time; otherwise the entry goes to the restock
            // list.
            if (s.ContainsKey("once") && Bool(s["once"])) Stores.AddOnce(mod, Req(s, "store"), item, count);
            else Stores.AddRestock(mod, Req(s, "store"), item, count);
        }

        // --- loot: something extra for whoever has been looted

        /// <summary>{ "item": "...", "chance": 0.25, "count": 1, "character": "..." }
        /// "character": the looted body's, by shown name or blueprint path; for a box
        /// the filter is "container": true instead.</summary>
        private static void LoadLoot(WorksMod mod, Dictionary<string, object> l)
        {
            Keys(l, "loot rule", "item", "chance", "count", "character", "container");
            // Loot matches the shown name by substring, so "Raider" hits "Raider Scout"; an absent
            // "character" makes a filter that accepts every body.
            var who = new CharacterFilter(Opt(l, "character"), true,
                mod.Id + "'s loot rule for " + Opt(l, "item"));
            bool boxes = l.ContainsKey("container") && Bool(l["container"]);
            // A container's loot is decided by the "container" flag alone, a body's by the
            // character filter. So a rule with neither key adds its item to every body and no box,
            // and "container": true without "character" adds it to every box and every body.
            // "chance" defaults to 1.
            Loot.Add(mod, r => r.Container != null ? boxes : r.Character != null && who.Matches(r.Character),
                ItemRef(Req(l, "item")), l.ContainsKey("chance") ? Num(l["chance"]) : 1,
                Math.Max(1, Int(l, "count")));
        }

        // --- music and sounds

        private static void LoadMusic(WorksMod mod, Dictionary<string, object> m)
        {
            Keys(m, "song", "replace", "add", "file");
            // "replace" wins when both keys are present; otherwise "add" is required.
            if (m.ContainsKey("replace"))
                Music.Replace(mod, Req(m, "replace"), Req(m, "file"));
            else
                Music.Add(mod, Req(m, "add"), Req(m, "file"));
        }

        private static void LoadSound(WorksMod mod, Dictionary<string, object> m)
        {
            Keys(m, "sound", "id", "file");
            Sound.Replace(mod, Req(m, "id"), Req(m, "file"));
        }

        // --- recipes: a new one, named with the mod project like its other ids

        private static void LoadRecipe(WorksMod mod, Dictionary<string, object> r)
        {
            Keys(r, "recipe", "id", "name", "category", "result", "count", "known", "slots");
            // Each slot lists its choices under "codes", or a single "code", plus a required
            // "label"; "skill" defaults to 0 and "count" is at least 1. Slot codes are not
            // recorded for CheckReferences; only the result is.
            RecipeSlot[] slots = r.ContainsKey("slots")
                ? ((List<object>)r["slots"]).Cast<Dictionary<string, object>>().Select(s =>
                  {
                      object codes;
                      // A "codes" value that isn't a list throws a cast exception, which is
                      // reported against the recipe.
                      string[] options = s.TryGetValue("codes", out codes)
                          ? ((List<object>)codes).Select(Str).ToArray()
                          : new[] { Req(s, "code") };
                      var slot = RecipeSlot.AnyOf(Req(s, "label"), options, Int(s, "skill"), Math.Max(1, Int(s, "count")));
                      return s.ContainsKey("optional") && Bool(s["optional"]) ? slot.AsOptional() : slot;
                  }).ToArray()
                : new RecipeSlot[0];
            // "category" defaults to "Devices".
            ModRecipe added = Crafting.AddRecipe(mod, Req(r, "id"), Req(r, "name"),
                Opt(r, "category") ?? "Devices", ItemRef(Req(r, "result")), slots);
            // "count" and "known" are set only when given; otherwise whatever Crafting.AddRecipe
            // set stays.
            if (r.ContainsKey("count")) added.Count = Math.Max(1, Int(r, "count"));
            if (r.ContainsKey("known")) added.KnownByDefault = Bool(r["known"]);
        }

        // --- statuses: a player condition applied from a dialog, a quest or a trigger

        /// <summary>{ "id": "unscrambler", "name": "Unscrambled", "description": "...",
        /// "icon": "statuses/unscrambler.png", "bonuses": [{ "skill": "Computers", "by": 25 }],
        /// "maxStacks": 1 }</summary>
        private static void LoadStatus(WorksMod mod, Dictionary<string, object> d)
        {
            Keys(d, "status", "id", "name", "description", "icon", "maxStacks", "bonuses");
            // The id passes ModIds.CheckContentId, and its result is used from here on.
            string id = ModIds.CheckContentId("status", Req(d, "id"));
            string icon = Req(d, "icon");
            // An image file of the mod becomes an icon of its own.
            string ext = System.IO.Path.GetExtension(icon).ToLowerInvariant();
            // Only .png, .jpg and .jpeg files, ignoring case, become new icons registered as
            // "status." + id; any other value goes to StatusEffects.Add as written. Example:
            // "statuses/unscrambler.PNG" has the extension ".png" after lowering and is added.
            if (ext == ".png" || ext == ".jpg" || ext == ".jpeg")
                icon = Icons.Add(mod, "status." + id, icon);
            var bonuses = new List<StatBonus>();
            if (d.ContainsKey("bonuses"))
            {
                var list = d["bonuses"] as List<object>;
                if (list == null) throw new FormatException("\"bonuses\" must be a list of { \"ability\" | \"skill\" | \"stat\": name, \"by\": amount }");
                foreach (object o in list) bonuses.Add(Bonus(o as Dictionary<string, object>));
            }
            // "maxStacks" defaults to 1, the name to the id, and the description to empty.
            int maxStacks = d.ContainsKey("maxStacks") ? WholeNum(d["maxStacks"]) : 1;
            ModStatus status = StatusEffects.Add(mod, id, Opt(d, "name") ?? id,
                Opt(d, "description") ?? string.Empty, icon, bonuses.ToArray());
            status.MaxStacks = maxStacks;
            Log.Write("content: " + mod.Id + " status " + status.Code + " (" + status.Name + ", " +
                bonuses.Count + " bonus" + (bonuses.Count == 1 ? string.Empty : "es") +
                ", at most " + status.MaxStacks + " stack" + (status.MaxStacks == 1 ? string.Empty : "s") + ")");
        }

        /// <summary>One bonus of a status; exactly one of "ability" (a name), "skill"
        /// (a name), or "stat" (a <see cref="StatBonuses"/> name), and its "by".</summary>
        private static StatBonus Bonus(Dictionary<string, object> b)
        {
            if (b == null)
                throw new FormatException("each bonus must be an object { \"ability\" | \"skill\" | \"stat\": name, \"by\": amount }");
            Keys(b, "bonus", "ability", "skill", "stat", "by");
            // Exactly one of the three kinds must be present; two of them, or none, throws.
            var named = new[] { "ability", "skill", "stat" }.Where(b.ContainsKey).ToList();
            if (named.Count != 1)
                throw new FormatException("a bonus names one of \"ability\", \"skill\" or \"stat\"");
            if (!b.ContainsKey("by")) throw new FormatException("missing \"by\"");
            int by = WholeNum(b["by"]);
            string what = Req(b, named[0]);
            if (named[0] == "ability")
            {
                // Ability names match ignoring case and are passed in the table's spelling, so
                // "will" becomes "Will". Skills go through as written, and stats are looked up in
                // StatBonuses, also ignoring case.
                string ability = AbilityNames.FirstOrDefault(a => a.Equals(what, StringComparison.OrdinalIgnoreCase));
                if (ability == null)
                    throw new FormatException("unknown ability \"" + what + "\" (" + string.Join(", ", AbilityNames) + ")");
                return StatBonus.Ability(ability, by);
            }
            if (named[0] == "skill") return StatBonus.Skill(what, by);
            Func<int, StatBonus> f;
            if (!StatBonuses.TryGetValue(what, out f))
                throw new FormatException("unknown stat \"" + what + "\" (" +
                    string.Join(", ", StatBonuses.Keys.ToArray()) + ")");
            return f(by);
        }

        /// <summary>
        /// The keys an item edit may change; they serve "stats", item edits and the key check of
        /// new items.
        /// </summary>
        private static readonly string[] EditKeys = {
            "name", "description", "value", "weight", "maxStack", "actionPoints",
            "critChance", "critDamage", "minStrength", "armorPenalty", "damage", "resistances"
        };

        private static readonly string[] AbilityNames = {
            "Strength", "Dexterity", "Agility", "Constitution", "Perception", "Will", "Intelligence"
        };

        /// <summary>
        /// Each stat name maps to the StatBonus factory that takes the amount; lookups ignore case.
        /// </summary>
        private static readonly Dictionary<string, Func<int, StatBonus>> StatBonuses =
            new Dictionary<string, Func<int, StatBonus>>(StringComparer.OrdinalIgnoreCase)
            {
                { "evasion", StatBonus.Evasion },
                { "dodge", StatBonus.Dodge },
                { "fortitude", StatBonus.Fortitude },
                { "resolve", StatBonus.Resolve },
                { "initiative", StatBonus.Initiative },
                { "detection", StatBonus.Detection },
                { "health", StatBonus.Health },
                { "carryCapacity", StatBonus.CarryCapacity },
                { "psi", StatBonus.Psi },
                { "psiRegeneration", StatBonus.PsiRegeneration }
            };

        // --- conditions

        internal static readonly string[] CondMains = {
            "not", "all", "any", "flag", "atLeast", "equals", "quest", "money", "has",
            "skill", "ability", "level", "equipped", "status", "zone", "inCombat", "expansion"
        };
        /// <summary>
        /// Settings allowed beside any built-in condition key. OneKey doesn't tie a setting to a
        /// particular key, so each reader below decides which settings it uses.
        /// </summary>
        private static readonly string[] CondParams = { "state", "count", "min" };

        /// <summary>A condition object: one main key with its settings, or a key a mod
        /// added through <see cref="ContentPack"/>.</summary>
        internal static Condition Cond(object o)
        {
            // Cond runs at load and throws FormatException for shapes it can't read. The Condition
            // it returns holds the values parsed here and reads game state only when tested.
            var d = o as Dictionary<string, object>;
            if (d == null || d.Count == 0)
                throw new FormatException("a condition must be an object like { \"flag\": \"name\" }");
            // OneKey checks that only one condition key is present and, for a built-in key, that
            // the other keys are settings. When no condition key is present, the chain below ends
            // in "unknown condition".
            OneKey(d, "condition", CondMains, CondParams, ContentPack.Conditions.Keys);
            // "not", "all" and "any" recurse; "all" and "any" need lists and throw a cast
            // exception otherwise.
            if (d.ContainsKey("not")) return Condition.Not(Cond(d["not"]));
            if (d.ContainsKey("all")) return Condition.All(((List<object>)d["all"]).Select(Cond).ToArray());
            if (d.ContainsKey("any")) return Condition.Any(((List<object>)d["any"]).Select(Cond).ToArray());
            if (d.ContainsKey("flag"))
            {
                if (d.ContainsKey("state"))
                    throw new FormatException("\"flag\" doesn't take state: { \"not\": { \"flag\": ... } } for a flag that isn't set");
                // Flag names go through PackName, so a bare name is the pack's own variable, the
                // same one setFlag writes.
                return Condition.Flag(PackName(Str(d["flag"])), true);
            }
            if (d.ContainsKey("atLeast"))
            {
                var pair = (List<object>)d["atLeast"];
                // The pair is [variable, number]: { "atLeast": ["visits", 3] } builds
                // Condition.AtLeast(PackName("visits"), 3).
                return Condition.AtLeast(PackName(Str(pair[0])), WholeNum(pair[1]));
            }
            if (d.ContainsKey("equals"))
            {
                var pair = (List<object>)d["equals"];
                return Condition.Equals(PackName(Str(pair[0])), Str(pair[1]));
            }
            if (d.ContainsKey("quest"))
            {
                string quest = PackName(Str(d["quest"]));
                QuestState state;
                // The state defaults to "active" and is read against QuestState, ignoring case.
                if (!Enum.TryParse(Opt(d, "state") ?? "active", true, out state))
                    throw new FormatException("quest state: notstarted, active, completed, failed");
                return Condition.Quest(quest, state);
            }
            if (d.ContainsKey("money"))
            {
                int money = WholeNum(d["money"]);
                // These conditions capture their numbers now and read the player each time they
                // are tested; with no player, they are false.
                return Condition.Code(() => World.Player != null && World.Player.Inventory.Money >= money);
            }
            if (d.ContainsKey("has"))
            {
                string code = Str(d["has"]);
                // "count" defaults to 1 for "has".
                int count = d.ContainsKey("count") ? WholeNum(d["count"]) : 1;
                return Condition.Code(() => World.Player != null && World.Player.Inventory.Has(code, count));
            }
            if (d.ContainsKey("skill"))
            {
                string skill = Str(d["skill"]);
                // "skill" and "ability" need "min"; without it, the lookup throws.
                int min = WholeNum(d["min"]);
                return Condition.Code(() => World.Player != null && World.Player.Skill(skill) >= min);
            }
            if (d.ContainsKey("ability"))
            {
                string ability = Str(d["ability"]);
                int min = WholeNum(d["min"]);
                return Condition.Code(() => World.Player != null && World.Player.Ability(ability) >= min);
            }
            if (d.ContainsKey("level"))
            {
                int level = WholeNum(d["level"]);
                return Condition.Code(() => World.Player != null && World.Player.Level >= level);
            }
            if (d.ContainsKey("equipped"))
            {
                string code = Str(d["equipped"]);
                // "equipped" compares item codes, ignoring case, over every equipment slot.
                return Condition.Code(() => World.Player != null &&
                    World.Player.Equipment.All.Values.Any(i => string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase)));
            }
            if (d.ContainsKey("status"))
            {
                // The status name is resolved through StatusRef each time the condition is tested.
                Func<string> code = StatusRef(Str(d["status"]));
                return Condition.Code(() => World.Player != null && World.Player.HasStatusEffect(code()));
            }
            if (d.ContainsKey("zone"))
            {
                string zone = Str(d["zone"]);
                // The zone is compared with World.ZoneId as written, ignoring case; it doesn't go
                // through PackName.
                return Condition.Code(() => string.Equals(World.ZoneId, zone, StringComparison.OrdinalIgnoreCase));
            }
            if (d.ContainsKey("inCombat"))
            {
                // "inCombat" compares for equality, so false holds outside combat.
                bool want = Bool(d["inCombat"]);
                return Condition.Code(() => Combat.InCombat == want);
            }
            if (d.ContainsKey("expansion"))
            {
                string project = Str(d["expansion"]);
                return Condition.Code(() => Expansions.Has(project));
            }
            // Mod-added conditions: OneKey has made sure at most one such key is present. Its
            // factory gets all of the object's keys through PackArgs and returns the test.
            foreach (var kv in ContentPack.Conditions)
                if (d.ContainsKey(kv.Key))
                {
                    Func<bool> test = kv.Value(new PackArgs(d));
                    return Condition.Code(test);
                }
            throw new FormatException("unknown condition: " + string.Join(", ", d.Keys));
        }

        // --- triggers: an event, its filters, a condition and what they do.
        //   { "on": "zoneEntered", "zone": "...", "firstVisit": true, "id": "...", "once": true,
        //     "if": { "flag": "..." }, "do": [{ "setFlag": "..." }, { "log": "..." }] }
        /// <summary>The filters each built-in event takes; anything else on such a
        /// trigger is told about, so a typo doesn't pass quietly.</summary>
        private static readonly Dictionary<string, string[]> TriggerFilters =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "zoneEntered", new[] { "zone", "firstVisit" } },
                { "questChanged", new[] { "quest", "state" } },
                { "levelUp", new[] { "level" } },
                { "itemAdded", new[] { "item" } },
                { "equipped", new[] { "item" } },
                { "statusApplied", new[] { "status" } },
                { "characterDied", new[] { "character" } },
                { "dialogEnded", new[] { "dialog" } },
                { "combatStarted", new string[0] }, { "combatEnded", new string[0] },
                { "gameLoaded", new string[0] }, { "newGame", new string[0] }
            };

        private static void LoadTrigger(WorksMod mod, Dictionary<string, object> t)
        {
            // The event name must be one registered in ContentPack.Triggers, whether built in or
            // added by a mod.
            string on = Req(t, "on");
            Action<PackTrigger> attach;
            if (!ContentPack.Triggers.TryGetValue(on, out attach))
                throw new FormatException("unknown trigger event \"" + on + "\" (" + ContentPack.Known(ContentPack.Triggers) + ")");
            string[] filters;
            // Only built-in events have their keys checked here; a mod's own event gets every key
            // through PackArgs.
            if (TriggerFilters.TryGetValue(on, out filters))
                Keys(t, "trigger " + (Opt(t, "id") ?? on),
                    new[] { "id", "on", "if", "do", "once" }.Concat(filters).ToArray());
            string id = Opt(t, "id");
            if (id != null) ModIds.CheckContentId("trigger", id);
            bool once = t.ContainsKey("once") && Bool(t["once"]);
            // "once" needs an id, because the record of having fired is a global variable named
            // from the mod and the id.
            if (once && id == null) throw new FormatException("a trigger with \"once\" needs an \"id\"");
            // The condition and the effects are built once, here, and act reuses them on every
            // firing.
            Condition when = t.ContainsKey("if") ? Cond(t["if"]) : null;
            Outcome[] effects = Effects(t);
            string onceVar = ModIds.OnceRecord(mod.Id, id);
            Action act = () =>
            {
                // Order in act: a once-trigger that has already fired stops; then the condition is
                // tested; then the once record is set before any effect runs, so a failing effect
                // still leaves it set. Each effect runs in its own try, so one failure is logged
                // and the rest still run.
                if (once && Variables.Global.Get(onceVar, false)) return;
                if (when != null && !when.Test()) return;
                if (once) Variables.Global.Set(onceVar, true);
                foreach (Outcome o in effects)
                    try { o.Run(); }
                    catch (Exception e) { Log.Warn("content: " + mod.Id + ": trigger " + (id ?? on) + ": an effect failed: " + e.Message); }
            };
            // The event's attach delegate receives the trigger and registers its listener, as in
            // AddBuiltIns.
            attach(new PackTrigger(mod, id, on, new PackArgs(t), act));
        }
        /// <summary>One main key per object (a second one would be read by no reader),
        /// and only its own settings beside it.</summary>
        private static void OneKey(Dictionary<string, object> d, string what, string[] mains, string[] parms,
            ICollection<string> modKeys)
        {
            Func<string, string[], bool> isIn = (k, list) =>
                Array.Exists(list, x => x.Equals(k, StringComparison.OrdinalIgnoreCase));
            // Main keys are the built-in ones, ignoring case, plus the mod-added ones. Example: {
            // "flag": "a", "quest": "b" } throws "one condition per object (flag, quest): put them
            // in a list under "all"".
            var found = d.Keys.Where(k => isIn(k, mains) || modKeys.Contains(k)).ToList();
            if (found.Count > 1)
                throw new FormatException("one " + what + " per object (" + string.Join(", ", found.ToArray()) +
                    "): put them in a list" + (what == "condition" ? " under \"all\"" : string.Empty));
            // Only a built-in key has its neighbours checked against the settings; a mod-added key
            // may sit beside any keys. Settings are shared by all keys, so { "flag": "x", "count":
            // 2 } passes here.
            if (found.Count == 1 && isIn(found[0], mains))
            {
                var unknown = d.Keys.Where(k => !k.Equals(found[0], StringComparison.OrdinalIgnoreCase) && !isIn(k, parms)).ToList();
                if (unknown.Count > 0)
                    throw new FormatException("\"" + found[0] + "\" doesn't take " +
                        string.Join(", ", unknown.ToArray()));
            }
        }

        // --- effects: a dialog's "do" list, or a node's own "do"

        internal static readonly string[] EffectMains = {
            "setFlag", "setInt", "addInt", "setString", "startQuest", "completeQuest", "failQuest",
            "give", "take", "giveMoney", "takeMoney", "xp", "log", "say", "effect"
        };
        /// <summary>
        /// Settings allowed beside any built-in effect key.
        /// </summary>
        private static readonly string[] EffectParams = { "to", "by", "count", "turns" };

        /// <summary>Which mods' content packs write each game variable; a second mod
        /// writing the same one is noted in the log.</summary>
        private static readonly Dictionary<string, string> variableWriters =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static void NoteVariable(string name)
        {
            // The writer is the mod in ModScope.Current when the effect is parsed; with no mod or
            // no name, nothing is recorded.
            string writer = ModScope.Current;
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(writer)) return;
            string writers;
            lock (variableWriters)
            {
                // writers is a comma-joined list of mod ids. Example: mod a writes "x" first and
                // is stored; b then stores "a,b" and logs "a and b"; c stores "a,b,c" and logs "a,
                // b and c". A mod already in the list logs nothing.
                if (!variableWriters.TryGetValue(name, out writers))
                {
                    variableWriters[name] = writer;
                    return;
                }
                if (writers.Split(',').Contains(writer, StringComparer.OrdinalIgnoreCase)) return;
                variableWriters[name] = writers + "," + writer;
            }
            // The log runs outside the lock, with the list as it was before this writer was added.
            Log.Write("clash: game variable " + name + " is set by the content packs of " +
                writers.Replace(",", ", ") + " and " + writer + ": they share it (one of them names " +
                "it explicitly, as another mod's or the game's)");
        }

        /// <summary>The code of a status a pack names, looked up when it is used:
        /// "mod:id:name", "game:name", "project.name", or the pack's own.</summary>
        private static Func<string> StatusRef(string name, string mod = null)
        {
            // Each form becomes a function, so the code is looked up when the status is used; an
            // empty name gives itself back.
            if (string.IsNullOrEmpty(name)) return () => name;
            if (name.StartsWith("mod:", StringComparison.OrdinalIgnoreCase))
            {
                // "mod:<id>:name": another mod's status.
                int at = name.IndexOf(':', 4);
                // "mod:other:heal" gives ModIds.StatusCode("other", "heal"); with no second colon,
                // as in "mod:other", the name is used unchanged.
                string full = at < 0 ? name : ModIds.StatusCode(name.Substring(4, at - 4), name.Substring(at + 1));
                return () => full;
            }
            if (name.StartsWith(GameMarker, StringComparison.OrdinalIgnoreCase))
            {
                // A game status: not projected.
                string game = name.Substring(GameMarker.Length);
                return () => game;
            }
            // A dot after the first character means "project.name": "other.heal" gives
            // ModIds.StatusCode("other", "heal"). A name starting with a dot falls through to the
            // pack's own.
            int dot = name.IndexOf('.');
            if (dot > 0)
            {
                // "project.name": pick another mod's status by its project.
                string other = ModIds.StatusCode(name.Substring(0, dot), name.Substring(dot + 1));
                return () => other;
            }
            // The mod is fixed now, while it is ModScope.Current, because the returned function
            // may run when another mod, or none, is current.
            mod = mod ?? ModScope.Current;
            if (string.IsNullOrEmpty(mod)) return () => name;
            string own = ModIds.StatusCode(mod, name);
            // A bare name means the mod's own status while that exists; otherwise the name is used
            // as written, so it can still name a game status.
            return () => StatusEffects.Exists(own) ? own : name;
        }

        private static Outcome[] Effects(Dictionary<string, object> node)
        {
            // No "do" gives no effects. A "do" that isn't a list counts as empty, and an entry
            // that isn't an object throws a cast exception.
            if (!node.ContainsKey("do")) return new Outcome[0];
            return ((node["do"] as List<object>) ?? new List<object>()).Select(o => Effect((Dictionary<string, object>)o)).ToArray();
        }

        /// <summary>One effect of a "do" list.</summary>
        internal static Outcome Effect(Dictionary<string, object> d)
        {
            // OneKey runs the same checks as for conditions.
            OneKey(d, "effect", EffectMains, EffectParams, ContentPack.Effects.Keys);
            // who reads World.Player each time the effect runs; player wraps an action so that it
            // is skipped when there is no player.
            Func<Character> who = () => World.Player;
            Func<Action<Character>, Outcome> player = run => Outcome.Code(() =>
            {
                Character c = who();
                if (c != null) run(c);
            });
            if (d.ContainsKey("setFlag"))
            {
                var flag = PackName(Str(d["setFlag"]));
                NoteVariable(flag);
                // "to" defaults to true for setFlag; setInt and setString need "to", and addInt
                // adds 1 when "by" is absent.
                bool to = !d.ContainsKey("to") || Bool(d["to"]);
                return Outcome.SetFlag(flag, to);
            }
            if (d.ContainsKey("setInt"))
            {
                var name = PackName(Str(d["setInt"]));
                NoteVariable(name);
                return Outcome.SetInt(name, WholeNum(d["to"]));
            }
            if (d.ContainsKey("addInt"))
            {
                var name = PackName(Str(d["addInt"]));
                NoteVariable(name);
                return Outcome.AddInt(name, d.ContainsKey("by") ? WholeNum(d["by"]) : 1);
            }
            if (d.ContainsKey("setString"))
            {
                var name = PackName(Str(d["setString"]));
                NoteVariable(name);
                return Outcome.SetString(name, Str(d["to"]));
            }
            // Quest effects use PackName, like quest conditions.
            if (d.ContainsKey("startQuest")) return Outcome.StartQuest(PackName(Str(d["startQuest"])));
            if (d.ContainsKey("completeQuest")) return Outcome.CompleteQuest(PackName(Str(d["completeQuest"])));
            if (d.ContainsKey("failQuest")) return Outcome.FailQuest(PackName(Str(d["failQuest"])));
            if (d.ContainsKey("give"))
            {
                // The item name is recorded for CheckReferences now and turned into a path each
                // time the effect runs; if no path is found then, nothing is given.
                string item = ItemRef(Str(d["give"]));
                int count = d.ContainsKey("count") ? WholeNum(d["count"]) : 1;
                return player(c =>
                {
                    string path = ItemPath(item);
                    if (path != null) c.Inventory.Add(path, count, true);
                });
            }
            if (d.ContainsKey("take"))
            {
                // "take" passes the name straight to Inventory.Take, without ItemPath or ItemRef.
                string code = Str(d["take"]);
                int count = d.ContainsKey("count") ? WholeNum(d["count"]) : 1;
                return player(c => c.Inventory.Take(code, count, true));
            }
            if (d.ContainsKey("giveMoney"))
            {
                int money = WholeNum(d["giveMoney"]);
                return player(c => c.Inventory.AddMoney(money, true));
            }
            if (d.ContainsKey("takeMoney"))
            {
                int money = WholeNum(d["takeMoney"]);
                return player(c => c.Inventory.TakeMoney(money, true));
            }
            if (d.ContainsKey("xp"))
            {
                int xp = WholeNum(d["xp"]);
                return player(c => c.GiveXp(xp, null));
            }
            if (d.ContainsKey("log")) return Outcome.Log(Str(d["log"]));
            if (d.ContainsKey("say"))
            {
                string text = Str(d["say"]);
                // "say" shows its text through Notify.OverPlayer; it doesn't go through the player
                // wrapper.
                return Outcome.Code(() => Notify.OverPlayer(text, null));
            }
            if (d.ContainsKey("effect"))
            {
                Func<string> code = StatusRef(Str(d["effect"]));
                // "turns" defaults to 0 and may be any finite number.
                double turns = d.ContainsKey("turns") ? Num(d["turns"]) : 0;
                return player(c => StatusEffects.Apply(c, code(), turns, false));
            }
            // Mod-added effects get their keys through PackArgs and return the action that
            // Outcome.Code wraps.
            foreach (var kv in ContentPack.Effects)
                if (d.ContainsKey(kv.Key))
                {
                    Action act = kv.Value(new PackArgs(d));
                    return Outcome.Code(act);
                }
            throw new FormatException("unknown effect: " + string.Join(", ", d.Keys));
        }

        // --- the JSON values, read without surprises

        private static string Str(object o)
        {
            // Null stays null; numbers become text in the invariant culture, so 1.5 reads "1.5" on
            // any system.
            return o == null ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static double Num(object o)
        {
            // A parsed JSON double is taken as it is. Text is parsed in the invariant culture and
            // may have an exponent, so "1e3" is 1000. NaN and infinities are refused.
            if (o is double) return (double)o;
            double d;
            if (!double.TryParse(Str(o), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ||
                double.IsNaN(d) || double.IsInfinity(d))
                throw new FormatException("\"" + Str(o) + "\" isn't a number");
            return d;
        }

        private static int WholeNum(object o)
        {
            double d = Num(o);
            // 2.0 passes as 2; 2.5 is refused.
            if (d != Math.Floor(d))
                throw new FormatException(d.ToString(CultureInfo.InvariantCulture) + " isn't a whole number");
            return (int)d;
        }

        private static bool Bool(object o)
        {
            // Text is trimmed and lowered, so "Yes", " on " and "1" are true. Anything outside the
            // eight words throws, null included.
            if (o is bool) return (bool)o;
            string t = (Str(o) ?? string.Empty).Trim().ToLowerInvariant();
            if (t == "1" || t == "true" || t == "yes" || t == "on") return true;
            if (t == "0" || t == "false" || t == "no" || t == "off") return false;
            throw new FormatException("\"" + Str(o) + "\" isn't true or false");
        }

        private static string Opt(Dictionary<string, object> d, string k)
        {
            object v;
            // An absent key and a JSON null both give null.
            return d.TryGetValue(k, out v) ? Str(v) : null;
        }

        private static string Req(Dictionary<string, object> d, string k)
        {
            string v = Opt(d, k);
            // An empty string counts as missing.
            if (string.IsNullOrEmpty(v)) throw new FormatException("missing \"" + k + "\"");
            return v;
        }

        private static int Int(Dictionary<string, object> d, string k)
        {
            object v;
            // An absent key gives 0; a present one must be a whole number.
            return d.TryGetValue(k, out v) ? WholeNum(v) : 0;
        }
    }
}
