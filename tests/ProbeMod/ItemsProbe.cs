/*
 * The items probe (ItemsTests): handlers on the item, move, lock, craft and loot hooks that note
 * what the game does and change some of it, and items.* commands that act as the player would:
 * use and throw, open the inventory, move the mouse over its cells and drag, split (clicking the
 * popup's OK), pick the locker, craft, trade, use the crate and take from its window with the
 * mouse, ask whose the locker is, drop on the ground and make a loot bag. items.log prints what the handlers saw.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks;

/// <summary>
/// Start registers handlers on the item, move, split, equip, lock, craft, loot, trade and container
/// hooks. Each appends to seen, and some also change the action: using or moving a Bandage is
/// cancelled, taking a Stygian Coin is cancelled, every lock attempt after the first gets a bonus
/// of 10, and containers named Locker get a Knife rule in their loot. The items.* commands act as
/// the player through the API. The mouse commands find a cell in the game's element tree through
/// Where, Cells or a direct search and set a single FNA mouse state, so pressing and releasing take
/// two commands. items.log prints seen.
/// </summary>
public static class ItemsProbe
{
    static readonly List<string> seen = new List<string>();
    /// <summary>
    /// The last tooltip passed to the EditTooltip callback, read line by line by items.hovered.
    /// </summary>
    static ItemTooltip tip;
    /// <summary>
    /// Counts lock attempts across the whole session.
    /// </summary>
    static int picks;

    public static void Start(WorksMod mod)
    {
        Items.Using.Add(mod, u => { seen.Add("using " + u.Item.Name); if (u.Item.Name == "Bandage") u.Cancel(); });
        Items.Landing.Add(mod, u => seen.Add("landing " + u.Item.Name + " at " + u.Tile));
        Items.Dropping.Add(mod, d => seen.Add("dropping " + d.Item.Name));
        Items.EditTooltip(mod, t => { t.AddLine("probed"); tip = t; });
        ItemMoves.Moving.Add(mod, m => { seen.Add("moving " + m.Item.Name + " " + m.From + " > " + m.To); if (m.Item.Name == "Bandage") m.Cancel(); });
        ItemMoves.Splitting.Add(mod, s => seen.Add("splitting " + s.Item.Name + " " + s.Stacks));
        Equipment.Equipping.Add(mod, e => seen.Add("equipping " + e.Item.Name));
        // The first attempt sees 0 and gets no bonus; each later one gets 10. If Open tries the
        // lock, as items.locker's help says, TryPick is the second attempt and carries the bonus.
        Locks.ModifyAttempt.Add(mod, a => { if (picks++ > 0) a.Bonus = 10; });
        Locks.Attempted.Add(mod, r => seen.Add("picked " + r.Kind + " skill " + r.Skill + " bonus " + r.Bonus + " success " + r.Success));
        Crafting.Attempting.Add(mod, a => seen.Add("crafting " + a.Recipe.Name));
        // The rule applies only to rolls whose container is named Locker.
        Loot.Add(mod, r => r.Container != null && r.Container.Name == "Locker", "weapons\\Knife", 1);
        Loot.Rolling.Add(mod, r => seen.Add("rolling " + string.Join(", ", r.Items.Select(i => i.Name))));
        Loot.Generated.Add(mod, t => seen.Add("generated " + string.Join(", ", t.Added.Select(i => i.Name))));
        Trade.Opened.Add(mod, t => seen.Add("trading with " + t.Merchant.Name));

        Commands.Add(mod, "items.use", "items.use: a bandage on oneself, a throwing knife at the guard", a =>
        {
            var p = World.Player;
            var guard = World.Characters.First(c => c.Name == "Guard");
            // Of throws if the player carries no Bandage or no Throwing Knife.
            return "bandage " + Items.Use(p, Of("Bandage"), null) + ", thrown " + Items.Use(p, Of("Throwing Knife"), guard);
        });
        Commands.Add(mod, "items.open", "items.open: the inventory window", a => "inventory " + Windows.Open(Window.Inventory));
        Commands.Add(mod, "items.mouse", "items.mouse <item|slot:n|ground|ok> [down|up|shift]: the mouse over that cell (or the split popup's OK)", a =>
        {
            // The last word chooses the button and defaults to "up" when it is not one of the
            // three.
            var button = new[] { "down", "up", "shift" }.Contains(a[a.Count - 1]) ? a[a.Count - 1] : "up";
            // Every word equal to the button word is dropped, not just the last one.
            var place = string.Join(" ", a.Where(w => w != button));
            var at = Where(place);
            if (at == null) return "no " + place;
            // "shift" holds LeftShift and presses the left button as well; the other words empty
            // the keyboard.
            Keyboard.SetState(button == "shift" ? new KeyboardState(Keys.LeftShift) : new KeyboardState());
            // "down" and "shift" press the left button and "up" releases it; the wheel and the
            // other buttons are left neutral.
            Mouse.SetState(new MouseState(at.Value.X, at.Value.Y, 0, button == "up" ? ButtonState.Released : ButtonState.Pressed,
                ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            return "mouse at " + place;
        });
        Commands.Add(mod, "items.hovered", "items.hovered: the hovered item and its tooltip", a =>
            "hovered " + (Items.Hovered == null ? "nothing" : Items.Hovered.Name) + "; tooltip " + (tip == null ? "none" : string.Join(" | ", Enumerable.Range(0, tip.LineCount).Select(tip.Line))));
        // MoveAs returns null on success, which prints as "moved".
        Commands.Add(mod, "items.moveas", "items.moveas <from> <to>", a => "moveas " + (ItemMoves.MoveAs(World.Player, a[0], a[1]) ?? "moved"));
        Commands.Add(mod, "items.places", "items.places: the player's places", a =>
            "places " + string.Join(", ", ItemMoves.Places(World.Player).Where(kv => kv.Value != null).Select(kv => kv.Key.Split(' ')[0] + "=" + kv.Value.Name + " x" + kv.Value.Stacks)));
        Commands.Add(mod, "items.bag", "items.bag: the bag, the money and what is worn", a =>
        {
            var p = World.Player;
            return "bag " + string.Join(", ", p.Inventory.Items.Select(i => i.Name + " x" + i.Stacks)) + "; money " + p.Inventory.Money
                + "; weapon " + (p.Equipment[EquipSlot.PrimaryWeapon] == null ? "none" : p.Equipment[EquipSlot.PrimaryWeapon].Name);
        });
        Commands.Add(mod, "items.locker", "items.locker: open the locker (its lock tried first), pick it (with a bonus), open it", a =>
        {
            var locker = World.Containers.First(c => c.Name == "Locker");
            // Tried before picking, then again after, so the result shows the difference the pick
            // made.
            bool opened = locker.Open();
            bool picked = locker.Lock.TryPick(World.Player);
            return "locker opened " + opened + ", picked " + picked + ", opened " + locker.Open() + ", holds " + string.Join(", ", locker.Items.Select(i => i.Name));
        });
        Commands.Add(mod, "items.craft", "items.craft: learn the knife and craft it from coins", a =>
        {
            var p = World.Player;
            var all = string.Join(", ", Crafting.All.Select(r => r.Id));
            bool learnt = Crafting.Learn("Knife");
            // The coins, by their item code, go in as the Metal ingredient through KeyOf.
            var coins = p.Inventory.Items.First(i => i.Code == "currency.sc");
            var result = Crafting.CraftAs(p, "KnifeBlueprint", new Dictionary<string, string> { { "Metal", ItemMoves.KeyOf(coins) } });
            return "blueprints " + all + "; learnt " + learnt + "; known " + string.Join(", ", Crafting.Known.Select(r => r.Name)) + "; craft " + (result ?? "done");
        });
        Commands.Add(mod, "items.trade", "items.trade: trade with the guard: 2 of his bandages taken and 5 coins offered, then the window closed", a =>
        {
            var guard = World.Characters.First(c => c.Name == "Guard");
            // A buy line is sent through ProbeMouse.Reply and its trimmed reply is added to the
            // result before the coins are offered.
            var opened = "trade " + Trade.Open(guard) + " " + Trade.IsOpen + ", " + ProbeMouse.Reply("works.tradebuy consumables.bandage 2").Trim() + ", offered " + Trade.Offer(Of("Stygian Coin"), 5);
            // Money and the guard's bandage stacks are read after Close, to show what the trade
            // left behind.
            return opened + ", closed " + Trade.Close() + "; money " + World.Player.Inventory.Money + ", the guard's bandages " + guard.Merchant.Stock.Where(i => i.Code == "consumables.bandage").Sum(i => i.Stacks);
        });
        // Only the Crate is logged, so other containers opening make no entries.
        Containers.Opening.Add(mod, o => { if (o.Container.Name == "Crate") seen.Add("opening Crate for " + o.Character.Name); });
        Containers.Opened.Add(mod, o => { if (o.Container.Name == "Crate") seen.Add("opened Crate first " + o.FirstTime); });
        Containers.ItemTaking.Add(mod, t => { seen.Add("taking " + t.Item.Name + " by " + t.Character.Name); if (t.Item.Name == "Stygian Coin") t.Cancel(); });
        Containers.ItemTaken.Add(mod, t => seen.Add("taken " + t.Item.Name + " from " + t.Container.Name));
        Commands.Add(mod, "items.crate", "items.crate: the player uses the crate", a =>
        {
            var crate = World.Containers.First(c => c.Name == "Crate");
            return "crate used " + crate.Open() + ", shown " + (Container.Shown == crate) + ", holds " + string.Join(", ", crate.Items.Select(i => i.Name));
        });
        Commands.Add(mod, "items.loot", "items.loot <item> <down|up>: the mouse on the loot window's cell for that item", a =>
        {
            var text = string.Join(" ", a.Take(a.Count - 1));
            // The window is the last c15 among the children of aau(); a cell matches when its ai()
            // equals the item text built from every word but the last.
            var window = bjn.b().aau().al().OfType<c15>().LastOrDefault();
            var cell = window == null ? null : window.al().FirstOrDefault(c => c.ai() == text);
            if (cell == null) return "no " + text;
            // The mouse goes to the cell's centre, pressed only when the last word is "down".
            Mouse.SetState(new MouseState(cell.at().X + cell.a3().c / 2, cell.at().Y + cell.a3().d / 2, 0, a[a.Count - 1] == "down" ? ButtonState.Pressed : ButtonState.Released,
                ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            return "mouse at " + text;
        });
        Commands.Add(mod, "items.owner", "items.owner: whose the locker and the crate are, and who would see the player take from them", a =>
        {
            var guard = World.Characters.First(c => c.Name == "Guard");
            var locker = World.Containers.First(c => c.Name == "Locker");
            var crate = World.Containers.First(c => c.Name == "Crate");
            return "locker owned " + locker.IsOwned + ", the player's " + locker.IsOwner(World.Player) + ", the guard's " + locker.IsOwner(guard)
                + ", witnesses " + string.Join(", ", locker.Witnesses(World.Player).Select(c => c.Name))
                + "; crate owned " + crate.IsOwned + ", witnesses " + crate.Witnesses(World.Player).Count;
        });
        Commands.Add(mod, "items.crateleft", "items.crateleft: what the crate holds, and the bandages in the bag", a =>
            "crate holds " + string.Join(", ", World.Containers.First(c => c.Name == "Crate").Items.Select(i => i.Name + " x" + i.Stacks))
            + "; bandages in the bag " + World.Player.Inventory.Items.Where(i => i.Name == "Bandage").Sum(i => i.Stacks));
        Commands.Add(mod, "items.ground", "items.ground: the knife dropped on the ground; a loot bag made at 3,3 and a bandage put in it", a =>
        {
            var p = World.Player;
            var knife = p.Inventory.Items.First(i => i.Name == "Knife");
            var dropped = Containers.DropOnGround(p, knife);
            // Made at tile 3,3 with a fixed id string; when it comes back null the result prints
            // "none".
            var bag = Containers.LootBagAt(3, 3, "0b0e0f00-0000-4000-8000-000000000001");
            var put = bag == null ? null : bag.Put(Of("Bandage"), p);
            return "dropped " + (dropped == null ? "nothing" : string.Join(", ", dropped.Items.Select(i => i.Name)) + " loot bag " + dropped.IsLootBag)
                + "; bag " + (bag == null ? "none" : bag.EntityId + " loot bag " + bag.IsLootBag + " at " + bag.Position.X + "," + bag.Position.Y + " holds " + string.Join(", ", bag.Items.Select(i => i.Name)) + ", put " + (put != null));
        });
        Containers.ItemPut.Add(mod, t => seen.Add("put " + t.Item.Name + " into the bag"));
        Commands.Add(mod, "items.log", "items.log: what the handlers saw", a => "log: " + string.Join("; ", seen));
    }

    /// <summary>
    /// Throws if the player's bag has no item with that name.
    /// </summary>
    static Item Of(string name) { return World.Player.Inventory.Items.First(i => i.Name == name); }

    // The middle of the inventory window's cell holding the item (or the slot, or the ground), or of
    // the split popup's OK button.
    static Point? Where(string place)
    {
        // The split popup is the last tg among the children of aaw(), and its OK button is the
        // first zt inside it.
        var popup = bjn.b().aaw().al().OfType<tg>().LastOrDefault();
        var ok = popup == null ? null : popup.al().OfType<zt>().FirstOrDefault();
        if (place == "ok") return ok == null ? null : (Point?)new Point(ok.at().X + ok.a3().c / 2, ok.at().Y + ok.a3().d / 2);
        // The inventory window is the first evh among the children of aau(); without it nothing
        // but "ok" can be found.
        var window = bjn.b().aau().al().OfType<evh>().FirstOrDefault();
        if (window == null) return null;
        var all = Cells(window).ToList();
        // "ground" is the window's first b3g child. "slot:n" is the n-th cell that is not a dkk,
        // so "slot:0" is the first such cell; int.Parse throws on a non-number. Any other text
        // picks the dkk cell whose x6().agj().az() equals it.
        euz c = place == "ground" ? window.al().OfType<b3g>().FirstOrDefault()
            : place.StartsWith("slot:") ? all.Where(x => !(x is dkk)).ElementAtOrDefault(int.Parse(place.Substring(5)))
            : all.OfType<dkk>().FirstOrDefault(x => x.x6() != null && x.x6().agj().az() == place);
        if (c == null) return null;
        // Every place resolves to the middle of the element it found.
        return new Point(c.at().X + c.a3().c / 2, c.at().Y + c.a3().d / 2);
    }

    /// <summary>
    /// Walks the tree depth first: each cqy child is yielded, and its children are searched too, so
    /// nested cells are found in document order.
    /// </summary>
    static IEnumerable<cqy> Cells(euz c)
    {
        foreach (var child in c.al())
        {
            if (child is cqy) yield return (cqy)child;
            foreach (var x in Cells(child)) yield return x;
        }
    }
}
