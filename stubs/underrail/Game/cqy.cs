/*
 * Stand-in for the game's type cqy (not the real game): an item cell, a control holding one item
 * stack, named after its slot. It is both the place an item is dragged from and dropped on. The
 * look fields (d, e, h, i, r, u) are the ones Works copies from the gear style by name; they are
 * declared under other names and get those names after the build ([GameName]), as the controls
 * also have methods of those names. With the mouse over it the cell is the hovered one (ta) and
 * its item's tooltip is built (cq4) for the window's character.
 */
using System;
using Microsoft.Xna.Framework;

public class cqy : euz, ebk, ta
{
    [GameName("d")] object lookD;
    [GameName("e")] object lookE;
    [GameName("h")] object lookH;
    [GameName("i")] object lookI;
    [GameName("r")] object lookR;
    [GameName("u")] bool lookU;
    Color background;
    string group;
    string slot;
    internal coh item;
    ecs tip;

    /// <summary>The item in the cell; null when empty.</summary>
    public coh x6()
    {
        return item;
    }

    /// <summary>Puts the item in the cell (null empties it).</summary>
    internal virtual void a(coh value)
    {
        item = value;
    }

    /// <summary>The mouse came over the cell: its item's tooltip is built.</summary>
    protected override void ik(object sender, b25 args)
    {
        base.ik(sender, args);
        euz window = this;
        while (window != null && !(window is evh)) window = window.ag();
        tip = item == null ? null : cq4.a(item, window == null ? null : ((evh)window).a(), false, 300, "Default", null, Color.White, Color.Gray, Color.White);
    }

    /// <summary>The slot's name.</summary>
    public string bk()
    {
        return slot;
    }

    /// <summary>Where a drag from this cell starts.</summary>
    public virtual ebk yh()
    {
        return this;
    }

    /// <summary>Where a drop on this cell lands.</summary>
    public virtual ebk anr()
    {
        return this;
    }

    /// <summary>Whether the cell takes this item.</summary>
    public virtual bool anq(coh candidate)
    {
        return candidate != null;
    }

    /// <summary>The cell's background colour.</summary>
    public void a(Color color)
    {
        background = color;
    }

    /// <summary>The group of cells this one belongs to.</summary>
    public void x9(string name)
    {
        group = name;
    }
}
