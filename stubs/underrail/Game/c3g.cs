/*
 * Stand-in for the game's type c3g (not the real game): the ownership aspect of a thing: the ids
 * of the characters owning it g() and the factions owning it d(); a(character) whether a
 * character is among them; a() the kind of access others have.
 */
using System.Collections.Generic;
using Ouroboros.Common.Aspects;

public class c3g : Aspect<b0b>
{
    private readonly List<string> owners = new List<string>();
    private readonly List<string> factions = new List<string>();
    private readonly c2n access;

    public c3g(b0b owner, c2n access) : base(owner)
    {
        this.access = access;
    }

    /// <summary>The ids of the characters owning it.</summary>
    public List<string> g() { return owners; }

    /// <summary>The factions owning it.</summary>
    public List<string> d() { return factions; }

    /// <summary>Whether the character owns it, by its id or its faction.</summary>
    public bool a(efk character)
    {
        return character != null && (owners.Contains(character.ab()) || factions.Contains(character.bm()));
    }

    /// <summary>The kind of access.</summary>
    public c2n a() { return access; }
}
