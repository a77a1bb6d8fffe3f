/*
 * Stand-in for the game's type azl (not the real game): the main menu's controller, which the
 * menu screen is made with; aty() is its New Game.
 */
using TimelapseVertigo.Common;

public class azl
{
    /// <summary>Starts a new game from the main menu: the workflow runner goes to the new game's flow.</summary>
    public void aty()
    {
        bpo.GetServiceOrThrow<d4m>().avp(dla.a(TimelapseWorkflows.MainMenu_NewGame));
    }
}
