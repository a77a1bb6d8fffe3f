/*
 * Stand-in for the game's type av8 (not the real game): one particular base ability, the one the
 * experience table reads and the save-hiding sheet flag keeps from rising.
 */
public class av8 : to
{
    public av8(string name, int value) : base(name, value) { }
}
