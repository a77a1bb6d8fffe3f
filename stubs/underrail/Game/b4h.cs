/*
 * Stand-in for the game's type b4h (not the real game): the aspect of a hidden thing on the map
 * (a trap): whether the player has discovered it j(), and a(who, ..) for a creature discovering
 * it.
 */
using Ouroboros.Common.Aspects;

public class b4h : Aspect<b0b>
{
    private bool discovered;

    protected b4h(b0b owner) : base(owner) { }

    /// <summary>Whether the player has discovered it.</summary>
    public bool j() { return discovered; }

    /// <summary>The creature discovers it; true when it was not discovered before.</summary>
    public bool a(b0b who, bool quiet, bool byChance)
    {
        if (discovered) return false;
        discovered = true;
        return true;
    }
}
