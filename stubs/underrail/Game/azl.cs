/*
 * Stand-in for the game's type azl (not the real game): the main menu's controller, which the
 * menu screen is made with; aty() is its New Game.
 */
public class azl
{
    /// <summary>Starts a new game from the main menu.</summary>
    public void aty()
    {
    }
}
