/*
 * Stand-in for the game's type ll (not the real game): the context a status effect was applied
 * in, which names the character sheet it sits on.
 */
public class ll
{
    private readonly efk owner;

    public ll(efk owner) { this.owner = owner; }

    /// <summary>The character the effect sits on.</summary>
    public efk a() { return owner; }
}
