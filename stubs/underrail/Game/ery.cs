/*
 * Stand-in for the game's type ery (not the real game): the loot aspect of a container or body:
 * it rolls its loot once, with its roller (f).
 */
public class ery : Ouroboros.Common.Aspects.Aspect<c5x>
{
    readonly c9y roller;
    bool rolled;

    public ery(c5x owner, c9y roller) : base(owner)
    {
        this.roller = roller;
    }

    /// <summary>The roller the loot is rolled with.</summary>
    public c9y f()
    {
        return roller;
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
