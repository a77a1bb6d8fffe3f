/*
 * Stand-in for the game's type bq1 (not the real game): the members Works uses, with plain behaviour.
 */
public class bq1
{
}
