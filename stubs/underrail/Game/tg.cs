/*
 * Stand-in for the game's type tg (not the real game): the popup that splits an item stack: a
 * slider d from 1 to one less than the stack, the number b it shows, and the OK button e; f() is
 * the count the new stack gets.
 */
public class tg : euz
{
    private readonly avo b = new avo();
    private readonly oz d = new oz();
    private readonly zt e = new zt();

    public tg(int stacks)
    {
        d.b(1);
        d.a(stacks - 1);
        d.e(1);
        al().Add(d);
        al().Add(e);
    }

    /// <summary>The count the new stack gets.</summary>
    public int f() { return d.l(); }
}
