/*
 * Stand-in for the game's type b64 (not the real game): the members Works uses, with plain behaviour.
 */
public class b64
{
}
