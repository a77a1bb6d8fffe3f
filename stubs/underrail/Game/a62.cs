/*
 * Stand-in for the game's type a62 (not the real game): the action of using an item on a target.
 */
public class a62 : ad5
{
    public a62(av item, c5x user, object target) : base(item, user, target) { }
}
