/*
 * Stand-in for the game's type dkk (not the real game): a cell of a bag view. A drag from it and
 * a drop on it are each their own small endpoint that knows the cell; a split started on it
 * shows the split popup (tg), whose OK confirms the split (a(sender, args)).
 */
using System;

public class dkk : cqy
{
    /// <summary>A drop on the cell.</summary>
    class a : ebk
    {
        internal readonly dkk cell;

        public a(dkk cell)
        {
            this.cell = cell;
        }
    }

    /// <summary>A drag from the cell.</summary>
    class b : ebk
    {
        internal readonly dkk cell;

        public b(dkk cell)
        {
            this.cell = cell;
        }
    }

    /// <summary>The confirm of a stack split started on this cell (sender, the split popup tg,
    /// tells how many): a new stack of that many goes into the bag, the cell's stack keeps the
    /// rest. Declared under another name, as the nested type a shares the name; renamed after
    /// the build.</summary>
    [GameName("a")]
    private void Split(object sender, EventArgs args)
    {
        var popup = sender as tg;
        var stack = x6();
        if (popup == null || stack == null || popup.f() <= 0 || popup.f() >= stack.agg()) return;
        euz view = this;
        while (view != null && !(view is b3w)) view = view.ag();
        var bag = view as b3w;
        if (bag == null) return;
        var part = stack.fy();
        part.agh(popup.f());
        stack.agh(stack.agg() - popup.f());
        bag.x().z3(part, false);
    }

    /// <summary>The bag cell a drag from or a drop on stands for (or the cell itself), or null.</summary>
    internal static dkk Of(ebk end)
    {
        return end is a ? ((a)end).cell : end is b ? ((b)end).cell : end as dkk;
    }

    /// <summary>Starts a split of the cell's stack: the split popup shows over the screen; its OK
    /// confirms the split.</summary>
    internal void StartSplit()
    {
        var stack = x6();
        var screens = bjn.b();
        if (stack == null || stack.agg() < 2 || screens == null) return;
        var popup = new tg(stack.agg());
        popup.c(Split);
        screens.aaw().aox(popup);
    }

    public override ebk yh()
    {
        return new b(this);
    }

    public override ebk anr()
    {
        return new a(this);
    }
}
