/*
 * Stand-in for the game's type eei (not the real game): a quest in the game's quest registry:
 * its group, id, the experience it gives and the oddity experience it gives.
 */
public class eei
{
    private readonly string group;
    private readonly string id;
    private readonly int xp;
    private readonly int oddityXp;

    public eei(string group, string id, int xp, int oddityXp)
    {
        this.group = group;
        this.id = id;
        this.xp = xp;
        this.oddityXp = oddityXp;
    }

    /// <summary>The group.</summary>
    public string a() { return group; }

    /// <summary>The oddity experience.</summary>
    public int b() { return oddityXp; }

    /// <summary>The id.</summary>
    public string c() { return id; }

    /// <summary>The experience.</summary>
    public int e() { return xp; }
}
