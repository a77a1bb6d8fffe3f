/*
 * Stand-in for the game's type c6m (not the real game): what granted a set of stats a sheet takes
 * in (a feat, an effect); null when nothing in particular did.
 */
public class c6m
{
}
