/*
 * Stand-in for the game's type dnn (not the real game): the members Works uses, with plain behaviour.
 */
public class dnn
{
}
