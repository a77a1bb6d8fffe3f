/*
 * Stand-in for the game's type wv (not the real game): what a click on an entity hands the
 * character sheet window, named in the signature of dka.a(c5x, wv).
 */
public class wv
{
}
