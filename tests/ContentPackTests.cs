/*
 * Content packs (D4): a mod's content/*.json, every kind of entry, in one run of the game from its
 * start with the content probe (tests/ProbeMod/ContentProbe.cs): the pack's rat stands in the yard,
 * the guard's dialog carries the pack's option, which starts the pack's quest, whose trigger gives
 * the pack's item, whose trigger applies the pack's status; the guard sells and the locker holds
 * the pack's entries, the pack's recipe crafts, the mod's own words (section, condition, effect,
 * trigger event) work in its pack, works.content lists what the pack changed, and a bad file's
 * errors are the mod's.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Class fixture that launches the game once for all of ContentPackTests; it has no Dispose
    /// because the folders are deleted by the using block in the constructor, after the output, log
    /// and index are read.
    /// </summary>
    public sealed class ContentPackRun
    {
        public readonly string Output, Log, Index;

        const string World = @"{
  ""text"": { ""ui/cp_hello"": ""Hello from the pack."" },
  ""quests"": [ { ""id"": ""rats"", ""text"": ""Clear the yard of rats."", ""xp"": 10 } ],
  ""dialogs"": { ""chat"": { ""nodes"": { ""hi"": { ""text"": ""A rat that talks."", ""options"": [ { ""text"": ""Odd."", ""do"": [ { ""setFlag"": ""talked"" } ] } ] } } } },
  ""placements"": [ { ""id"": ""cpack.rat"", ""zone"": ""yard"", ""area"": ""Yard"", ""x"": 3, ""y"": 6, ""blueprint"": ""characters\\Rat"", ""name"": ""Pack Rat"", ""dialog"": ""chat"" } ],
  ""dialogPatches"": { ""characters\\guard"": {
    ""add"": [ { ""at"": ""greet"", ""text"": ""Any work?"", ""goto"": ""work"" } ],
    ""nodes"": { ""work"": { ""text"": ""Rats. Kill them."", ""do"": [ { ""startQuest"": ""rats"" } ], ""next"": ""@greet"" } },
    ""change"": [ { ""at"": ""greet"", ""option"": ""bye"", ""remove"": true } ] } },
  ""triggers"": [
    { ""on"": ""zoneEntered"", ""zone"": ""yard"", ""do"": [ { ""setFlag"": ""entered"" } ] },
    { ""on"": ""questChanged"", ""quest"": ""rats"", ""state"": ""Active"", ""do"": [ { ""give"": ""works.cpack.blade"" } ] },
    { ""on"": ""cpack.poke"", ""if"": { ""cpack.odd"": true }, ""do"": [ { ""cpack.note"": ""poked"" } ] },
    { ""on"": ""itemAdded"", ""item"": ""works.cpack.blade"", ""once"": true, ""id"": ""sturdy"", ""do"": [ { ""effect"": ""sturdy"", ""turns"": 5 } ] } ],
  ""cpack.notes"": [ { ""text"": ""a note"" } ],
  ""statuses"": [ { ""id"": ""sturdy"", ""name"": ""Sturdy"", ""icon"": ""sturdy"", ""bonuses"": [ { ""ability"": ""Strength"", ""by"": 2 } ] } ]
}";

        const string Items = @"{
  ""items"": [ { ""id"": ""blade"", ""base"": ""weapons\\Knife"", ""name"": ""Pack Blade"", ""value"": 99 } ],
  ""itemEdits"": [ { ""path"": ""weapons\\ThrowingKnife"", ""name"": ""Edited Knife"", ""value"": 77 } ],
  ""stores"": [ { ""store"": ""guard"", ""item"": ""weapons\\ThrowingKnife"", ""count"": 2 } ],
  ""loot"": [ { ""item"": ""traps\\BearTrap"", ""container"": true } ],
  ""recipes"": [ { ""id"": ""blade"", ""name"": ""Pack Blade"", ""result"": ""works.cpack.blade"", ""slots"": [ { ""label"": ""Metal"", ""code"": ""currency.sc"" } ] } ],
  ""music"": [ { ""add"": ""packsong"", ""file"": ""song.ogg"" }, { ""replace"": ""theme"", ""file"": ""song.ogg"" } ],
  ""sounds"": [ { ""id"": ""click"", ""file"": ""click.wav"" } ]
}";

        const string Bad = @"{ ""items"": [ { ""id"": ""nobase"" } ], ""stores"": [ { ""store"": ""guard"", ""item"": ""weapons\\NoSuchGun"" } ], ""gadgets"": [] }";

        public ContentPackRun()
        {
            using (var f = new Folders(true))
            {
                var mod = Path.Combine(f.Mods, "cpack");
                f.Mod("cpack", "{\"id\": \"cpack\", \"works\": \"0.0.1\", \"entry\": \"ContentProbe.Start\"}");
                File.Copy(f.ProbeMod, Path.Combine(mod, "ProbeMod.dll"));
                // The pack's audio files are copies of the game's own theme and click, so they are
                // valid files without being built here.
                File.Copy(Path.Combine(f.Game, "data", "music", "theme.ogg"), Path.Combine(mod, "song.ogg"));
                File.Copy(Path.Combine(f.Game, "data", "sounds", "click.wav"), Path.Combine(mod, "click.wav"));
                Directory.CreateDirectory(Path.Combine(mod, "content"));
                File.WriteAllText(Path.Combine(mod, "content", "world.json"), World);
                File.WriteAllText(Path.Combine(mod, "content", "items.json"), Items);
                File.WriteAllText(Path.Combine(mod, "content", "bad.json"), Bad);
                f.Environment["UNDERRAILWORKS_TEST"] = "1";
                // The order matters: the coin is given before crafting, cp.world runs before and
                // after the dialogs so "talked False; quest NotStarted" can be compared with
                // "talked True; quest Active", and cp.poke runs twice so the second can find the
                // first's note.
                f.Launch("", "works.newgame", "works.accept Hero", "works.give currency\\StygianCoin 5", "cp.world",
                    "cp.talk Pack Rat", "cp.choose 0", "cp.talk Guard", "cp.choose 1", "cp.lines", "cp.world", "cp.items",
                    "cp.trade", "cp.locker", "cp.craft", "cp.poke", "cp.poke", "works.content", "cp.reload", "", "", "", "cp.world");
                Output = f.Output;
                Log = f.WorksLog;
                // Read here, inside the using block, because the index file lies under the
                // temporary folder that Dispose deletes.
                Index = File.ReadAllText(Path.Combine(f.Works, "UnderRailWorks-content.txt"));
            }
        }
    }

    public class ContentPackTests : IClassFixture<ContentPackRun>
    {
        readonly ContentPackRun run;

        public ContentPackTests(ContentPackRun run) { this.run = run; }

        [Fact]
        public void D4_WorldContentIsInTheZoneAndTheDialogs()
        {
            Assert.Contains("world: placed cpack.rat in yard/Yard at 3,6", run.Log);
            Assert.Contains("zone yard; here Guard, Hero, Pack Rat; entered True; talked False; quest NotStarted; text Hello from the pack.", run.Output);
            // After a save and a load the pack's rat stands there once.
            Assert.Single(Regex.Matches(run.Output.Substring(run.Output.IndexOf("saved True, load True")), "Pack Rat"));
            Assert.Contains("A rat that talks. [Odd.]", run.Output);
            Assert.Contains("Halt. State your business. [Who are you?/Any work?] | Rats. Kill them. []", run.Output);
        }

        [Fact]
        public void D4_QuestsTriggersAndStatusesFollowFromTheDialog()
        {
            Assert.Contains("talked True; quest Active", run.Output);
            Assert.Contains("bag Stygian Coin x5, Pack Blade x1;", run.Output);
            // The 7 includes the +2 Strength of the sturdy status, applied by the itemAdded
            // trigger when the quest's blade reached the bag.
            Assert.Contains("sturdy True strength 7", run.Output);
        }

        [Fact]
        public void D4_ItemsStoresLootRecipesAndAudioReachTheGame()
        {
            Assert.Contains("blade Pack Blade 99; edited Edited Knife 77;", run.Output);
            // "Edited Knife x2" comes from the stores entry's count of 2 and the itemEdits entry's
            // new name.
            Assert.Contains("trade True, wares Stygian Coin x60, Knife x1, Bandage x5, Edited Knife x2", run.Output);
            Assert.Contains("locker True, holds Bandage, Bear Trap", run.Output);
            // Two blades: one given by the questChanged trigger, one made by the pack's recipe.
            Assert.Contains("known Pack Blade; plans Pack Blade True; craft done; blades 2", run.Output);
            Assert.Contains("audio: 2 songs and 1 sounds from mods", run.Log);
            Assert.Contains("music: opened song.ogg", run.Log);
        }

        [Fact]
        public void D4_AModsOwnSectionsConditionsEffectsAndTriggersAreThePacksAndTheIndexListsItsContent()
        {
            // The first poke finds one note (odd) and adds another; the second finds two.
            Assert.Contains("notes a note, poked", run.Output);
            // With two notes the count is even, the "cpack.odd" condition fails and the second
            // poke adds nothing.
            Assert.DoesNotContain("poked, poked", run.Output);
            Assert.Contains("weapons\\ThrowingKnife = weapons.throwingknife (Edited Knife)", run.Index);
            // Carriage returns are removed so the section header and its first line match with
            // either line ending.
            Assert.Contains("[status effects] codes for StatusEffects.Apply\nmod:cpack.sturdy", run.Index.Replace("\r", ""));
        }

        [Fact]
        public void D4_ABadPacksErrorsAreTheModsAndTheRestLoads()
        {
            Assert.Contains("error: mods: cpack: content pack content/bad.json: item 1 (\"nobase\"): missing \"base\"", run.Log);
            Assert.Contains("error: mods: cpack: content pack content/bad.json: unknown section \"gadgets\"", run.Log);
            Assert.Contains("error: mods: cpack: content pack content/bad.json: no item \"weapons\\NoSuchGun\"", run.Log);
            // world.json's 11 entries still load although bad.json, in the same content folder,
            // has errors.
            Assert.Contains("content: cpack/content/world.json: 11 entries", run.Log);
        }
    }
}
