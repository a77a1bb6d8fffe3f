/*
 * Stand-in for the game's type byh (not the real game): a step of an NPC's reaction (b64) that
 * acts at once, with no condition to wait for.
 */
public class byh : b64
{
}
