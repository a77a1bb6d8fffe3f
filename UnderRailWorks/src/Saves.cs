/*
 * Hooks the game's save, load, new-game, zone, quest, dialogue, trade, item, experience, death,
 * character-creation and combat methods through Harmony and turns them into events for mods. A
 * save runs SaveStarting, which moves the old slot aside and records mod state, then GlobalWriting
 * and GlobalWritten around the global write, which take mod statuses, slot items and mod quests
 * out and put them back, then SaveDone, which checks info.dat and keeps or restores the old slot.
 * A load sets pending flags in LoadFinished that Tick resolves once the zone and player exist.
 * Hooks share static fields and depend on the game calling them in this order.
 */
using System;
using System.Linq;
using System.Reflection;
using Ouroboros.Common.Aspects;
using Ouroboros.Common.Data;
using Ouroboros.Common.DependencyInjection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // Saves and the events around them: saving, loading, starting, quests changing.
    internal static class Saves
    {
        /// <summary>
        /// Prefix of the global variable that keeps a mod quest across a save. A completed quest
        /// "MyQuest" whose b() is true at index 3 is stored as "works_quest_myquest" =
        /// "completed,1,3"; RestoreQuests reads the same lowercased key back.
        /// </summary>
        private const string QuestVariable = "works_quest_";

        /// <summary>
        /// Hooks are found by name on Saves, so renaming a hook method without changing its string
        /// here breaks its lookup. Game types resolved through Game throw MissingMemberException
        /// when absent.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Covers both the game's methods of any visibility and this class's private static
            // hooks.
            const BindingFlags all = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var set = new System.Func<string, HarmonyLib.HarmonyMethod>(n =>
                new HarmonyLib.HarmonyMethod(typeof(Saves).GetMethod(n, all)));

            // A finalizer rather than a postfix, so ZoneStored also puts things back when yp
            // throws.
            harmony.Patch(
                typeof(bl1).GetMethod("yp", all),
                prefix: set("ZoneStoring"), finalizer: set("ZoneStored"));

            // The parameter types pick one overload; a lookup by name alone throws
            // AmbiguousMatchException when several methods share it.
            harmony.Patch(
                Game("d6f").GetMethod("b", all,
                    null, new[] { typeof(string), typeof(bool) }, null),
                prefix: set("GlobalWriting"), finalizer: set("GlobalWritten"));

            // Finalizer again: SaveDone must decide about the old slot kept aside even when the
            // save throws.
            harmony.Patch(Game("d6f").GetMethod("arg", all),
                prefix: set("SaveStarting"), finalizer: set("SaveDone"));

            // The finalizer clears the loading flag even when a load fails.
            harmony.Patch(Game("d6f").GetMethod("ari", all),
                prefix: set("Loading"), finalizer: set("LoadFinished"));

            // A postfix only runs when arf returns normally, so a failed new game resets nothing.
            harmony.Patch(Game("d6f").GetMethod("arf", all),
                postfix: set("NewGameCreated"));

            // The zone load is game code: arp enters the zone and is true when it did; only a zone
            // entered is announced.
            harmony.Patch(
                Game("d6f").GetMethod("arp", all),
                postfix: set("ZoneLoadedHook"));

            // Whether a zone is being entered for the first time (d6f.a(bfc)).
            harmony.Patch(
                Game("d6f").GetMethod("a", all,
                    null, new[] { typeof(bfc) }, null),
                postfix: set("FirstVisitHook"));

            // One prefix and postfix pair on all three methods; the prefix's __state carries the
            // state before each call to the postfix of that same call.
            foreach (var method in new[] { "atb", "atc", "atd" })
            {
                harmony.Patch(typeof(ek2).GetMethod(method, all),
                    prefix: set("QuestBefore"), postfix: set("QuestHook"));
            }

            harmony.Patch(
                typeof(zq).GetMethod("n1", all),
                postfix: set("DialogOpened"));
            harmony.Patch(
                typeof(zq).GetMethod("n2", all),
                postfix: set("DialogClosed"));

            harmony.Patch(
                typeof(dcw).GetMethod("g", all,
                    null, new[] { typeof(coh) }, null),
                postfix: set("ItemAddedHook"));

            harmony.Patch(
                typeof(e3q).GetMethod("c", all,
                    null, new[] { typeof(int) }, null),
                postfix: set("XpHook"));

            // Picks the first amw with two parameters; First throws InvalidOperationException when
            // there is none.
            harmony.Patch(
                typeof(dka).GetMethods(all)
                    .First(x => x.Name == "amw" && x.GetParameters().Length == 2),
                postfix: set("TradeHook"));

            // Character death.
            harmony.Patch(
                typeof(amc).GetMethod("a", all,
                    null, new[] { typeof(cwt), typeof(bool) }, null),
                prefix: set("Dying"), postfix: set("Died"));

            // CreationClosing can return false and so skip h1.a entirely.
            harmony.Patch(
                typeof(h1).GetMethod("a", all,
                    null, new[] { typeof(object), typeof(el5) }, null),
                prefix: set("CreationClosing"));

            harmony.Patch(
                typeof(hj).GetMethod("a", all,
                    null, new[] { typeof(object), typeof(el5) }, null),
                prefix: set("RulesClosingHook"));

            harmony.Patch(typeof(ehb).GetMethod("b4", all),
                postfix: set("Arrived"));

            // Runs after every d1 call, but does work only on the call after Arrived set its flag.
            harmony.Patch(Game("d6f").GetMethod("d1", all),
                postfix: set("GameUpdated"));

            // Test only: a save after each run of the named game type.
            string probeAt = System.Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_SAVEAT");
            // Only with the environment variable set; a value naming no type in that assembly,
            // such as "settled", which GameUpdated reads, patches nothing here.
            if (!string.IsNullOrEmpty(probeAt))
            {
                var probeType = typeof(ehb).Assembly.GetType(probeAt);
                // b4 is tried first, aen only when the type has no b4.
                var probe = probeType == null ? null
                    : probeType.GetMethod("b4", all) ?? probeType.GetMethod("aen", all);
                if (probe != null)
                {
                    harmony.Patch(probe, postfix: set("ProbeSave"));
                    Log.Write("saves: test: a save after each " + probeAt);
                }
            }

            // The parameterless overload of h1.a, apart from the (object, el5) one patched above.
            harmony.Patch(
                typeof(h1).GetMethod("a", all, null, System.Type.EmptyTypes, null),
                prefix: set("CreationOpeningHook"), postfix: set("CreationBuilt"));

            harmony.Patch(
                typeof(iw).GetMethod("c", all,
                    null, new[] { typeof(object), typeof(b25) }, null),
                prefix: set("CreationCancel"));

            harmony.Patch(typeof(crp).GetMethod("ahn", all),
                prefix: set("CombatBefore"), postfix: set("CombatStartedHook"));
            harmony.Patch(typeof(crp).GetMethod("ahr", all),
                prefix: set("CombatEnding"), postfix: set("CombatEnded"));
        }

        /// <summary>
        /// Resolves the type by name in the assembly that holds cnk; a missing type throws at once
        /// instead of giving Install a null.
        /// </summary>
        private static System.Type Game(string name)
        {
            return typeof(cnk).Assembly.GetType(name)
                ?? throw new System.MissingMemberException(name);
        }

        // Each of these runs inside the game's own save code: a failure here
        // must never be what makes the save fail.
        private static void Run(string what, System.Action call)
        {
            // Every failure is logged and swallowed, so one mod step failing never stops the steps
            // after it.
            try { call(); }
            catch (System.Exception e) { Log.Warn("saves: " + what + " failed: " + e); }
        }

        /// <summary>
        /// Prefix of bl1.yp: mod statuses and slot items are stripped and placed characters taken
        /// out of zone __1 before it is stored; the taken list reaches ZoneStored through __state.
        /// The out parameter must be assigned on every path, hence the null in the catch.
        /// </summary>
        private static void ZoneStoring(c1a __1, out System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<c5x, aud>> __state)
        {
            try
            {
                Run("taking mod statuses out", ModStatusStore.Strip);
                Run("mod slot items into bags", ModSlots.Strip);
                // Assigned inside the lambda: if RemovePlaced throws, Run logs it and taken stays
                // null, so nothing is handed back later.
                System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<c5x, aud>> taken = null;
                Run("removing placed characters", () => taken = World.RemovePlaced(__1));
                __state = taken;
                if (taken != null && taken.Count > 0)
                    Log.Write("saves: kept " + taken.Count + " placed character(s) out of the stored zone");
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.ZoneStoring", e); __state = null; }
        }

        /// <summary>
        /// Runs whatever yp did. Statuses and slots always go back; placed characters are put back
        /// when the argument __2 is false and forgotten when it is true. Returning __exception
        /// rethrows the original error, or null when there was none.
        /// </summary>
        private static System.Exception ZoneStored(bool __2,
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<c5x, aud>> __state,
            System.Exception __exception)
        {
            Run("putting mod statuses back", ModStatusStore.PutBack);
            Run("mod slot items back", ModSlots.PutBack);
            if (__state != null && __state.Count > 0)
            {
                if (!__2) Run("putting placed characters back", () => World.PutBack(__state));
                else Run("forgetting placed characters", () => World.Forget(null));
            }
            // The exception bl1.yp met, said back to the game: if the
            // save failed, the game must still hear it failed.
            return __exception;
        }

        // d6f.arp announces a loaded zone: the mods are told from Tick, once
        // the zone and the player exist.
        private static bool firstVisit;
        /// <summary>
        /// True from Loading until LoadFinished; Tick waits while it is set and IsLoading exposes
        /// it.
        /// </summary>
        private static bool loading;
        // The arrival, told later from GameUpdated as the zone settled.
        private static ZoneLoad lastArrival;
        private static System.DateTime saveStarted;
        // Set by ehb.b4, read by GameUpdated.
        private static bool arrived;

        /// <summary>Whether a load is in progress: mods must save nothing from
        /// inside a load.</summary>
        internal static bool IsLoading { get { return loading; } }

        /// <summary>
        /// Only ever sets the flag; ZoneReady reads and clears it, so a true result stays until the
        /// next zone is announced.
        /// </summary>
        private static void FirstVisitHook(bool __result)
        {
            try { if (__result) firstVisit = true; }
            catch (System.Exception e) { PatchGuard.Failed("Saves.FirstVisitHook", e); }
        }

        /// <summary>
        /// Set by LoadFinished so that statuses and slots are restored by Tick after the loaded
        /// zone is announced.
        /// </summary>
        private static bool statusPending;
        /// <summary>
        /// Set by ZoneLoadedHook and by LoadFinished; cleared only by Tick.
        /// </summary>
        private static bool zonePending;

        private static void ZoneLoadedHook(bool __result)
        {
            if (__result) zonePending = true;
        }

        /// <summary>Called from Bootstrap.Tick: tells the mods about a zone once
        /// it has finished loading, and restores the statuses kept across a load.</summary>
        internal static void Tick()
        {
            // Waits out a load, then waits until the zone, the player and the player's area all
            // exist.
            if (!zonePending || loading) return;
            if (Areas.CurrentZone() == null || World.Player == null || World.Player.Area == null) return;
            // Cleared before ZoneReady, so an exception escaping it is not repeated on every later
            // tick.
            zonePending = false;
            ZoneReady();
            // Only after a load: statuses come back once the zone has been announced and its
            // placements spawned.
            if (statusPending)
            {
                statusPending = false;
                Run("restoring mod statuses", ModStatusStore.Restore);
                Run("restoring mod slots", ModSlots.Restore);
            }
        }

        /// <summary>
        /// Consumes the first-visit flag, stamps ZoneLoadedAt, then spawns placements, the imported
        /// character and followers before the mods hear of the zone.
        /// </summary>
        private static void ZoneReady()
        {
            var zone = Areas.CurrentZone();
            string id = World.ZoneId;
            bool first = firstVisit;
            firstVisit = false;
            Log.Write("saves: zone loaded: " + id + (first ? " (first visit)" : string.Empty));
            World.ZoneLoadedAt = System.DateTime.UtcNow;

            Run("placing characters", () => World.SpawnPlacements(zone, id, true));
            Run("imported character", CharacterFiles.ZoneReady);
            Run("followers", World.UnpackFollowers);
            // Stats are refreshed only when some handler modifies them.
            if (Stats.Modify.Any)
                Run("player stats", () => { if (World.Player != null) Stats.Refresh(World.Player); });

            // Kept so GameUpdated can tell whether the settled zone is the same first-visit
            // arrival.
            lastArrival = new ZoneLoad { Zone = id, FirstVisit = first };
            if (GameEvents.ZoneLoaded.Any)
            {
                var arrival = lastArrival;
                GameEvents.ZoneLoaded.Run(h => h(arrival));
            }
        }

        private static void Arrived()
        {
            arrived = true;
        }

        // The frame after an arrival: the zone has settled.
        private static void GameUpdated()
        {
            // The flag is consumed before any work, so a failure is met once per arrival and not
            // every frame.
            if (!arrived) return;
            arrived = false;
            try
            {
                string zone = World.ZoneId;
                if (World.Player == null || zone == null) return;
                if (System.Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_SAVEAT") == "settled")
                    Log.Write("saves: test: saving when settled: " + SaveGames.SaveNow("probe"));
                if (GameEvents.ZoneSettled.Any)
                {
                    var last = lastArrival;
                    // FirstVisit holds only when the last announced arrival was a first visit to
                    // the same zone id, case aside: announced "Foo" first visit and settled in
                    // "foo" gives true; settled in "Bar" gives false.
                    var settled = new ZoneLoad
                    {
                        Zone = zone,
                        FirstVisit = last != null && last.FirstVisit
                            && string.Equals(last.Zone, zone, System.StringComparison.OrdinalIgnoreCase)
                    };
                    GameEvents.ZoneSettled.Run(h => h(settled));
                }
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.GameUpdated", e); }
        }

        // Test only: a save after the named game type runs, once per zone.
        private static void ProbeSave(object __instance)
        {
            try
            {
                // One test save per zone, tracked by probedZone.
                if (World.Player == null || World.ZoneId == null || World.ZoneId == probedZone) return;
                probedZone = World.ZoneId;
                int frames;
                // An unreadable value leaves frames at 0, so the save happens at once; "30" defers
                // it through probeFrames to ProbeTick.
                int.TryParse(System.Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_SAVEFRAMES") ?? "0", out frames);
                if (frames > 0)
                {
                    probeFrames = frames;
                    Log.Write("saves: test: saving " + frames + " frames after " + __instance.GetType().Name);
                    return;
                }
                Log.Write("saves: test: saving after " + __instance.GetType().Name + " in " + World.ZoneId
                    + ": " + SaveGames.SaveNow("probe"));
            }
            catch (System.Exception e) { Log.Warn("saves: test: " + e.Message); }
        }

        internal static void ProbeTick()
        {
            // -1 means idle. With probeFrames 3, the first two calls bring it to 2 and 1 and
            // return; the third reaches 0 and saves. From 0 it drops to -1 and saves on the first
            // call.
            if (probeFrames < 0 || --probeFrames > 0) return;
            probeFrames = -1;
            try { Log.Write("saves: test: saving now (frames counted): " + SaveGames.SaveNow("probe")); }
            catch (System.Exception e) { Log.Warn("saves: test: " + e.Message); }
        }

        // Before the game writes its global data: the mods' quests are taken
        // out of the quest log, their states kept in a global variable, and
        // put back after it.
        private static void GlobalWriting(out System.Collections.Generic.List<Taken> __state)
        {
            // Statuses and slot items come out here and go back in GlobalWritten.
            Run("taking mod statuses out", ModStatusStore.Strip);
            Run("mod slot items into bags", ModSlots.Strip);
            var taken = new System.Collections.Generic.List<Taken>();
            __state = taken;
            Run("keeping mod quests out of the save", () =>
            {
                var log = Quests.Log;
                if (log == null) return;
                // The three quest log lists; RestoreQuests puts completed states into a(), failed
                // into b(), the rest into c().
                foreach (var bucket in new[] { log.c(), log.a(), log.b() })
                {
                    // Walking backwards keeps the indexes of entries still to visit unchanged by
                    // RemoveAt.
                    for (int i = bucket.Count - 1; i >= 0; i--)
                    {
                        var entry = bucket[i];
                        if (!Quests.IsModQuest(entry.d())) continue;
                        // The index stored is the entry's position in its list, used by
                        // RestoreQuests when the quest comes back after a load.
                        Variables.Global.Set(
                            QuestVariable + entry.d().ToLowerInvariant(),
                            StateName(entry.c()) + "," + (entry.b() ? 1 : 0) + "," + i);
                        bucket.RemoveAt(i);
                        // Inserting at the front orders each list's taken entries by rising index,
                        // so reinsertion restores positions: from [A,M1,B,M3,C], M3 then M1 are
                        // removed; M1 goes back at 1, M3 at 3, giving the same list.
                        taken.Insert(0, new Taken { List = bucket, Entry = entry, Index = i });
                    }
                }
            });
            // savingName comes from SaveStarting, which must have run first for this save.
            Run("keeping a copy of the mods' data inside the save", () => SaveFiles.Embed(savingName));
        }

        // Put back after the save - every save, I/O error or not.
        private static System.Exception GlobalWritten(
            System.Collections.Generic.List<Taken> __state, System.Exception __exception)
        {
            // A finalizer: runs on every write, failed or not, and hands the game's exception back
            // unchanged.
            Run("putting mod statuses back", ModStatusStore.PutBack);
            Run("mod slot items back", ModSlots.PutBack);
            if (__state != null)
            {
                Run("putting mod quests back", () =>
                {
                    // The index is clamped in case the list got shorter while the quests were out.
                    foreach (var taken in __state)
                        taken.List.Insert(System.Math.Min(taken.Index, taken.List.Count), taken.Entry);
                });
            }
            return __exception;
        }

        // Quest states kept in the registry by name.
        private static string StateName(e3c state)
        {
            // e3c.b is stored as "completed", e3c.c as "failed", any other state as "active";
            // RestoreQuests maps the names back the same way.
            return state == e3c.b ? "completed" : state == e3c.c ? "failed" : "active";
        }

        // Restored from the save's registry after the game has loaded it.
        private static void RestoreQuests()
        {
            // Only quests the game has no state for (NotStarted) and that have a stored value are
            // rebuilt as new eza entries.
            var log = Quests.Log;
            var registry = bpo.GetService<cnk>().aqu().r();
            foreach (var id in Quests.ModQuestIds)
            {
                // A quest the game already has a record of is left as it is.
                var value = registry.GetPropertyValue(QuestVariable + id.ToLowerInvariant()) as string;
                if (value == null || Quests.State(id) != QuestState.NotStarted) continue;
                var parts = value.Split(',');
                // An id ao5.a cannot resolve is skipped.
                var quest = ao5.a(id);
                if (quest == null) continue;
                var entry = new eza(quest);
                entry.a(parts[0] == "completed" ? e3c.b : parts[0] == "failed" ? e3c.c : e3c.a);
                // The second field counts as true only when it is exactly "1".
                entry.a(parts.Length > 1 && parts[1] == "1");
                int at;
                // A missing or unreadable index becomes 0.
                int.TryParse(parts.Length > 2 ? parts[2] : "0", out at);
                var bucket = entry.c() == e3c.b ? log.a() : entry.c() == e3c.c ? log.b() : log.c();
                // Clamped into 0..Count: "failed,0,7" with two failed entries already there
                // inserts at 2 in b().
                bucket.Insert(System.Math.Max(0, System.Math.Min(at, bucket.Count)), entry);
            }
        }

        // The save being written, for GlobalWriting.
        private static string savingName;

        // The folder a save is made aside under while it is written over
        // (see KeepOld): dropped once the new one is proven written, or put
        // back when not.
        private static string backupOf;
        private static string backupFolder;
        /// <summary>
        /// File written into a slot before it is moved aside; KeepOld deletes an existing
        /// "(backup)" folder only when it holds this file.
        /// </summary>
        private const string BackupMarker = "UnderRailWorks.backup";

        // The save being loaded.
        private static string loadingSave;

        /// <summary>The save currently loaded, or null for a new character (or
        /// before any load).</summary>
        internal static string LoadedFrom;

        // The zone the test save has already run in (one per zone).
        private static string probedZone;
        // Frames left before a test save (0 = from the next tick), or -1.
        private static int probeFrames = -1;

        // The dialogue open, and who with (see DialogOpened).
        private static string openDialog;
        private static Character openWith;

        /// <summary>
        /// __0 is the save name; __2 goes to KeepOld, and when true nothing is moved aside.
        /// </summary>
        private static void SaveStarting(string __0, bool __2)
        {
            // A little before now: info.dat's file time is compared against it
            // (see SaveWritten).
            saveStarted = System.DateTime.UtcNow.AddSeconds(-2);
            // Backdated by two seconds, so an info.dat written within that margin of the start
            // still counts as written.
            savingName = __0;
            KeepOld(__0, __2);
            try
            {
                Run("recording mod statuses", ModStatusStore.Record);
                Run("recording mod slots", ModSlots.Record);
                Log.Write("saves: saving " + __0);
                if (GameEvents.Saving.Any)
                    GameEvents.Saving.Run(h => h(new SaveWrite { Name = __0 }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.SaveStarting", e); }
        }

        private static System.Exception SaveDone(string __0, System.Exception __exception)
        {
            try
            {
                // Written only when no exception escaped and info.dat is at least as new as
                // saveStarted.
                bool written = __exception == null && SaveWritten(__0);

                // The previous save in that slot was made aside before the
                // save began (see KeepOld): dropped once this one is proven
                // written, put back when it is not.
                DropOrRestoreOld(__0, written);
                if (written)
                {
                    Run("writing mod save data", () => SaveFiles.Save(__0));
                }
                else
                {
                    Log.Warn("saves: " + __0 + " wasn't written by the game (see its SaveError file): "
                        + "no mod data written, no Saved event");
                }

                // Placements are reapplied whether or not the save was written.
                Run("re-applying placements", World.ReapplyAll);
                if (written && GameEvents.Saved.Any)
                    GameEvents.Saved.Run(h => h(new SaveWrite { Name = __0 }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.SaveDone", e); }
            // Keeps the game's outcome: a failed save still throws to its caller.
            return __exception;
        }

        private static void NewGameCreated()
        {
            LoadedFrom = null;
            // Mod save data and the world's placed characters are reset, so nothing from a
            // previous game carries over.
            SaveFiles.NewGame();
            World.ForgetAll();
            Run("imported character data", CharacterFiles.NewGame);

            // In creation-only mode the events come once the character is
            // accepted (see CreationClosing).
            if (!Session.CreationOnly)
                NewGameEvents();
        }

        /// <summary>Tells the mods a new game has started.</summary>
        private static void NewGameEvents()
        {
            // The same GameStart goes to NewGame handlers first, then GameStarted.
            var started = new GameStart { IsNew = true };
            if (GameEvents.NewGame.Any) GameEvents.NewGame.Run(h => h(started));
            if (GameEvents.GameStarted.Any) GameEvents.GameStarted.Run(h => h(started));
        }

        private static bool RulesClosingHook(el5 __1)
        {
            // True lets the game's method run; on an exception the game proceeds as if unhooked.
            try { return Session.RulesClosing(__1); }
            catch (System.Exception e) { PatchGuard.Failed("Saves.RulesClosing", e); return true; }
        }

        // Before character creation opens (see Session.CreationOpening).
        private static bool CreationOpeningHook()
        {
            try { return Session.CreationOpening(); }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CreationOpening", e); return true; }
        }

        // Once character creation is built: in creation-only mode its Cancel
        // button gets the session's own text.
        private static void CreationBuilt()
        {
            try
            {
                // Finds the Cancel button by comparing each euz field's ai() text with
                // dh9.c("Cancel"); the first match gets Session.CreationBackText, and when none
                // matches every field seen is logged.
                var screen = UiPopups.Screen() as iw;
                if (screen == null || !Session.CreationOnly || Session.CreationBackText == null) return;
                string cancel = dh9.c("Cancel");
                var seen = new System.Collections.Generic.List<string>();
                foreach (var field in typeof(iw).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => typeof(euz).IsAssignableFrom(f.FieldType)))
                {
                    var button = field.GetValue(screen) as euz;
                    if (button == null) continue;
                    seen.Add(field.Name + ":" + field.FieldType.Name + "=" + button.ai());
                    if (button.ai() == cancel)
                    {
                        button.g(Session.CreationBackText);
                        Log.Write("world: character creation's Cancel says " + button.ai());
                        return;
                    }
                }
                Log.Write("world: character creation's Cancel not found (" + cancel + "): " + string.Join(", ", seen.ToArray()));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CreationBuilt", e); }
        }

        // In creation-only mode, Cancel closes the screen instead.
        private static bool CreationCancel(iw __instance)
        {
            try
            {
                // Returning false skips iw.c and closes the screen through CreationClose instead;
                // when that method was not found the game's Cancel runs as usual.
                if (!Session.CreationOnly || CreationClose == null) return true;
                CreationClose.Invoke(__instance, null);
                return false;
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CreationCancel", e); return true; }
        }

        // The character creation screen closing: the mods may accept or
        // cancel the character made; a cancelled one goes back to the main
        // menu with no game started.
        private static bool CreationClosing(object __0, el5 __1)
        {
            try
            {
                var screen = __0 as iw;
                // The creation-only flag is cleared on every close, whatever follows; belongsToRun
                // remembers it for this close.
                bool belongsToRun = Session.CreationOnly;
                Session.CreationOnly = false;
                // Only a finished screen counts.
                if (screen == null || __1 == null || __1.a() != cku.a) return true;
                // With nobody to ask, the character is accepted as made.
                if (!CharacterCreation.Accepting.Any)
                {
                    if (belongsToRun) NewGameEvents();
                    return true;
                }
                var sheet = screen.g() as au2;
                // A sheet that is not au2 lets the game continue without asking the mods.
                if (sheet == null) return true;
                var built = new NewCharacter { Sheet = sheet, Name = sheet.Name };
                CharacterCreation.Accepting.Run(h => h(built));
                if (!built.Cancelled)
                {
                    if (belongsToRun) NewGameEvents();
                    return true;
                }
                Log.Write("saves: " + built.Name + " made in character creation; back to the main menu (no game started)");
                // A cancelled character: the game is sent to its startup workflow and false skips
                // h1.a, so no game starts.
                bpo.GetServiceOrThrow<d4m>().avp(
                    dla.a(TimelapseVertigo.Common.TimelapseWorkflows.Startup));
                return false;
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CreationClosing", e); return true; }
        }

        // Makes aside the existing save of that name: the game writes its
        // files straight into that folder, so only a whole move keeps the
        // old save. The copy kept aside is marked as such.
        private static void KeepOld(string save, bool keepPrevious)
        {
            // Cleared first, so DropOrRestoreOld never acts on a backup from an earlier save.
            backupFolder = null;
            backupOf = null;
            if (keepPrevious) return;
            string dir = SaveFiles.Folder(save);
            if (dir == null || !System.IO.Directory.Exists(dir)) return; // a genuinely new save

            // Trailing separators are trimmed before the suffix: "Saves/Slot1/" becomes
            // "Saves/Slot1 (backup)".
            string aside = dir.TrimEnd('\\', '/') + " (backup)";
            try
            {
                if (System.IO.Directory.Exists(aside))
                {
                    // Only a copy marked as ours is disposed of.
                    if (!System.IO.File.Exists(System.IO.Path.Combine(aside, BackupMarker)))
                    {
                        Log.Write("saves: \"" + System.IO.Path.GetFileName(aside) + "\" is a save of its own: "
                            + save + " is replaced without keeping it aside");
                        return;
                    }
                    System.IO.Directory.Delete(aside, true);
                }
                // The marker goes in before the move, so it travels with the folder aside.
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, BackupMarker),
                    "UnderRailWorks keeps a save aside under this name while saving over it; "
                    + "this file marks it as such." + "\r\n");
                System.IO.Directory.Move(dir, aside);
                // Set only after a successful move; when the move fails DropOrRestoreOld finds
                // nothing to do.
                backupOf = dir;
                backupFolder = aside;
            }
            catch (System.Exception e)
            {
                Log.Warn("saves: couldn't keep the old " + save + " aside while saving (" + e.Message
                    + "); the game replaces it as usual");
            }
        }

        // Whether the game wrote the save: its info.dat is newer than the
        // save's start.
        private static bool SaveWritten(string save)
        {
            // An error while checking counts as written.
            try
            {
                string dir = SaveFiles.Folder(save);
                string info = dir == null ? null : System.IO.Path.Combine(dir, "info.dat");
                return info != null && System.IO.File.Exists(info)
                    && System.IO.File.GetLastWriteTimeUtc(info) >= saveStarted;
            }
            catch { return true; }
        }

        private static void DropOrRestoreOld(string save, bool written)
        {
            if (backupFolder == null) return;
            // The fields are cleared before any file work, so a failure here leaves nothing for
            // the next save.
            string aside = backupFolder, backupOf = Saves.backupOf;
            backupFolder = null; Saves.backupOf = null;
            try
            {
                if (written)
                {
                    System.IO.Directory.Delete(aside, true);
                }
                else
                {
                    // The folder the failed save left behind is removed so the old slot can be
                    // moved back under its own name.
                    if (System.IO.Directory.Exists(backupOf))
                        System.IO.Directory.Delete(backupOf, true);
                    System.IO.Directory.Move(aside, backupOf);
                    // The marker is removed on a best-effort basis; the restored save is whole
                    // without it.
                    try { System.IO.File.Delete(System.IO.Path.Combine(backupOf, BackupMarker)); } catch { }
                    Log.Warn("saves: " + save + " wasn't written: the previous save in that slot was put back");
                }
            }
            catch (System.Exception e)
            {
                // The old save is still whole, kept aside.
                Log.Warn("saves: " + save + ": the old save kept aside is " + aside + " (" + e.Message + ")");
            }
        }

        private static void Loading(string __0)
        {
            try
            {
                // Set first, so Tick stays quiet for the whole load.
                loading = true;
                loadingSave = __0;
                // Mod-side data is reset and the save's mod files read before the game builds its
                // own world.
                CharacterFiles.Forget();
                SaveFiles.Load(__0);
                World.ForgetAll();
                Log.Write("saves: loading " + __0);
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.Loading", e); }
        }

        private static System.Exception LoadFinished(System.Exception __exception)
        {
            // Cleared and the save location applied even when the load failed; a failure then
            // returns early and LoadedFrom keeps its earlier value.
            loading = false;

            SaveLocation.Apply();
            if (__exception != null) return __exception;
            LoadedFrom = loadingSave;

            // The mods' data that the save itself holds (SaveFiles.Embed).
            Run("mods' data from inside the save", () => SaveFiles.Recover(loadingSave));

            Run("restoring mod quests", RestoreQuests);
            // A new encounter starts counting rounds afresh.
            Combat.Round = 1;
            statusPending = true;

            // The level the save was made at.
            Run("level", () =>
            {
                var loaded = World.Player;
                // Level 0 when there is no player or it has no stats.
                ProgressHooks.Known(loaded == null || !loaded.HasStats ? 0 : loaded.Level);
            });

            // Makes Tick announce the loaded zone once the zone and player exist.
            zonePending = true;
            WorksPatches.Check("when a save was loaded", null);
            var started = new GameStart { IsNew = false, Save = loadingSave };
            if (GameEvents.GameLoaded.Any) GameEvents.GameLoaded.Run(h => h(started));
            if (GameEvents.GameStarted.Any) GameEvents.GameStarted.Run(h => h(started));
            Markers.Raise();
            return null;
        }

        // Quest state changes, the game's own quests alike: the state before
        // and after each change the quest log makes.

        private static void QuestBefore(string __0, out QuestState __state)
        {
            // The state is read only when someone listens; otherwise NotStarted, and the postfix
            // returns early anyway.
            __state = QuestState.NotStarted;
            try { if (Quests.Changed.Any) __state = Quests.State(__0); } catch { }
        }

        private static void QuestHook(string __0, QuestState __state)
        {
            try
            {
                if (!Quests.Changed.Any) return;
                var now = Quests.State(__0);
                // Told only on a real change: Active before and Completed after gives Before
                // Active, State Completed; an unchanged state tells nothing.
                if (now != __state)
                    Quests.Changed.Run(h => h(new QuestChange { Quest = __0, State = now, Before = __state }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.QuestHook", e); }
        }

        // What a dialogue opens with is kept until it closes - the game gives
        // the speaker back by the time it announces the close.
        private static void DialogOpened(bool __result, e89 __0)
        {
            try
            {
                // A dialogue that did not open leaves the kept name and speaker untouched.
                if (!__result) return;
                openDialog = __0.d() == null ? null : __0.d().e();
                openWith = null;
                // The speaker is looked up only when some handler listens for a start or an end.
                if (Dialogs.Started.Any || Dialogs.Ended.Any)
                    openWith = __0.e() == null ? null : Character.Of(__0.e());
                if (Dialogs.Started.Any)
                    Dialogs.Started.Run(h => h(new DialogInfo { Name = openDialog, With = openWith }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.DialogOpened", e); }
        }

        private static void DialogClosed()
        {
            // Taken from what DialogOpened kept, then cleared before handlers run.
            var info = new DialogInfo { Name = openDialog, With = openWith };
            openDialog = null;
            openWith = null;
            if (Dialogs.Ended.Any) Dialogs.Ended.Run(h => h(info));
        }

        private static void TradeHook(bool __result, b0b __1)
        {
            try
            {
                if (__result && Trade.Opened.Any)
                    Trade.Opened.Run(h => h(new TradeOpened { Merchant = Character.Of(__1) }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.TradeHook", e); }
        }

        // Set around items the mods' own code puts into an inventory: those
        // are not announced.
        [System.ThreadStatic] internal static bool QuietItems;

        private static void ItemAddedHook(dcw __instance, coh __0)
        {
            try
            {
                // Items added while QuietItems is set on this thread are not announced.
                if (!Inventory.ItemAdded.Any || __0 == null || QuietItems) return;
                var item = new Item(__0);
                var player = World.Player;
                // The player's own bag is matched first by reference; otherwise the first
                // non-player party member with stats whose m() is this container is told, under
                // Party.As; other containers are not announced.
                if (player != null && player.HasStats && __instance == PlayerBag())
                {
                    Inventory.ItemAdded.Run(h => h(new ItemAdd { Item = item, Character = player }));
                    return;
                }
                var party = System.Linq.Enumerable.FirstOrDefault(
                    Party.Members, c => !c.IsPlayer && c.HasStats && c.GameData.m() == __instance);
                if (party != null) Party.As(party, () =>
                    Inventory.ItemAdded.Run(h => h(new ItemAdd { Item = item, Character = party })));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.ItemAddedHook", e); }
        }

        /// <summary>
        /// Null when the service, aqu() or its sheet is missing.
        /// </summary>
        private static dcw PlayerBag()
        {
            var game = bpo.GetService<cnk>();
            var sheet = game == null || game.aqu() == null ? null : game.aqu().v();
            return sheet == null ? null : sheet.m();
        }

        private static void XpHook(e3q __instance, int __result)
        {
            try
            {
                // __result is c's return value; only positive gains are told.
                int gained = __result;
                if (gained <= 0) return; // nothing kept, or a reduction that went no lower
                var sheet = __instance as au2;
                // Only an au2 sheet whose b() is a c5x has a character to name.
                var context = sheet == null ? null : sheet.b() as c5x;
                if (context == null || !Progression.XpGained.Any) return;
                var who = Character.Of(context);
                // The reason is read now, at the time of the gain.
                var reason = ProgressionHooks.XpReason;
                Party.As(who, () => Progression.XpGained.Run(h => h(new XpGained
                    { Character = who, Amount = gained, Reason = reason })));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.XpHook", e); }
        }

        // Before the game kills: the mods may stop the kill (false skips the
        // original).
        private static bool Dying(amc __instance, cwt __0)
        {
            // Nobody to ask.
            if (!Combat.Dying.Any && !GameEvents.GameEnding.Any) return true;
            // False from DeathHooks skips the original kill.
            try { return DeathHooks.Direct(__instance, __0); }
            catch (System.Exception e) { Log.Warn("dying: " + e.Message); return true; } // run the original
        }

        private static void Died(amc __instance, cwt __0, bool __runOriginal)
        {
            try
            {
                // A kill the prefix stopped is not told.
                if (!__runOriginal || !Combat.Died.Any) return;
                var who = Character.Of(((Aspect<c5x>)__instance).a8());
                var killer = DeathHooks.KillerOf(__0);
                Combat.Died.Run(h => h(new Death { Character = who, Killer = killer }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.Died", e); }
        }

        // Combat starts when crp.ahn turns ahg() on.
        private static void CombatBefore(crp __instance, out bool __state)
        {
            // On failure __state is false, as if combat had been off.
            try { __state = __instance.ahg(); }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CombatBefore", e); __state = false; }
        }

        private static void CombatStartedHook(crp __instance, bool __state)
        {
            try
            {
                // Only the off-to-on change counts: ahg false before ahn and true after tells
                // Started; true before tells nothing.
                if (!__state && __instance.ahg() && Combat.Started.Any)
                    Combat.Started.Run(h => h(new CombatStart()));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CombatStartedHook", e); }
        }

        // The end is measured before crp.ahr runs: only an encounter under
        // way is told as ended.
        private static void CombatEnding(crp __instance, out bool __state)
        {
            try { __state = __instance.ahg(); }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CombatEnding", e); __state = false; }
        }

        private static void CombatEnded(bool __state)
        {
            try
            {
                // Round comes from Combat.Round, which LoadFinished resets to 1.
                if (__state && Combat.Ended.Any)
                    Combat.Ended.Run(h => h(new CombatEnd { Round = Combat.Round }));
            }
            catch (System.Exception e) { PatchGuard.Failed("Saves.CombatEnded", e); }
        }

        // Closes the character creation screen (see CreationCancel).
        private static readonly MethodInfo CreationClose = typeof(iw).GetMethod("a",
            BindingFlags.Instance | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);

        // A mod quest taken out of the quest log while the game saves.
        private sealed class Taken
        {
            /// <summary>
            /// The log's own list, so the entry goes back into the very list it left.
            /// </summary>
            public System.Collections.Generic.List<eza> List;
            public eza Entry;
            /// <summary>
            /// Position the entry had before it was removed.
            /// </summary>
            public int Index;
        }
    }
}
