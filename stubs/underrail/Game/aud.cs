/*
 * Stand-in for the game's type aud (not the real game): the members Works uses, with plain behaviour.
 */
public class aud
{
}
