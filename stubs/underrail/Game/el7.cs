/*
 * Stand-in for the game's type el7 (not the real game): the members Works uses, with plain behaviour.
 */
public class el7
{
}
