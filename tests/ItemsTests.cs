/*
 * Items, gear, trade (I1-I8), in one run of the game from its start with the items probe
 * (tests/ProbeMod/ItemsProbe.cs): the player uses and throws items, drags them about the
 * inventory window with the mouse, splits a stack, picks the locker, crafts and trades, loots the
 * crate with the mouse and leaves bags on the ground, and the
 * probe's handlers see the game's own actions and change them.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UnderRailWorks.Tests
{
    public sealed class ItemsRun : IDisposable
    {
        readonly Folders f = new Folders(true);
        public readonly string[] Lines;

        public ItemsRun()
        {
            f.Mod("items", "{\"id\": \"items\", \"works\": \"0.0.1\", \"entry\": \"ItemsProbe.Start\"}");
            File.Copy(f.ProbeMod, Path.Combine(f.Mods, "items", "ProbeMod.dll"));
            f.Environment["UNDERRAILWORKS_TEST"] = "1";
            f.Launch("", "works.newgame", "works.accept Hero", "works.give consumables\\Bandage 5", "works.give weapons\\Knife",
                "works.give weapons\\ThrowingKnife 2", "works.give currency\\StygianCoin 20", "items.use",
                "items.open", "items.mouse Knife", "items.hovered",
                "items.mouse Knife down", "items.mouse slot:0 down", "items.mouse slot:0 up",
                "items.mouse Throwing Knife down", "items.mouse ground down", "items.mouse ground up",
                "items.moveas bag:consumables.bandage|25|5 slot:2", "items.places",
                "items.mouse Bandage shift", "items.mouse Bandage up", "items.mouse ok down", "items.mouse ok up", "items.bag",
                "items.locker", "items.craft", "items.bag", "items.trade",
                "items.crate", "items.loot Stygian Coin down", "items.loot Stygian Coin up", "items.loot Bandage down", "items.loot Bandage up", "items.crateleft", "items.owner", "items.ground", "items.log");
            Lines = f.Output.Split('\n').Select(l => l.Trim()).ToArray();
        }

        public string Line(string start) { return Lines.FirstOrDefault(l => l.StartsWith(start)) ?? ""; }
        public string Last(string start) { return Lines.LastOrDefault(l => l.StartsWith(start)) ?? ""; }
        public string Log { get { return Line("log: "); } }

        public void Dispose() { f.Dispose(); }
    }

    public class ItemsTests : IClassFixture<ItemsRun>
    {
        readonly ItemsRun run;

        public ItemsTests(ItemsRun run) { this.run = run; }

        [Fact]
        public void I1_UsingThrowingTooltipsAndDroppingFireOnTheGamesActions()
        {
            // The cancelled bandage isn't used; the knife thrown at the guard lands on his tile.
            Assert.Equal("bandage False, thrown True", run.Line("bandage "));
            Assert.Contains("using Bandage; using Throwing Knife; landing Throwing Knife at {X:6 Y:4}", run.Log);
            Assert.Equal("hovered Knife; tooltip Knife | Weight: 0.5 | probed", run.Line("hovered "));
            Assert.Contains("dropping Throwing Knife", run.Log);
            Assert.DoesNotContain("Throwing Knife", run.Line("places "));
        }

        [Fact]
        public void I2_GivenItemsAndMoneyAreInTheBag()
        {
            Assert.Contains("gave 5 Bandage", run.Lines);
            Assert.Contains("Stygian Coin x20, Bandage x1; money 20;", run.Line("bag "));
        }

        [Fact]
        public void I3_CellsMoveAndSplitThroughTheHooks()
        {
            Assert.Contains("moving Knife bag:weapons.knife|20|1 > slot:0", run.Log);
            // The cancelled move leaves the bandages in the bag.
            Assert.Equal("moveas not now", run.Line("moveas "));
            Assert.Contains("moving Bandage bag:consumables.bandage|25|5 > slot:2", run.Log);
            Assert.StartsWith("places slot:0=Knife x1, bag:consumables.bandage|25|5=Bandage x5", run.Line("places "));
            Assert.Contains("splitting Bandage 1", run.Log);
            Assert.StartsWith("bag Bandage x4, Stygian Coin x20, Bandage x1", run.Line("bag "));
        }

        [Fact]
        public void I4_DraggingToTheWeaponCellEquips()
        {
            Assert.Contains("equipping Knife", run.Log);
            Assert.EndsWith("weapon Knife", run.Line("bag "));
        }

        [Fact]
        public void I5_TheLockerIsPickedWithTheModsBonus()
        {
            // Opening it tries the lock first, and fails; picking it with the bonus opens it.
            Assert.Contains("picked Lockpicking skill 0 bonus 0 success False; picked Lockpicking skill 0 bonus 10 success True", run.Log);
            Assert.StartsWith("locker opened False, picked True, opened True", run.Line("locker "));
        }

        [Fact]
        public void I5_TheCrateIsLootedWithTheMouseTheLockerIsTheGuardsAndBagsGoOnTheGround()
        {
            Assert.Equal("crate used True, shown True, holds Stygian Coin, Bandage", run.Line("crate used "));
            // The coins' taking is cancelled, so they stay in the crate; the bandages come to the bag.
            Assert.Contains("opening Crate for Hero; opened Crate first True; taking Stygian Coin by Hero; taking Bandage by Hero; taken Bandage from Crate", run.Log);
            Assert.Equal("crate holds Stygian Coin x25; bandages in the bag 7", run.Line("crate holds "));
            // The locker is the guard's: the player taking from it is a theft the guard would see.
            Assert.Equal("locker owned True, the player's False, the guard's True, witnesses Guard; crate owned False, witnesses 0", run.Line("locker owned "));
            Assert.Equal("dropped Knife loot bag True; bag 0b0e0f00-0000-4000-8000-000000000001 loot bag True at 3,3 holds Bandage, put True", run.Line("dropped "));
            Assert.Contains("put Bandage into the bag", run.Log);
        }

        [Fact]
        public void I6_AKnownBlueprintCraftsFromItsComponents()
        {
            Assert.Equal("blueprints KnifeBlueprint; learnt True; known Knife; craft done", run.Line("blueprints "));
            Assert.Contains("crafting Knife", run.Log);
            Assert.Equal("bag Bandage x4, Bandage x1, Stygian Coin x10, Knife x1; money 10; weapon Knife", run.Last("bag "));
        }

        [Fact]
        public void I7_TradeOpensWithTheGuard()
        {
            // Closing gives the offers back: the player's 5 coins to the player, the 2 bandages taken to the guard's stock.
            Assert.Equal("trade True True, buying 2 consumables.bandage, offered True, closed True; money 10, the guard's bandages 5", run.Line("trade "));
            Assert.Contains("trading with Guard", run.Log);
        }

        [Fact]
        public void I8_TheLockersLootIsRolledWithTheModsEntry()
        {
            Assert.Contains("rolling Bandage, Knife; generated Bandage, Knife", run.Log);
            Assert.EndsWith("holds Bandage, Knife", run.Line("locker "));
        }
    }
}
