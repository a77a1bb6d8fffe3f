/*
 * The programs and Works' start, run as a player runs them: the launcher against a copy of the
 * laid-out game (P1, P2, P3, P5), a mod loading (M1) and the console (C1, C2).
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace UnderRailWorks.Tests
{
    // A mod's patcher for the P3 test: it adds a type to the game.
    public static class TestPatcher
    {
        public static void Patch(ModuleDefinition module)
        {
            module.Types.Add(new TypeDefinition("", "PatchedByTestMod", TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object));
        }
    }

    // A mod's patcher that fails: the game is built again without it.
    public static class ThrowingPatcher
    {
        /// <summary>
        /// Throws before changing the module, so the game is built again without this patcher.
        /// </summary>
        public static void Patch(ModuleDefinition module) { throw new System.InvalidOperationException("broken patcher"); }
    }

    /// <summary>
    /// No fixture: each test makes its own folders, so launches and caches are not shared between
    /// tests.
    /// </summary>
    public class GameTests
    {
        [Fact]
        public void LaunchBuildsTheCacheOnceAndRunsTheGameWithWorks()
        {
            using (var f = new Folders(true))
            {
                // The first launch builds UnderRailWorks.cache; the second, with nothing changed,
                // finds it up to date.
                Assert.Equal(0, f.Launch());
                Assert.Contains("patched the game into UnderRailWorks.cache", f.LauncherLog);
                var cache = Path.Combine(f.Works, "UnderRailWorks.cache");
                foreach (var file in new[] { "UnderRail.Game.exe", "stamp.txt", "sfmlnet-audio-2.dll", "sfmlnet-window-2.dll", "0Harmony.dll" })
                    Assert.True(File.Exists(Path.Combine(cache, file)), file);
                // A fresh copy has no mods: Folders skips the laid-out game's Mods folder and
                // creates it empty.
                Assert.Contains("mods: none installed", f.WorksLog);
                Assert.Equal(0, f.Launch());
                Assert.Contains("patched game up to date", f.LauncherLog);
            }
        }

        [Fact]
        public void UnsupportedGameStartsStockAndIsToldOnceAWeek()
        {
            using (var f = new Folders(true))
            {
                f.Environment["UNDERRAILWORKS_TEST_UNPATCHABLE"] = "1";
                // Main returns 22355; a Linux process's exit status keeps its low 8 bits.
                Assert.Equal(22355 & 0xFF, f.Launch());
                Assert.Contains("doesn't support this version of UnderRail yet", f.LauncherLog);
                // A second launch within the week still exits with 22355's low byte but only logs
                // that the note isn't shown again.
                Assert.Equal(22355 & 0xFF, f.Launch());
                Assert.Contains("not shown again before", f.LauncherLog);
            }
        }

        /// <summary>
        /// Both patcher mods get this test assembly as TestPatcher.dll; the "patcher" field of
        /// mod.json picks which type in it runs.
        /// </summary>
        void PatcherMod(Folders f, string id, string type)
        {
            f.Mod(id, "{\"id\": \"" + id + "\", \"works\": \"0.0.1\", \"patcher\": \"" + type + "\"}");
            Directory.CreateDirectory(Path.Combine(f.Mods, id, "patchers"));
            File.Copy(typeof(TestPatcher).Assembly.Location, Path.Combine(f.Mods, id, "patchers", "TestPatcher.dll"));
        }

        [Fact]
        public void ModPatcherChangesTheBuiltGameAndAFailingOneIsLeftOut()
        {
            using (var f = new Folders(true))
            {
                PatcherMod(f, "pm", "UnderRailWorks.Tests.TestPatcher");
                PatcherMod(f, "broken", "UnderRailWorks.Tests.ThrowingPatcher");
                Assert.Equal(0, f.Launch());
                Assert.Contains("patcher pm (UnderRailWorks.Tests.TestPatcher): ran", f.LauncherLog);
                Assert.Contains("patcher broken (UnderRailWorks.Tests.ThrowingPatcher): failed, left out", f.LauncherLog);
                // patchers.txt holds tab-separated lines; the failed patcher's line starts with
                // its id and "failed".
                Assert.Contains("broken\tfailed\t", File.ReadAllText(Path.Combine(f.Works, "UnderRailWorks.cache", "patchers.txt")));
                // The using block closes the module so the file isn't held open when Folders
                // deletes the folder.
                using (var game = ModuleDefinition.ReadModule(Path.Combine(f.Works, "UnderRailWorks.cache", "UnderRail.Game.exe")))
                    Assert.NotNull(game.GetType("PatchedByTestMod"));
            }
        }

        [Fact]
        public void FailedRebuildRunsTheLastPatchedGameOfTheSameFiles()
        {
            using (var f = new Folders(true))
            {
                // The first launch leaves a good cache; adding a patcher mod then needs a rebuild,
                // which the MISSINGNAME setting makes fail, and the launch still exits 0 on the
                // last patched game.
                Assert.Equal(0, f.Launch());
                PatcherMod(f, "pm", "UnderRailWorks.Tests.TestPatcher");
                f.Environment["UNDERRAILWORKS_TEST_MISSINGNAME"] = "x";
                Assert.Equal(0, f.Launch());
                Assert.Contains("couldn't patch the game: this game version isn't supported", f.LauncherLog);
                Assert.Contains("running the last patched game", f.LauncherLog);
            }
        }

        [Fact]
        public void ModsPathFromTheCommandLineIsTheModsFolder()
        {
            using (var f = new Folders(true))
            {
                // Moving Mods away leaves only the folder given by --mods-path; HelloMod recreates
                // Mods/hello, and the move puts hello in profile, so the mod is found only through
                // that path.
                var managed = Path.Combine(f.Game, "profile");
                Directory.Move(f.Mods, managed);
                f.HelloMod();
                Directory.Move(Path.Combine(f.Mods, "hello"), Path.Combine(managed, "hello"));
                Assert.Equal(0, f.Launch("--mods-path=" + managed, "hello"));
                Assert.Contains("Hello, Underrail!", f.Output);
                Assert.Contains("from " + managed, f.WorksLog);
            }
        }

        [Fact]
        public void ModsLoadEachWayAndTheirCommandsAnswer()
        {
            using (var f = new Folders(true))
            {
                f.HelloMod();
                f.Mod("probe", "{\"id\": \"probe\", \"works\": \"0.0.1\"}");
                f.Mod("probe-entry", "{\"id\": \"probe-entry\", \"works\": \"0.0.1\", \"entry\": \"ProbeEntry.Start\"}");
                foreach (var mod in new[] { "probe", "probe-entry" }) File.Copy(f.ProbeMod, Path.Combine(f.Mods, mod, "ProbeMod.dll"));
                Assert.Equal(0, f.Launch("", "hello Hero", "works.mods"));
                Assert.Contains("Hello, Hero!", f.Output);
                Assert.Contains("Hello 1.0.0: loaded", f.Output);
                var log = f.WorksLog;
                Assert.Contains("mods: loaded hello 1.0.0", log);
                Assert.Contains("mods: probe: OnLoad ran with mod.probe", log);
                Assert.Contains("mods: probe: post-load ran", log);
                Assert.Contains("mods: probe-entry: entry ran", log);
                Assert.Contains("mods: 3 of 3 installed loaded", log);
            }
        }

        [Fact]
        public void CrashesAreToldNamingTheModWhoseCodeFailed()
        {
            using (var f = new Folders(true))
            {
                f.Environment["UNDERRAILWORKS_TEST_CRASH"] = "1";
                Assert.Equal(1, f.Launch());
                Assert.Contains("UnderRail stopped with an error: InvalidOperationException: test: a crash at the game's start", f.LauncherLog);
                f.Environment.Remove("UNDERRAILWORKS_TEST_CRASH");
                f.Mod("console", "{\"id\": \"console\", \"works\": \"0.0.1\", \"entry\": \"ConsoleProbe.Start\"}");
                File.Copy(f.ProbeMod, Path.Combine(f.Mods, "console", "ProbeMod.dll"));
                Assert.NotEqual(0, f.Launch("", "console.crash"));
                Assert.Contains("UnderRail stopped with an error: InvalidOperationException: mod thread broke (from console's code", f.LauncherLog);
            }
        }

        [Fact]
        public void ConsoleListsCommandsAndGivesUsage()
        {
            using (var f = new Folders(true))
            {
                // "works" lists the commands, "works.give" without arguments prints its usage as
                // an error, and "nonsense" is an unknown line.
                Assert.Equal(0, f.Launch("", "works", "works.give", "nonsense"));
                Assert.Contains("[cmd]works.give[/cmd]", f.Output);
                Assert.Contains("[error]works.give <item path> [count]", f.Output);
            }
        }
    

        [Fact]
        public void NewGameAcceptedThenGivenItemsLandInTheBag()
        {
            using (var f = new Folders(true))
            {
                f.Mod("probe", "{\"id\": \"probe\", \"works\": \"0.0.1\"}");
                File.Copy(f.ProbeMod, Path.Combine(f.Mods, "probe", "ProbeMod.dll"));
                f.Environment["UNDERRAILWORKS_TEST"] = "1";
                // The first give comes before any game exists and must fail with "[error]no game";
                // the second comes after the accepted new game.
                Assert.Equal(0, f.Launch("", "works.give currency\\StygianCoin 2", "works.newgame", "works.accept Hero", "works.give currency\\StygianCoin 2", "probe.bag", "works.health"));
                // Lines are trimmed, which also strips a "\r", and empty ones dropped; the first
                // five must be exactly these in this order.
                Assert.Equal(new[] { "[error]no game", "character creation", "accepted", "gave 2 Stygian Coin", "bag: Stygian Coin x2" },
                    f.Output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(5).ToArray());
                // Every engine-fix and interface hook group installed on the stand-in game.
                Assert.Contains("parts that didn't start: none; game members not found: 0; patch errors: 0", f.Output);
                // The game's achievement goes through SteamBridge to the helper program.
                Assert.Contains("helper: SetAchievement NEW_GAME -> 1", f.WorksLog);
            }
        }
    }
}
