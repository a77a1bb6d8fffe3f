/*
 * Stand-in for the game's type blk (not the real game): what an NPC remembers of a character:
 * the character e(), where it was last seen a(), and whether it is seen now b().
 */
public class blk
{
    private readonly amc character;
    private bt4 lastSeen;
    private bool seen;

    public blk(amc character, bt4 lastSeen, bool seen)
    {
        this.character = character;
        this.lastSeen = lastSeen;
        this.seen = seen;
    }

    /// <summary>The character remembered.</summary>
    public amc e() { return character; }

    /// <summary>Where it was last seen.</summary>
    public bt4 a() { return lastSeen; }

    /// <summary>Whether it is seen now.</summary>
    public bool b() { return seen; }
}
