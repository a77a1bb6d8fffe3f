/*
 * The content probe (ContentPackTests): cp.* commands that look at what the mod's content pack
 * (content/*.json, written by the test) put into the game, and act as the player would to reach
 * the rest: talk to the guard and answer, trade with him, pick the locker, craft,
 * and fire the mod's own trigger event.
 */
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks;

public static class ContentProbe
{
    /// <summary>
    /// Both lists only grow: lines keeps every dialog line shown, and notes keeps the text the
    /// pack's section and effect add.
    /// </summary>
    static readonly List<string> lines = new List<string>(), notes = new List<string>();
    /// <summary>
    /// Every trigger the pack declares with the mod's event is kept here, so "cp.poke" can fire
    /// them all.
    /// </summary>
    static readonly List<PackTrigger> pokes = new List<PackTrigger>();

    public static void Start(WorksMod mod)
    {
        // Each line is stored with its options joined by "/", for example "Hello [Yes/No]".
        Dialogs.LineShown.Add(mod, l => lines.Add(l.Text + " [" + string.Join("/", l.Options.Select(o => o.Text)) + "]"));
        // Every lock attempt gets a bonus of 100, so that "cp.locker" can pick the lock.
        Locks.ModifyAttempt.Add(mod, a => a.Bonus = 100);
        // The pack's own words: a section, a condition, an effect and a trigger event of the mod's.
        ContentPack.AddSection(mod, "cpack.notes", s => s.Each("note", n => notes.Add(n.Text("text"))));
        // True while the count is odd: after one note it holds, after two it does not.
        ContentPack.AddCondition(mod, "cpack.odd", a => () => notes.Count % 2 == 1);
        // The effect adds the text given under its own "cpack.note" key each time it runs.
        ContentPack.AddEffect(mod, "cpack.note", a => () => notes.Add(a.Text("cpack.note")));
        ContentPack.AddTrigger(mod, "cpack.poke", t => pokes.Add(t));
        Commands.Add(mod, "cp.poke", "cp.poke: fire the mod's trigger event", a =>
        {
            // Firing runs whatever the pack tied to the event, and the notes joined after that
            // show what it added.
            pokes.ForEach(t => t.Fire());
            return "notes " + string.Join(", ", notes);
        });
        // The save is made and then loaded back straight away, and the answer gives both results.
        Commands.Add(mod, "cp.reload", "cp.reload: a save, loaded back", a => "saved " + SaveGames.SaveNow("cpack") + ", load " + SaveGames.Load("cpack"));
        Commands.Add(mod, "cp.world", "cp.world: the zone, who is in it, the pack's flags, quest and text", a =>
            "zone " + World.ZoneId + "; here " + string.Join(", ", World.Characters.Select(c => c.Name)) +
            "; entered " + Variables.Global.Get("cpack.entered", false) +
            "; talked " + Variables.Global.Get("cpack.talked", false) + "; quest " + Quests.State("cpack.rats") +
            "; text " + Text.Get("ui/cp_hello"));
        Commands.Add(mod, "cp.talk", "cp.talk <name>: talk to that character beside it", a =>
        {
            // The words are joined with spaces, so "cp.talk Old Guard" looks for "Old Guard";
            // First throws if no one has that name.
            var who = World.Characters.First(c => c.Name == string.Join(" ", a));
            // The player is put one tile to the left of the character, at the same row, before the
            // talk starts.
            World.Player.TeleportTo((int)who.Position.X - 1, (int)who.Position.Y);
            return "talk " + TalkAs.Talk(World.Player, who, l => { }, () => { });
        });
        Commands.Add(mod, "cp.choose", "cp.choose <n>: answer the n-th option", a => "chose " + TalkAs.Choose(int.Parse(a[0])));
        Commands.Add(mod, "cp.lines", "cp.lines: the dialog lines shown", a => "lines: " + string.Join(" | ", lines));
        Commands.Add(mod, "cp.items", "cp.items: the bag, the pack's item and the edited one, the status", a =>
        {
            var p = World.Player;
            // PathOf gives the path used for the definition, while the blade count below uses
            // CodeOf.
            var blade = Items.Definition(Items.PathOf(mod, "blade"));
            var edited = Items.Definition("weapons\\ThrowingKnife");
            return "bag " + string.Join(", ", p.Inventory.Items.Select(i => i.Name + " x" + i.Stacks)) +
                "; blade " + blade.Name + " " + blade.Value + "; edited " + edited.Name + " " + edited.Value +
                "; sturdy " + p.HasStatusEffect("mod:cpack.sturdy") + " strength " + p.Ability("Strength");
        });
        Commands.Add(mod, "cp.trade", "cp.trade: the guard's wares while trading", a =>
        {
            var guard = World.Characters.First(c => c.Name == "Guard");
            bool open = Trade.Open(guard);
            string wares = string.Join(", ", guard.Merchant.Stock.Select(i => i.Name + " x" + i.Stacks));
            Trade.Close();
            return "trade " + open + ", wares " + wares;
        });
        Commands.Add(mod, "cp.locker", "cp.locker: pick and open the locker", a =>
        {
            var locker = World.Containers.First(c => c.Name == "Locker");
            // The result of the pick is not used; what Open then gives shows whether the lock gave
            // way.
            locker.Lock.TryPick(World.Player);
            return "locker " + locker.Open() + ", holds " + string.Join(", ", locker.Items.Select(i => i.Name));
        });
        Commands.Add(mod, "cp.craft", "cp.craft: the pack's recipe, from a coin", a =>
        {
            var p = World.Player;
            var coin = p.Inventory.Items.First(i => i.Code == "currency.sc");
            var known = string.Join(", ", Crafting.ModRecipes.Where(r => r.Known).Select(r => r.Name));
            var plans = string.Join(", ", Crafting.Plans(p).Where(r => r.FromMod).Select(r => r.Name + " " + r.CanCraft));
            // The coin is given as the "Metal" ingredient by its key; a null result counts as
            // done, and any other value is shown as is.
            var result = Crafting.CraftAs(p, "works_cpack_blade", new Dictionary<string, string> { { "Metal", ItemMoves.KeyOf(coin) } });
            return "known " + known + "; plans " + plans + "; craft " + (result ?? "done") + "; blades " + p.Inventory.Count(Items.CodeOf(mod, "blade"));
        });
    }
}
