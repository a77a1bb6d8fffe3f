/*
 * Stand-in for the game's type mm (not the real game): the player's order to attack what a() names.
 */
public class mm : bad
{
    public mm(object target) : base(target) { }
}
