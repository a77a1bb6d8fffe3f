/*
 * Stand-in for the game's type cr1 (not the real game): the quality of a crafted item.
 */
public enum cr1
{
    Common,
}
