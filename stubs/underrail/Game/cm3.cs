/*
 * Stand-in for the game's type cm3 (not the real game): the members Works uses, with plain behaviour.
 */
public class cm3
{
}
