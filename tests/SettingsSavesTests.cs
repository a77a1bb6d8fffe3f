/*
 * Settings, keys, saves and new games (S1-S5, G1-G6), from the game's start: one run of the game
 * with the saves probe mod (tests/ProbeMod/SavesProbe.cs) and its console lines, read by a Fact
 * a job.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// One run of the game serves every Fact in SettingsSavesTests. The constructor does all the
    /// work, and the Facts only search the strings it keeps.
    /// </summary>
    public sealed class SavesRun : IDisposable
    {
        readonly Folders F = new Folders(true);
        public readonly string Output, Log;

        public SavesRun()
        {
            // The manifest's entry names SavesProbe.Start inside the ProbeMod.dll copied next to
            // it. Without the DLL copy the mod has no code to start.
            F.Mod("saves", "{\"id\": \"saves\", \"name\": \"Probe\", \"works\": \"0.0.1\", \"entry\": \"SavesProbe.Start\"}");
            File.Copy(F.ProbeMod, Path.Combine(F.Mods, "saves", "ProbeMod.dll"));
            Directory.CreateDirectory(Path.Combine(F.Mods, "saves", "i18n"));
            // This text is what the S5 test expects back as "text=Hello there".
            File.WriteAllText(Path.Combine(F.Mods, "saves", "i18n", "english.json"), "{\"greeting\": \"Hello there\"}");
            F.Environment["UNDERRAILWORKS_TEST"] = "1";
            var ini = Path.Combine(F.Works, "config", "UnderRailWorks.ini");
            // The line is appended, so it follows whatever Folders already wrote to the ini.
            File.AppendAllText(ini, "\nFrameRateFix=1\n");
            // The commands run in this order, and the tests depend on it. F7 is rebound to F8 only
            // after the Works tab has shown F7. The interface steps in WorksTab come before the
            // new games. "Nobody" is made and sent back to the main menu before "Hero" is played,
            // saved, damaged, loaded and recovered. The final "Again Hero" game starts after
            // quitting.
            F.Launch("", new[] { "saves.settings", "saves.window", "saves.expansions", "saves.click Options", "saves.wait", "saves.wait", "saves.options",
                "saves.click Works", "saves.wait", "saves.wait", "saves.section", "saves.wait", "saves.wait", "saves.field", "saves.click Controls", "saves.wait", "saves.wait",
                "saves.click F7", "saves.wait", "saves.wait", "saves.rebind", "saves.rebound", "saves.wait", "saves.wait", "saves.accept" }
                .Concat(WorksTab).Concat(new[] { "saves.window", "saves.goback", "saves.newgame Nobody",
                "saves.newgame Hero", "saves.clock", "saves.wait", "saves.wait", "saves.wait", "saves.clock", "saves.marker", "saves.keep", "works.export", "saves.load", "saves.read",
                "saves.damage", "saves.load", "saves.recovered", "saves.quit", "saves.newgame Again Hero" }).ToArray());
            // Output and Log are read once, after Launch returns. Every Fact sees the same
            // finished run and cannot change it.
            Output = F.Output;
            Log = F.WorksLog;
        }

        // Options -> General: the resolution's long list scrolled and a mode chosen; Options -> Works:
        // interface scale, frame cap, half-pixel and save screenshots changed, accepted and kept; then
        // a scale and frame cap change reverted, and a scale change left to time out.
        static readonly string[] Wait = { "saves.wait", "saves.wait" };
        /// <summary>
        /// Each text becomes "saves.click &lt;text&gt;" followed by the two waits. For example,
        /// Click("A", "B") gives six commands: click A, wait, wait, click B, wait, wait.
        /// </summary>
        static string[] Click(params string[] texts) { return texts.SelectMany(t => new[] { "saves.click " + t }.Concat(Wait)).ToArray(); }
        /// <summary>
        /// The 920 trailing waits leave the last, unaccepted 300% change standing long enough to
        /// time out and be reverted. The test on Keep, Revert and timeout looks for a second
        /// "reverted" line after UiScale=300. The ten wheel and wait pairs scroll the Works tab
        /// down to the screenshot row.
        /// </summary>
        static readonly string[] WorksTab = Click("Options", "1920 x 1080").Concat(new[] { "saves.list", "saves.wheel 1920 x 1080" }).Concat(Wait)
            .Concat(new[] { "saves.list", "saves.unwheel" }).Concat(Click("2496 x 768", "Works")).Concat(new[] { "saves.section first" }).Concat(Wait)
            .Concat(Click("Auto", "200%", "Unlimited", "60 FPS")).Concat(new[] { "saves.tick Half-pixel fix" }).Concat(Wait)
            .Concat(Enumerable.Repeat(new[] { "saves.wheel", "saves.wait" }, 10).SelectMany(w => w)).Concat(new[] { "saves.unwheel", "saves.tick 1080p save screenshots" }).Concat(Wait)
            .Concat(Click("Accept", "Keep", "Options", "Works", "200%", "Auto", "60 FPS", "Unlimited", "Accept", "Revert", "Options", "Works", "200%", "300%", "Accept"))
            .Concat(Enumerable.Repeat("saves.wait", 920)).ToArray();

        /// <summary>
        /// Reads a file from Works' config folder as it stands after the run, for example
        /// UnderRailWorks.ini or the mod's own saves.ini.
        /// </summary>
        public string Config(string name) { return File.ReadAllText(Path.Combine(F.Works, "config", name)); }

        public void Dispose() { F.Dispose(); }
    }

    /// <summary>
    /// xUnit builds one SavesRun before the first Fact in this class, passes it to every instance
    /// and disposes it after the last.
    /// </summary>
    public class SettingsSavesTests : IClassFixture<SavesRun>
    {
        readonly SavesRun run;

        public SettingsSavesTests(SavesRun run) { this.run = run; }

        [Fact] // S1
        public void WorksSettingsFileIsMadeAndRead()
        {
            Assert.Contains("settings: MaxFps=0", run.Output);
            // Contains only proves that a MaxFps=0 line is in the ini at the end of the run,
            // whatever values were set along the way.
            Assert.Contains("MaxFps=0", run.Config("UnderRailWorks.ini"));
        }

        [Fact] // S2
        public void ModSettingsAreKeptInTheModsFile()
        {
            Assert.Contains("colour=red", run.Output);
            Assert.Contains("colour=red", run.Config("saves.ini"));
        }

        [Fact] // S3
        public void WorksTabKeyRowHoldsTheBoundKeyAndAcceptKeepsIt()
        {
            Assert.Contains("options open True, key F7", run.Output);
            Assert.Contains("tab Works, field F7", run.Output);
            Assert.Contains("after the options F8", run.Output);
            // The rebind must not be reported as a Works-tab edit, and the key must never show as
            // unbound.
            Assert.DoesNotContain("saves: edited", run.Log);
            Assert.DoesNotContain("now (none)", run.Log);
        }

        [Fact] // S3
        public void WorksTabRowsChangedWithTheMouseAreWrittenAndTakeEffect()
        {
            foreach (var set in new[] { "UiScale=200", "MaxFps=60", "HalfPixelFix=0", "SaveScreenshots=0" }) Assert.Contains("options: " + set, run.Log);
            Assert.Contains("frame rate: fixed at 60 per second", run.Log);
            Assert.Contains("interface: 200% scale, 2496x768 area at 0,0 on 2496x768, laid out for 1248x384", run.Log);
            Assert.DoesNotContain("half-pixel offset taken out", run.Log);
            // The leading "\n" makes each setting match only at the start of an ini line, not
            // inside a longer key.
            foreach (var set in new[] { "UiScale=200", "HalfPixelFix=0", "SaveScreenshots=0" }) Assert.Contains("\n" + set, run.Config("UnderRailWorks.ini"));
        }

        [Fact] // S3
        public void InterfaceChangeIsKeptOnKeepAndPutBackOnRevertOrTimeout()
        {
            var kept = run.Log.IndexOf("options: interface settings kept");
            var reverted = run.Log.IndexOf("options: interface settings reverted");
            // IndexOf gives -1 when the text is absent, so "kept > 0" fails if Keep never logged.
            // The revert from the Revert button must come after it.
            Assert.True(kept > 0 && reverted > kept);
            // A later "reverted" line after the 300% change is the timeout case. The search starts
            // just past the first revert so it cannot find that one again.
            Assert.True(run.Log.IndexOf("options: interface settings reverted", reverted + 1) > run.Log.IndexOf("options: UiScale=300"));
            Assert.Contains("frame rate: no fixed timestep", run.Log);
            // After every revert, the ini still holds the scale that was kept.
            Assert.Contains("\nUiScale=200", run.Config("UnderRailWorks.ini"));
        }

        [Fact] // R4
        public void ResolutionListHoldsTheMonitorsModesScrollsAndKeepsTheChoice()
        {
            Assert.Contains("30 display modes reported", run.Log);
            Assert.Contains("dropdown opened: 36 rows, box y 44, limit y 540, fits 20", run.Log);
            // Two windows of 20 rows, shifted by one mode, show that the wheel scrolled the list
            // and unwheel brought it back.
            Assert.Contains("list 20 rows, 1408 x 768 to 2496 x 768", run.Output);
            Assert.Contains("list 20 rows, 1472 x 768 to 2560 x 768", run.Output);
            Assert.Contains("resolution changed in game -> 2496x768", run.Log);
            Assert.Contains("\nWidth=2496", run.Config("UnderRailWorks.ini"));
            // The game applies the chosen mode to its window through Works (FnaWindow): borderless at the screen's size, then not.
            Assert.Contains("window borderless True, 1920x1080", run.Output);
            Assert.Contains("window borderless False, 2496x768", run.Output);
        }

        [Fact] // S4
        public void ControlsTabRowRebindsTheKeyFromTheKeyboard()
        {
            Assert.Contains("row F7", run.Output);
            Assert.Contains("keys: Probe (Toggle) now F8 (Options)", run.Log);
            Assert.Contains("saves: changed F7 -> F8", run.Log);
        }

        [Fact] // S5
        public void ModTextsComeFromItsFolder()
        {
            Assert.Contains("text=Hello there", run.Output);
        }

        [Fact] // G1
        public void ModSaveDataComesBackWithTheSave()
        {
            Assert.Contains("visits 3", run.Output);
        }

        [Fact] // G1
        public void BrokenModDataFileIsKeptAsideAndTheCopyInsideTheSaveRestoresIt()
        {
            Assert.Contains("markers here 1", run.Output);
            Assert.Contains("damaged, markers 0", run.Output);
            Assert.Contains("origin probe, visits 3, markers Probe camp, bad True", run.Output);
            Assert.Contains("mod data for 2 mods restored from the copy inside the save", run.Log);
            Assert.Contains("saves: markers changed", run.Log);
        }

        [Fact] // G2
        public void SaveIsWrittenAndLoaded()
        {
            Assert.Contains("saved True", run.Output);
            Assert.Contains("load True", run.Output);
            Assert.Contains("mods: saves: loaded probe1", run.Log);
        }

        [Fact] // G3
        public void NewGameHasItsPlayerAndZonesSettleAfterALoad()
        {
            Assert.Contains("saves: new game, player Hero", run.Log);
            // "Nobody" is cancelled in character creation, so it must never start a game, and no
            // game may start without a player.
            Assert.DoesNotContain("new game, player Nobody", run.Log);
            Assert.DoesNotContain("new game, player none", run.Log);
            // ZoneLoaded, then the frame after ZoneSettled, on a first visit and after a load.
            var first = run.Log.IndexOf("saves: zone loaded: yard (first visit)");
            // The first "settled in yard" anywhere in the log must be the first-visit one found
            // after the first zone load. IndexOf of the shorter text equals that of the longer
            // only when they are the same line.
            Assert.True(first > 0 && run.Log.IndexOf("saves: settled in yard") == run.Log.IndexOf("saves: settled in yard (first visit)", first));
            // The search starts at "loaded probe1", so it finds the zone load that follows loading
            // the save, not the earlier first visit.
            var loaded = run.Log.IndexOf("saves: zone loaded: yard", run.Log.IndexOf("saves: loaded probe1"));
            Assert.True(loaded > 0 && run.Log.IndexOf("saves: settled in yard", loaded) > 0);
        }

        [Fact] // G4
        public void CharacterCreationOpensWithItsOwnBackButton()
        {
            Assert.Contains("world: character creation's Cancel says Go back", run.Log);
            Assert.Contains("back, on the main menu: True", run.Output);
        }

        [Fact] // G5
        public void CreationOffersFeatsCancelsAndImports()
        {
            Assert.Contains("feats LightStep,SteadyAim,ThickSkin", run.Output);
            Assert.Contains("saves: Nobody made in character creation; back to the main menu", run.Log);
            Assert.Contains("saves: imported Hero", run.Log);
        }

        [Fact] // G6
        public void ClockVariablesAndHouseAnswer()
        {
            Assert.Contains("renovated True, saved", run.Output);
            Assert.Contains("var 7, renovated True, clock True", run.Output);
        }

        [Fact] // G6
        public void ExpansionsSwitchOffAndOnAndGameTimeAdvances()
        {
            Assert.Contains("installed xpbl,xphw, off True xpbl heavy duty False, all on True xpbl,xphw", run.Output);
            Assert.Contains("saves: expansions xpbl,xphw -> xpbl", run.Log);
            Assert.Contains("saves: expansions xpbl -> xpbl,xphw", run.Log);
            Assert.Contains("zone var 3, global 0, clock 00:00:00.0", run.Output);
            // The regex requires that the clock has moved from zero to between 0.05 and 0.1
            // seconds, and that "advanced" reports the same range.
            Assert.Matches("zone var 3, global 0, clock 00:00:00\\.0[5-9]\\d*, advanced 00:00:00\\.0[5-9]", run.Output);
        }
    }
}
