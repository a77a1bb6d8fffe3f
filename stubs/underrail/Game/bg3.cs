/*
 * Stand-in for the game's type bg3 (not the real game): a worked-out hit chance (a, 0 to 1).
 */
public class bg3
{
    public double a;
}
