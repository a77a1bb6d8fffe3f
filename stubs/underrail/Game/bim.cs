/*
 * Stand-in for the game's type bim (not the real game): the aspect that makes an entity usable
 * (a door, a container, a machine). a(user, tool, ...) is the use; what a use does is the
 * aspect's own (Use), plain for a plain object.
 */
public class bim : Ouroboros.Common.Aspects.Aspect<c5x>
{
    /// <summary>How many earlier uses the object is still busy with.</summary>
    public int p;

    /// <summary>How near a user must come to use it, in tiles.</summary>
    public float m_range = 1f;

    protected bim() { }

    public bim(c5x owner) : base(owner) { }

    /// <summary>How near a user must come to use it, in tiles.</summary>
    public float t() { return m_range; }

    /// <summary>Whether the user must stand next to it (rather than merely within range).</summary>
    public bool y() { return m_range <= 1f; }

    /// <summary>
    /// A use of the object by a character (null: the game), with a tool or nothing; true when the
    /// use happened.
    /// </summary>
    public bool a(c5x user, object tool, bool byPlayer, bool forced)
    {
        if (p > 0 && !forced) return false;
        return Use(user, tool);
    }

    /// <summary>What a use does; a plain object is simply used.</summary>
    protected virtual bool Use(c5x user, object tool) { return true; }
}
