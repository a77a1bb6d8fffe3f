/*
 * Installs the Harmony patches that let mods hear about the game's interface and run code every
 * frame. Each area goes in through Group, which turns an exception into a health failure and a log
 * line, so later areas still install. Constructor postfixes on the hud, main menu, save/load and
 * credits screens call Works' own bookkeeping and then raise the matching mod event, building its
 * event object only when a handler is attached. The postfix on the per-frame update calls Works'
 * ticks in a fixed order, then the mods' update event, then Keybinds.After. Every postfix catches
 * its own exceptions, so none reach the game's code.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    internal static class UiHooks
    {
        /// <summary>
        /// Starts null, so the first hud built always logs its size.
        /// </summary>
        private static string loggedSize;

        // Each piece of the game's interface its own patch: one that stops applying after
        // a game update touches that piece alone, and the rest keep working.
        private static void Group(string what, Action install)
        {
            try
            {
                // Setting WORKS_FAIL_GROUP to a group's name makes that group throw before it
                // installs anything, so the failure path can be exercised on demand.
                if (what == Environment.GetEnvironmentVariable("WORKS_FAIL_GROUP"))
                    throw new MissingMethodException("WORKS_FAIL_GROUP");
                // Runs inside the try, so an exception from any patch it makes lands in the catch
                // below instead of stopping Install.
                install();
            }
            catch (Exception x)
            {
                // Patches that install already made before throwing are not removed here; Install
                // then moves on to the next group.
                WorksHealth.Fail(what);
                Log.Write("UnderRailWorks: " + what + " hooks failed (mods using them won't see those events): " + x);
            }
        }

        // Patches the game, one group at a time.
        internal static void Install()
        {
            // Returns before the Harmony instance exists, so nothing is patched, and without the
            // per-frame postfix none of the work in Updated ever runs.
            if (PatchInventory.Off)
            {
                Log.Write("test: UNDERRAILWORKS_TEST_NOPATCHES=1: Works makes no patches on the game (test copies only)");
                return;
            }

            // Every patch below is made under this one Harmony id.
            var harmony = new HarmonyLib.Harmony("UnderRailWorks.Ui");

            // The hud and the main menu.
            Postfix(harmony, typeof(ci3).GetConstructors(), "Hud");
            // These two are not wrapped in Group, so an exception from either leaves Install
            // before any group below is tried.
            Postfix(harmony, typeof(a8k).GetConstructors(), "MainMenu");

            // The save/load and credits screens, as one group.
            Group("screens", () => {
                // Wrapped together, so a failure on the save/load screen also leaves the credits
                // postfix unattempted and both are reported as screens.
                Postfix(harmony, typeof(arv).GetConstructors(), "SaveLoadScreen");
                Postfix(harmony, typeof(cco).GetConstructors(), "CreditsScreen");
            });

            // The game's per-frame update, found by name; Works' own per-frame work runs after it.
            var hudUpdate = typeof(ci3).Assembly.GetType("tb")
                .GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(GameTime) }, null);
            // When no such method is found, Updated is never attached and none of the per-frame
            // work runs, Input.Tick included.
            if (hudUpdate != null)
                harmony.Patch(hudUpdate, postfix: new HarmonyLib.HarmonyMethod(typeof(UiHooks).GetMethod("Updated", BindingFlags.Static | BindingFlags.NonPublic)));

            // Each group is reported under its own name, and that name is also the value
            // WORKS_FAIL_GROUP is matched against.
            Group("data overlay", () => DataOverlayFiles.Install(harmony));
            Group("content", () => ContentHooks.Install(harmony));
            Group("saves", () => Saves.Install(harmony));
            Group("save location", () => SaveLocation.Install(harmony));
            Group("load game warning", () => LoadWarning.Install(harmony));
            Group("HUD", () => HudHooks.Install(harmony));
            Group("combat", () => CombatHooks.Install(harmony));
            Group("keybinds", () => Keybinds.Install(harmony));
            Group("highlighting", () => Highlight.Install(harmony));
            Group("status effects and levels", () => ProgressHooks.Install(harmony));
            Group("equipment", () => EquipmentHooks.Install(harmony));
            Group("mod slots", () => ModSlots.Install(harmony));
            Group("mod zones on the world map", () => ModWorldMap.Install(harmony));
            Group("named scripts", () => ScriptTable.Install(harmony));
            Group("progression", () => ProgressionHooks.Install(harmony));
            Group("dialog patches", () => Dialogs.InstallPatches(harmony));
            Group("containers, loot and locks", () => ContainerHooks.Install(harmony));
            Group("character creation", () => CreationHooks.Install(harmony));
            Group("item splits", () => ItemMoveHooks.Install(harmony));
            Group("monitors", () => MonitorHooks.Install(harmony));
            Group("stealth", () => StealthHooks.Install(harmony));
            Group("lights", () => LightsHooks.Install(harmony));
            Group("mod windows", () => UiWindows.Install(harmony));
            Group("game windows", () => WindowSideHooks.Install(harmony));
            Group("config defaults", () => ConfigDefaults.Install(harmony));
            Group("traps", () => TrapHooks.Install(harmony));
            Group("reloading", () => ReloadHooks.Install(harmony));
            Group("zones", () => ZoneHooks.Install(harmony));
            Group("new game screen", () => NewGameScreenHooks.Install(harmony));
            Group("control", () => ControlHooks.Install(harmony));
            Group("remote (orders, simulation)", () => RemoteHooks.Install(harmony));
            Group("talking as another character", () => TalkHooks.Install(harmony));
            Group("party and exits", () => PartyHooks.Install(harmony));
            Group("world map marks", () => WorldMapHooks.Install(harmony));
            Group("deaths and game over", () => DeathHooks.Install(harmony));
            Group("characters spawned", () => CharacterEventHooks.Install(harmony));
            Group("items removed", () => InventoryEventHooks.Install(harmony));
            Group("objects used", () => ObjectEventHooks.Install(harmony));
            Group("text feeds", () => FeedHooks.Install(harmony));
            Group("combat view", () => CombatViewHooks.Install(harmony));
            Group("Escape menu", () => EscapeMenuHooks.Install(harmony));
            Group("assets", () => AssetStore.Install(harmony));
            Group("clock, items, crafting, stealing", () => ActivityHooks.Install(harmony));
            Group("item definitions and tooltips", () => ItemHooks.Install(harmony));
            Group("music and sounds", () => AudioHooks.Install(harmony));
            Group("console commands", () => CommandHooks.Install(harmony));
            Group("stores", () => StoreHooks.Install(harmony));
            Group("loot rules", () => LootHooks.Install(harmony));
            Group("mod statuses", () => ModStatusStore.Install(harmony));
            Group("usable objects", () => UseHooks.Install(harmony));
            Group("AI", () => AiHooks.Install(harmony));
            Group("cancellable events", () => CancelHooks.Install(harmony));
            Group("mod recipes", () => RecipeHooks.Install(harmony));
            Group("exported characters", () => CharacterFiles.Install(harmony));
            Group("stats", () => StatHooks.Install(harmony));
            Group("feat changes", () => FeatRegistry.Install(harmony));
            Group("character rules", () => CharacterRuleHooks.Install(harmony));
            Group("custom stats", () => CustomStatsTab.Install(harmony));

            // Reached even when groups failed, since Group swallows their exceptions.
            Log.Write("ui: hooks in place");
        }

        private static void Postfix(HarmonyLib.Harmony harmony, ConstructorInfo[] ctors, string what)
        {
            // what names the postfix: GetMethod looks it up among this class's static non-public
            // methods, so the string must match Hud, MainMenu, SaveLoadScreen or CreditsScreen
            // exactly.
            var post = new HarmonyLib.HarmonyMethod(typeof(UiHooks).GetMethod(what, BindingFlags.Static | BindingFlags.NonPublic));
            // Every constructor of the type gets the same postfix, so the event fires whichever
            // overload the game calls.
            foreach (var c in ctors) harmony.Patch(c, postfix: post);
        }

        /// <summary>
        /// Harmony fills __instance with the object just built; as a postfix this runs after the
        /// constructor body has finished.
        /// </summary>
        private static void Hud(object __instance)
        {
            try
            {
                // The interface size is only known once the hud exists. It is logged again
                // whenever it changes, so a problem caused by the size shows in the log.
                string size = wj.a() == null ? "?" : wj.a().d.ToString();
                // A plain string comparison: if three huds report sizes A, A and B, only the first
                // and third write a line.
                if (size != loggedSize)
                {
                    loggedSize = size;
                    Log.Write("ui: interface size " + size + ", text font " + Ui.TextFontName() + ", line " + Ui.LineHeight);
                }

                // Built is given the hud before any mod handler runs.
                UnderRailWorks.Hud.Built((ci3)__instance);

                // The HudBuilt object is only made when a handler is attached.
                if (UnderRailWorks.Hud.Created.Any)
                {
                    var built = new HudBuilt { Root = UiElement.Of((euz)__instance) };
                    UnderRailWorks.Hud.Created.Run(h => h(built));
                }
            }
            catch (Exception x) { PatchGuard.Failed("Ui.Hud", x); }
        }

        /// <summary>
        /// Runs every time a main menu is constructed, including on returning from a game.
        /// </summary>
        private static void MainMenu(object __instance)
        {
            try
            {
                // Coming back from a game: the hud is gone, and so are the windows on it.
                if (UnderRailWorks.Hud.Exists)
                {
                    // Gone is called before the Destroyed handlers run.
                    UnderRailWorks.Hud.Gone();
                    if (UnderRailWorks.Hud.Destroyed.Any)
                    {
                        var gone = new HudGone();
                        UnderRailWorks.Hud.Destroyed.Run(h => h(gone));
                    }
                }

                // Called whether or not a hud existed.
                UiWindows.HudGone();

                ModSwitches.MainMenu();

                UnderRailWorks.MainMenu.Built((a8k)__instance);

                // These inner tries turn a failure into a warning and let the rest go on. An
                // exception from any unguarded step goes to the outer catch and skips everything
                // after it, the Created handlers included.
                try { UnderRailWorks.MainMenu.ShowVersion((a8k)__instance); }
                catch (Exception x) { Log.Warn("main menu: Works' version: " + x.Message); }

                // Names the content uses that the game does not know are reported in the log.
                try { ContentPacks.CheckReferences(); }
                catch (Exception x) { Log.Warn("content: checking references: " + x.Message); }
                // Runs even when the reference check above threw, since each has its own try.
                try { Quests.CheckGameNames(); }
                catch (Exception x) { Log.Warn("content: checking quest names: " + x.Message); }

                // Whether Works' own patches are still in place.
                WorksPatches.Check("on the main menu", null);

                // Patches on the same method that overlap.
                PatchOverlap.Check();

                // Called before WorksHealth.Tell and ModProblems.Tell, with the reason passed as
                // text.
                PerGame.Reset("the main menu");

                WorksHealth.Tell();
                ModProblems.Tell();

                // What Works put over the game, logged once.
                PatchInventory.LogOnce();

                // Raised last, after all the checks, resets and reports above.
                if (UnderRailWorks.MainMenu.Created.Any)
                {
                    var built = new MainMenuBuilt { Root = UiElement.Of((euz)__instance) };
                    UnderRailWorks.MainMenu.Created.Run(h => h(built));
                }
            }
            catch (Exception x) { PatchGuard.Failed("Ui.MainMenu", x); }
        }

        /// <summary>
        /// Harmony passes the constructor's first and second arguments as __0 and __1.
        /// </summary>
        private static void SaveLoadScreen(object __instance, TimelapseVertigo.UI.SavedGameManipulationMode __0, abx __1)
        {
            try
            {
                // Modes other than Load and Save raise no event.
                if (__0 == TimelapseVertigo.UI.SavedGameManipulationMode.Load)
                {
                    if (!UnderRailWorks.LoadGameScreen.Created.Any) return;
                    // InGame is true whenever __1 differs from default(abx).
                    var built = new LoadGameScreenBuilt { Root = UiElement.Of((euz)__instance), InGame = __1 != default(abx) };
                    UnderRailWorks.LoadGameScreen.Created.Run(h => h(built));
                }
                else if (__0 == TimelapseVertigo.UI.SavedGameManipulationMode.Save)
                {
                    if (!UnderRailWorks.SaveGameScreen.Created.Any) return;
                    var built = new SaveGameScreenBuilt { Root = UiElement.Of((euz)__instance) };
                    UnderRailWorks.SaveGameScreen.Created.Run(h => h(built));
                }
            }
            catch (Exception x) { PatchGuard.Failed("Ui.SaveLoadScreen", x); }
        }

        private static void CreditsScreen(object __instance)
        {
            try
            {
                if (!UnderRailWorks.CreditsScreen.Created.Any) return;
                var built = new CreditsScreenBuilt { Root = UiElement.Of((euz)__instance) };
                UnderRailWorks.CreditsScreen.Created.Run(h => h(built));
            }
            catch (Exception x) { PatchGuard.Failed("Ui.CreditsScreen", x); }
        }

        // The options window last built.
        internal static t1 CurrentOptions;
        /// <summary>
        /// CurrentOptions is set before the handler check, so it holds the latest window even when
        /// no mod listens.
        /// </summary>
        internal static void Options(t1 options)
        {
            CurrentOptions = options;

            if (!OptionsScreen.Created.Any) return;
            var built = new OptionsScreenBuilt { Window = UiElement.Of(options) };
            OptionsScreen.Created.Run(h => h(built));
        }

        /// <summary>
        /// Runs as a postfix after the game's per-frame Update; a null GameTime counts as zero
        /// seconds elapsed in every call below.
        /// </summary>
        private static void Updated(GameTime __0)
        {
            // Each of these has its own guard: one of them throwing must not keep the others
            // from running, or a single bad mod would freeze every keybind.
            try { WorksHealth.Tick(); } catch (Exception x) { Guard.Failed("health", x); }

            try { FnaMode.Ready(); } catch (Exception x) { Guard.Failed("graphics", x); }
            try { ModProblems.Tick(); } catch (Exception x) { Guard.Failed("mods", x); }

            // Log lines reach their observers here.
            try { Observers.Deliver(); } catch (Exception x) { Guard.Failed("log", x); }

            // Runs before the rest of the list, so anything later here that reads Input sees this
            // frame's readings and edges.
            try { Input.Tick(); } catch (Exception x) { Guard.Failed("input", x); }
            try { Keybinds.Tick(); } catch (Exception x) { Guard.Failed("keybinds", x); }
            try { UiWindows.Tick(); } catch (Exception x) { Guard.Failed("windows", x); }
            try { Windows.Tick(); } catch (Exception x) { Guard.Failed("windows", x); }
            try { FeatsWaiting.Tick(); } catch (Exception x) { Guard.Failed("feats", x); }
            try { ModManager.Tick(); } catch (Exception x) { Guard.Failed("mods screen", x); }
            try { ModOptions.Tick(); } catch (Exception x) { Guard.Failed("options", x); }
            try { AssetStore.Apply(); } catch (Exception x) { Guard.Failed("textures", x); }
            try { World.FollowTick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("follow", x); }
            try { ControlHooks.SettleTick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("settle", x); }
            try { Character.WalkTick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("walk", x); }
            try { TalkHooks.Tick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("talk", x); }
            try { Profiler.Tick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("perf", x); }
            try { Online.Tick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("online", x); }
            try { Keybinds.CheckGameKeys(); } catch (Exception x) { Guard.Failed("keys", x); }
            try { AbilityBars.Tick(); } catch (Exception x) { Guard.Failed("abilities", x); }
            try { Widgets.Tick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("ui", x); }
            try { Triggers.Tick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("triggers", x); }
            try { UnderRailWorks.Hud.FlowTick(); } catch (Exception x) { Guard.Failed("hud", x); }
            try { UiTextBox.Poll(); } catch (Exception x) { Guard.Failed("ui", x); }
            try { Saves.Tick(); } catch (Exception x) { Guard.Failed("saves", x); }
            try { InventoryEventHooks.Tick(); } catch (Exception x) { Guard.Failed("stacks", x); }
            try { ModReloader.Tick(__0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds); } catch (Exception x) { Guard.Failed("reload", x); }

            // The mods' per-frame event, guarded on its own.
            {
                // Computed once and shared, so every update handler sees the same seconds for the
                // frame.
                var every = __0 == null ? 0 : __0.ElapsedGameTime.TotalSeconds;
                try
                {
                    if (GameEvents.Update.Any)
                    {
                        // Only built when the event has a handler.
                        var u = new GameUpdate { Seconds = every };
                        GameEvents.Update.Run(h => h(u));
                    }
                }
                catch (Exception x) { Guard.Failed("update", x); }
            }

            // Runs last, after the mods' update handlers, so it sees whatever they did this frame.
            try { Keybinds.After(); } catch (Exception x) { Guard.Failed("keybinds", x); }
        }
    }
}
