/*
 * Stand-in for the game's type evh (not the real game): the inventory window, over a character's
 * sheet. Its cells: a gear cell (cqy) for each gear slot, the weapons first, a bag view (b3w) with
 * a cell (dkk) for each stack in the bag, and the ground beside it (b3g). Each drawn frame it
 * follows the mouse: an item picked up in a cell with the left button goes where the button is let
 * go (c69.a); picked up with Shift held on a bag cell, it starts a split of the stack instead. A
 * popup shown over the screen takes the mouse. The bag view's cells are made again when the bag
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Rules.Characters;
using TimelapseVertigo.UI.Controls;

public class evh : a9t
{
    private readonly au2 sheet;
    private readonly b3w bag;
    private readonly List<coh> shown = new List<coh>();
    private ButtonState button;
    private cqy picked;

    /// <summary>How big a cell is, and how many a row of the bag view has.</summary>
    private const int Cell = 40, Row = 8;

    public evh(au2 sheet)
    {
        this.sheet = sheet;
        d(new esj(Cell * Row + 20, 400));
        if (sheet == null) return;
        var gear = sheet.w();
        var slots = new List<KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>>
        {
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Weapon", gear.j()[WeaponKey.Primary]),
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Weapon 2", gear.j()[WeaponKey.Secondary]),
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Helmet", gear.g()),
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Armor", gear.l()),
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Belt", gear.e()),
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Boots", gear.f()),
            new KeyValuePair<string, TimelapseVertigo.Rules.Items.ItemSlot<coh>>("Shield", gear.h()),
        };
        for (int i = 0; i < slots.Count; i++)
        {
            var cell = new PlayerGearItemSlotControl<coh>(slots[i].Value, slots[i].Key);
            Place(this, cell, 10 + i * Cell, 10, Cell, Cell);
        }
        bag = new b3w(sheet.m());
        Place(this, bag, 10, 20 + Cell, Cell * Row, Cell * 6);
        Place(this, new b3g(sheet), 10, 30 + Cell * 7, Cell * Row, Cell);
        Fill();
    }

    /// <summary>The character whose window it is.</summary>
    public au2 a()
    {
        return sheet;
    }

    private static void Place(euz parent, euz child, int x, int y, int width, int height)
    {
        child.g(new Point(x, y));
        child.d(new esj(width, height));
        parent.aox(child);
    }

    /// <summary>A bag cell for each stack in the bag.</summary>
    private void Fill()
    {
        foreach (var old in bag.al().ToList()) bag.g(old);
        shown.Clear();
        shown.AddRange(bag.x().z2());
        for (int i = 0; i < shown.Count; i++)
        {
            var cell = new dkk();
            cell.a(shown[i]);
            Place(bag, cell, i % Row * Cell, i / Row * Cell, Cell, Cell);
        }
    }

    /// <summary>The shown cell under the mouse, or null.</summary>
    private cqy Under(MouseState mouse)
    {
        return Cells(this).LastOrDefault(c => c.iz(mouse));
    }

    private static IEnumerable<cqy> Cells(euz control)
    {
        foreach (var child in control.al().ToList())
        {
            if (child is cqy) yield return (cqy)child;
            foreach (var cell in Cells(child)) yield return cell;
        }
    }

    /// <summary>Follows the mouse (an item picked up, let go, a split started), then draws.</summary>
    public override void iv(e6d time, cp9 context)
    {
        var popups = bjn.b() == null ? null : bjn.b().aaw();
        if (sheet != null && (popups == null || !popups.al().Any(c => c.aw())))
        {
            var mouse = Mouse.GetState();
            if (mouse.LeftButton == ButtonState.Pressed && button != ButtonState.Pressed)
            {
                var cell = Under(mouse);
                bool shift = Keyboard.GetState().IsKeyDown(Keys.LeftShift) || Keyboard.GetState().IsKeyDown(Keys.RightShift);
                if (cell is dkk && shift) ((dkk)cell).StartSplit();
                else if (cell != null && cell.x6() != null) picked = cell;
            }
            else if (mouse.LeftButton != ButtonState.Pressed && button == ButtonState.Pressed && picked != null)
            {
                var from = picked;
                picked = null;
                var onto = Under(mouse);
                ebk to = onto != null ? onto.anr() : al().OfType<ebk>().Cast<euz>().LastOrDefault(c => c.iz(mouse)) as ebk;
                if (to != null && onto != from) c69.a(from.yh(), to, from.x6(), false);
            }
            button = mouse.LeftButton;
        }
        if (sheet != null && !shown.SequenceEqual(bag.x().z2())) Fill();
        base.iv(time, context);
    }
}
