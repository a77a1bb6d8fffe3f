/*
 * Stand-in for the game's type dh2 (not the real game): an achievement reached through a stat:
 * the count a() that reaches it and the achievement's name b().
 */
public class dh2
{
    private readonly int count;
    private readonly string achievement;

    public dh2(int count, string achievement)
    {
        this.count = count;
        this.achievement = achievement;
    }

    public int a() { return count; }

    public string b() { return achievement; }
}
