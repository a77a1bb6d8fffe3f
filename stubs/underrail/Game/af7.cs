/*
 * Stand-in for the game's type af7 (not the real game): the members Works uses, with plain behaviour.
 */
public class af7
{
}
