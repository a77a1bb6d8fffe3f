/*
 * Combat, abilities, AI and stealth (F1-F4), played from the game's start with a test mod
 * (tests/ProbeMod/CombatProbe.cs): a fight with a hostile rat, a fight of the guard alone, a mod
 * ability, a status effect, a noise, picking the guard's pocket and the zone's trap, and the turn,
 * damage, reload and weapon switch events, a mirror and a freeze.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// One game session per test class: the constructor sets up the mod, plays one scripted run and
    /// keeps the whole console output, which every test reads afterwards.
    /// </summary>
    public sealed class CombatGame : IDisposable
    {
        public readonly string Output;
        /// <summary>
        /// Owns the folders and the launched game; Dispose hands their cleanup back to it.
        /// </summary>
        readonly Folders folders = new Folders(true);

        public CombatGame()
        {
            // The manifest names CombatProbe.Start as the mod's entry point.
            folders.Mod("combat", "{\"id\": \"combat\", \"works\": \"0.0.1\", \"entry\": \"CombatProbe.Start\"}");
            // File.Copy does not overwrite, so the combat folder must not already hold a
            // ProbeMod.dll.
            File.Copy(folders.ProbeMod, Path.Combine(folders.Mods, "combat", "ProbeMod.dll"));
            // Each blank line is one console line with no command; sixty sit before the first
            // combat.report, and ten around each freeze command.
            var wait = Enumerable.Repeat("", 60);
            // The order matters: the rat is spawned hostile after the mirror, and the attack runs
            // with misses forced on before the blanks and the first report.
            var typed = new[] { "works.newgame", "works.accept Hero", "combat.bar", "combat.watch", "combat.events", "combat.gun", "combat.mirror", "works.spawn characters\\Rat hostile", "combat.status",
                "combat.noise", "combat.steal 0", "combat.steal 1", "combat.trap", "combat.miss on", "combat.attack", "combat.miss off" }
                .Concat(wait).Concat(new[] { "combat.report", "combat.hero", "combat.guard" }).Concat(wait.Take(10))
                .Concat(new[] { "combat.freeze on" }).Concat(wait.Take(10)).Concat(new[] { "combat.freeze off" })
                .Concat(new[] { "works.memory Guard", "combat.kill Guard", "combat.report" });
            // Set before Launch so it is in place when the game starts.
            folders.Environment["UNDERRAILWORKS_TEST"] = "1";
            // The run must exit with code 0, or the fixture throws and every test in the class
            // fails.
            Assert.Equal(0, folders.Launch("", typed.ToArray()));
            Output = folders.Output;
        }

        // The counts the probe reported after the rat's fight, and at the end.
        public string Fought { get { return Output.Split('\n').First(l => l.StartsWith("report: ")); } }
        /// <summary>
        /// First and Last throw when no report line exists; with two combat.report commands, Fought
        /// is the one after the rat's fight and Last the one after the guard's kill.
        /// </summary>
        public string Last { get { return Output.Split('\n').Last(l => l.StartsWith("report: ")); } }

        public void Dispose() { folders.Dispose(); }
    }

    /// <summary>
    /// xUnit builds a single CombatGame for all these tests, so the game runs once and each test
    /// only reads its output.
    /// </summary>
    public class CombatTests : IClassFixture<CombatGame>
    {
        readonly CombatGame game;

        public CombatTests(CombatGame game) { this.game = game; }

        [Fact]
        public void AFightRunsToADeathAndTheGuardFightsAlone()
        {
            Assert.Contains("attack True, in combat True, rat health 100", game.Output);
            foreach (var counted in new[] { "died Rat = 1;", "dying = 1;", "ended = 1;", "in combat False" }) Assert.Contains(counted, game.Fought);
            // Both tick counts need only be numbers; their values are not checked.
            Assert.Matches("tick = \\d+; tick in combat = \\d+;", game.Fought);
            Assert.Contains("joined True, player fighting False", game.Output);
            Assert.Contains("killed, in combat False", game.Output);
            // The final report still lists the rat's death next to the guard's, each once.
            Assert.Contains("died Guard = 1; died Rat = 1;", game.Last);
        }

        [Fact]
        public void AModAbilitySpendsPointsAndCoolsDown()
        {
            Assert.Contains("jab  40 False = 1;", game.Fought);
            // Its cooldown of two turns runs out as rounds pass: used again in the third round, not the second.
            Assert.Contains("jab again in round 3:  40 False = 1;", game.Fought);
            Assert.DoesNotContain("jab again in round 2", game.Fought);
            // Needs at least two uses: a digit from 2 to 9, or any number of two or more digits,
            // such as 12.
            Assert.Matches("used = ([2-9]|\\d\\d+);", game.Fought);
            // The bar stands at the bottom of the 1920x1080 screen, and a click on a slot uses its ability.
            Assert.Contains("bar at 910,958", game.Output);
            Assert.Contains("poke = 1;", game.Fought);
        }

        [Fact]
        public void CombatEventsFireOnTheGamesActionsAndTheirChangesCount()
        {
            Assert.Contains("switch True True, True False; reload True, rounds in the bag 0", game.Output);
            // Entries ending in "= " check only that the event was counted, not how often.
            foreach (var counted in new[] { "reloaded = 1; reloading Pistol with Round = 1;", "switching to primary = 1; switching to secondary = 1;",
                "round 1 ended = 1;", "round 2 ended = 1;", "started = 1;", "turn ends Hero = ", "turn ends Rat = ", "turn of Hero ap 50 = ",
                "resolved Hero hit, lost 0 = ", "resolved Rat missed = " })
                Assert.Contains(counted, game.Fought);
            Assert.Contains("hero health 100 of 100", game.Output);
            Assert.Contains("turn of Guard ap 57 = ", game.Last);
        }

        [Fact]
        public void AMirrorRefusesAndShowsAFightAndAFrozenFightStandsStill()
        {
            Assert.Contains("mirror: teleport False, applied True; shown True, round 4, turn of Guard ap 20, hero ap 30; cleared True", game.Output);
            var frozen = System.Text.RegularExpressions.Regex.Match(game.Output, "frozen True, guard turns (\\d+)");
            // The guard must have taken at least one turn before the freeze.
            Assert.True(frozen.Success && frozen.Groups[1].Value != "0");
            // The count reported with frozen False must equal the one with frozen True, so no
            // guard turn passed while frozen.
            Assert.Contains("frozen False, guard turns " + frozen.Groups[1].Value, game.Output);
        }

        [Fact]
        public void NpcsChooseTargetsAndAct()
        {
            Assert.Contains("acting Rat Attack = ", game.Fought);
            Assert.Contains("choose Rat = ", game.Fought);
            Assert.Contains("flee True = ", game.Fought);
            Assert.Contains("turn Rat = ", game.Fought);
            // The guard's turns and actions show up only in the last report, after the rat's
            // fight.
            Assert.Contains("turn Guard = ", game.Last);
            Assert.Contains("acting Guard Attack = ", game.Last);
            Assert.Contains("Guard remembers Hero [", game.Output);
            Assert.Contains("target Hero", game.Output);
        }

        [Fact]
        public void NoiseIsHeardPocketsArePickedAndTrapsFound()
        {
            Assert.Contains("heard: Rat, Guard", game.Output);
            // Steal 0 and steal 1 each target a slot of the guard's pocket; this checks the coins
            // taken.
            Assert.Contains("pickpocket True, coins 10", game.Output);
            Assert.Contains("caught = 1;", game.Fought);
            Assert.Contains("stolen Stygian Coin = 1;", game.Fought);
            Assert.Contains("traps 1, revealed True, disarm True", game.Output);
            Assert.Contains("disarm Success = 1;", game.Fought);
            Assert.Contains("spotted = 1;", game.Fought);
        }
    }
}
