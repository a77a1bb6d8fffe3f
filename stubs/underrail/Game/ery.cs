/*
 * Stand-in for the game's type ery (not the real game): the loot aspect of a container or body:
 * it rolls its loot once.
 */
public class ery : Ouroboros.Common.Aspects.Aspect<c5x>
{
    bool rolled;

    public ery(c5x owner) : base(owner)
    {
    }

    /// <summary>Whether the loot was rolled already.</summary>
    public bool a()
    {
        return rolled;
    }

    /// <summary>Rolls the loot and gives it.</summary>
    public void mx()
    {
        rolled = true;
    }
}
