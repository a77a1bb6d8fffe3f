/*
 * Stand-in for the game's type azl (not the real game): the main menu's controller, which the
 * menu screen is made with; aty() is its New Game: a new game's state for its screens (the game
 * itself is made once the character is accepted), then the new game's steps, the rules screen
 * (hj) and character creation (h1).
 */
public class azl
{
    public void aty()
    {
        ((d6f)bpo.GetServiceOrThrow<cnk>()).are();
        kl.a();
        new hj().a();
    }
}
