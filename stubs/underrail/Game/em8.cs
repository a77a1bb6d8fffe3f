/*
 * Stand-in for the game's type em8 (not the real game): the player's order to use an ability
 * (made ready for the player, with the item it goes through) on what a() names (null: on self).
 */
public abstract class em8 : bad
{
    private readonly av action;

    protected em8(av action, object target) : base(target)
    {
        this.action = action;
    }

    /// <summary>The ability as made ready for the player.</summary>
    public av ati() { return action; }
}
