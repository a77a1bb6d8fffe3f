/*
 * Stand-in for the game's type br5 (not the real game): a character's status effects: the
 * character (field a) and its effects (field c), both on the base type br5Fields, since a C# type
 * cannot have a field and methods both named a or c. a(els, ...) takes an effect in, d(els) takes
 * one out, b() and a(double, bool) let turns and time pass. An effect's bonuses are on the
 * character's sheet while it is in the list.
 */
using System.Collections.Generic;

public class br5 : br5Fields
{
    public br5(efk owner)
    {
        base.a = owner;
    }

    /// <summary>The effects.</summary>
    public List<els> d() { return base.c; }

    /// <summary>
    /// Takes an effect in: a new one is added (bmj); one with the same code is refreshed to the
    /// new duration when asked (bmk), else stacked while it can stack (bml), else left (Prevent).
    /// </summary>
    public ea4 a(els effect, bool refresh, bool silent, bool fromSave)
    {
        var had = base.c.Find(x => x.l() == effect.l());
        if (had == null)
        {
            base.c.Add(effect);
            effect.Context = new ll(base.a);
            base.a.a(effect.v(), effect, null);
            base.a.bl();
            return ea4.bmj;
        }
        if (refresh)
        {
            had.e(effect.q());
            return ea4.bmk;
        }
        if (had.t() < had.y())
        {
            had.c(System.Math.Min(had.y(), had.t() + effect.t()));
            return ea4.bml;
        }
        return ea4.Prevent;
    }

    /// <summary>Takes an effect out.</summary>
    public void d(els effect)
    {
        if (base.c.Remove(effect)) c(effect);
    }

    /// <summary>An effect has left the list: its bonuses leave the sheet.</summary>
    private void c(els effect)
    {
        effect.Context = null;
        base.a.a(effect.v());
        base.a.bl();
    }

    /// <summary>A turn passes for every effect; those whose time is up leave.</summary>
    public void b()
    {
        foreach (var effect in base.c.ToArray())
        {
            effect.o();
            if (effect.q() != 0 && effect.ae() <= 0) d(effect);
        }
    }

    /// <summary>Time passes for every effect; those whose time is up leave.</summary>
    public void a(double ms, bool inCombat)
    {
        foreach (var effect in base.c.ToArray())
        {
            if (effect.e(ms) && effect.ae() <= 0) d(effect);
        }
    }
}

/// <summary>The field half of br5: the character and its effects.</summary>
public class br5Fields
{
    protected efk a;
    protected List<els> c = new List<els>();
}
