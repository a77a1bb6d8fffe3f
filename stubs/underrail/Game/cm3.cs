/*
 * Stand-in for the game's type cm3 (not the real game): builds formatted text from game text.
 */
public static class cm3
{
}
