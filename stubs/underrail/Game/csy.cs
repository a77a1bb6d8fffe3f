/*
 * Stand-in for the game's type csy (not the real game): what a theft's check is made against,
 * named in the signature of dka's steal step.
 */
public class csy
{
}
