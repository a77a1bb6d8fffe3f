/*
 * Stand-in for the game's type el7 (not the real game): an NPC's behaviour, the tree its AI
 * decisions are read from.
 */
public interface el7
{
}
