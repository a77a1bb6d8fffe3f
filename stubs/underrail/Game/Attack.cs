/*
 * Stand-in for the game (not the real game): the ability of attacking another creature with what
 * is in hand (amc.b), as an NPC's mind uses it through cp.
 */
public class Attack : c3n
{
}
