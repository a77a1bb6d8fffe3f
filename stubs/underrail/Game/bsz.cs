/*
 * Stand-in for the game's type bsz (not the real game): an action queued on an entity: turning to
 * face something (it keeps running while the game is frozen).
 */
public class bsz : auv
{
}
