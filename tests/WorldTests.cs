/*
 * The character, rules, world, party and zone jobs (W1-W5), used as a mod uses them: one game run
 * from the start with the test mod's world.* commands (tests/ProbeMod/WorldProbe.cs) typed in,
 * each Fact reading what that run printed and logged. "wait:N" stands for N frames passing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace UnderRailWorks.Tests
{
    public sealed class WorldRun : System.IDisposable
    {
        public readonly string Output, Log;

        public WorldRun()
        {
            using (var f = new Folders(true))
            {
                f.Mod("world", "{\"id\": \"world\", \"works\": \"0.0.1\", \"entry\": \"WorldProbe.Start\"}");
                File.Copy(f.ProbeMod, Path.Combine(f.Mods, "world", "ProbeMod.dll"));
                Directory.CreateDirectory(Path.Combine(f.Mods, "world", "data", "Maps"));
                File.WriteAllText(Path.Combine(f.Mods, "world", "data", "Maps", "cave.uz"), "Area=Cave 4 4\nGround=0 0 4 4\nEntry=1 1\n");
                f.Environment["UNDERRAILWORKS_TEST"] = "1";
                var lines = new[] {
                    "works.newgame", "world.tab", "works.accept Hero", "world.tiles", "world.sheet", "world.rules", "world.levels", "world.exits", "world.members", "world.talk",
                    // W4: the guard, 4 tiles off, holds the party back; within 3 it lets it go.
                    "world.party on", "world.travel street FromYard", "world.wait", "world.where",
                    "world.walk Guard 3 3", "wait:40", "world.where Guard", "world.travel street FromYard", "world.wait", "world.where",
                    "world.party off",
                    // W1: a walk in the street.
                    "world.walked player 4 4", "wait:40", "world.where",
                    // W5: a bag left in the street, the exit back to the yard, the street's pack, the yard's edge after a second there.
                    "world.drop", "world.use world.exit.door", "world.wait", "world.where", "world.export street", "world.export nowhere",
                    "world.sleep 1100", "world.walk player 10 8", "wait:40", "world.where",
                    // W1: in a fight, a walk on the player's turn costs points; the rat waits.
                    "world.fight", "wait:40", "world.points",
                    // W1: the rat, taken under control, holds its turn until it is ended for it.
                    "world.control", "wait:10", "world.turn",
                    // W5: another new game has no street stored until the pack is imported; then the bag lies there.
                    "world.quit", "wait:5", "works.newgame", "works.accept Hero", "wait:5", "world.export street",
                    "world.import", "world.travel street FromYard", "world.wait", "world.bags",
                    // W1, W3: a character from the player's file; the player speaks and uses the bag, it follows him.
                    "world.acts", "wait:40", "world.seen",
                    // W5: the mod's cave, under the id Zones.Add gave, holds the exit placed there.
                    "world.travel world.cave In", "world.wait", "world.where", "world.use world.exit.cave", "world.wait", "world.where",
                    // W3: a travel to no zone leaves the player where he is, the yard not announced again.
                    "world.travel nowhere Entry", "wait:3" };
                f.Launch("", lines.SelectMany(l => l.StartsWith("wait:") ? Enumerable.Repeat("world.wait", int.Parse(l.Substring(5))) : new[] { l }).ToArray());
                Output = f.Output;
                Log = f.WorksLog;
            }
        }

        public void Dispose() { }
    }

    public class WorldTests : IClassFixture<WorldRun>
    {
        readonly WorldRun run;

        public WorldTests(WorldRun run) { this.run = run; }

        [Fact]
        public void W1_SkillsExperienceAndWalking()
        {
            Assert.Contains("stealth 20, xp 120", run.Output);
            Assert.Contains("walk Hero: True\nHero at 1,4 in street\nHero at 4,4 in street", run.Output.Replace("\r", ""));
            Assert.Contains("rat moves: False, player walks: True, ap 50", run.Output);
            Assert.Contains("ap 47", run.Output);
        }

        [Fact]
        public void W1_CharacterActionsTakeEffectSpawnsAreToldAndAControlledOneWaits()
        {
            Assert.Contains("sheet: strength 5, export True, replace True, strength 9; hostile True Hostile, then False; merchant of guard, talks True; says Hello; ability True; use True", run.Output);
            Assert.Contains("spawned Guard with the zone; spawned Hero with the zone;", run.Output);
            Assert.Contains("; spawned Rat;", run.Output);
            Assert.Contains("talk True, closed True", run.Output);
            Assert.Contains("; dialog characters\\guard;", run.Output);
            Assert.Contains("; spawned Hero; attack on Hero resolved; used Container", run.Output);
            Assert.Contains("control: True, end True\nturn of Rat, ended True, turn of Hero", run.Output.Replace("\r", ""));
        }

        [Fact]
        public void W3_ObjectUsesAreToldAndAFollowerFollows()
        {
            Assert.Contains("used Fixture by Hero", run.Output);
            Assert.Contains("used Container by Hero; follower close", run.Output);
            Assert.Contains("tiles Prop Door Floor Floor", run.Output);
        }

        [Fact]
        public void W2_FeatRequirementsAndEveryBonusCount()
        {
            Assert.Contains("feat at strength 5: False (needs ", run.Output);
            Assert.Contains("at 6: True; agility 7, perception 6, will 8, stealth 27", run.Output);
        }

        [Fact]
        public void W2_ModStatsLevelsFeatsAndEffectsAsTheGameDoesThem()
        {
            Assert.Contains("tabs: Abilities,Skills,Other,", run.Output);
            Assert.Contains("grit 7, scavenging 11; can level True/True at 50 xp of 50, gain True, level 2, skill points +7, feat points +2;"
                + " agility 5, sharp again: Refused, perception 5", run.Output);
            Assert.Contains("world: gained Nimble", run.Log);
            Assert.Contains("world: level points at 2: skill 40", run.Log);
            Assert.Contains("world: lost Nimble", run.Log);
            Assert.Contains("world: applied Sharp", run.Log);
            Assert.Contains("world: removed Sharp", run.Log);
        }

        [Fact]
        public void W3_TravelMovesThePlayerToTheEntry()
        {
            Assert.Contains("travel: True\nHero at 1,4 in street", run.Output.Replace("\r", ""));
            var nowhere = run.Log.IndexOf("leaving yard for nowhere");
            Assert.True(nowhere > 0);
            Assert.DoesNotContain("zone loaded", run.Log.Substring(nowhere));
        }

        [Fact]
        public void W4_APartyLeavesOnlyTogether()
        {
            Assert.Contains("party: Hero, Guard\ntravel: True\nHero at 2,2 in yard", run.Output.Replace("\r", ""));
            Assert.Contains("Guard at 3,3 in yard", run.Output);
        }

        [Fact]
        public void W4_AMembersColourActingAndSafeguards()
        {
            Assert.Contains("colour True, Guard plays, player Guard, after none, safeguards False, killed by a script, spared True", run.Output);
            Assert.Contains("party: a script would have killed Guard (a party member): spared", run.Log);
        }

        [Fact]
        public void W5_ExitsMoveThePlayerAndAZoneExportsAndImports()
        {
            Assert.Contains("use: True\nHero at 10,5 in yard\nexport: street\nexport: none", run.Output.Replace("\r", ""));
            Assert.Contains("walk Hero: True\nHero at 1,4 in street\nrat moves", run.Output.Replace("\r", ""));
            Assert.Equal(4, Regex.Matches(run.Log, "leaving (yard for street|street for yard)").Count);
            Assert.Contains("accepted\nexport: none\nimport: True\ntravel: True\nbags: DroppedItem Bandage*2", run.Output.Replace("\r", ""));
            Assert.Contains("travel: True\nHero at 1,1 in world.cave\nuse: True\nHero at 10,5 in yard", run.Output.Replace("\r", ""));
        }
    }
}
