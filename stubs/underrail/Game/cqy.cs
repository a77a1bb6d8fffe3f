/*
 * Stand-in for the game's type cqy (not the real game): an item cell, a control holding one item
 * stack, named after its slot. It is both the place an item is dragged from and dropped on. The
 * look fields (d, e, h, i, r, u) are the ones Works copies from the gear style by name; they are
 * declared under other names and get those names after the build ([GameName]), as the controls
 * also have methods of those names.
 */
using System;
using Microsoft.Xna.Framework;

public class cqy : euz, ebk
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

    /// <summary>The item in the cell; null when empty.</summary>
    public coh x6()
    {
        return item;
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
