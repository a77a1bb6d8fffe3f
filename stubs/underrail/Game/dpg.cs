/*
 * Stand-in for the game's type dpg (not the real game): the members Works uses, with plain behaviour.
 */
public class dpg
{
}
