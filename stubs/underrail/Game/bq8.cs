/*
 * Stand-in for the game's type bq8 (not the real game): the members Works uses, with plain behaviour.
 */
public class bq8
{
}
