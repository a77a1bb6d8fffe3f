/*
 * Stand-in for the game's type ad6 (not the real game): an action queued on an entity: waiting
 * (it keeps running while the game is frozen).
 */
public class ad6 : auv
{
}
