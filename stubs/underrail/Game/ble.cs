/*
 * Stand-in for the game's type ble (not the real game): the members Works uses, with plain behaviour.
 */
public class ble
{
}
