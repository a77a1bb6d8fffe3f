/*
 * Stand-in for the game's type du (not the real game): the order to use an ability on a
 * character or on oneself.
 */
public class du : em8
{
    public du(av action, object target) : base(action, target) { }
}
