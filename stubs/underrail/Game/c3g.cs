/*
 * Stand-in for the game's type c3g (not the real game): the ownership aspect of a thing: the
 * faction owning it, a(character) whether a character counts as its owner, a() the kind of access.
 */
using Ouroboros.Common.Aspects;

public class c3g : Aspect<b0b>
{
    private readonly string faction;
    private readonly c2n access;

    public c3g(b0b owner, string faction, c2n access) : base(owner)
    {
        this.faction = faction;
        this.access = access;
    }

    /// <summary>Whether the character belongs to the owning faction.</summary>
    public bool a(efk character)
    {
        return character != null && character.bm() == faction;
    }

    /// <summary>The kind of access.</summary>
    public c2n a() { return access; }
}
