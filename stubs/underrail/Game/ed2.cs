/*
 * Stand-in for the game's type ed2 (not the real game): the trap aspect, a hidden thing (b4h). It
 * keeps who has spotted it (field a, by unique id: declared as spottedBy and renamed after the
 * build, beside the method a()), how hard it is to detect (c) and to disarm (d), who set it (a())
 * and its charge (e), the item it is made of while it is armed.
 */
using System;
using System.Collections.Generic;

public class ed2 : b4h
{
    /// <summary>The unique ids of those who have spotted it.</summary>
    [GameName("a")]
    public HashSet<Guid> spottedBy = new HashSet<Guid>();

    /// <summary>How hard it is to detect.</summary>
    public int c;

    /// <summary>How hard it is to disarm.</summary>
    public int d;

    private readonly amc setBy;
    private readonly Charge charge;

    /// <summary>A trap's charge: the item it is made of, null once it is spent.</summary>
    public class Charge
    {
        private coh item;

        public Charge(coh item) { this.item = item; }

        /// <summary>The item the trap is made of, or null.</summary>
        public coh d() { return item; }

        /// <summary>Spends the charge.</summary>
        public void a() { item = null; }
    }

    public ed2(b0b owner, int detect, int disarm, amc setBy, coh item) : base(owner)
    {
        c = detect;
        d = disarm;
        this.setBy = setBy;
        charge = new Charge(item);
    }

    /// <summary>Who set the trap; null for one placed with the map.</summary>
    public amc a() { return setBy; }

    /// <summary>The trap's charge.</summary>
    public Charge e() { return charge; }
}
