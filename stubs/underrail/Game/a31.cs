/*
 * Stand-in for the game's type a31 (not the real game): a dialogue node that only groups the
 * nodes under it (the start element, a branch and its cases).
 */
public class a31 : d55
{
    public a31(string name) : base(name) { }
}
