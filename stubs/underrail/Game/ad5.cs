/*
 * Stand-in for the game's type ad5 (not the real game): an action a character takes with an
 * item: the item (as its proxy e()), the user q() and the target h().
 */
public class ad5
{
    private readonly av item;
    private readonly c5x user;
    private readonly object target;

    public ad5(av item, c5x user, object target)
    {
        this.item = item;
        this.user = user;
        this.target = target;
    }

    /// <summary>The item's proxy.</summary>
    public av e() { return item; }

    /// <summary>The user.</summary>
    public c5x q() { return user; }

    /// <summary>The target, or null.</summary>
    public object h() { return target; }
}
