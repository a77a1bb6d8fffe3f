/*
 * Stand-in for the game's type el5 (not the real game): the members Works uses, with plain behaviour.
 */
public class el5
{
}
