/*
 * Stand-in for the game's type b14 (not the real game): how the screen opens a conversation or
 * trade with someone: a by talking, b by a bark (no window).
 */
public enum b14
{
    a,
    b
}
