/*
 * Stand-in for the game's type c96 (not the real game): a named node of a behaviour tree.
 */
public class c96 : el7
{
    readonly string name;

    public c96(string name)
    {
        this.name = name;
    }

    public string j()
    {
        return name;
    }
}
