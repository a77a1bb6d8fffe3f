/*
 * The Mods screen (M3), its notices (ModProblems), a mod's main menu page (U4), the HUD's parts and
 * events and the options screen's Close (U3), used as a player does with the mouse: one run of
 * the laid-out game with the test mod ModsScreenProbe (tests/ProbeMod/ModsScreenProbe.cs) and three
 * mods to list, one of them needing a mod that isn't there; then a second start.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Lays out one game with four mods and launches it twice. The first launch drives the Mods
    /// screen, profiles, a mod's page, options and a game with the mouse. The second only reads
    /// mods.ini and the loaded list, to see what lasted past a restart. xUnit builds this once for
    /// every ModsScreenTests test and disposes it after them.
    /// </summary>
    public sealed class ModsScreenRun : System.IDisposable
    {
        internal readonly Folders Game = new Folders(true);
        /// <summary>
        /// Output and Log hold the first launch and Again the second; the tests search them as
        /// text.
        /// </summary>
        public readonly string Output, Log, Again;

        // A click takes two frames (a line each); a popup opened by another's answer one more.
        static IEnumerable<string> Click(string text, int frames = 2)
        {
            // Click("Up") gives "mods.click Up", "mods.seen", "mods.seen"; frames sets how many
            // seen lines follow the click.
            return new[] { "mods.click " + text }.Concat(Enumerable.Repeat("mods.seen", frames));
        }

        static IEnumerable<string> Row(string mod)
        {
            // Picks a mod's row and, like a default click, waits two frames.
            return new[] { "mods.row " + mod, "mods.seen", "mods.seen" };
        }

        public ModsScreenRun()
        {
            // probe carries the test mod. alpha has a name, version, author and description for
            // its card. beta requires ghost, which is never installed. gamma has only the required
            // fields.
            Game.Mod("probe", "{\"id\": \"probe\", \"works\": \"0.0.1\", \"entry\": \"ModsScreenProbe.Start\"}");
            File.Copy(Game.ProbeMod, Path.Combine(Game.Mods, "probe", "ProbeMod.dll"));
            Game.Mod("alpha", "{\"id\": \"alpha\", \"name\": \"Alpha\", \"works\": \"0.0.1\", \"version\": \"1.2.3\", \"author\": \"Ann\", \"description\": \"Alpha changes nothing.\"}");
            Game.Mod("beta", "{\"id\": \"beta\", \"works\": \"0.0.1\", \"requires\": [\"ghost\"]}");
            Game.Mod("gamma", "{\"id\": \"gamma\", \"works\": \"0.0.1\"}");
            // The screen's cards are written to the log at its debug level.
            var ini = Path.Combine(Game.Works, "config", "UnderRailWorks.ini");
            // The leading newline keeps Log=debug on its own line even when the file doesn't end
            // in one.
            File.AppendAllText(ini, "\nLog=debug\n");
            Game.Environment["UNDERRAILWORKS_TEST"] = "1";
            var lines = new List<string> { "mods.button", "mods.seen", "mods.seen" };
            // The notice of beta's trouble opens the screen.
            lines.AddRange(Click("Open Mods", 4).Concat(Row("alpha")).Concat(Row("beta")));
            // Cancel after a switch and a move.
            lines.AddRange(Row("gamma").Concat(Click("Switch off")).Concat(Row("probe")).Concat(Click("Up")).Concat(Click("Cancel")));
            // The reports are read back by position. The mods.ini reports after cancel, alpha
            // switched off, probe moved up, the automatic order and the profile used are entries 0
            // to 4. The loaded lists after cancel, alpha off and the profile are entries 0 to 2.
            lines.AddRange(new[] { "mods.ini", "mods.loaded" });
            lines.AddRange(Click("Mods").Concat(Row("alpha")).Concat(Click("Switch off")).Concat(Click("Accept")));
            lines.AddRange(new[] { "mods.ini", "mods.loaded" });
            lines.AddRange(Click("Mods").Concat(Row("probe")).Concat(Click("Up")).Concat(Click("Accept")));
            lines.Add("mods.ini");
            lines.AddRange(Click("Mods").Concat(Click("Automatic order")).Concat(Click("Accept")));
            lines.Add("mods.ini");
            // A profile saved, gamma switched off, the profile used (gamma on again), then deleted.
            lines.AddRange(Click("Mods").Concat(Click("Profiles...")).Concat(Click("Save as profile...", 3)).Concat(Click("Save")));
            lines.Add("mods.profiles");
            lines.AddRange(Row("gamma").Concat(Click("Switch off")).Concat(Click("Profiles...")).Concat(Click("Use 'My mods'")).Concat(Click("Accept")));
            lines.AddRange(new[] { "mods.ini", "mods.loaded" });
            lines.AddRange(Click("Mods").Concat(Click("Profiles...")).Concat(Click("Delete a profile...", 3)).Concat(Click("My mods")).Concat(Click("Cancel")));
            // This second mods.button report shows the button's colour once all the changes are
            // made.
            lines.AddRange(new[] { "mods.profiles", "mods.button" });
            lines.AddRange(Click("Probe Page").Concat(Click("Page Button")).Concat(Click("Back")));
            lines.AddRange(Click("Options").Concat(new[] { "mods.closeoptions" }));
            // After the menus a new game starts, the HUD is reported, and Escape opens the in-game
            // menu. Quit then gets four frames.
            lines.AddRange(new[] { "works.newgame", "works.accept Hero", "mods.hud", "mods.seen", "mods.seen", "works.findtext Probe", "mods.key Escape", "mods.seen", "mods.seen" });
            lines.AddRange(Click("Quit", 4));
            Game.Launch("", lines.ToArray());
            Output = Game.Output;
            Log = Game.WorksLog;
            // Output and Log are taken first, and this second launch's output becomes Again.
            Game.Launch("", "mods.ini", "mods.loaded");
            Again = Game.Output;
        }

        public void Dispose() { Game.Dispose(); }
    }

    public class ModsScreenTests : IClassFixture<ModsScreenRun>
    {
        readonly ModsScreenRun run;
        public ModsScreenTests(ModsScreenRun run) { this.run = run; }

        /// <summary>
        /// Lines are trimmed and kept in output order, so Said("mods.ini")[2] is the third mods.ini
        /// report. Trimming also makes a report with an empty list read as the bare prefix.
        /// </summary>
        string[] Said(string start) { return run.Output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(start)).ToArray(); }

        [Fact]
        public void M3_TheMainMenusModsButtonOpensTheScreenWhoseCardTellsAboutTheModPicked()
        {
            Assert.Contains("clicked Mods", run.Output);
            Assert.Contains("mods screen: card alpha: Alpha  1.2.3 by Ann ", run.Log);
            Assert.Contains("Alpha changes nothing.", run.Log);
            Assert.Contains("mods screen: icon alpha: the Works logo (it has no icon.png)", run.Log);
            Assert.Contains("mods screen: card beta: beta Needs UnderRailWorks 0.0.1 or newer Not loaded: needs ghost (not installed)", run.Log);
        }

        [Fact]
        public void M3_CancelLeavesEverythingAsItWas()
        {
            Assert.Equal("mods.ini: none", Said("mods.ini")[0]);
            Assert.Equal("loaded: alpha,gamma,probe", Said("loaded")[0]);
        }

        [Fact]
        public void M3_AModSwitchedOffAndAcceptedStaysOffAfterARestart()
        {
            Assert.Equal("mods.ini: alpha=0", Said("mods.ini")[1]);
            Assert.Equal("loaded: gamma,probe", Said("loaded")[1]);
            // Again comes from the second launch, so alpha's switch-off outlived the restart.
            Assert.Contains("loaded: gamma,probe", run.Again);
        }

        [Fact]
        public void M3_AMovedOrderIsKeptInModsIniAndTheAutomaticOrderDropsIt()
        {
            // Moving probe up records an explicit @order, and the automatic order removes it
            // again.
            Assert.Equal("mods.ini: alpha=0 @order=probe,gamma", Said("mods.ini")[2]);
            Assert.Equal("mods.ini: alpha=0", Said("mods.ini")[3]);
            Assert.Contains("mods: load order set (next start): the mods' own", run.Log);
        }

        [Fact]
        public void M3_ProfilesAreSavedUsedAndDeletedThroughTheScreen()
        {
            var profiles = Said("profiles:");
            // The profile was saved and then deleted, so the second report lists none.
            Assert.Equal(new[] { "profiles: My mods", "profiles:" }, profiles);
            // Using the profile writes its name into mods.ini, which shows in the fifth report.
            Assert.Contains("@profile=My mods", Said("mods.ini")[4]);
            Assert.Equal("loaded: gamma,probe", Said("loaded")[2]);
        }

        [Fact]
        public void ModProblems_AMissingRequirementTurnsTheModsButtonRedAndItsNoticeOpensTheScreen()
        {
            // Both reports show the same red, the second made after every change, because beta
            // still needs ghost.
            Assert.Equal(new[] { "mods button {R:230 G:60 B:40 A:255}", "mods button {R:230 G:60 B:40 A:255}" }, Said("mods button"));
            Assert.Contains("mods: the main menu's Mods button is red: 1 problem", run.Log);
            Assert.Contains("mods: told the player: Not loaded: beta.", run.Log);
            Assert.Contains("mods: the notice closed (Open Mods)", run.Log);
        }

        [Fact]
        public void U4_AModsMainMenuPageOpensFromItsButtonAndCloses()
        {
            Assert.Contains("page opened; page button; page closed", run.Output);
        }

        [Fact]
        public void U3_OptionsScreenCloses()
        {
            Assert.Contains("options screen", run.Output);
            Assert.Contains("options closed True, main menu True", run.Output);
        }

        [Fact]
        public void U3_AModsHudPartsShowInAGameAndTheHudsEventsAreHeard()
        {
            Assert.Contains("hud parts: Probe part,Box", run.Output);
            Assert.Contains("\"Probe part\" at", run.Output);
            Assert.Contains("hud created; hud destroyed", run.Output);
        }
    }
}
