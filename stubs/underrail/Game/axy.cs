/*
 * Stand-in for the game's type axy (not the real game): how a control's text is aligned: a left,
 * b right, c centred.
 */
public enum axy
{
    a,
    b,
    c
}
