/*
 * Stand-in for the game's type bbs (not the real game): how a song takes over from the one
 * playing (Works uses c9n).
 */
public enum bbs
{
    c9n,
}
