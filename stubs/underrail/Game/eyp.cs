/*
 * Stand-in for the game's type eyp (not the real game): what a message box calls back with the
 * tag of the button the player pressed.
 */
public interface eyp
{
    void g0(string tag);
}
