/*
 * Stand-in for the game's type bq8 (not the real game): the context a dialogue condition or
 * action is evaluated in. Works only names the type in the signatures it overrides.
 */
public class bq8
{
}
