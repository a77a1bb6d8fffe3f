/*
 * Stand-in for the game's type ble (not the real game): a dialogue actor, what a conversation's
 * actor list holds (the talk aspect j7 is one).
 */
public class ble
{
}
