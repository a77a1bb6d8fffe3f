/*
 * Stand-in for the game's type tg (not the real game): the popup that splits an item stack: a
 * slider d from 1 to one less than the stack, the label b showing its number (a9()), and the OK
 * button e, whose click tells the handlers given to c() and closes the popup; f() is the count
 * the new stack gets.
 */
using System;
using Microsoft.Xna.Framework;

public class tg : euz
{
    private readonly avo b = new avo();
    private readonly oz d = new oz();
    private readonly zt e = new zt();
    private EventHandler<EventArgs> accepted;

    public tg(int stacks)
    {
        d.b(1);
        d.a(stacks - 1);
        d.e(1);
        this.d(new esj(320, 100));
        b.d(new esj(40, 24));
        b.Location = new Point(10, 10);
        d.d(new esj(250, 24));
        d.Location = new Point(60, 10);
        e.g("OK");
        e.d(new esj(100, 30));
        e.Location = new Point(110, 54);
        aox(b);
        aox(d);
        aox(e);
        d.f((sender, change) => a9());
        e.c((sender, click) =>
        {
            if (accepted != null) accepted(this, EventArgs.Empty);
            if (ag() != null) ag().g(this);
        });
    }

    /// <summary>Adds a handler told when the split is accepted.</summary>
    public void c(EventHandler<EventArgs> handler) { accepted += handler; }

    /// <summary>Shows the slider's number on the label.</summary>
    public void a9() { b.g(d.l().ToString()); }

    /// <summary>The count the new stack gets.</summary>
    public int f() { return d.l(); }
}
